using CalroTor.Core.Services;

namespace CalroTor.Windows;

// Classifies a subscription's issue and what the title-bar badge and purchase
// button do about it, purely over plain PanelSubscription fields so it can be
// tested without a browser or an HTTP response.
internal enum SubscriptionPlanIssue { NoPlan, Expired, TrafficExhausted }

/// <summary>
/// Issue checks NoPlan first, then Expired (expiry at or before now), then TrafficExhausted (a
/// positive limit with exactly zero remaining). PurchaseAction treats a null AllowsRenewal or
/// IsListed as allowing renewal, and an Upgrade may carry a null PlanId.
/// </summary>
internal static class SubscriptionPlans
{
    /// The problem the plan has at the given time, if any.
    public static SubscriptionPlanIssue? Issue(this PanelSubscription plan, DateTimeOffset now) =>
        plan.PlanId is null && plan.PlanName is null &&
        plan.TrafficLimitBytes is (null or 0) ? SubscriptionPlanIssue.NoPlan :
        plan.ExpirationDate is { } expiry && expiry <= now ? SubscriptionPlanIssue.Expired :
        plan.Quota is { LimitBytes: > 0, RemainingBytes: 0 } ? SubscriptionPlanIssue.TrafficExhausted :
        null;

    /// What the title-bar purchase button means right now: an upgrade when
    /// the traffic is exhausted (carrying the current limit as the baseline),
    /// a renewal of the current plan when it allows one (and, once expired,
    /// is still listed), otherwise buying a plan.
    public static SubscriptionPurchaseAction PurchaseAction(
        this PanelSubscription plan, SubscriptionPlanIssue? issue) =>
        issue == SubscriptionPlanIssue.TrafficExhausted && plan.Quota is { } quota
            ? new(SubscriptionPurchaseKind.Upgrade, plan.PlanId, quota.LimitBytes)
            : plan.PlanId is { } id && plan.AllowsRenewal is not false &&
              (issue != SubscriptionPlanIssue.Expired || plan.IsListed is not false)
                ? new(SubscriptionPurchaseKind.Renew, id) : new(SubscriptionPurchaseKind.Refresh);
}

internal enum SubscriptionPurchaseKind { Refresh, Upgrade, Renew }

/// <summary>
/// For Refresh both optional fields stay null.
/// </summary>
internal sealed record SubscriptionPurchaseAction(
    SubscriptionPurchaseKind Kind, int? PlanId = null, long? CurrentAllowanceBytes = null)
{
    /// <summary>
    /// Upgrade and Refresh share the "Buy a Plan" label; only Renew has its own.
    /// </summary>
    public string Title(bool english) => Kind == SubscriptionPurchaseKind.Renew
        ? (english ? "Renew" : "续费") : (english ? "Buy a Plan" : "购买套餐");
}
