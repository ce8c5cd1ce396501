/*
 * Defines the records exchanged with an account panel service: public configuration, sign-in and
 * registration requests and results, subscription and plan data, order drafts and payments, invite
 * statistics and commission pages. PanelException pairs a PanelErrorKind with optional Chinese and
 * English messages and an optional status code. When a message is missing, LocalizedMessage
 * supplies per-kind default text, so any kind can be shown to a user.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace CalroTor.Core.Services;

/// <summary>
/// Each kind picks its fallback text in DefaultMessage. Rejected has no arm of its own there, so it
/// gets the generic "couldn't complete the request" text.
/// </summary>
public enum PanelErrorKind
{
    InvalidAddress,
    InvalidRequest,
    InvalidResponse,
    SignInRequired,
    Rejected,
    UnsupportedCheckout,
    Unavailable,
    UntrustedResponse,
    ResponseTooLarge
}

public sealed record PanelPublicConfiguration(
    bool Maintenance,
    IReadOnlyList<string> EnabledAuthenticationMethods,
    string PublicKeyPem,
    bool Registration,
    bool PanelPurchaseEnabled);

/// <summary>
/// Holds the same registration, authentication-method and maintenance flags as
/// PanelPublicConfiguration, without the public key or purchase flag.
/// </summary>
public sealed record NativeAuthOptions(
    bool Registration,
    IReadOnlyList<string> EnabledAuthenticationMethods,
    bool Maintenance);

public sealed record NativeAuthResult(
    string Token,
    string? AuthData,
    bool IsAdmin,
    NativeAuthOptions Options);

public sealed record NativeRegistrationRequest(
    string Email,
    string Password,
    string? EmailCode,
    string? ReferralCode,
    bool EmailRequired);

public sealed record NativePasswordResetRequest(
    string Email,
    string EmailCode,
    string Password);

/// <summary>
/// The attribute fixes this property's JSON name as email_code and overrides any naming policy set
/// on the serializer options.
/// </summary>
public sealed record NativeConfirmedRegistrationRequest(
    string Email,
    [property: System.Text.Json.Serialization.JsonPropertyName("email_code")]
    string EmailCode);

public sealed record PanelSubscribeResult(
    string SubscribeUrl,
    string? Email,
    string? PlanName,
    bool? PlanHasExpired,
    decimal? ResetTrafficPriceCents,
    decimal? DeviceLimitPriceCents,
    decimal? WalletBalanceCents);

public sealed record PanelPlanAccessResult(string SubscribeUrl, string PlanName);

public sealed record PanelRenewalReference(int OrderId, string SubscribeUrl, string PlanName);

/// <summary>
/// Only the surcharge property has a fixed JSON name. The other properties follow whatever naming
/// the serializer is configured with.
/// </summary>
public sealed record PanelPlanPeriodResult(
    int PlanId,
    string PlanName,
    string Period,
    decimal PriceCents,
    [property: System.Text.Json.Serialization.JsonPropertyName("cycle_order_surcharge_cents")]
    decimal CycleOrderSurchargeCents);

public sealed record PanelPaymentMethodResult(
    int Identifier,
    string? Name,
    string? PaymentType,
    decimal FixedFeeCents,
    decimal HandlingPercent);

public sealed record PanelOrderDraftResult(
    string TradeNumber,
    int PaymentIdentifier,
    decimal ProductAmountCents,
    decimal WalletUsageCents,
    decimal PaymentFeeCents,
    decimal PayableAmountCents,
    decimal WalletBalanceCents);

public sealed record PanelRecentOrder(
    int Id,
    int? Status,
    int? CommissionStatus,
    string? TradeNumber,
    int? PlanId,
    string? Period,
    decimal? TotalAmountCents,
    decimal? ActualCommissionAmountCents,
    DateTimeOffset? CreatedAt);

/// <summary>
/// HasMore tells the caller whether another page of orders can be requested. PanelCommissionPage
/// uses the same paging flag.
/// </summary>
public sealed record PanelRecentOrders(IReadOnlyList<PanelRecentOrder> Orders, bool HasMore);

public sealed record PanelOrderPaymentResult(
    string? CheckoutUrl,
    bool RequiresManualCompletion,
    bool RequiresDirectCashier);

public sealed record PanelPaymentResult(
    bool Success,
    bool RequiresManualCompletion,
    bool RequiresDirectCashier);

public sealed record PanelInviteStatistics(
    int? InvitedCount,
    decimal? CommissionRatePercent,
    decimal? PendingCommissionCents,
    decimal? AvailableCommissionCents);

public sealed record PanelInviteOverview(
    IReadOnlyList<PanelInviteCode> Codes,
    PanelInviteStatistics Statistics,
    PanelCommissionOptions CommissionOptions);

public sealed record PanelCommissionOptions(
    IReadOnlyList<string> WithdrawalMethods,
    bool WithdrawalsClosed,
    string CurrencyCode);

public sealed record PanelCommissionRecord(
    int Id,
    string OrderNumber,
    decimal OrderAmountCents,
    decimal CommissionAmountCents,
    DateTimeOffset? CreatedAt);

public sealed record PanelCommissionPage(
    IReadOnlyList<PanelCommissionRecord> Records,
    bool HasMore);

public sealed partial class PanelException : Exception
{
    /// <summary>
    /// Either message may be null. LocalizedMessage then falls back to the other language and then
    /// to DefaultMessage.
    /// </summary>
    private readonly string? _chineseMessage;
    private readonly string? _englishMessage;

    public PanelErrorKind Kind { get; }
    /// <summary>
    /// Nullable, so callers must handle errors that carry no status code.
    /// </summary>
    public int? StatusCode { get; }

    /// <summary>
    /// For English, returns the first non-null of the English text, the Chinese text, or the
    /// English default for Kind. For example, Rejected("余额不足") with no English text returns the
    /// Chinese string. InvalidResponse() returns "Couldn't read the service data. Try again later."
    /// Otherwise it returns the base Message, not the private fields.
    /// </summary>
    public string LocalizedMessage(bool english = false) =>
        english ? _englishMessage ?? _chineseMessage ?? DefaultMessage(Kind, true) : Message;

    /// <summary>
    /// Used for errors where the service refused the request. The caller supplies the text, and the
    /// English text is optional.
    /// </summary>
    internal static PanelException Rejected(string message, string? english = null) =>
        new(PanelErrorKind.Rejected, message, english, null);

    /// <summary>
    /// Carries no text of its own, so readers always get DefaultMessage text for InvalidResponse.
    /// </summary>
    internal static PanelException InvalidResponse() => new(PanelErrorKind.InvalidResponse, null, null, null);

    /// <summary>
    /// Any kind without its own arm, currently Rejected, reaches the discard arm and gets the
    /// generic message.
    /// </summary>
    private static string DefaultMessage(PanelErrorKind kind, bool english) => kind switch
    {
        PanelErrorKind.InvalidAddress => english ? "This session can't be used. Sign in again." : "当前登录无法使用，请重新登录。",
        PanelErrorKind.InvalidRequest => english ? "Couldn't send the request. Try again later." : "暂时无法提交请求，请稍后重试。",
        PanelErrorKind.InvalidResponse => english ? "Couldn't read the service data. Try again later." : "暂时无法读取服务数据，请稍后重试。",
        PanelErrorKind.SignInRequired => english ? "Your session has expired. Sign in again." : "登录已过期，请重新登录。",
        PanelErrorKind.UnsupportedCheckout => english ? "Complete payment on the account website." : "请在账户网站完成付款。",
        PanelErrorKind.Unavailable => english ? "Can't connect to the network right now. Try again later." : "暂时无法连接网络，请稍后重试。",
        PanelErrorKind.UntrustedResponse => english ? "Couldn't verify the service response. Try again later." : "无法验证服务响应，请稍后重试。",
        PanelErrorKind.ResponseTooLarge => english ? "The service response exceeds the size limit." : "服务响应超过允许大小。",
        _ => english ? "The service couldn't complete the request. Try again later." : "服务暂时无法完成请求，请稍后重试。"
    };
}
