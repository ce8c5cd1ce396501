// Stand-in for the XBoard panel's accounts and subscriptions (its passport, user, stat, server and
// client/subscribe APIs): accounts with hashed passwords, e-mail codes (read by a test as a mailbox
// would be), expiring sessions, the plans accounts hold, traffic, nodes and the subscription
// profile, which is built from the account's state and served only while its plan is active.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalroTor.Stubs;

/// <summary>An account on the panel; the commerce part adds its own fields in another part.</summary>
public sealed partial class PanelAccount(string email)
{
    public string Email { get; } = email;
    internal byte[] Salt { get; set; } = [];
    internal byte[] PasswordHash { get; set; } = [];
    public int? PlanId { get; set; }
    public DateTimeOffset? ExpiredAt { get; set; }
    public long TransferEnable { get; set; }
    public long Uploaded { get; set; }
    public long Downloaded { get; set; }
    public string Uuid { get; } = Guid.NewGuid().ToString();
    public string SubscribeToken { get; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public List<(DateTimeOffset RecordedAt, long Uploaded, long Downloaded, decimal Rate)> Traffic { get; } = [];

    public bool HasActivePlan => PlanId is not null && (ExpiredAt is null || ExpiredAt > DateTimeOffset.UtcNow);
}

/// <summary>A plan the panel sells; the commerce part adds prices and capacity in another part.</summary>
public sealed partial class StandInPlan(int id, string name, int transferGb)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    public int TransferGb { get; } = transferGb;
    public bool Renewable { get; set; } = true;
    public bool Listed { get; set; } = true;
}

public sealed partial class StandInServer
{
    private readonly Dictionary<string, (string Code, DateTimeOffset Expires)> emailCodes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (PanelAccount Account, DateTimeOffset Expires)> sessions = [];
    private readonly List<(int Id, string Name, string Type, string[] Tags)> nodes =
        [(1, "Hong Kong 01", "vmess", ["HK", "Streaming"]), (2, "Japan 01", "trojan", ["JP"]), (3, "Singapore 01", "shadowsocks", ["SG"])];

    public Dictionary<string, PanelAccount> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<int, StandInPlan> Plans { get; } = new() { [1] = new(1, "Basic", 100), [2] = new(2, "Premium", 500) };

    /// <summary>Opens an account; registration does, and a test calls it to skip the e-mail code.</summary>
    public PanelAccount AddAccount(string email, string password)
    {
        lock (PanelLock)
        {
            var account = new PanelAccount(email);
            SetPassword(account, password);
            Accounts.Add(email, account);
            return account;
        }
    }

    /// <summary>Test call: the mailbox of the address, holding the last code the panel sent.</summary>
    public string? EmailCode(string email)
    {
        lock (PanelLock) return emailCodes.TryGetValue(email, out var sent) ? sent.Code : null;
    }

    /// <summary>Test call: the session of this authorization expires now.</summary>
    public void ExpireSession(string authorization)
    {
        lock (PanelLock)
            if (sessions.TryGetValue(authorization, out var session))
                sessions[authorization] = session with { Expires = DateTimeOffset.UtcNow };
    }

    /// <summary>Gives the account the plan until the expiry; paying an order does the same.</summary>
    public void ActivatePlan(string email, int planId, DateTimeOffset? expiry)
    {
        lock (PanelLock)
        {
            var account = Accounts[email];
            account.PlanId = planId;
            account.ExpiredAt = expiry;
            account.TransferEnable = (long)Plans[planId].TransferGb << 30;
        }
    }

    /// <summary>Test call: a node reports traffic; the panel counts it at the node's rate.</summary>
    public void RecordTraffic(string email, long uploaded, long downloaded, decimal rate)
    {
        lock (PanelLock)
        {
            var account = Accounts[email];
            account.Traffic.Add((DateTimeOffset.UtcNow, uploaded, downloaded, rate));
            account.Uploaded += (long)(uploaded * rate);
            account.Downloaded += (long)(downloaded * rate);
        }
    }

