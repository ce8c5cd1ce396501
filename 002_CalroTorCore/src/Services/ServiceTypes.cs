namespace CalroTor.Core.Services;

public enum PanelPeriod
{
    Month,
    Quarter,
    HalfYear,
    Year,
    TwoYears,
    ThreeYears,
    OneTime,
    ResetTraffic
}

public enum PanelOrderStatus
{
    Unknown,
    Pending,
    Processing,
    Cancelled,
    Paid,
    Credit,
    Abandoned,
    Expired,
    PaymentFailed
}

/// <summary>
/// Web opens the panel's cashier page, External a payment provider's page, Assisted needs support
/// to finish, and Wallet was settled from the account balance.
/// </summary>
public enum PanelCheckoutKind
{
    Web,
    External,
    Assisted,
    Wallet
}

public enum PanelSupportTicketStatus
{
    Open,
    Replied,
    Answered,
    Closed
}

public enum RemoteConfigurationError
{
    MissingKey,
    MissingGatewayKey,
    InvalidKey,
    Unavailable,
    InvalidDocument
}

/// <summary>
/// Which subscription nodes the client shows.
/// </summary>
public sealed record NodeVisibility(bool ShowsShadowsocks, IReadOnlySet<string>? HiddenNodeIds);

/// <summary>
/// The Windows release that the service configuration offers. Sha256 is the installer's hash in
/// lower-case hex.
/// </summary>
public sealed record WindowsRelease(
    string Version,
    Uri DownloadUrl,
    string? ReleaseNotes,
    bool IsRequired,
    string? MinimumVersion,
    string Sha256);
