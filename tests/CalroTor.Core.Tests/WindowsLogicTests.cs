/*
 * Tests the Windows client's pure logic: how release version strings are parsed, ranked and
 * matched, and how a panel subscription picks its problem and the purchase action that follows
 * from it. Each test builds values directly and checks the result.
 */
using CalroTor.Core.Services;
using CalroTor.Windows;

namespace CalroTor.Core.Tests;

public class WindowsLogicTests
{
    /// <summary>
    /// Each row must rank its first version below its second: numeric parts compare as numbers, and
    /// a numeric prerelease part ranks below a word.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", "1.10.0")]
    [InlineData("1.2.0-rc.1", "1.2.0")]
    [InlineData("1.2.0-1", "1.2.0-alpha")]
    [InlineData("1.2.0-alpha", "1.2.0-alpha.1")]
    [InlineData("1.2.0-beta.2", "1.2.0-beta.10")]
    public void ReleaseVersionsRankAsSemVerSays(string lower, string higher)
        => Assert.True(ReleaseVersion.Parse(lower)!.CompareTo(ReleaseVersion.Parse(higher)) < 0);

    [Fact]
    public void AShownPrereleaseIsRecognisedAndBadVersionsAreRefused()
    {
        // The automatic update prompt skips versions it has shown, kept in a set.
        var shown = new HashSet<ReleaseVersion> { ReleaseVersion.Parse("v1.2-beta.1+build.7")! };
        // A leading v and a missing patch are accepted, and build metadata is ignored when
        // matching.
        Assert.Contains(ReleaseVersion.Parse("1.2.0-beta.1")!, shown);
        Assert.DoesNotContain(ReleaseVersion.Parse("1.2.0-beta.2")!, shown);
        // Leading zeros, too many parts and an oversized number each give null.
        Assert.Null(ReleaseVersion.Parse("1.2.0-beta.01"));
        Assert.Null(ReleaseVersion.Parse("1.2.3.4.5"));
        Assert.Null(ReleaseVersion.Parse("99999999999.0"));
    }

    [Fact]
    public void PlanIssuesAreCheckedInOrder()
    {
        var now = DateTimeOffset.UtcNow;
        Assert.Equal(SubscriptionPlanIssue.NoPlan, new PanelSubscription(null, null, null, 0).Issue(now));
        var plan = new PanelSubscription(1, "Basic", now, 100) { Quota = new PanelTrafficQuota(60, 40, 100) };
        // An expiry equal to now already counts, and it is checked before the traffic, 60 plus 40
        // of 100.
        Assert.Equal(SubscriptionPlanIssue.Expired, plan.Issue(now));
        Assert.Equal(SubscriptionPlanIssue.TrafficExhausted, (plan with { ExpirationDate = now.AddDays(1) }).Issue(now));
        // With no expiry and 2 of 100 used, there is no issue.
        Assert.Null((plan with { ExpirationDate = null, Quota = new PanelTrafficQuota(1, 1, 100) }).Issue(now));
    }

    [Fact]
    public void ThePurchaseActionFollowsTheIssue()
    {
        var plan = new PanelSubscription(7, "Basic", null, 100) { Quota = new PanelTrafficQuota(50, 50, 100) };
        Assert.Equal(new SubscriptionPurchaseAction(SubscriptionPurchaseKind.Upgrade, 7, 100),
            plan.PurchaseAction(SubscriptionPlanIssue.TrafficExhausted));
        Assert.Equal(new SubscriptionPurchaseAction(SubscriptionPurchaseKind.Renew, 7),
            plan.PurchaseAction(SubscriptionPlanIssue.Expired));
        // A plan that is unlisted or not renewable falls back to Refresh, even when there is no
        // issue.
        Assert.Equal(SubscriptionPurchaseKind.Refresh,
            (plan with { IsListed = false }).PurchaseAction(SubscriptionPlanIssue.Expired).Kind);
        Assert.Equal(SubscriptionPurchaseKind.Refresh,
            (plan with { AllowsRenewal = false }).PurchaseAction(null).Kind);
    }
}
