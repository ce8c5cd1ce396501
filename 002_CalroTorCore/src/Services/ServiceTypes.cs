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
    string Sha256)
{
    /// <summary>
    /// Compares the numeric cores; a prerelease ranks below the release of the same core, and
    /// text that is no version is never older.
    /// </summary>
    public bool IsNewer(string installedVersion)
        => Compare(Version, installedVersion) > 0;

    internal static int Compare(string left, string right)
    {
        if (!TryParse(left, out var leftCore, out var leftPre) || !TryParse(right, out var rightCore, out var rightPre))
            return 0;
        var core = leftCore.CompareTo(rightCore);
        if (core != 0) return core;
        if (leftPre.Length == 0 || rightPre.Length == 0)
            return (leftPre.Length == 0).CompareTo(rightPre.Length == 0);
        return string.CompareOrdinal(leftPre, rightPre);
    }

    private static bool TryParse(string text, out System.Version core, out string prerelease)
    {
        var value = text.Trim().TrimStart('v', 'V');
        var plus = value.IndexOf('+');
        if (plus >= 0) value = value[..plus];
        var dash = value.IndexOf('-');
        prerelease = dash >= 0 ? value[(dash + 1)..] : "";
        var number = dash >= 0 ? value[..dash] : value;
        if (!number.Contains('.')) number += ".0";
        return System.Version.TryParse(number, out core!);
    }
}
