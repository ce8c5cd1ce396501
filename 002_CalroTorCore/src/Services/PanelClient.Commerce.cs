/*
 * Reads and changes plans, orders, payments, invites, commission, notices and tickets through the
 * same SendAsync path as the account calls. Calls whose total or type sits beside the data
 * (commission pages, notice pages, checkout) use SendWholeAsync and pick data out themselves.
 * Order, Ticket and Status map the panel's records and are shared by several calls, while Form and
 * Invariant build culture-independent form values. A record missing a required id or number throws
 * FormatException, which the send path reports as InvalidResponse; missing optional text becomes
 * "".
 */
using System.Globalization;
using System.Text.Json;

namespace CalroTor.Core.Services;

/// <summary>
/// Plans, orders, payments, invites, commission, notices and tickets, over XBoard's user API.
/// Amounts stay in cents as the panel sends them.
/// </summary>
public sealed partial class PanelClient
{
    /// <summary>
    /// Every path in this part is built on this prefix.
    /// </summary>
    private const string User = "/api/v1/user/";
    // XBoard pages notices five at a time and commission records ten at a time.
    private const int NoticePageSize = 5;
    /// <summary>
    /// These sizes only decide whether another page exists. Notices send the page number alone,
    /// while commission also sends page_size. More pages exist while page times size is below
    /// total: for commission page 2 with total 25, 20 &lt; 25 means more, while page 3 gives 30,
    /// which is not below 25. The long cast keeps that product from overflowing int.
    /// </summary>
    private const int CommissionPageSize = 10;

    /// <summary>
    /// Prices are found by scanning every field of the plan and keeping those whose name
    /// PanelPeriods recognises and whose value reads as a number, so a period priced null is simply
    /// absent. A capacity_limit present but not numeric gives 0 places left; only an absent or null
    /// one means uncapped.
    /// </summary>
    public Task<IReadOnlyList<PanelPlan>> PlansAsync(AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, User + "plan/fetch", session, null, data => List(data, plan => new PanelPlan(
            Int(plan, "id"),
            Text(plan, "name") ?? "",
            Text(plan, "content") ?? "",
            (int?)Number(plan, "transfer_enable"),
            plan.EnumerateObject()
                .Select(field => (Period: PanelPeriods.FromField(field.Name), Price: (int?)Number(plan, field.Name)))
                .Where(price => price.Period is not null && price.Price is not null)
                .ToDictionary(price => price.Period!.Value, price => price.Price!.Value))
        {
            // The places left, or the text "Sold out" once none are; null for an uncapped plan.
            RemainingCapacity = plan.TryGetProperty("capacity_limit", out var capacity) && capacity.ValueKind != JsonValueKind.Null
                ? (int?)Number(plan, "capacity_limit") ?? 0
                : null,
        }), cancellationToken);

    /// <summary>
    /// Without a status filter every order is returned, settled or not.
    /// </summary>
    public Task<IReadOnlyList<PanelOrder>> OrderHistoryAsync(AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, User + "order/fetch", session, null, data => List(data, Order), cancellationToken);

    /// <summary>The orders still waiting for payment (XBoard status 0).</summary>
    public Task<IReadOnlyList<PanelOrder>> PendingOrdersAsync(AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, User + "order/fetch", session, Form(("status", "0")), data => List(data, Order), cancellationToken);

    /// <summary>Creates an order for the plan and period and returns its order number.</summary>
    public Task<string> SaveOrderAsync(int planId, PanelPeriod period, AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, User + "order/save", session, Form(("plan_id", Invariant(planId)), ("period", period.Field())),
            data => data.GetString() is { Length: > 0 } number ? number : throw new FormatException(), cancellationToken);

    /// <summary>
    /// The same Order mapper reads the single object the detail call returns.
    /// </summary>
    public Task<PanelOrder> OrderDetailsAsync(string orderNumber, AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, User + "order/detail", session, Form(("trade_no", orderNumber)), Order, cancellationToken);

    /// <summary>
    /// Unlike Order, this reads the status strictly: data must be a JSON number that fits an int,
    /// so "3" as a string becomes InvalidResponse. Values outside 0 to 4 map to Unknown.
    /// </summary>
    public Task<PanelOrderStatus> OrderStatusAsync(string orderNumber, AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, User + "order/check", session, Form(("trade_no", orderNumber)),
            data => Status(data.GetInt32()), cancellationToken);

