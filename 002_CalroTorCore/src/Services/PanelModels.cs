namespace CalroTor.Core.Services;

/// <summary>
/// Current user's support-ticket summary.
/// </summary>
public sealed record PanelSupportTicket(
    int Id,
    string Subject,
    PanelSupportTicketStatus Status,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? UpdatedAt)
{
    /// <summary>Indicates whether the ticket is still waiting for user or support action.</summary>
    public bool IsOpen { get; init; } = Status is PanelSupportTicketStatus.Open or PanelSupportTicketStatus.Replied or PanelSupportTicketStatus.Answered;

    /// <summary>Indicates whether the latest reply came from support.</summary>
    public bool LastReplyIsFromSupport { get; init; } = Status == PanelSupportTicketStatus.Answered;
}

/// <summary>
/// Current user's support-ticket details and messages.
/// </summary>
public sealed record PanelSupportTicketDetail(
    PanelSupportTicket Ticket,
    IReadOnlyList<PanelSupportTicketMessage> Messages)
{
    /// <summary>Indicates whether the ticket can be closed by the current user.</summary>
    public bool CanClose => Ticket.IsOpen;

    /// <summary>Indicates whether the current user can send a follow-up reply.</summary>
    public bool CanReply => CanClose &&
        Messages.Count > 0 &&
        !Messages[^1].IsFromCurrentUser;
}

/// <summary>
/// One message in a user's support ticket.
/// </summary>
public sealed record PanelSupportTicketMessage(
    int Id,
    string Text,
    bool IsFromCurrentUser,
    DateTimeOffset? CreatedAt);

/// <summary>
/// Current user's subscription and plan state.
/// </summary>
public sealed record PanelSubscription(
    int? PlanId,
    string? PlanName,
    DateTimeOffset? ExpirationDate,
    long? TrafficLimitBytes)
{
    /// <summary>Traffic usage bucket returned by the panel.</summary>
    public PanelTrafficQuota? Quota { get; init; }

    /// <summary>Indicates whether the current plan can be renewed without purchasing a different plan.</summary>
    public bool? AllowsRenewal { get; init; }

    /// <summary>Indicates whether the current plan is listed as available in the user area.</summary>
    public bool? IsListed { get; init; }
}

/// <summary>
/// Manageable target node or VPS from the panel.
/// </summary>
public sealed record PanelNode(
    string? Id,
    string? Name,
    string? Type,
    IReadOnlyList<string> Tags,
    bool? IsOnline);
