namespace CalroTor.Core.Services;

// SKELETON: signatures only, filled by the panel issue (part 2). Bodies that throw
// NotImplementedException must all be replaced.
public sealed partial class PanelClient
{
    public Task<IReadOnlyList<PanelPlan>> PlansAsync(AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<IReadOnlyList<PanelOrder>> OrderHistoryAsync(AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<IReadOnlyList<PanelOrder>> PendingOrdersAsync(AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    /// <summary>Creates an order for the plan and period and returns its order number.</summary>
    public Task<string> SaveOrderAsync(int planId, PanelPeriod period, AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<PanelOrder> OrderDetailsAsync(string orderNumber, AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<PanelOrderStatus> OrderStatusAsync(string orderNumber, AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task CancelOrderAsync(string orderNumber, AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<IReadOnlyList<PanelPaymentMethod>> PaymentMethodsAsync(AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<PanelCheckout> CheckoutAsync(string orderNumber, PanelPaymentMethod? method, AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<PanelInviteOverview> InviteOverviewAsync(AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task CreateInviteCodeAsync(AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<PanelCommissionPage> CommissionDetailsAsync(int page, AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<PanelCommissionOptions> CommissionOptionsAsync(AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task RequestCommissionWithdrawalAsync(string method, string account, AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task TransferCommissionAsync(int amountCents, AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<PanelAnnouncementPage> AnnouncementsAsync(AccountSession session, int page, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<IReadOnlyList<PanelSupportTicket>> SupportTicketsAsync(AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task<PanelSupportTicketDetail> SupportTicketAsync(int id, AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task SubmitSupportTicketAsync(string subject, string message, int level, AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task ReplyToSupportTicketAsync(int id, string message, AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
    public Task CloseSupportTicketAsync(int id, AccountSession session, CancellationToken cancellationToken) => throw new NotImplementedException();
}
