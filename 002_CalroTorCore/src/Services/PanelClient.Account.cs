using System.Net.Http.Headers;

namespace CalroTor.Core.Services;

// SKELETON: signatures only, filled by the panel issue (part 1). Bodies that throw
// NotImplementedException must all be replaced.
public sealed partial class PanelClient
{
    private readonly EncryptedGateway gateway;

    internal PanelClient(EncryptedGateway gateway, Uri websiteUrl)
    {
        this.gateway = gateway;
        WebsiteUrl = websiteUrl;
    }

    public Uri GatewayOrigin => throw new NotImplementedException();
    public Uri WebsiteUrl { get; }

    public static string TrimSupportTicketText(string value) => throw new NotImplementedException();

    public Task ValidateSessionAsync(AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<AccountSession> LoginAsync(string email, string password, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<AccountSession> RegisterAsync(string email, string password, string emailCode, string inviteCode, string? captcha, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task ResetPasswordAsync(string email, string password, string emailCode, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SendEmailCodeAsync(string email, string? captcha, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<PanelRegistrationRequirements> RegistrationRequirementsAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<Uri> QuickWebsiteUrlAsync(AccountSession session, bool direct, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<PanelSubscription> SubscriptionAsync(AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<byte[]?> ProxyProfileAsync(AccountSession session, Action? onTicketReceived, Func<PanelSubscription?, bool> needsTicket, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<IReadOnlyList<PanelNode>> NodesAsync(AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<PanelTrafficQuota> TrafficQuotaAsync(AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<IReadOnlyList<PanelTrafficRecord>> TrafficRecordsAsync(AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
}
