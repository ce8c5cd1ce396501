/*
 * Drives PanelClient's sign-in, registration, password reset, session, subscription, profile,
 * node, traffic and link calls against the StandInServer shared by the collection, and checks how
 * failures map to PanelErrorKind. Each test gets a client through Client, which builds a
 * RemoteConfiguration the way the program does and asks it for the panel client. Most tests then
 * sign a fresh account in through SignedInAsync. Between client calls, tests shape what the server
 * returns by calling it directly, for example ActivatePlan, ExpireSession, RecordTraffic or
 * TamperNextResponse, so each assertion depends on the order of those steps. SignedInAsync and
 * KindAsync are internal so the other panel test classes can reuse them.
 */
using CalroTor.Core.Connection;
using CalroTor.Core.Services;
using CalroTor.Stubs;

namespace CalroTor.Core.Tests;

/// <summary>The account, subscription and usage jobs through PanelClient and its gateway.</summary>
[Collection(StandInCollection.Name)]
public sealed class PanelAccountTests(StandIn standIn)
{
    /// <summary>
    /// The server belongs to the collection fixture, so every class in StandInCollection talks to
    /// the same one and xUnit runs them one after another; random emails keep the accounts of
    /// different tests apart.
    /// </summary>
    private StandInServer Server => standIn.Server;

    // Built as the program builds it, from the remote configuration.
    private PanelClient Client(params Uri[] domains) => new RemoteConfiguration(
        domains.Length > 0 ? domains : [Server.BaseUrl], new Uri("https://www.example.com/"), "", new NodeVisibility(true, null),
        new Dictionary<string, string>(), new WindowsRelease("1.0.0", new Uri("https://www.example.com/setup.exe"), null, false, null, ""),
        Server.GatewayKey).CreatePanelClient(Path.GetTempPath())!;

    /// <summary>A new account signed in, through the client given or one of the stand-in's own.</summary>
    internal async Task<(PanelClient Client, AccountSession Session, string Email)> SignedInAsync(int? planId = null, PanelClient? client = null)
    {
        // The Guid "N" format gives 32 hex digits with no dashes, so each call creates an address
        // no other test has used.
        var email = $"{Guid.NewGuid():N}@example.com";
        Server.AddAccount(email, "password1");
        // With a plan id, the plan is active for 30 days before the login, so the session already
        // sees it; without one, the account has no plan.
        if (planId is int plan) Server.ActivatePlan(email, plan, DateTimeOffset.UtcNow.AddDays(30));
        // Callers such as StartToConnectionTests pass their own client so the login runs through
        // the client they go on to use; otherwise a new one on the server's base URL is built.
        client ??= Client();
        return (client, await client.LoginAsync(email, "password1", default), email);
    }

    /// <summary>
    /// Assert.ThrowsAsync matches the exact type, so the call must throw PanelException itself;
    /// only its Kind is handed back for the test to compare.
    /// </summary>
    internal static async Task<PanelErrorKind> KindAsync(Func<Task> call) => (await Assert.ThrowsAsync<PanelException>(call)).Kind;

    [Fact]
    public async Task SignInAndWrongPasswordRefused()
    {
        var (client, session, email) = await SignedInAsync();
        Assert.Equal(email, session.Email);
        Assert.Equal(client.GatewayOrigin, session.PanelUrl);
        Assert.NotEmpty(session.Authorization);
        // A wrong password gives Rejected, and the server's own message text arrives unchanged in
        // PanelException.Message.
        var refused = await Assert.ThrowsAsync<PanelException>(() => client.LoginAsync(email, "wrong-password", default));
        Assert.Equal((PanelErrorKind.Rejected, "邮箱或密码错误"), (refused.Kind, refused.Message));
    }

    [Fact]
    public async Task RegisterWithEmailCode()
    {
        var client = Client();
        var email = $"{Guid.NewGuid():N}@example.com";
        // This server asks for an email code and no captcha, so SendEmailCodeAsync gets null for
        // the captcha and RegisterAsync gets an empty invite code.
        var requirements = await client.RegistrationRequirementsAsync(default);
        Assert.True(requirements.RequiresEmailCode);
        Assert.False(requirements.RequiresCaptcha);
        await client.SendEmailCodeAsync(email, null, default);
        // Server.EmailCode reads back the code the server just issued to this address, so the test
        // needs no mailbox.
        var session = await client.RegisterAsync(email, "password1", Server.EmailCode(email)!, "", null, default);
        // Validating right after registration shows that RegisterAsync returns a working session,
        // not only a created account.
        await client.ValidateSessionAsync(session, default);
    }

    [Fact]
    public async Task ResetPassword()
    {
        var (client, _, email) = await SignedInAsync();
        await client.SendEmailCodeAsync(email, null, default);
        // The check is the login that follows: it succeeds only if the new password took effect.
        await client.ResetPasswordAsync(email, "password2", Server.EmailCode(email)!, default);
        await client.LoginAsync(email, "password2", default);
    }

    [Fact]
    public async Task SavedSessionValidatedAndExpiredOneRefused()
    {
        var (_, saved, _) = await SignedInAsync();
        // A fresh client, as at the next start-up.
        var client = Client();
        // A session made by another client instance validates, so a saved session does not depend
        // on the client object that created it.
        await client.ValidateSessionAsync(saved, default);
        Server.ExpireSession(saved.Authorization);
        // After the server expires the authorization, the same call fails with SignInRequired
        // instead of succeeding.
        Assert.Equal(PanelErrorKind.SignInRequired, await KindAsync(() => client.ValidateSessionAsync(saved, default)));
    }

