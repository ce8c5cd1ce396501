/*
 * Records for payment methods, checkout results and orders; fees default to zero, and plan, period
 * and time may be null.
 */
namespace CalroTor.Core.Services;

public sealed record PanelPaymentMethod(int Id, string Name, int FixedFee = 0, decimal PercentageFee = 0m);

public sealed record PanelCheckout(PanelCheckoutKind Kind, Uri? Url = null);

public sealed record PanelOrder(
    string OrderNumber,
    string? PlanName,
    PanelPeriod? Period,
    int AmountDue,
    int BalanceApplied,
    PanelOrderStatus Status,
    DateTimeOffset? CreatedAt);
