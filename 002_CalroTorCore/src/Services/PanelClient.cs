using System.Net.Http.Headers;
using System.Text.Json;

namespace CalroTor.Core.Services;

/// <summary>
/// A signed-in XBoard account. <see cref="PanelUrl"/> is the panel the account
/// lives on — tokens are not portable between panels, so every account carries
/// the origin it came from.
/// </summary>
public sealed record AccountSession(
    string Email,
    string Authorization = "",
    Uri? PanelUrl = null)
{
    /// <summary>
    /// Records print every property by default, Authorization included; this override makes
    /// formatting or logging a session show only the email.
    /// </summary>
    public override string ToString() => Email;
}

/// <summary>What a panel demands of someone registering a brand-new account.</summary>
public sealed record PanelRegistrationRequirements(
    bool RequiresEmailCode,
    bool RequiresInviteCode,
    bool RequiresCaptcha,
    string CaptchaSiteKey,
    Uri? TermsUrl);

/// <summary>
/// Maps each period to its display name and to the XBoard plan field that holds its price.
/// </summary>
public static class PanelPeriods
{
    /// <summary>
    /// The name a panel shows for this period — in Chinese when
    /// <paramref name="english"/> is false, which is what a panel built for a
    /// Chinese audience returns.
    /// </summary>
    public static string Title(this PanelPeriod period, bool english = false)
        => (period, english) switch
        {
            (PanelPeriod.Month, false) => "月付",
            (PanelPeriod.Quarter, false) => "季付",
            (PanelPeriod.HalfYear, false) => "半年付",
            (PanelPeriod.Year, false) => "年付",
            (PanelPeriod.TwoYears, false) => "两年付",
            (PanelPeriod.ThreeYears, false) => "三年付",
            (PanelPeriod.OneTime, false) => "一次性",
            (PanelPeriod.ResetTraffic, false) => "重置流量",
            (PanelPeriod.Month, true) => "Monthly",
            (PanelPeriod.Quarter, true) => "Quarterly",
            (PanelPeriod.HalfYear, true) => "Six months",
            (PanelPeriod.Year, true) => "Yearly",
            (PanelPeriod.TwoYears, true) => "Two years",
            (PanelPeriod.ThreeYears, true) => "Three years",
            (PanelPeriod.OneTime, true) => "One-time",
            (PanelPeriod.ResetTraffic, true) => "Reset traffic",
            _ => period.ToString(),
        };

    /// <summary>The XBoard field a period's price lives under in a plan.</summary>
    internal static string Field(this PanelPeriod period) => period switch
    {
        PanelPeriod.Month => "month_price",
        PanelPeriod.Quarter => "quarter_price",
        PanelPeriod.HalfYear => "half_year_price",
        PanelPeriod.Year => "year_price",
        PanelPeriod.TwoYears => "two_year_price",
        PanelPeriod.ThreeYears => "three_year_price",
        PanelPeriod.OneTime => "onetime_price",
        PanelPeriod.ResetTraffic => "reset_price",
        _ => throw new ArgumentOutOfRangeException(nameof(period)),
    };

    /// <summary>
    /// Reverse of Field, matched by exact, case-sensitive string equality, so "half_year_price"
    /// gives HalfYear.
    /// </summary>
    internal static PanelPeriod? FromField(string field)
    {
        // Every member of PanelPeriod must have a case in Field, or this loop throws
        // ArgumentOutOfRangeException instead of returning.
        foreach (var period in Enum.GetValues<PanelPeriod>())
            if (period.Field() == field) return period;
        // Any other field name, such as "id", gives null, so callers can skip fields that are not
        // prices.
        return null;
    }
}

/// <summary>A commodity a panel sells: what it is, what it costs, how much is left.</summary>
public sealed record PanelPlan(
    int Id,
    string Name,
    string Content,
    int? TransferGb,
    IReadOnlyDictionary<PanelPeriod, int> Prices)
{
    /// <summary>
    /// How many of this commodity the panel will still accept before it sells
    /// out — <c>null</c> when the plan is uncapped.
    /// </summary>
    public int? RemainingCapacity { get; init; }
}

/// <summary>A notice a panel published to the people signed in to it.</summary>
public sealed record PanelAnnouncement(
    int Id,
    string Title,
    string Content,
    DateTimeOffset? PublishedAt);

/// <summary>One page of a panel's notices, and whether there is another after it.</summary>
public sealed record PanelAnnouncementPage(
    IReadOnlyList<PanelAnnouncement> Announcements,
    bool HasMore);