    /// <summary>
    /// The answer's data is ignored; only a refusal or a failed send reports anything.
    /// </summary>
    public Task CancelOrderAsync(string orderNumber, AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, User + "order/cancel", session, Form(("trade_no", orderNumber)), cancellationToken);

    /// <summary>
    /// The fixed fee is taken in cents, truncated from whatever number the panel sends. The percent
    /// keeps its fraction; both default to 0.
    /// </summary>
    public Task<IReadOnlyList<PanelPaymentMethod>> PaymentMethodsAsync(AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, User + "order/getPaymentMethod", session, null, data => List(data, method => new PanelPaymentMethod(
            Int(method, "id"),
            Text(method, "name") ?? "",
            (int)(Number(method, "handling_fee_fixed") ?? 0),
            Decimal(method, "handling_fee_percent") ?? 0)), cancellationToken);

    /// <summary>
    /// XBoard answers with a type beside the data: -1 when nothing was due and the balance settled
    /// the order, 1 with the payment provider's page, 0 with a QR code, which only the panel's own
    /// cashier page shows. An answer the client cannot present is UnsupportedCheckout.
    /// </summary>
    public Task<PanelCheckout> CheckoutAsync(string orderNumber, PanelPaymentMethod? method, AccountSession session, CancellationToken cancellationToken)
    {
        // The form must stay mutable so the payment method can be added after it is built.
        var form = Form(("trade_no", orderNumber));
        // With no method the field is left out entirely, which is the case where the balance is
        // expected to cover the order.
        if (method is not null) form["method"] = Invariant(method.Id);
        return SendWholeAsync(HttpMethod.Post, User + "order/checkout", session, form, root =>
        {
            // A checkout answer without data fails with KeyNotFoundException, which becomes
            // InvalidResponse.
            var data = root.GetProperty("data");
            // The arms are tried in order, so types -1 and 0 win whatever the data holds. Data
            // true then means Assisted for any other type, including a missing one, so type 1 with
            // data true is Assisted. Type 1 only gives External when its string is accepted by
            // ConfigurationUrls.Https.
            return (Number(root, "type"), data.ValueKind) switch
            {
                (-1, _) => new PanelCheckout(PanelCheckoutKind.Wallet),
                (0, _) => new PanelCheckout(PanelCheckoutKind.Web, new Uri(WebsiteUrl, "#/order/" + Uri.EscapeDataString(orderNumber))),
                // A method that records the payment for the panel's staff to confirm answers true.
                (_, JsonValueKind.True) => new PanelCheckout(PanelCheckoutKind.Assisted),
                (1, JsonValueKind.String) when ConfigurationUrls.Https(data.GetString()!) is { } page
                    => new PanelCheckout(PanelCheckoutKind.External, page),
                _ => throw new PanelException(PanelErrorKind.UnsupportedCheckout, null, null, null),
            };
        }, cancellationToken);
    }