    /// <summary>Lets the commerce part record the invite code a registration carries.</summary>
    partial void OnRegistering(PanelAccount account, string? inviteCode);

    private void MapAccounts()
    {
        MapUser("GET", "/api/v1/guest/comm/config", _ => new Dictionary<string, object?>
        {
            ["tos_url"] = BaseUrl + "tos",
            ["is_email_verify"] = 1,
            ["is_invite_force"] = 0,
            ["is_recaptcha"] = 0,
            ["recaptcha_site_key"] = null,
            ["public_key"] = panelKey.ExportSubjectPublicKeyInfoPem(),
        });
        MapUser("POST", "/api/v1/passport/comm/sendEmailVerify", call =>
        {
            var email = call.Required("email");
            if (!email.Contains('@')) throw new PanelRefusal(422, "邮箱格式不正确");
            emailCodes[email] = (RandomNumberGenerator.GetInt32(1_000_000).ToString("D6", CultureInfo.InvariantCulture), DateTimeOffset.UtcNow.AddMinutes(5));
            // The console is the mailbox of a run by hand.
            Console.WriteLine($"Mail to {email}: code {emailCodes[email].Code}");
            return true;
        });
        MapUser("POST", "/api/v1/passport/auth/register", call =>
        {
            var email = call.Required("email");
            var password = call.Required("password");
            if (!email.Contains('@')) throw new PanelRefusal(422, "邮箱格式不正确");
            if (password.Length < 8) throw new PanelRefusal(422, "密码必须大于8个字符");
            if (Accounts.ContainsKey(email)) throw new PanelRefusal(400, "邮箱已在系统中存在");
            TakeEmailCode(email, call.Optional("email_code"));
            var account = AddAccount(email, password);
            OnRegistering(account, call.Optional("invite_code") is { Length: > 0 } code ? code : null);
            return OpenSession(account);
        });
        MapUser("POST", "/api/v1/passport/auth/login", call =>
        {
            if (!Accounts.TryGetValue(call.Required("email"), out var account) || !PasswordMatches(account, call.Required("password")))
                throw new PanelRefusal(400, "邮箱或密码错误");
            return OpenSession(account);
        });
        MapUser("POST", "/api/v1/passport/auth/forget", call =>
        {
            var email = call.Required("email");
            var password = call.Required("password");
            if (password.Length < 8) throw new PanelRefusal(422, "密码必须大于8个字符");
            TakeEmailCode(email, call.Required("email_code"));
            if (!Accounts.TryGetValue(email, out var account)) throw new PanelRefusal(400, "该邮箱不存在系统中");
            SetPassword(account, password);
            // A new password signs every device out.
            foreach (var token in sessions.Where(pair => pair.Value.Account == account).Select(pair => pair.Key).ToList())
                sessions.Remove(token);
            return true;
        });
        MapUser("GET", "/api/v1/user/info", call => new
        {
            email = call.User.Email,
            transfer_enable = call.User.TransferEnable,
            expired_at = call.User.ExpiredAt?.ToUnixTimeSeconds(),
            plan_id = call.User.PlanId,
            uuid = call.User.Uuid,
            created_at = call.User.CreatedAt.ToUnixTimeSeconds(),
        });
        MapUser("GET", "/api/v1/user/getSubscribe", call =>
        {
            var account = call.User;
            var plan = account.PlanId is int id ? Plans[id] : null;
            return new
            {
                plan_id = account.PlanId,
                token = account.SubscribeToken,
                expired_at = account.ExpiredAt?.ToUnixTimeSeconds(),
                u = account.Uploaded,
                d = account.Downloaded,
                transfer_enable = account.TransferEnable,
                plan = plan is null ? null : new { id = plan.Id, name = plan.Name, transfer_enable = plan.TransferGb, renew = plan.Renewable ? 1 : 0, show = plan.Listed ? 1 : 0 },
            };
        });
        // XBoard lists only the nodes the account's plan reaches, so none without an active plan.
        MapUser("GET", "/api/v1/user/server/fetch", call => (call.User.HasActivePlan ? nodes : []).Select(node => new
        {
            id = node.Id,
            name = node.Name,
            type = node.Type,
            tags = node.Tags,
            is_online = 1,
        }).ToArray());
        MapUser("GET", "/api/v1/user/stat/getTrafficLog", call =>
        {
            var monthStart = new DateTimeOffset(DateTimeOffset.UtcNow.Year, DateTimeOffset.UtcNow.Month, 1, 0, 0, 0, TimeSpan.Zero);
            return call.User.Traffic.Where(record => record.RecordedAt >= monthStart).Select(record => new
            {
                u = record.Uploaded,
                d = record.Downloaded,
                record_at = record.RecordedAt.ToUnixTimeSeconds(),
                server_rate = record.Rate.ToString(CultureInfo.InvariantCulture),
            }).ToArray();
        });
        MapUser("POST", "/api/v1/user/getQuickLoginUrl", call =>
        {
            var verify = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            return $"{BaseUrl}#/login?verify={verify}&redirect={Uri.EscapeDataString(call.Optional("redirect") ?? "dashboard")}";
        });
        MapUser("GET", "/api/v1/client/subscribe", call =>
        {
            var account = Accounts.Values.FirstOrDefault(candidate => candidate.SubscribeToken == call.Optional("token"))
                ?? throw new PanelRefusal(403, "token is error");
            if (!account.HasActivePlan) throw new PanelRefusal(400, "您的订阅已过期或未购买");
            return Profile(account);
        });
    }

