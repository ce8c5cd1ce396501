/*
 * Calls the panel's user API through the encrypted gateway and turns each answer into the client's
 * own records. Every public call builds a path and form and hands them to SendAsync, which passes
 * through SendWholeAsync to SendRawAsync and then to the gateway. SendRawAsync maps the HTTP
 * status to a PanelException kind. SendWholeAsync parses the JSON, spots refusals that still
 * answer 200, and wraps any read failure as InvalidResponse. A sign-in call returns an
 * AccountSession built from auth_data, and later calls pass that session's Authorization. Text,
 * Number, Decimal and Flag read loosely typed fields and give null when a field is missing or of
 * another kind.
 */
using System.Globalization;
using System.Text.Json;

namespace CalroTor.Core.Services;

/// <summary>
/// The XBoard panel's user API, spoken through the encrypted gateway. Every failure surfaces as a
/// <see cref="PanelException"/>; cancellation by the caller stays an OperationCanceledException.
/// </summary>
public sealed partial class PanelClient
{
    /// <summary>
    /// Every request of both parts of this class goes through this one gateway.
    /// </summary>
    private readonly EncryptedGateway gateway;

    internal PanelClient(EncryptedGateway gateway, Uri websiteUrl)
    {
        this.gateway = gateway;
        WebsiteUrl = websiteUrl;
    }

    /// <summary>The origin of the first gateway listed, the same whichever one answers.</summary>
    public Uri GatewayOrigin => gateway.Origin;
    public Uri WebsiteUrl { get; }

    /// <summary>
    /// Only leading and trailing white space is removed; line breaks inside the text stay.
    /// </summary>
    public static string TrimSupportTicketText(string value) => value.Trim();

    /// <summary>A dead or expired token throws PanelException with SignInRequired.</summary>
    public Task ValidateSessionAsync(AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, "/api/v1/user/info", session, null, cancellationToken);

    /// <summary>
    /// The session keeps the e-mail exactly as the caller typed it, whatever case the panel matches
    /// it in.
    /// </summary>
    public Task<AccountSession> LoginAsync(string email, string password, CancellationToken cancellationToken)
        => SignInAsync(email, "/api/v1/passport/auth/login",
            new Dictionary<string, string> { ["email"] = email, ["password"] = password }, cancellationToken);

    /// <summary>
    /// Registration signs straight in: a successful answer carries auth_data just as login does, so
    /// it yields a session.
    /// </summary>
    public Task<AccountSession> RegisterAsync(string email, string password, string emailCode, string inviteCode, string? captcha, CancellationToken cancellationToken)
    {
        var form = new Dictionary<string, string> { ["email"] = email, ["password"] = password, ["email_code"] = emailCode };
        // An empty invite code is left out of the form rather than sent blank.
        if (inviteCode.Length > 0) form["invite_code"] = inviteCode;
        // Only a null captcha is omitted; an empty string is still sent as recaptcha_data.
        if (captcha is not null) form["recaptcha_data"] = captcha;
        return SignInAsync(email, "/api/v1/passport/auth/register", form, cancellationToken);
    }

    /// <summary>
    /// No session is sent and the answer's data is discarded, so success shows only as the absence
    /// of an exception.
    /// </summary>
    public Task ResetPasswordAsync(string email, string password, string emailCode, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "/api/v1/passport/auth/forget", null,
            new Dictionary<string, string> { ["email"] = email, ["password"] = password, ["email_code"] = emailCode }, cancellationToken);

    public Task SendEmailCodeAsync(string email, string? captcha, CancellationToken cancellationToken)
    {
        var form = new Dictionary<string, string> { ["email"] = email };
        if (captcha is not null) form["recaptcha_data"] = captcha;
        return SendAsync(HttpMethod.Post, "/api/v1/passport/comm/sendEmailVerify", null, form, cancellationToken);
    }

