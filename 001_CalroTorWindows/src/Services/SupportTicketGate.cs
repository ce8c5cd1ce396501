using CalroTor.Core.Services;

namespace CalroTor.Windows.Services;

/// <summary>
/// The ticket requests of one signed-in account, handed out by a passed scope check. A write whose
/// answer never arrived, or could not be read, may still have been applied by the panel, so it
/// ends in TicketOutcomeUncertainException; a refusal or an expired session stays as it is.
/// </summary>
internal sealed class SupportTicketGate(PanelClient client, AccountSession session, SupportTicketMonitor monitor,
    Func<string, string, string> localize)
{
    /// <summary>
    /// The account still holds, so a stopped request came from the dialog itself or from the app
    /// ending: the dialog is closed. For a request still running or another client nothing is
    /// done, and the caller shows scopeChangedMessage instead.
    /// </summary>
    public Task<bool> ClearAccountAsync(PanelClient activeClient, Action close, Func<string> scopeChangedMessage,
        CancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested || !ReferenceEquals(activeClient, client)) return Task.FromResult(false);
        close();
        return Task.FromResult(true);
    }

    /// <summary>
    /// The panel answers a new ticket without its number, so the list is read again and the newest
    /// ticket with this subject is the one created.
    /// </summary>
    public Task<PanelSupportTicket> CreateTicketAsync(string subject, string message, CancellationToken cancellationToken) => Write(async () =>
    {
        await client.SubmitSupportTicketAsync(subject, message, 0, session, cancellationToken);
        var tickets = await client.SupportTicketsAsync(session, cancellationToken);
        return tickets.Where(ticket => ticket.Subject == subject).MaxBy(ticket => ticket.Id)
            ?? throw new TicketOutcomeUncertainException(new InvalidOperationException("The new ticket is not listed."));
    });

    public Task<PanelSupportTicketDetail> GetTicketAsync(int id, CancellationToken cancellationToken)
        => client.SupportTicketAsync(id, session, cancellationToken);

    public Task MarkTicketRepliesSeenAsync(PanelSupportTicketDetail detail, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        monitor.MarkRead(detail, client, session);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Closes the ticket and reads it again. The panel has no request that reopens a ticket, so any
    /// other status is refused.
    /// </summary>
    public Task<PanelSupportTicketDetail> ResolveTicketAsync(PanelSupportTicket ticket, PanelSupportTicketStatus status,
        CancellationToken cancellationToken)
    {
        if (status != PanelSupportTicketStatus.Closed)
            return Task.FromException<PanelSupportTicketDetail>(new InvalidOperationException(localize(
                "已关闭的工单无法重新打开，请提交新工单。", "A closed ticket can't be reopened. Submit a new ticket instead.")));
        return Write(async () =>
        {
            await client.CloseSupportTicketAsync(ticket.Id, session, cancellationToken);
            return await client.SupportTicketAsync(ticket.Id, session, cancellationToken);
        });
    }

    public Task<PanelSupportTicketDetail> AddTicketReplyAsync(PanelSupportTicket ticket, string message,
        CancellationToken cancellationToken) => Write(async () =>
    {
        await client.ReplyToSupportTicketAsync(ticket.Id, message, session, cancellationToken);
        return await client.SupportTicketAsync(ticket.Id, session, cancellationToken);
    });

    private static async Task<T> Write<T>(Func<Task<T>> request)
    {
        try
        {
            return await request();
        }
        catch (PanelException exception) when (OutcomeUncertain(exception))
        {
            throw new TicketOutcomeUncertainException(exception);
        }
    }

    /// <summary>
    /// True when a write got no answer, or one that could not be read, so the panel may still
    /// have applied it.
    /// </summary>
    internal static bool OutcomeUncertain(PanelException exception) => exception.Kind is PanelErrorKind.Unavailable
        or PanelErrorKind.InvalidResponse or PanelErrorKind.UntrustedResponse or PanelErrorKind.ResponseTooLarge;
}