    /// <summary>The Clash Meta profile of the account's nodes, each reaching this host.</summary>
    private byte[] Profile(PanelAccount account)
    {
        var text = new StringBuilder("proxies:\n");
        foreach (var node in nodes)
        {
            text.Append($"  - name: {JsonSerializer.Serialize(node.Name)}\n    server: {BaseUrl.Host}\n    port: {BaseUrl.Port}\n    tags: {JsonSerializer.Serialize(node.Tags)}\n    udp: true\n");
            text.Append(node.Type switch
            {
                "vmess" => $"    type: vmess\n    uuid: {account.Uuid}\n    alterId: 0\n    cipher: auto\n",
                "trojan" => $"    type: trojan\n    password: {account.Uuid}\n    sni: localhost\n",
                _ => $"    type: ss\n    cipher: aes-128-gcm\n    password: {account.Uuid}\n",
            });
        }
        text.Append($"proxy-groups:\n  - name: Proxy\n    type: select\n    proxies: {JsonSerializer.Serialize(nodes.Select(node => node.Name))}\n");
        text.Append("rules:\n  - DOMAIN-SUFFIX,google.com,Proxy\n  - MATCH,Proxy\n");
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    private void TakeEmailCode(string email, string? code)
    {
        if (!emailCodes.TryGetValue(email, out var sent) || sent.Expires < DateTimeOffset.UtcNow || sent.Code != code)
            throw new PanelRefusal(400, "邮箱验证码有误");
        emailCodes.Remove(email);
    }

    private object OpenSession(PanelAccount account)
    {
        var authorization = "Bearer " + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        sessions[authorization] = (account, DateTimeOffset.UtcNow.AddDays(30));
        return new { auth_data = authorization };
    }

    private PanelAccount? SignedIn(string? authorization)
        => authorization is not null && sessions.TryGetValue(authorization, out var session) && session.Expires > DateTimeOffset.UtcNow
            ? session.Account
            : null;

    private static void SetPassword(PanelAccount account, string password)
    {
        account.Salt = RandomNumberGenerator.GetBytes(16);
        account.PasswordHash = HashPassword(password, account.Salt);
    }

    private static bool PasswordMatches(PanelAccount account, string password)
        => CryptographicOperations.FixedTimeEquals(account.PasswordHash, HashPassword(password, account.Salt));

    private static byte[] HashPassword(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);
}