    /// <summary>
    /// Missing or unreadable flags count as false, a missing site key as "", and a tos_url that is
    /// not a JSON string as no terms link. A flag sent as the string "1" still reads true through
    /// Flag.
    /// </summary>
    public Task<PanelRegistrationRequirements> RegistrationRequirementsAsync(CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, EncryptedGateway.ConfigurationPath, null, null, data => new PanelRegistrationRequirements(
            Flag(data, "is_email_verify") ?? false,
            Flag(data, "is_invite_force") ?? false,
            Flag(data, "is_recaptcha") ?? false,
            Text(data, "recaptcha_site_key") ?? "",
            Text(data, "tos_url") is { } terms ? ConfigurationUrls.Https(terms) : null), cancellationToken);

    /// <summary>
    /// A link that signs the session in on the website. Opened directly (no proxy running), it
    /// is moved onto the website's own origin, the one a browser reaches without the proxy.
    /// </summary>
    public Task<Uri> QuickWebsiteUrlAsync(AccountSession session, bool direct, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "/api/v1/user/getQuickLoginUrl", session,
            new Dictionary<string, string> { ["redirect"] = "dashboard" }, data =>
            {
                // Data that is a number or object makes GetString throw InvalidOperationException,
                // which SendWholeAsync turns into InvalidResponse; JSON null reaches Https as "".
                var link = ConfigurationUrls.Https(data.GetString() ?? "") ?? throw PanelException.InvalidResponse();
                // Only scheme, host and port are swapped, so the path, query and fragment that
                // carry the sign-in token stay as the panel gave them.
                return direct
                    ? new UriBuilder(link) { Scheme = WebsiteUrl.Scheme, Host = WebsiteUrl.Host, Port = WebsiteUrl.Port }.Uri
                    : link;
            }, cancellationToken);

    /// <summary>
    /// The subscribe token read beside the subscription is dropped here; only ProxyProfileAsync
    /// uses it.
    /// </summary>
    public async Task<PanelSubscription> SubscriptionAsync(AccountSession session, CancellationToken cancellationToken)
        => (await ReadSubscriptionAsync(session, cancellationToken).ConfigureAwait(false)).Subscription;

