/*
 * Covers PanelClient's commerce calls on the collection's shared StandInServer: plans, orders and
 * checkout, order status and history, invite codes and commission, announcements, and support
 * tickets. Each test starts from a new signed-in account, made by the SignedInAsync of a
 * PanelAccountTests built over the same fixture. Payment and support replies happen on the server
 * side, through MarkOrderPaid and ReplyAsSupport. So each test alternates client calls with server
 * actions in the order a purchase or a ticket goes, and asserts the state after each step.
 */
using CalroTor.Core.Services;
using CalroTor.Stubs;

namespace CalroTor.Core.Tests;

/// <summary>The store, order, invite, notice and ticket jobs through PanelClient and its gateway.</summary>
[Collection(StandInCollection.Name)]
public sealed class PanelCommerceTests(StandIn standIn)
{
    /// <summary>
    /// This instance exists only to reuse SignedInAsync, and it shares the fixture passed to this
    /// class.
    /// </summary>
    private readonly PanelAccountTests accounts = new(standIn);
    private StandInServer Server => standIn.Server;

    [Fact]
    public async Task PlansWithPricesPerPeriodAndCapacity()
    {
        var (client, session, _) = await accounts.SignedInAsync();
        var plans = await client.PlansAsync(session, default);
        var basic = plans.Single(plan => plan.Id == 1);
        // Plan 1 has no capacity cap (null) and a price for every PanelPeriod, including
        // ResetTraffic; the later tests rely on these figures, such as 1500 for a month.
        Assert.Equal(("Basic", 100, (int?)null), (basic.Name, basic.TransferGb, basic.RemainingCapacity));
        Assert.Equal(new Dictionary<PanelPeriod, int> { [PanelPeriod.Month] = 1500, [PanelPeriod.Quarter] = 4200, [PanelPeriod.Year] = 15000, [PanelPeriod.ResetTraffic] = 500 },
            basic.Prices);
        // Plan 2's remaining capacity is checked as a range because other tests on the shared
        // server also order plan 2.
        Assert.InRange(plans.Single(plan => plan.Id == 2).RemainingCapacity!.Value, 1, 100);
    }

    [Fact]
    public async Task OrderStaysPendingUntilPaidThenProfileDelivered()
    {
        var (client, session, _) = await accounts.SignedInAsync();
        // SaveOrderAsync returns the order number that every later order call takes.
        var number = await client.SaveOrderAsync(1, PanelPeriod.Month, session, default);
        var order = await client.OrderDetailsAsync(number, session, default);
        // A new order starts Pending, with the full month price of 1500 due.
        Assert.Equal(("Basic", PanelPeriod.Month, 1500, PanelOrderStatus.Pending), (order.PlanName, order.Period, order.AmountDue, order.Status));
        var methods = await client.PaymentMethodsAsync(session, default);
        // methods[1] has a fixed fee of 30 and a 2.5 percent fee; the list order matters because
        // the checkouts below pick methods by index.
        Assert.Equal((30, 2.5m), (methods[1].FixedFee, methods[1].PercentageFee));
        // The QR-code method is paid on the website's cashier page, the other on the provider's.
        var web = await client.CheckoutAsync(number, methods[0], session, default);
        Assert.Equal((PanelCheckoutKind.Web, "#/order/" + number), (web.Kind, web.Url!.Fragment));
        var external = await client.CheckoutAsync(number, methods[1], session, default);
        Assert.Equal((PanelCheckoutKind.External, Server.BaseUrl.Authority), (external.Kind, external.Url!.Authority));
        // Starting a checkout does not pay the order: it stays Pending, and the profile is still
        // withheld.
        Assert.Equal(PanelOrderStatus.Pending, await client.OrderStatusAsync(number, session, default));
        Assert.Null(await client.ProxyProfileAsync(session, null, plan => plan?.PlanId is not null, default));

        // Only the server marking the order paid moves it to Paid and lets ProxyProfileAsync
        // return a profile, so the purchase is what activates the plan.
        Server.MarkOrderPaid(number);
        Assert.Equal(PanelOrderStatus.Paid, await client.OrderStatusAsync(number, session, default));
        Assert.NotNull(await client.ProxyProfileAsync(session, null, plan => plan?.PlanId is not null, default));
    }

    [Fact]
    public async Task PendingOrderCancelledAndHistoryListed()
    {
        var (client, session, _) = await accounts.SignedInAsync();
        // The year of plan 2 is the only pending order; cancelling it sets its status to
        // Cancelled.
        var first = await client.SaveOrderAsync(2, PanelPeriod.Year, session, default);
        Assert.Equal(first, Assert.Single(await client.PendingOrdersAsync(session, default)).OrderNumber);
        await client.CancelOrderAsync(first, session, default);
        Assert.Equal(PanelOrderStatus.Cancelled, await client.OrderStatusAsync(first, session, default));

        var second = await client.SaveOrderAsync(1, PanelPeriod.Quarter, session, default);
        await client.CheckoutAsync(second, (await client.PaymentMethodsAsync(session, default))[1], session, default);
        Server.MarkOrderPaid(second);

        var history = await client.OrderHistoryAsync(session, default);
        // History lists the orders newest first, with the paid second order ahead of the cancelled
        // first, and nothing is left pending.
        Assert.Equal([(second, PanelOrderStatus.Paid), (first, PanelOrderStatus.Cancelled)], history.Select(order => (order.OrderNumber, order.Status)));
        Assert.Empty(await client.PendingOrdersAsync(session, default));
    }

