// Stand-in for the XBoard panel's notices and support tickets (its user notice and ticket APIs):
// notices served five to a page, and tickets with messages from both sides. A test's own
// ReplyAsSupport call plays the panel's staff answering a ticket.
namespace CalroTor.Stubs;

public sealed partial class StandInServer
{
    private const int NoticePageSize = 5;

    // Seven shown notices and one hidden one, so that the list runs to a second page.
    private readonly List<(int Id, string Title, string Content, bool Show, DateTimeOffset CreatedAt)> notices =
        [.. Enumerable.Range(1, 8).Select(id => (id, $"Notice {id}", $"<p>Details of notice {id}.</p>", id != 4, DateTimeOffset.UtcNow.AddDays(id - 8)))];
    private readonly List<StandInTicket> tickets = [];
    private int messageCount;

    /// <summary>XBoard's ticket: status 0 open or 1 closed, reply_status 0 once staff answered last.</summary>
    private sealed class StandInTicket(int id, PanelAccount account, string subject, int level)
    {
        public int Id { get; } = id;
        public PanelAccount Account { get; } = account;
        public string Subject { get; } = subject;
        public int Level { get; } = level;
        public int Status { get; set; }
        public int ReplyStatus => Messages[^1].FromUser ? 1 : 0;
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset UpdatedAt => Messages[^1].CreatedAt;
        public List<(int Id, bool FromUser, string Text, DateTimeOffset CreatedAt)> Messages { get; } = [];
    }

    /// <summary>Test call: the panel's staff answer the ticket, which reopens it as XBoard does.</summary>
    public void ReplyAsSupport(int ticketId, string message)
    {
        lock (PanelLock)
        {
            var ticket = tickets.Single(candidate => candidate.Id == ticketId);
            AddMessage(ticket, false, message);
            ticket.Status = 0;
        }
    }

    private void MapSupport()
    {
        MapUser("GET", "/api/v1/user/notice/fetch", call => Page(call, NoticePageSize, notices
            .Where(notice => notice.Show).OrderByDescending(notice => notice.Id).Select(notice => new
            {
                id = notice.Id, title = notice.Title, content = notice.Content, show = true,
                created_at = notice.CreatedAt.ToUnixTimeSeconds(),
            }).ToList()));
        MapUser("GET", "/api/v1/user/ticket/fetch", call =>
        {
            if (call.Optional("id") is not { } id)
                return tickets.Where(ticket => ticket.Account == call.User).OrderByDescending(ticket => ticket.Id).Select(ticket => TicketView(ticket, false)).ToArray();
            return TicketView(FindTicket(call, id), true);
        });
        MapUser("POST", "/api/v1/user/ticket/save", call =>
        {
            if (tickets.Any(ticket => ticket.Account == call.User && ticket.Status == 0)) throw new PanelRefusal(400, "存在未关闭的工单");
            OpenTicket(call.User, call.Required("subject"), Integer(call, "level"), call.Required("message"));
            return true;
        });
        MapUser("POST", "/api/v1/user/ticket/reply", call =>
        {
            var ticket = FindTicket(call, call.Required("id"));
            var message = call.Required("message");
            if (message.Length == 0) throw new PanelRefusal(400, "Message cannot be empty");
            if (ticket.Status != 0) throw new PanelRefusal(400, "The ticket is closed and cannot be replied");
            if (ticket.Messages[^1].FromUser) throw new PanelRefusal(400, "Please wait for the technical enginneer to reply");
            AddMessage(ticket, true, message);
            return true;
        });
        MapUser("POST", "/api/v1/user/ticket/close", call =>
        {
            FindTicket(call, call.Required("id")).Status = 1;
            return true;
        });
    }

    private void OpenTicket(PanelAccount account, string subject, int level, string message)
    {
        var ticket = new StandInTicket(tickets.Count + 1, account, subject, level);
        tickets.Add(ticket);
        AddMessage(ticket, true, message);
    }

    private void AddMessage(StandInTicket ticket, bool fromUser, string text)
        => ticket.Messages.Add((++messageCount, fromUser, text, DateTimeOffset.UtcNow));

    private StandInTicket FindTicket(PanelCall call, string id)
        => tickets.FirstOrDefault(ticket => ticket.Account == call.User && ticket.Id.ToString() == id)
            ?? throw new PanelRefusal(400, "Ticket does not exist");

    private static object TicketView(StandInTicket ticket, bool withMessages) => new
    {
        id = ticket.Id, level = ticket.Level, reply_status = ticket.ReplyStatus, status = ticket.Status, subject = ticket.Subject,
        message = withMessages
            ? ticket.Messages.Select(message => new { id = message.Id, is_me = message.FromUser, message = message.Text, created_at = message.CreatedAt.ToUnixTimeSeconds() }).ToArray()
            : null,
        created_at = ticket.CreatedAt.ToUnixTimeSeconds(), updated_at = ticket.UpdatedAt.ToUnixTimeSeconds(),
    };
}
