// Stand-in for the XBoard panel's commerce (its user plan, order, payment, invite, commission and
// transfer APIs) and for a payment provider's page: plans with prices per period and capacity,
// orders that take the balance first, payment methods with fees, invite codes, the commission
// invitees' paid orders earn, and withdrawal requests. An order stays unpaid until a test's own
// MarkOrderPaid call pays it; paying opens the plan on the account as XBoard does.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalroTor.Stubs;

public sealed partial class PanelAccount
{
    public int Balance { get; set; }
    public int CommissionBalance { get; set; }
    public PanelAccount? InvitedBy { get; set; }
}

public sealed partial class StandInPlan
{
    public string Content { get; set; } = "";

    /// <summary>Prices in cents under XBoard's period fields; a period without one is not sold.</summary>
    public Dictionary<string, int> Prices { get; } = [];

    /// <summary>How many accounts may hold the plan; null when uncapped.</summary>
    public int? Capacity { get; set; }
}

public sealed partial class StandInServer
{
    // XBoard's defaults: 10% commission, five unused invite codes, withdrawals from 10 yuan here.
    private const int CommissionRate = 10;
    private const int InviteCodeLimit = 5;
    private const int WithdrawalMinimumCents = 1000;
    private static readonly string[] WithdrawalMethods = ["支付宝", "USDT"];

    /// <summary>The months each period buys; the one-time plan never expires, a reset buys no time.</summary>
    private static readonly Dictionary<string, int?> PeriodMonths = new()
    {
        ["month_price"] = 1, ["quarter_price"] = 3, ["half_year_price"] = 6, ["year_price"] = 12,
        ["two_year_price"] = 24, ["three_year_price"] = 36, ["onetime_price"] = null, ["reset_price"] = 0,
    };

    private readonly List<StandInOrder> orders = [];
    // A QR-code method (XBoard's checkout type 0) and a redirecting one with fees (type 1).
    private readonly List<(int Id, string Name, string Payment, int FixedFee, decimal PercentFee)> paymentMethods =
        [(1, "支付宝", "AlipayF2F", 0, 0m), (2, "Card", "Stripe", 30, 2.5m)];
    private readonly List<(PanelAccount Owner, string Code, DateTimeOffset CreatedAt)> inviteCodes = [];
    private readonly List<(PanelAccount Inviter, string TradeNo, int OrderAmount, int Amount, DateTimeOffset CreatedAt)> commissions = [];

    private sealed class StandInOrder(PanelAccount account, StandInPlan plan, string period, int price)
    {
        public string TradeNo { get; } = $"{DateTime.UtcNow:yyyyMMddHHmmss}{RandomNumberGenerator.GetInt32(100_000, 1_000_000)}";
        public PanelAccount Account { get; } = account;
        public StandInPlan Plan { get; } = plan;
        public string Period { get; } = period;
        public int TotalAmount { get; set; } = price;
        public int BalanceAmount { get; set; }
        public int? HandlingAmount { get; set; }
        public int? PaymentId { get; set; }
        public int Status { get; set; }
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    }

    /// <summary>Test call: the payment provider reports the order paid.</summary>
    public void MarkOrderPaid(string tradeNo)
    {
        lock (PanelLock) Pay(orders.Single(order => order.TradeNo == tradeNo && order.Status == 0));
    }