    [Fact]
    public async Task SubscriptionAndPlan()
    {
        var (client, session, email) = await SignedInAsync();
        // A new account has no plan, so PlanId is null rather than the call failing.
        Assert.Null((await client.SubscriptionAsync(session, default)).PlanId);
        var expiry = DateTimeOffset.UtcNow.AddDays(30);
        Server.ActivatePlan(email, 2, expiry);
        var subscription = await client.SubscriptionAsync(session, default);
        // 500L << 30 is 500 × 1,073,741,824 = 536,870,912,000 bytes, the limit expected for plan
        // 2.
        Assert.Equal((2, "Premium", 500L << 30, true), (subscription.PlanId, subscription.PlanName, subscription.TrafficLimitBytes, subscription.AllowsRenewal));
        // The dates are compared as Unix seconds, so a sub-second part of expiry cannot make equal
        // dates differ.
        Assert.Equal(expiry.ToUnixTimeSeconds(), subscription.ExpirationDate?.ToUnixTimeSeconds());
    }

    [Fact]
    public async Task ProfileWithheldWithoutActivePlanAndDeliveredWithOne()
    {
        var (client, session, email) = await SignedInAsync();
        var received = 0;
        // The last argument decides from the plan it is given whether to fetch; with no plan it
        // says no and the call returns null, yet the callback still runs exactly once.
        Assert.Null(await client.ProxyProfileAsync(session, () => received++, plan => plan?.PlanId is not null, default));
        Assert.Equal(1, received);
        Server.ActivatePlan(email, 1, DateTimeOffset.UtcNow.AddDays(30));
        // Once the plan is active, the same predicate passes, and a null callback is accepted.
        var profile = await client.ProxyProfileAsync(session, null, plan => plan?.PlanId is not null, default);
        Assert.Equal(["Hong Kong 01", "Japan 01", "Singapore 01"], MihomoProfile.Parse(profile!).Nodes.Select(node => node.Name));
    }

    [Fact]
    public async Task Nodes()
    {
        var (client, session, _) = await SignedInAsync(planId: 1);
        var nodes = await client.NodesAsync(session, default);
        Assert.Equal(3, nodes.Count);
        // Node ids come back as strings, and each node reports its own IsOnline.
        Assert.Equal(("1", "Hong Kong 01", true), (nodes[0].Id, nodes[0].Name, nodes[0].IsOnline));
        Assert.Contains("Streaming", nodes[0].Tags);
    }

    [Fact]
    public async Task TrafficQuotaAndRecords()
    {
        var (client, session, email) = await SignedInAsync(planId: 1);
        // 1000 bytes up and 3000 down at rate 1.5 count as 1500 and 4500 in the quota, against
        // plan 1's 100L << 30 limit; the single record keeps the raw 1000 and 3000 and counts
        // (1000 + 3000) × 1.5 = 6000.
        Server.RecordTraffic(email, 1000, 3000, 1.5m);
        var quota = await client.TrafficQuotaAsync(session, default);
        Assert.Equal((1500L, 4500L, 100L << 30), (quota.UploadedBytes, quota.DownloadedBytes, quota.LimitBytes));
        var record = Assert.Single(await client.TrafficRecordsAsync(session, default));
        Assert.Equal((1000L, 3000L, 6000L), (record.UploadedBytes, record.DownloadedBytes, record.CountedBytes));
    }

    [Fact]
    public async Task WebsiteLink()
    {
        var (client, session, _) = await SignedInAsync();
        // With false, the link stays on the gateway host and carries verify= in its fragment; with
        // true, it points at the website host that Client put in the configuration.
        var link = await client.QuickWebsiteUrlAsync(session, false, default);
        Assert.Equal(Server.BaseUrl.Authority, link.Authority);
        Assert.Contains("verify=", link.Fragment);
        Assert.Equal("www.example.com", (await client.QuickWebsiteUrlAsync(session, true, default)).Host);
    }

    [Fact]
    public async Task TamperedAndOversizedResponsesRefused()
    {
        var (client, session, _) = await SignedInAsync();
        // Each flag is set just before the call it should break: a changed body gives
        // UntrustedResponse, and an oversized one gives ResponseTooLarge.
        Server.TamperNextResponse();
        Assert.Equal(PanelErrorKind.UntrustedResponse, await KindAsync(() => client.SubscriptionAsync(session, default)));
        Server.OversizeNextResponse();
        Assert.Equal(PanelErrorKind.ResponseTooLarge, await KindAsync(() => client.SubscriptionAsync(session, default)));
    }

    [Fact]
    public async Task GatewaysTriedInTurnAndNoneAnsweringIsUnavailable()
    {
        // FreePort supplies a port with no listener, so connecting to this base fails.
        var dead = new Uri($"https://127.0.0.1:{ConnectionTests.FreePort()}/");
        var client = Client(dead, Server.BaseUrl);
        // Bases are tried in the order given: the dead one fails, and the call succeeds through
        // Server.BaseUrl.
        await client.RegistrationRequirementsAsync(default);
        // The origin, which keys saved sessions, stays the first base after a failover.
        Assert.Equal(new Uri(dead.GetLeftPart(UriPartial.Authority)), client.GatewayOrigin);
        var none = Client(dead, new Uri($"https://127.0.0.1:{ConnectionTests.FreePort()}/"));
        // With every base dead, the call ends in PanelException with Unavailable rather than a raw
        // connection error.
        Assert.Equal(PanelErrorKind.Unavailable, await KindAsync(() => none.LoginAsync("a@example.com", "password1", default)));
    }
}