    [Fact]
    public async Task InviteCommissionTransferAndWithdrawal()
    {
        var (client, session, _) = await accounts.SignedInAsync();
        await client.CreateInviteCodeAsync(session, default);
        // One code was created, and the overview lists exactly that code; its share URL's fragment
        // ends with code= and the code.
        var code = Assert.Single((await client.InviteOverviewAsync(session, default)).Codes);
        Assert.EndsWith("code=" + code.Code, code.ShareUrl!.Fragment);

        // A friend registers with the code and buys a year of Premium.
        var friend = $"{Guid.NewGuid():N}@example.com";
        await client.SendEmailCodeAsync(friend, null, default);
        // Registering with the code ties the friend to this account, so the friend's paid year of
        // plan 2 earns this account commission.
        var friendSession = await client.RegisterAsync(friend, "password1", Server.EmailCode(friend)!, code.Code, null, default);
        var bought = await client.SaveOrderAsync(2, PanelPeriod.Year, friendSession, default);
        Server.MarkOrderPaid(bought);

        var overview = await client.InviteOverviewAsync(session, default);
        // A year of plan 2 costs 30000; at the 10 percent rate the commission is 30000 × 10 / 100
        // = 3000, all of it available.
        Assert.Equal((1, 10m, 3000m), (overview.Statistics.InvitedCount, overview.Statistics.CommissionRatePercent, overview.Statistics.AvailableCommissionCents));
        Assert.Equal(["支付宝", "USDT"], overview.CommissionOptions.WithdrawalMethods);
        var page = await client.CommissionDetailsAsync(1, session, default);
        // Page 1 of commission details holds the single record, for the friend's order, and no
        // further page follows.
        Assert.Equal((bought, 30000m, 3000m), (page.Records.Single().OrderNumber, page.Records[0].OrderAmountCents, page.Records[0].CommissionAmountCents));
        Assert.False(page.HasMore);

        // Transferring 2000 leaves 3000 − 2000 = 1000 available.
        await client.TransferCommissionAsync(2000, session, default);
        Assert.Equal(1000m, (await client.InviteOverviewAsync(session, default)).Statistics.AvailableCommissionCents);
        // The method is one of the WithdrawalMethods strings listed in the overview, followed by
        // the account to pay.
        await client.RequestCommissionWithdrawalAsync("USDT", "T-wallet", session, default);

        // The balance pays first; with nothing left due the checkout needs no method.
        var number = await client.SaveOrderAsync(1, PanelPeriod.Month, session, default);
        var order = await client.OrderDetailsAsync(number, session, default);
        // A month of plan 1 costs 1500, which the 2000 transferred covers, so 1500 is applied and
        // 0 remains due.
        Assert.Equal((1500, 0), (order.BalanceApplied, order.AmountDue));
        Assert.Equal(PanelCheckoutKind.Wallet, (await client.CheckoutAsync(number, null, session, default)).Kind);
    }

    [Fact]
    public async Task NoticesPaged()
    {
        var (client, session, _) = await accounts.SignedInAsync();
        var first = await client.AnnouncementsAsync(session, 1, default);
        // Page 1 holds five announcements, highest id first, and says more follow; id 4 appears on
        // neither page.
        Assert.Equal([8, 7, 6, 5, 3], first.Announcements.Select(notice => notice.Id));
        Assert.True(first.HasMore);
        var second = await client.AnnouncementsAsync(session, 2, default);
        // Page 2 holds the remaining two and ends the list.
        Assert.Equal([2, 1], second.Announcements.Select(notice => notice.Id));
        Assert.False(second.HasMore);
    }

    [Fact]
    public async Task TicketSubmittedOpenedRepliedAndClosed()
    {
        var (client, session, _) = await accounts.SignedInAsync();
        await client.SubmitSupportTicketAsync("Can't connect", "Every node times out.", 0, session, default);
        // The submitted ticket is the account's only one, and it starts Open.
        var ticket = Assert.Single(await client.SupportTicketsAsync(session, default));
        Assert.Equal(("Can't connect", PanelSupportTicketStatus.Open), (ticket.Subject, ticket.Status));
        // The user waits for support before writing again.
        var detail = await client.SupportTicketAsync(ticket.Id, session, default);
        // The single message is marked as the user's own.
        Assert.Equal((true, false), (detail.Messages.Single().IsFromCurrentUser, detail.CanReply));

        Server.ReplyAsSupport(ticket.Id, "Try another node.");
        detail = await client.SupportTicketAsync(ticket.Id, session, default);
        // A support reply sets the status to Answered, marks the last reply as support's, and
        // turns CanReply on.
        Assert.Equal((PanelSupportTicketStatus.Answered, true, true), (detail.Ticket.Status, detail.Ticket.LastReplyIsFromSupport, detail.CanReply));
        await client.ReplyToSupportTicketAsync(ticket.Id, "That works, thanks.", session, default);
        // The user's reply turns the status back to Open.
        Assert.Equal(PanelSupportTicketStatus.Open, (await client.SupportTicketAsync(ticket.Id, session, default)).Ticket.Status);

        await client.CloseSupportTicketAsync(ticket.Id, session, default);
        detail = await client.SupportTicketAsync(ticket.Id, session, default);
        // After closing, CanClose is false and the thread holds three messages: the opening one,
        // support's reply and the user's reply.
        Assert.Equal((PanelSupportTicketStatus.Closed, false, 3), (detail.Ticket.Status, detail.CanClose, detail.Messages.Count));
    }
}
