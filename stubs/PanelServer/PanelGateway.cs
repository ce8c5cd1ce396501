// Stand-in for the service's encrypted gateway and the XBoard panel behind it: POST /gateway opens
// the sealed request, runs the panel's user API on the stand-in's state and answers sealed to that
// request and signed with the panel's key (the protocol of the Core's EncryptedGateway).
// Areas register their user-API routes with MapUser; a handler's result becomes XBoard's `data`,
// a PanelRefusal becomes the panel's error answer, and a byte[] result is sent as it is (the
// subscription profile). Handlers run one at a time under the panel's lock.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalroTor.Stubs;

/// <summary>The panel's error answer: the HTTP status and XBoard's message.</summary>
public sealed class PanelRefusal(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>One user-API call: the signed-in account (or null), its query and its form.</summary>
public sealed class PanelCall(PanelAccount? account, IReadOnlyDictionary<string, string> query, IReadOnlyDictionary<string, string> form)
{
    public PanelAccount? Account { get; } = account;
    public IReadOnlyDictionary<string, string> Query { get; } = query;
    public IReadOnlyDictionary<string, string> Form { get; } = form;

    /// <summary>The signed-in account; user routes never run without one.</summary>
    public PanelAccount User => Account ?? throw new PanelRefusal(403, "未登录或登陆已过期");

    /// <summary>A form value, else a query value, else a 422 refusal naming the field.</summary>
    public string Required(string name)
        => Form.GetValueOrDefault(name) ?? Query.GetValueOrDefault(name) ?? throw new PanelRefusal(422, $"The {name} field is required.");

    public string? Optional(string name) => Form.GetValueOrDefault(name) ?? Query.GetValueOrDefault(name);
}

public sealed partial class StandInServer
{
    private static readonly byte[] RequestLabel = "calrotor-gateway/1 request"u8.ToArray();
    private static readonly byte[] ResponseLabel = "calrotor-gateway/1 response"u8.ToArray();
    private readonly Dictionary<(string Method, string Path), Func<PanelCall, object?>> userRoutes = [];
    private readonly HashSet<string> seenNonces = [];
    private readonly ECDsa panelKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private bool tamperNext;
    private bool oversizeNext;

    /// <summary>The site key the remote configuration hands to clients for this gateway.</summary>
    public string GatewayKey { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));

    /// <summary>The lock every panel handler runs under; test calls that change state take it too.</summary>
    internal object PanelLock { get; } = new();

    public void MapUser(string method, string path, Func<PanelCall, object?> handler)
        => userRoutes[(method.ToUpperInvariant(), path)] = handler;

    /// <summary>Test switch: the next answer's body is altered after the panel signed it.</summary>
    public void TamperNextResponse() => tamperNext = true;

    /// <summary>Test switch: the next answer is larger than any client accepts.</summary>
    public void OversizeNextResponse() => oversizeNext = true;

    partial void MapCommerce();

    partial void MapPanel()
    {
        App.MapPost("/gateway", ServeGatewayAsync);
        MapAccounts();
        MapCommerce();
    }

    private async Task ServeGatewayAsync(HttpContext context)
    {
        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer);
        var sealedRequest = buffer.ToArray();
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(GatewayKey), 32,
            "calrotor-gateway"u8.ToArray(), "aes-256-gcm"u8.ToArray());
        byte[] nonce;
        JsonElement request;
        try
        {
            if (sealedRequest.Length < 28) throw new CryptographicException("The envelope is too short.");
            nonce = sealedRequest[..12];
            var plain = new byte[sealedRequest.Length - 28];
            using (var aes = new AesGcm(key, 16))
                aes.Decrypt(nonce, sealedRequest.AsSpan(12, plain.Length), sealedRequest.AsSpan(^16), plain, RequestLabel);
            request = JsonSerializer.Deserialize<JsonElement>(plain);
            // A request outside five minutes, or one seen before, is a replay.
            var age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - request.GetProperty("time").GetInt64();
            lock (PanelLock)
                if (Math.Abs(age) > 300 || !seenNonces.Add(Convert.ToBase64String(nonce)))
                    throw new CryptographicException("Replayed request.");
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or ArgumentException or KeyNotFoundException or InvalidOperationException)
        {
            context.Response.StatusCode = 400;
            return;
        }

        var (status, body) = Dispatch(request);
        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var signature = panelKey.SignData(
            [.. Encoding.UTF8.GetBytes($"{status}\n{time}\n{Convert.ToBase64String(nonce)}\n"), .. body],
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        bool tamper, oversize;
        lock (PanelLock)
        {
            (tamper, oversize) = (tamperNext, oversizeNext);
            tamperNext = oversizeNext = false;
        }
        if (tamper)
            body = [.. body, (byte)' '];
        var answer = JsonSerializer.SerializeToUtf8Bytes(new { status, time, body = Convert.ToBase64String(body), signature = Convert.ToBase64String(signature) });
        var output = new byte[12 + answer.Length + 16];
        RandomNumberGenerator.Fill(output.AsSpan(0, 12));
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(output.AsSpan(0, 12), answer, output.AsSpan(12, answer.Length), output.AsSpan(^16), [.. ResponseLabel, .. nonce]);
        if (oversize)
            output = new byte[(4 << 20) + 1];
        context.Response.ContentType = "application/octet-stream";
        await context.Response.Body.WriteAsync(output);
    }

    /// <summary>
    /// One page of a list, at the call's "current" page (from 1). XBoard gives the total beside the
    /// page, so the whole answer is written here.
    /// </summary>
    private static byte[] Page<T>(PanelCall call, int size, List<T> items)
    {
        var page = Math.Max(1, int.TryParse(call.Optional("current"), out var asked) ? asked : 1);
        return JsonSerializer.SerializeToUtf8Bytes(new { data = items.Skip((page - 1) * size).Take(size).ToArray(), total = items.Count });
    }

    /// <summary>Runs one panel route and renders XBoard's answer.</summary>
    private (int Status, byte[] Body) Dispatch(JsonElement request)
    {
        var method = request.GetProperty("method").GetString()!;
        var target = request.GetProperty("path").GetString()!;
        var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(target.Contains('?') ? target[target.IndexOf('?')..] : "")
            .ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
        var path = target.Split('?')[0];
        var form = request.TryGetProperty("form", out var fields) && fields.ValueKind == JsonValueKind.Object
            ? fields.EnumerateObject().ToDictionary(field => field.Name, field => field.Value.GetString() ?? "")
            : [];
        var authorization = request.TryGetProperty("authorization", out var header) ? header.GetString() : null;
        try
        {
            if (!userRoutes.TryGetValue((method, path), out var handler))
                throw new PanelRefusal(404, "Not Found");
            object? data;
            lock (PanelLock)
            {
                var account = SignedIn(authorization);
                if (account is null && path.StartsWith("/api/v1/user/", StringComparison.Ordinal))
                    throw new PanelRefusal(403, "未登录或登陆已过期");
                data = handler(new PanelCall(account, query, form));
            }
            return data is byte[] raw
                ? (200, raw)
                : (200, JsonSerializer.SerializeToUtf8Bytes(new { status = "success", message = "操作成功", data, error = (object?)null }));
        }
        catch (PanelRefusal refusal)
        {
            return (refusal.Status, JsonSerializer.SerializeToUtf8Bytes(new { status = "fail", message = refusal.Message, data = (object?)null, error = (object?)null }));
        }
    }
}