    partial void MapCommerce()
    {
        Plans[1].Content = "<p>100 GB a month</p>";
        Plans[1].Prices.Add("month_price", 1500);
        Plans[1].Prices.Add("quarter_price", 4200);
        Plans[1].Prices.Add("year_price", 15000);
        Plans[1].Prices.Add("reset_price", 500);
        Plans[2].Content = "<p>500 GB a month, streaming</p>";
        Plans[2].Prices.Add("month_price", 3000);
        Plans[2].Prices.Add("half_year_price", 16800);
        Plans[2].Prices.Add("year_price", 30000);
        Plans[2].Capacity = 100;

        MapUser("GET", "/api/v1/user/plan/fetch", _ => Plans.Values.Where(plan => plan.Listed).Select(plan =>
        {
            var view = new Dictionary<string, object?>
            {
                ["id"] = plan.Id, ["name"] = plan.Name, ["content"] = plan.Content, ["transfer_enable"] = plan.TransferGb,
                ["renew"] = plan.Renewable,
                ["capacity_limit"] = Remaining(plan) switch { null => null, > 0 and var left => left, _ => "Sold out" },
            };
            foreach (var field in PeriodMonths.Keys)
                view[field] = plan.Prices.TryGetValue(field, out var price) ? price : null;
            return view;
        }).ToArray());
        MapUser("GET", "/api/v1/user/order/fetch", call => orders
            .Where(order => order.Account == call.User && (call.Optional("status") is not { } status || order.Status.ToString(CultureInfo.InvariantCulture) == status))
            .OrderByDescending(order => order.CreatedAt).Select(OrderView).ToArray());
        MapUser("POST", "/api/v1/user/order/save", call =>
        {
            var account = call.User;
            if (!Plans.TryGetValue(Integer(call, "plan_id"), out var plan)) throw new PanelRefusal(422, "The selected plan id is invalid.");
            if (!plan.Prices.TryGetValue(call.Required("period"), out var price)) throw new PanelRefusal(400, "该订阅周期无法进行购买");
            if (orders.Any(order => order.Account == account && order.Status is 0 or 1))
                throw new PanelRefusal(400, "You have an unpaid or pending order, please try again later or cancel it");
            if (Remaining(plan) <= 0 && account.PlanId != plan.Id) throw new PanelRefusal(400, "当前商品已售罄");
            var order = new StandInOrder(account, plan, call.Required("period"), price);
            // The balance pays first, as far as it reaches.
            order.BalanceAmount = Math.Min(account.Balance, price);
            account.Balance -= order.BalanceAmount;
            order.TotalAmount -= order.BalanceAmount;
            orders.Add(order);
            return order.TradeNo;
        });
        MapUser("GET", "/api/v1/user/order/detail", call => OrderView(FindOrder(call)));
        MapUser("GET", "/api/v1/user/order/check", call => FindOrder(call).Status);
        MapUser("POST", "/api/v1/user/order/cancel", call =>
        {
            var order = FindOrder(call);
            if (order.Status != 0) throw new PanelRefusal(400, "You can only cancel pending orders");
            order.Status = 2;
            // The balance the order took goes back.
            order.Account.Balance += order.BalanceAmount;
            return true;
        });
        MapUser("GET", "/api/v1/user/order/getPaymentMethod", _ => paymentMethods.Select(method => new
        {
            id = method.Id, name = method.Name,
            handling_fee_fixed = method.FixedFee, handling_fee_percent = method.PercentFee.ToString(CultureInfo.InvariantCulture),
        }).ToArray());
        // XBoard answers checkout with its type beside the data, so the whole answer is written here.
        MapUser("POST", "/api/v1/user/order/checkout", call =>
        {
            var order = FindOrder(call);
            if (order.Status != 0) throw new PanelRefusal(400, "Order does not exist or has been paid");
            // Nothing is due once the balance covered it; the order still waits for the test's
            // MarkOrderPaid, as every order does.
            if (order.TotalAmount <= 0)
                return JsonSerializer.SerializeToUtf8Bytes(new { type = -1, data = true });
            var method = paymentMethods.FirstOrDefault(candidate => candidate.Id.ToString(CultureInfo.InvariantCulture) == call.Optional("method"));
            if (method.Name is null) throw new PanelRefusal(400, "Payment method is not available");
            order.PaymentId = method.Id;
            order.HandlingAmount = method.FixedFee > 0 || method.PercentFee > 0
                ? (int)Math.Round(order.TotalAmount * method.PercentFee / 100 + method.FixedFee, MidpointRounding.AwayFromZero)
                : null;
            return JsonSerializer.SerializeToUtf8Bytes(new { type = method.Payment == "AlipayF2F" ? 0 : 1, data = $"{BaseUrl}pay/{order.TradeNo}" });
        });
        // The provider's page shows what is due; only the test's MarkOrderPaid pays.
        App.MapGet("/pay/{tradeNo}", (string tradeNo) =>
        {
            lock (PanelLock)
                return orders.FirstOrDefault(order => order.TradeNo == tradeNo && order.PaymentId is not null) is { } order
                    ? Results.Text($"Order {order.TradeNo}: {(order.TotalAmount + (order.HandlingAmount ?? 0)) / 100m:0.00} due")
                    : Results.NotFound();
        });

        MapUser("GET", "/api/v1/user/invite/fetch", call => new
        {
            codes = inviteCodes.Where(code => code.Owner == call.User)
                .Select(code => new { code = code.Code, status = 0, created_at = code.CreatedAt.ToUnixTimeSeconds() }).ToArray(),
            // Invited, commission earned, commission awaiting confirmation (none: it is credited
            // when the order is paid), rate, available.
            stat = new[]
            {
                Accounts.Values.Count(account => account.InvitedBy == call.User),
                commissions.Where(commission => commission.Inviter == call.User).Sum(commission => commission.Amount),
                0,
                CommissionRate,
                call.User.CommissionBalance,
            },
        });
        MapUser("POST", "/api/v1/user/invite/save", call =>
        {
            if (inviteCodes.Count(code => code.Owner == call.User) >= InviteCodeLimit) throw new PanelRefusal(400, "已达到创建数量上限");
            inviteCodes.Add((call.User, RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 8), DateTimeOffset.UtcNow));
            return true;
        });
        MapUser("GET", "/api/v1/user/invite/details", call => Page(call,
            Math.Max(10, int.TryParse(call.Optional("page_size"), out var asked) ? asked : 0),
            commissions.Select((commission, index) => (Id: index + 1, Commission: commission))
                .Where(record => record.Commission.Inviter == call.User).Reverse().Select(record => new
                {
                    id = record.Id, trade_no = record.Commission.TradeNo, order_amount = record.Commission.OrderAmount,
                    get_amount = record.Commission.Amount, created_at = record.Commission.CreatedAt.ToUnixTimeSeconds(),
                }).ToList()));
        MapUser("GET", "/api/v1/user/comm/config", _ => new
        {
            withdraw_methods = WithdrawalMethods, withdraw_close = 0, currency = "CNY",
        });
        MapUser("POST", "/api/v1/user/transfer", call =>
        {
            var amount = Integer(call, "transfer_amount");
            if (amount < 1) throw new PanelRefusal(422, "The transfer amount must be at least 1.");
            if (amount > call.User.CommissionBalance) throw new PanelRefusal(400, "Insufficient commission balance");
            call.User.CommissionBalance -= amount;
            call.User.Balance += amount;
            return true;
        });
        // XBoard opens a ticket for its staff, who pay the commission out by hand.
        MapUser("POST", "/api/v1/user/ticket/withdraw", call =>
        {
            var method = call.Required("withdraw_method");
            if (!WithdrawalMethods.Contains(method)) throw new PanelRefusal(422, "Unsupported withdrawal method");
            if (call.User.CommissionBalance < WithdrawalMinimumCents)
                throw new PanelRefusal(422, $"The current required minimum withdrawal commission is {WithdrawalMinimumCents / 100}");
            OpenTicket(call.User, "[提现申请] 本工单由系统发出", 2, $"提现方式：{method}\r\n提现账号：{call.Required("withdraw_account")}");
            return true;
        });
        MapSupport();
    }

    // An unknown invite code is ignored, as XBoard does when invites are not compulsory.
    partial void OnRegistering(PanelAccount account, string? inviteCode)
        => account.InvitedBy = inviteCodes.FirstOrDefault(code => code.Code == inviteCode).Owner;

    private int? Remaining(StandInPlan plan)
        => plan.Capacity - Accounts.Values.Count(account => account.PlanId == plan.Id && account.HasActivePlan);

    private StandInOrder FindOrder(PanelCall call)
        => orders.FirstOrDefault(order => order.Account == call.User && order.TradeNo == call.Required("trade_no"))
            ?? throw new PanelRefusal(400, "Order does not exist");

    private static int Integer(PanelCall call, string name)
        => int.TryParse(call.Required(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value : throw new PanelRefusal(422, $"The {name} must be an integer.");

    private static object OrderView(StandInOrder order) => new
    {
        trade_no = order.TradeNo, plan_id = order.Plan.Id, period = order.Period, total_amount = order.TotalAmount,
        balance_amount = order.BalanceAmount, handling_amount = order.HandlingAmount, payment_id = order.PaymentId,
        status = order.Status, created_at = order.CreatedAt.ToUnixTimeSeconds(), plan = new { id = order.Plan.Id, name = order.Plan.Name },
    };

    /// <summary>Opens the plan for the period bought (extending the same plan still running) and pays the inviter's commission.</summary>
    private void Pay(StandInOrder order)
    {
        var account = order.Account;
        var now = DateTimeOffset.UtcNow;
        if (PeriodMonths[order.Period] is 0)
            account.Uploaded = account.Downloaded = 0;
        else
            ActivatePlan(account.Email, order.Plan.Id, PeriodMonths[order.Period] is int months
                ? (account.PlanId == order.Plan.Id && account.ExpiredAt > now ? account.ExpiredAt.Value : now).AddMonths(months)
                : null);
        order.Status = 3;
        if (account.InvitedBy is { } inviter && order.TotalAmount > 0)
        {
            var amount = order.TotalAmount * CommissionRate / 100;
            inviter.CommissionBalance += amount;
            commissions.Add((inviter, order.TradeNo, order.TotalAmount, amount, now));
        }
    }
}