    /// <summary>
    /// Reads the subscription, reports it, and fetches the profile (Clash Meta YAML) only when
    /// <paramref name="needsTicket"/> allows it for that plan; otherwise returns null.
    /// </summary>
    public async Task<byte[]?> ProxyProfileAsync(AccountSession session, Action? onTicketReceived, Func<PanelSubscription?, bool> needsTicket, CancellationToken cancellationToken)
    {
        // The subscription is read first so that needsTicket can decide on the plan before any
        // profile is requested.
        var (subscription, token) = await ReadSubscriptionAsync(session, cancellationToken).ConfigureAwait(false);
        // The callback fires once the subscription has arrived, even when no profile is fetched
        // afterwards.
        onTicketReceived?.Invoke();
        if (!needsTicket(subscription))
            return null;
        // A missing token only matters when the profile is wanted. The body comes back from
        // SendRawAsync as raw bytes (YAML), never parsed as JSON.
        return await SendRawAsync(HttpMethod.Get, "/api/v1/client/subscribe?flag=meta&token="
            + Uri.EscapeDataString(token ?? throw PanelException.InvalidResponse()),
            null, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An id of any JSON kind becomes its text, so 5 gives "5". Tags that are not an array give an
    /// empty list, and a missing is_online stays null rather than false.
    /// </summary>
    public Task<IReadOnlyList<PanelNode>> NodesAsync(AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, "/api/v1/user/server/fetch", session, null, data => List(data, node => new PanelNode(
            node.TryGetProperty("id", out var id) ? id.ToString() : null,
            Text(node, "name"),
            Text(node, "type"),
            node.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Array
                ? List(tags, tag => tag.ToString())
                : [],
            Flag(node, "is_online"))), cancellationToken);

    /// <summary>
    /// Upload and download missing from the answer count as 0, as does a missing transfer_enable in
    /// the quota.
    /// </summary>
    public async Task<PanelTrafficQuota> TrafficQuotaAsync(AccountSession session, CancellationToken cancellationToken)
        => (await SubscriptionAsync(session, cancellationToken).ConfigureAwait(false)).Quota ?? throw PanelException.InvalidResponse();

    /// <summary>
    /// One record without a readable record_at fails the whole list. Missing u or d count as 0. A
    /// server_rate sent as the string "1.5" parses invariantly to 1.5, and a missing rate stays
    /// null.
    /// </summary>
    public Task<IReadOnlyList<PanelTrafficRecord>> TrafficRecordsAsync(AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, "/api/v1/user/stat/getTrafficLog", session, null, data => List(data, record => new PanelTrafficRecord(
            Time(record, "record_at") ?? throw PanelException.InvalidResponse(),
            Number(record, "u") ?? 0,
            Number(record, "d") ?? 0,
            Decimal(record, "server_rate"))), cancellationToken);

    /// <summary>
    /// Shared by SubscriptionAsync, TrafficQuotaAsync and ProxyProfileAsync, so all three read the
    /// same fields the same way.
    /// </summary>
    private Task<(PanelSubscription Subscription, string? Token)> ReadSubscriptionAsync(AccountSession session, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, "/api/v1/user/getSubscribe", session, null, data =>
        {
            // A plan that is missing, null or not an object leaves the plan name and both plan
            // flags null.
            var plan = data.TryGetProperty("plan", out var value) && value.ValueKind == JsonValueKind.Object ? value : (JsonElement?)null;
            // The same limit feeds both the subscription (null when absent) and the quota (0 when
            // absent).
            var limit = Number(data, "transfer_enable");
            var subscription = new PanelSubscription(
                (int?)Number(data, "plan_id"),
                plan is { } named ? Text(named, "name") : null,
                Time(data, "expired_at"),
                limit)
            {
                // Traffic counters default to 0, so an account with no traffic yet shows an empty
                // quota rather than none.
                Quota = new PanelTrafficQuota(Number(data, "u") ?? 0, Number(data, "d") ?? 0, limit ?? 0),
                AllowsRenewal = plan is { } renewable ? Flag(renewable, "renew") : null,
                IsListed = plan is { } listed ? Flag(listed, "show") : null,
            };
            // The token travels beside the subscription so it never appears on the public record.
            return (subscription, Text(data, "token"));
        }, cancellationToken);

    /// <summary>
    /// auth_data must be a JSON string; anything else throws InvalidResponse instead of producing a
    /// session without authorization.
    /// </summary>
    private Task<AccountSession> SignInAsync(string email, string path, IReadOnlyDictionary<string, string> form, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, path, null, form, data =>
            new AccountSession(email, Text(data, "auth_data") ?? throw PanelException.InvalidResponse(), GatewayOrigin), cancellationToken);

    /// <summary>
    /// Sends one user-API call through the gateway and returns XBoard's <c>data</c>. GET calls
    /// carry the form as their query, POST calls as their body.
    /// </summary>
    internal Task<JsonElement> SendAsync(HttpMethod method, string path, AccountSession? session,
        IReadOnlyDictionary<string, string>? form, CancellationToken cancellationToken)
        => SendAsync(method, path, session, form, data => data, cancellationToken);

    /// <summary>As SendAsync, reading <c>data</c> with <paramref name="read"/>; data of another shape is an InvalidResponse.</summary>
    internal Task<T> SendAsync<T>(HttpMethod method, string path, AccountSession? session,
        IReadOnlyDictionary<string, string>? form, Func<JsonElement, T> read, CancellationToken cancellationToken)
        => SendWholeAsync(method, path, session, form, root => read(root.GetProperty("data")), cancellationToken);

    /// <summary>
    /// As SendAsync, but reads XBoard's whole answer, for the calls that put their total or type
    /// beside the data.
    /// </summary>
    private async Task<T> SendWholeAsync<T>(HttpMethod method, string path, AccountSession? session,
        IReadOnlyDictionary<string, string>? form, Func<JsonElement, T> read, CancellationToken cancellationToken)
    {
        // The status 200 is passed only so a body that is not JSON is reported with it.
        var root = Parse(await SendRawAsync(method, path, session, form, cancellationToken).ConfigureAwait(false), 200);
        // XBoard marks a refusal that still answers 200 with status "fail".
        if (root.ValueKind == JsonValueKind.Object && Text(root, "status") == "fail")
            throw Refusal(root);
        // Only the reader is wrapped, so a refusal or a PanelException thrown inside read passes
        // through unchanged.
        try
        {
            return read(root);
        }
        catch (Exception exception) when (exception is InvalidOperationException or KeyNotFoundException or FormatException or OverflowException or ArgumentException)
        {
            // The filter covers a missing data or other property (KeyNotFoundException), GetString
            // or GetInt32 on the wrong kind, an overflowing decimal-to-long or decimal-to-int
            // conversion, and a Unix time outside DateTimeOffset's range
            // (ArgumentOutOfRangeException is an ArgumentException).
            throw new PanelException(PanelErrorKind.InvalidResponse, null, null, null, exception);
        }
    }

    /// <summary>Sends one call and returns the body of a 200 answer as it is; other answers throw.</summary>
    private async Task<byte[]> SendRawAsync(HttpMethod method, string path, AccountSession? session,
        IReadOnlyDictionary<string, string>? form, CancellationToken cancellationToken)
    {
        // For GET the form becomes the query. A path that already has one gets "&", so
        // "/x?flag=meta" with id 5 becomes "/x?flag=meta&id=5". Keys and values are
        // percent-escaped. An empty GET form is passed to the gateway as it is.
        if (method == HttpMethod.Get && form is { Count: > 0 })
        {
            path += (path.Contains('?') ? "&" : "?") + string.Join('&', form.Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));
            form = null;
        }
        // Without a session no authorization is sent, which is how the passport and configuration
        // calls go out.
        var (status, body) = await gateway.SendAsync(method, path, session?.Authorization, form, cancellationToken).ConfigureAwait(false);
        // Any other 2xx such as 204 falls through to Unavailable, since only 200 counts as an
        // answer.
        if (status == 200)
            return body;
        // Both 401 and 403 mean the token is dead or expired, so the caller must sign in again.
        if (status is 401 or 403)
            throw new PanelException(PanelErrorKind.SignInRequired, null, null, status);
        // Other 4xx answers carry the panel's message. A 4xx body that is not JSON becomes
        // InvalidResponse with that status instead.
        if (status is >= 400 and < 500)
            throw Refusal(Parse(body, status));
        // Redirects and 5xx answers end here.
        throw new PanelException(PanelErrorKind.Unavailable, null, null, status);
    }

    private static JsonElement Parse(byte[] body, int status)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // Clone is needed because the document is disposed on leaving this block, which would
            // invalidate its root element.
            return document.RootElement.Clone();
        }
        catch (JsonException exception)
        {
            throw new PanelException(PanelErrorKind.InvalidResponse, null, null, status, exception);
        }
    }

    /// <summary>The panel refused the request; its own message is shown when it gave one.</summary>
    private static PanelException Refusal(JsonElement answer)
        => answer.ValueKind == JsonValueKind.Object && Text(answer, "message") is { Length: > 0 } message
            ? PanelException.Rejected(message)
            : new PanelException(PanelErrorKind.Rejected, null, null, null);

    // XBoard writes numbers and flags as JSON numbers, numeric strings or booleans alike.

    internal static string? Text(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Truncation goes toward zero, so "12.9" gives 12 and -1.5 gives -1. A decimal beyond the
    /// range of long makes the explicit conversion throw OverflowException, which becomes
    /// InvalidResponse.
    /// </summary>
    internal static long? Number(JsonElement item, string name)
        => Decimal(item, name) is { } number ? (long)decimal.Truncate(number) : null;

    /// <summary>
    /// NumberStyles.Number accepts a sign, a decimal point, thousands separators and surrounding
    /// spaces but no exponent, so "1,000" gives 1000 while "1e3" gives null. A JSON number too
    /// large for decimal makes GetDecimal throw FormatException.
    /// </summary>
    internal static decimal? Decimal(JsonElement item, string name)
        => !item.TryGetProperty(name, out var value) ? null : value.ValueKind switch
        {
            JsonValueKind.Number => value.GetDecimal(),
            JsonValueKind.String when decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null,
        };

    /// <summary>
    /// JSON booleans are read directly, and anything numeric is true when it is non-zero. So "0" is
    /// false and "2" is true, 0.5 truncates to 0 and is false, and "yes" gives null.
    /// </summary>
    internal static bool? Flag(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : Number(item, name) is { } number ? number != 0 : null;
}