    /// <summary>
    /// The codes and XBoard's statistics row (invited, commission earned, pending, rate,
    /// available), then the commission options.
    /// </summary>
    public async Task<PanelInviteOverview> InviteOverviewAsync(AccountSession session, CancellationToken cancellationToken)
    {
        // The invite codes and the statistics are read from one answer, before the commission
        // options are asked for.
        var (codes, statistics) = await SendAsync(HttpMethod.Get, User + "invite/fetch", session, null, data =>
        {
            // Entries that are not JSON numbers become null in place, so the positions that At
            // relies on stay aligned.
            var stat = data.GetProperty("stat").EnumerateArray().Select(value => value.ValueKind == JsonValueKind.Number ? value.GetDecimal() : (decimal?)null).ToArray();
            // Indexes past the end give null, so a shorter stat row still reads.
            decimal? At(int index) => index < stat.Length ? stat[index] : null;
            // A code without text fails the whole overview. Each valid code gets a register link
            // on the website, with the code escaped into its fragment.
            return (List(data.GetProperty("codes"), code => Text(code, "code") is { Length: > 0 } text
                    ? new PanelInviteCode(text, Time(code, "created_at"), new Uri(WebsiteUrl, "#/register?code=" + Uri.EscapeDataString(text)))
                    : throw new FormatException()),
                new PanelInviteStatistics((int?)At(0), At(3), At(2), At(4)));
        }, cancellationToken).ConfigureAwait(false);
        // The options are fetched only after the invite call succeeds, and a failure of either
        // call fails the overview.
        return new PanelInviteOverview(codes, statistics, await CommissionOptionsAsync(session, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Nothing is returned; the caller reads the overview again to see the new code.
    /// </summary>
    public Task CreateInviteCodeAsync(AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, User + "invite/save", session, null, cancellationToken);

    /// <summary>One page (from 1) of the commission the account earned.</summary>
    public Task<PanelCommissionPage> CommissionDetailsAsync(int page, AccountSession session, CancellationToken cancellationToken)
        => SendWholeAsync(HttpMethod.Get, User + "invite/details", session, Form(("current", Invariant(page)), ("page_size", Invariant(CommissionPageSize))),
            root => new PanelCommissionPage(
                List(root.GetProperty("data"), record => new PanelCommissionRecord(
                    Int(record, "id"),
                    Text(record, "trade_no") ?? "",
                    Decimal(record, "order_amount") ?? 0,
                    Decimal(record, "get_amount") ?? 0,
                    Time(record, "created_at"))),
                (long)page * CommissionPageSize < (Number(root, "total") ?? 0)),
            cancellationToken);

    /// <summary>
    /// A missing or non-array withdraw_methods list gives no methods. A null entry becomes "",
    /// while a number entry makes GetString throw and so gives InvalidResponse. Withdrawal counts
    /// as open unless withdraw_close says otherwise, and the currency falls back to CNY.
    /// </summary>
    public Task<PanelCommissionOptions> CommissionOptionsAsync(AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, User + "comm/config", session, null, data => new PanelCommissionOptions(
            data.TryGetProperty("withdraw_methods", out var methods) && methods.ValueKind == JsonValueKind.Array
                ? List(methods, method => method.GetString() ?? "")
                : [],
            Flag(data, "withdraw_close") ?? false,
            Text(data, "currency") ?? "CNY"), cancellationToken);

    /// <summary>XBoard takes the withdrawal as a support ticket for its staff.</summary>
    public Task RequestCommissionWithdrawalAsync(string method, string account, AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, User + "ticket/withdraw", session, Form(("withdraw_method", method), ("withdraw_account", account)), cancellationToken);

    /// <summary>
    /// The amount is in cents, matching how the panel sends commission amounts.
    /// </summary>
    public Task TransferCommissionAsync(int amountCents, AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, User + "transfer", session, Form(("transfer_amount", Invariant(amountCents))), cancellationToken);

    /// <summary>One page (from 1) of the notices.</summary>
    public Task<PanelAnnouncementPage> AnnouncementsAsync(AccountSession session, int page, CancellationToken cancellationToken)
        => SendWholeAsync(HttpMethod.Get, User + "notice/fetch", session, Form(("current", Invariant(page))), root => new PanelAnnouncementPage(
                List(root.GetProperty("data"), notice => new PanelAnnouncement(
                    Int(notice, "id"),
                    Text(notice, "title") ?? "",
                    Text(notice, "content") ?? "",
                    Time(notice, "created_at"))),
                (long)page * NoticePageSize < (Number(root, "total") ?? 0)),
            cancellationToken);

    /// <summary>
    /// The list call returns tickets without their messages.
    /// </summary>
    public Task<IReadOnlyList<PanelSupportTicket>> SupportTicketsAsync(AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, User + "ticket/fetch", session, null, data => List(data, Ticket), cancellationToken);

    /// <summary>
    /// The same path with an id returns one ticket plus its message array. A missing message field
    /// becomes InvalidResponse rather than an empty thread.
    /// </summary>
    public Task<PanelSupportTicketDetail> SupportTicketAsync(int id, AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, User + "ticket/fetch", session, Form(("id", Invariant(id))), data => new PanelSupportTicketDetail(
            Ticket(data),
            List(data.GetProperty("message"), message => new PanelSupportTicketMessage(
                Int(message, "id"),
                Text(message, "message") ?? "",
                Flag(message, "is_me") ?? false,
                Time(message, "created_at")))), cancellationToken);

    /// <summary>
    /// The level is sent as its invariant digits.
    /// </summary>
    public Task SubmitSupportTicketAsync(string subject, string message, int level, AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, User + "ticket/save", session, Form(("subject", subject), ("level", Invariant(level)), ("message", message)), cancellationToken);

    /// <summary>
    /// A reply needs only the ticket id and text; the answer's data is discarded.
    /// </summary>
    public Task ReplyToSupportTicketAsync(int id, string message, AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, User + "ticket/reply", session, Form(("id", Invariant(id)), ("message", message)), cancellationToken);

    /// <summary>
    /// Closing sends only the id; the answer's data is discarded.
    /// </summary>
    public Task CloseSupportTicketAsync(int id, AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, User + "ticket/close", session, Form(("id", Invariant(id))), cancellationToken);

    /// <summary>XBoard's order status: 0 unpaid, 1 being opened, 2 cancelled, 3 completed, 4 settled by credit.</summary>
    private static PanelOrderStatus Status(int status) => status switch
    {
        0 => PanelOrderStatus.Pending,
        1 => PanelOrderStatus.Processing,
        2 => PanelOrderStatus.Cancelled,
        3 => PanelOrderStatus.Paid,
        4 => PanelOrderStatus.Credit,
        _ => PanelOrderStatus.Unknown,
    };

    /// <summary>total_amount is what is still due once the balance was applied.</summary>
    private static PanelOrder Order(JsonElement order) => new(
        Text(order, "trade_no") ?? throw new FormatException(),
        order.TryGetProperty("plan", out var plan) && plan.ValueKind == JsonValueKind.Object ? Text(plan, "name") : null,
        Text(order, "period") is { } period ? PanelPeriods.FromField(period) : null,
        (int)(Number(order, "total_amount") ?? 0),
        (int)(Number(order, "balance_amount") ?? 0),
        Status((int)(Number(order, "status") ?? -1)),
        Time(order, "created_at"));

    /// <summary>
    /// XBoard's ticket status is 0 open or 1 closed; its reply_status is 0 once support answered
    /// last. An answered ticket stays open to the user's reply and to closing.
    /// </summary>
    private static PanelSupportTicket Ticket(JsonElement ticket)
    {
        // A missing status compares unequal to 1, so it reads as not closed. A status sent as "1"
        // still counts as closed.
        var closed = Number(ticket, "status") == 1;
        // Closed wins over answered, and a missing reply_status leaves an open ticket as Open.
        var status = closed ? PanelSupportTicketStatus.Closed
            : Number(ticket, "reply_status") == 0 ? PanelSupportTicketStatus.Answered
            : PanelSupportTicketStatus.Open;
        // The id is required; subject defaults to "" and either time may be null.
        return new PanelSupportTicket(Int(ticket, "id"), Text(ticket, "subject") ?? "",
            status, Time(ticket, "created_at"), Time(ticket, "updated_at"));
    }

    /// <summary>
    /// A value that is not an array throws InvalidOperationException. ToArray runs the mapping at
    /// once, inside SendWholeAsync's try, so a bad element is reported as InvalidResponse instead
    /// of failing later when the list is read.
    /// </summary>
    private static IReadOnlyList<T> List<T>(JsonElement array, Func<JsonElement, T> map)
        => array.EnumerateArray().Select(map).ToArray();

    /// <summary>
    /// Field names must be distinct, since ToDictionary throws ArgumentException on a repeat. The
    /// result is a mutable Dictionary so callers can add optional fields.
    /// </summary>
    private static Dictionary<string, string> Form(params (string Name, string Value)[] fields)
        => fields.ToDictionary(field => field.Name, field => field.Value);

    /// <summary>
    /// The invariant culture keeps the digits free of any local grouping or digit forms.
    /// </summary>
    private static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing or unreadable number is a FormatException, so a record without its id fails the
    /// whole call as InvalidResponse.
    /// </summary>
    private static int Int(JsonElement item, string name) => (int)(Number(item, name) ?? throw new FormatException());

    /// <summary>XBoard's times are Unix seconds.</summary>
    private static DateTimeOffset? Time(JsonElement item, string name)
        => Number(item, name) is { } seconds ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
}
