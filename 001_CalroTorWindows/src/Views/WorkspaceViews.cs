/*
 * Builds the account workspace: a page that shows either the signed-in profile with its current
 * plan or a sign-in form, plus modal dialogs for announcements and checkout. The client, session,
 * language and callbacks arrive as delegates, so each call reads the current values.
 * CurrentAccount pairs a client and session only when the session's panel URL matches the client's
 * gateway origin. Async steps call ConfirmScope after each await, so results fetched for an
 * account or gateway that has since changed are dropped rather than drawn. Per-order OrderCheck
 * objects in paymentChecks hold the last known status and polling phase; RecordStatus only moves
 * them forward, and StartCheck starts at most one poll per check, tied to the lifetime token.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CalroTor.Core.Services;
using CalroTor.Windows.Services;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews : IDisposable
{
    /// <summary>
    /// Read on every use and may return null; ShowAccountForm shows a retry message instead of the
    /// form when it does.
    /// </summary>
    private readonly Func<PanelClient?> clientProvider;
    private readonly Func<AccountSession?> accountSessionProvider;
    private readonly Func<AccountSession?, bool, Task> setSession;
    /// <summary>
    /// Evaluated on each Localize call, so every string follows the language setting at the moment
    /// the element is built.
    /// </summary>
    private readonly Func<bool> IsEnglish;
    private readonly Action<string> navigate;
    private readonly Action<SubscriptionPurchaseAction> openPlanStore;
    private readonly Func<Task> subscriptionChanged;
    /// <summary>
    /// Passed into every SupportTicketGate that ConfirmScope returns.
    /// </summary>
    private readonly SupportTicketMonitor supportTicketMonitor;
    private readonly Func<Task>? refreshConfiguration;
    private readonly Func<string?>? sessionNotice;
    private readonly Func<Task>? retrySession;
    private readonly Action<string>? notify;
    /// <summary>
    /// Parent of every dialog and poll token source created here; once it is cancelled, StartCheck
    /// starts no new polls.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// Keyed by order number, one OrderCheck per order, so a checkout dialog and a cancel flow for
    /// the same order share one status record.
    /// </summary>
    private readonly Dictionary<string, OrderCheck> paymentChecks;
    /// <summary>
    /// GetCheck refuses to create a check when this differs from the session it is given.
    /// </summary>
    private AccountSession? monitoredAccount;
    private const string SupportTicketGlyph = "\uE8A5";

    public WorkspaceViews(Func<PanelClient?> client, Func<AccountSession?> session,
        Func<AccountSession?, bool, Task> setSession, Func<bool> useEnglish, Action<string> navigate,
        Action<SubscriptionPurchaseAction> openPlanStore, Func<Task> subscriptionChanged,
        SupportTicketMonitor ticketMonitor, Func<Task>? refreshConfiguration = null,
        Func<string?>? sessionNotice = null, Func<Task>? retrySession = null, Action<string>? notify = null)
    {
        clientProvider = client;
        accountSessionProvider = session;
        this.setSession = setSession;
        IsEnglish = useEnglish;
        this.navigate = navigate;
        this.openPlanStore = openPlanStore;
        this.subscriptionChanged = subscriptionChanged;
        supportTicketMonitor = ticketMonitor;
        this.refreshConfiguration = refreshConfiguration;
        this.sessionNotice = sessionNotice;
        this.retrySession = retrySession;
        this.notify = notify;
        lifetime = new CancellationTokenSource();
        paymentChecks = new Dictionary<string, OrderCheck>();
    }

    /// <summary>
    /// Each open checkout dialog subscribes its OnAccountScopeChanged handler here.
    /// </summary>
    private event Action? AccountScopeChanged;

    /// <summary>
    /// Chooses between the two strings on each call, so text is not cached across a language
    /// switch.
    /// </summary>
    private string Localize(string chinese, string english) => IsEnglish() ? english : chinese;

    private CultureInfo UiCulture => CultureInfo.GetCultureInfo(Localize("zh-CN", "en-US"));

    /// <summary>
    /// The builder clears root first, so running it again replaces the page instead of appending a
    /// second copy.
    /// </summary>
    public FrameworkElement Account() => Page(async (root, token) =>
    {
        root.Children.Clear();
        var shell = new StackPanel { MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Stretch };
        root.Children.Add(shell);
        // A session notice is shown only when non-empty, and its retry button appears only when
        // retrySession was supplied.
        var notice = sessionNotice?.Invoke();
        if (notice is { Length: > 0 })
            shell.Children.Add(Message(Localize("会话状态", "Session status"), notice, retrySession is null ? null
                : ActionButton(Localize("重试验证登录", "Retry Session Check"), retrySession)));
        // The profile is shown only when a client and a matching session are both present; any
        // other case falls back to the sign-in form.
        if (CurrentAccount() is (var active, var activeSession)) await ShowProfile(shell, activeSession, token);
        else await ShowAccountForm(shell, token);
    });

    private async Task ShowProfile(StackPanel root, AccountSession activeSession, CancellationToken token)
    {
        // PlanSection carries the token, root, plan body and message area so its handlers, such as
        // SignOutAsync, work on the same elements.
        var section = new PlanSection { Host = this, token = token, root = root };
        var account = Ui.Icon("\uE77B", 19, "AccentBrush");
        account.HorizontalAlignment = HorizontalAlignment.Center;
        var mark = Ui.Card(account, 0, "AccentSoftBrush", 12);
        mark.Width = mark.Height = 44;
        mark.VerticalAlignment = VerticalAlignment.Center;
        mark.Margin = new Thickness(0, 0, 12, 0);
        var identity = new DockPanel();
        DockPanel.SetDock(mark, Dock.Left);
        identity.Children.Add(mark);
        identity.Children.Add(Ui.Stack(Note(Localize("当前登录邮箱", "Signed-in email")),
            Ui.Gap(Text(activeSession.Email, 19, "TextBrush", true), 3, 0, 0, 0)));
        section.message = Feedback();
        var signOut = ActionButton(Localize("退出登录", "Sign Out"), section.SignOutAsync);
        // Holds a loading note until the subscription arrives; the note is cleared on success or
        // on failure.
        section.planBody = Column(Note(Localize("正在加载套餐…", "Loading plan…")));
        var body = Column(identity);
        Add(body, Ui.Divider(), 18);
        Add(body, Heading(Localize("当前套餐", "Current plan"), 15), 16);
        Add(body, section.planBody, 8);
        Add(body, Ui.Divider(), 16);
        var announcements = ButtonFor(Localize("公告", "Announcements"), () => ShowAnnouncements(Owner(body)!));
        Add(body, Actions(AccountSecondary(announcements), AccountSecondary(signOut)), 12);
        Add(body, section.message, 8);
        section.root.Children.Add(Card(body));
        // Checked again after the card is built; if no matching account remains, the card stays
        // with its loading note.
        if (CurrentAccount() is not { } current) return;
        try
        {
            var subscription = await current.Client.SubscriptionAsync(activeSession, section.token);
            // Runs after the await so a subscription fetched for an account or gateway that has
            // since changed throws instead of being shown.
            ConfirmScope(current.Client, activeSession, section.token);
            section.planBody.Children.Clear();
            var issue = SubscriptionPlans.Issue(subscription, DateTimeOffset.UtcNow);
            // Falls back from PlanName to a numbered label, e.g. PlanId 7 gives "Plan #7" with
            // invariant digits; with neither, no title line is added.
            var planName = subscription.PlanName ?? (subscription.PlanId is { } identifier
                ? Localize($"套餐 #{identifier.ToString(CultureInfo.InvariantCulture)}", $"Plan #{identifier.ToString(CultureInfo.InvariantCulture)}")
                : null);
            if (planName is not null) section.planBody.Children.Add(Text(planName, 22, "TextBrush", true));
            string? issueText = issue switch
            {
                SubscriptionPlanIssue.NoPlan => Localize("还没有套餐", "No plan yet"),
                SubscriptionPlanIssue.Expired => Localize("套餐已到期", "Your plan has expired"),
                SubscriptionPlanIssue.TrafficExhausted => Localize("流量已用完", "You’ve used all your data"),
                _ => null
            };
            // The issue note gets a 5-unit top gap only when a plan title sits above it.
            if (issueText is not null) Add(section.planBody, Note(issueText), planName is null ? 0 : 5);
            var facts = new WrapPanel();
            if (subscription.ExpirationDate is { } expirationDate)
                facts.Children.Add(Metric(Localize("到期日期", "Expires"), DateText(expirationDate)));
            // The pattern excludes null as well as zero or negative limits, so no allowance metric
            // is shown for them.
            if (subscription.TrafficLimitBytes is > 0)
                facts.Children.Add(Metric(Localize("套餐流量", "Plan allowance"), Bytes(subscription.TrafficLimitBytes.Value)));
            if (facts.Children.Count > 0) Add(section.planBody, facts, 12);
            // The purchase button offered depends on both the subscription and the detected issue.
            section.AddPlanAction(SubscriptionPlans.PurchaseAction(subscription, issue));
        }
        catch (OperationCanceledException) when (section.token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Rechecked because cancellation can arrive while a different error is being thrown.
            // An OperationCanceledException from ConfirmScope while the token is live also lands
            // here.
            if (section.token.IsCancellationRequested) return;
            section.planBody.Children.Clear();
            section.planBody.Children.Add(Note(ApiMessage(error)));
            // A Refresh action with no plan or period lets the user retry the load.
            section.AddPlanAction(new SubscriptionPurchaseAction(SubscriptionPurchaseKind.Refresh, null, null));
        }
    }

    /// <summary>
    /// Restyles the button in place and returns the same instance so it can be used inline.
    /// </summary>
    private static Button AccountSecondary(Button button)
    {
        button.SetResourceReference(FrameworkElement.StyleProperty, "FlatButton");
        SetBrush(button, Control.ForegroundProperty, "AccentTextBrush");
        button.Padding = new Thickness(10, 6, 10, 6);
        return button;
    }

    private static StackPanel Metric(string name, string value)
    {
        var metric = Column(Note(name), Text(value, 18, "TextBrush", true));
        // The right and bottom margins space the metrics apart when the WrapPanel wraps them.
        metric.Margin = new Thickness(0, 0, 24, 12);
        return metric;
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024, e.g. 1536 gives "1.5 KiB" and 5368709120
    /// gives "5 GiB". The format keeps at most two decimals and uses the current culture's
    /// separator; negative values stay in B.
    /// </summary>
    internal static string Bytes(long bytes)
    {
        string[] units = ["B", "KiB", "MiB", "GiB", "TiB", "PiB", "EiB"];
        decimal value = bytes;
        var exponent = 0;
        // The exponent bound stops at EiB, so units[exponent] stays in range even for
        // long.MaxValue.
        while (value >= 1024 && exponent < units.Length - 1)
        {
            value /= 1024;
            ++exponent;
        }

        return $"{value:0.##} {units[exponent]}";
    }

    private async Task ShowAccountForm(StackPanel root, CancellationToken token)
    {
        // AccountForm holds the whole form state, and the event handlers below are its own
        // methods.
        var state = new AccountForm { Host = this, token = token, root = root };
        state.activeClient = clientProvider();
        if (state.activeClient is null)
        {
            state.root.Children.Add(Message(
                Localize("账户服务尚未就绪", "Account service unavailable"),
                Localize("请重新加载服务配置后登录。", "Reload the service configuration to sign in."),
                refreshConfiguration is null ? null : ActionButton(Localize("重试", "Try Again"), refreshConfiguration)));
            return;
        }
        // Captured once so the saved-credential lookup below uses the gateway the form was built
        // for.
        state.activeOrigin = state.activeClient.GatewayOrigin;
        state.form = new StackPanel();
        var card = Card(state.form);
        state.root.Children.Add(card);
        state.mode = AccountMode.SignIn;
        state.email = new TextBox { HorizontalContentAlignment = HorizontalAlignment.Left };
        state.verification = new TextBox();
        state.invitation = new TextBox();
        state.password = new PasswordBox();
        state.clearPassword = new TextBox();
        state.passwordSlot = new ContentControl
            { HorizontalContentAlignment = HorizontalAlignment.Stretch, Focusable = false, IsTabStop = false };
        state.passwordRevealed = false;
        state.feedback = Feedback();
        state.formFields = new StackPanel();
        // MinValue lets a verification code be requested at once.
        state.codeAvailableAt = DateTimeOffset.MinValue;
        state.busy = false;
        state.requirements = null;
        // The form is built once before the probe returns, so the user can start typing while
        // requirements load.
        state.requirementsLoading = true;
        state.requirementsChangedWhileBusy = false;
        state.timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        state.sendCode = null;
        state.canUseSaved = SavedCredentials.Exists(state.activeOrigin);
        state.credentialFilled = false;
        state.email.TextChanged += state.OnEmailTextChanged;
        state.password.PasswordChanged += state.OnPasswordChanged;
        state.clearPassword.TextChanged += state.OnClearPasswordTextChanged;
        // The handler is attached to the card, so it runs when the form leaves the tree.
        card.Unloaded += state.OnUnloaded;
        state.timer.Tick += state.OnTimerTick;
        state.RebuildForm();
        try
        {
            // On any of the caught failures requirements stays null and the form keeps its
            // optional-code entry.
            state.requirements = await state.activeClient.RegistrationRequirementsAsync(state.token);
        }
        catch (OperationCanceledException) when (state.token.IsCancellationRequested)
        {
        }
        catch (PanelException)
        {
            // The field explicitly offers an overrideable optional code; the gateway remains authoritative.
        }
        catch (HttpRequestException)
        {
            // Preserve optional-code entry in environments where the public capability probe cannot resolve.
        }
        catch (OperationCanceledException)
        {
            // Redirecting to a different gateway must not present a probe timeout as an account field error.
        }
        finally
        {
            state.requirementsLoading = false;
            // Records whether a request was in flight when the probe finished, because the rebuild
            // below is skipped in that case.
            state.requirementsChangedWhileBusy = state.busy;
            // Rebuild only if the user is still on the optional registration form that this probe affects.
            if (!state.token.IsCancellationRequested && !state.busy && state.mode is not AccountMode.SignIn) state.RebuildForm();
        }
    }

    public void ShowAnnouncements(Window owner)
    {
        var panel = new AnnouncementPanel { Host = this, title = Localize("公告", "Announcements") };
        (panel.window, panel.root) = Dialog(owner, panel.title, 640, 600);
        // Linked to lifetime, so cancelling lifetime also cancels the dialog's loads.
        panel.cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            panel.token = panel.cancellation.Token;
            panel.notices = new Dictionary<int, PanelAnnouncement>();
            // Paging starts at 1, and notices are keyed by integer id so a page that repeats one
            // does not add it twice.
            panel.nextPage = 1;
            panel.loading = false;
            panel.showingDetail = false;
            panel.feedback = Feedback();
            panel.window.Closed += panel.OnCancelRequested;
            panel.window.Loaded += panel.OnLoaded;
            // ShowDialog blocks until the window closes, so the finally block disposes the token
            // source only after the dialog is gone.
            panel.window.ShowDialog();
        }
        finally
        {
            panel.cancellation?.Dispose();
        }
    }

    private void ShowCheckout(Window owner, PanelClient activeClient, AccountSession activeSession,
        PanelPlan? plan = null, PanelPeriod? period = null, int amount = 0, PanelOrder? initial = null,
        string? orderBlock = null, string? windowTitle = null)
    {
        var checkout = new CancelContext
        {
            Host = this,
            activeSession = activeSession,
            activeClient = activeClient,
            plan = plan,
            amount = amount,
            period = period,
            orderBlock = orderBlock
        };
        var title = windowTitle ?? (initial is null ? Localize("确认套餐", "Confirm Plan") : Localize("订单详情", "Order Details"));
        (checkout.window, checkout.root) = Dialog(owner, title, 570, 530);
        checkout.cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            checkout.token = checkout.cancellation.Token;
            checkout.feedback = Feedback();
            checkout.actions = new StackPanel { Margin = new Thickness(24, 0, 24, 14) };
            // The actions panel is docked below the scroll area so the buttons stay visible while
            // the content scrolls.
            if (checkout.window.Content is not ScrollViewer scroll)
                throw new InvalidOperationException("Checkout dialog must expose a ScrollViewer content surface.");
            // The ScrollViewer is detached from the window first, because a WPF element can have
            // only one logical parent and adding it to the wrapper would otherwise throw.
            checkout.window.Content = null;
            var wrapper = new DockPanel();
            DockPanel.SetDock(checkout.actions, Dock.Bottom);
            wrapper.Children.Add(checkout.actions);
            wrapper.Children.Add(scroll);
            checkout.window.Content = wrapper;
            checkout.order = initial;
            checkout.orderNumber = initial?.OrderNumber;
            // A new checkout has no order number yet, so only dialogs opened on an existing order
            // pick up its check.
            checkout.check = checkout.orderNumber is null ? null : LookupCheck(checkout.orderNumber);
            checkout.methods = Array.Empty<PanelPaymentMethod>();
            checkout.selectedMethod = null;
            checkout.busy = false;
            checkout.needsPaymentReview = false;
            checkout.uncertainCreation = false;
            checkout.orderVerified = false;
            checkout.sessionExpired = false;
            checkout.closing = false;
            checkout.closeForHistory = false;
            checkout.window.Closing += checkout.OnClosing;
            AccountScopeChanged += checkout.OnAccountScopeChanged;
            checkout.window.Closed += checkout.OnClosed;
            if (checkout.check is not null) checkout.check.Changed += checkout.OnCheckChanged;
            checkout.RefreshPanel();
            // The Loaded handler is attached only when an order was passed in.
            if (initial is not null) checkout.window.Loaded += checkout.OnLoaded;
            checkout.window.ShowDialog();
            // Runs after the dialog has closed, so navigation happens outside the modal loop.
            if (checkout.closeForHistory) navigate("orders");
        }
        finally
        {
            checkout.cancellation?.Dispose();
        }
    }

    private static Border CheckoutHint(string glyph, string message) =>
        Ui.Card(CommerceDetail(glyph, message, false), 12, "SurfaceAltBrush", 10);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so with a check present, its status must be Unknown or
    /// Pending, its phase not Finished or Expired, and its payment not External. For example, a
    /// pending order whose check holds an External payment cannot be cancelled.
    /// </summary>
    private static bool CanCancelPending(PanelOrderStatus status, OrderCheck? check) =>
        status == PanelOrderStatus.Pending && (check is null ||
            (check.Status is PanelOrderStatus.Unknown or PanelOrderStatus.Pending &&
             check.Phase is not (CheckPhase.Finished or CheckPhase.Expired) &&
             check.Payment?.Kind != PanelCheckoutKind.External));

    /// <summary>
    /// Fetches details, records them, asks the user, then fetches the status again because it can
    /// change while the confirmation box is open; only a still-cancellable order is cancelled.
    /// ConfirmScope surrounds every await.
    /// </summary>
    private async Task<(CancelOutcome Outcome, PanelOrder Order)> CancelPendingOrderAsync(Window? owner,
        PanelClient activeClient, AccountSession activeSession, string orderNumber, CancellationToken token,
        Action? onSubmit = null)
    {
        ConfirmScope(activeClient, activeSession, token);
        var order = await activeClient.OrderDetailsAsync(orderNumber, activeSession, token);
        ConfirmScope(activeClient, activeSession, token);
        var check = GetCheck(orderNumber, activeSession, order.Status);
        // notifyCompletion is true only when a payment is known or a poll is running, so a Paid
        // result announces success only then.
        await RecordStatus(check, order.Status, check.Payment is not null || check.Phase == CheckPhase.Checking);
        if (!CanCancelPending(order.Status, check)) return (CancelOutcome.Unavailable, order);
        if (!ConfirmCancellation(owner, order)) return (CancelOutcome.Declined, order);
        ConfirmScope(activeClient, activeSession, token);
        var latest = await activeClient.OrderStatusAsync(orderNumber, activeSession, token);
        ConfirmScope(activeClient, activeSession, token);
        await RecordStatus(check, latest, check.Payment is not null || check.Phase == CheckPhase.Checking);
        // The order is returned with the fresh status so the caller can show it.
        if (!CanCancelPending(latest, check)) return (CancelOutcome.Unavailable, order with { Status = latest });
        ConfirmScope(activeClient, activeSession, token);
        // Invoked just before the cancel request, after the last eligibility check.
        onSubmit?.Invoke();
        await activeClient.CancelOrderAsync(orderNumber, activeSession, token);
        ConfirmScope(activeClient, activeSession, token);
        // Marks the check finished without a success notice.
        await RecordStatus(check, PanelOrderStatus.Cancelled, false);
        return (CancelOutcome.Cancelled, order with { Status = PanelOrderStatus.Cancelled });
    }

    private bool ConfirmCancellation(Window? owner, PanelOrder order)
    {
        var message = order.OrderNumber + "\n" +
            Localize("请确认尚未付款，再取消订单。", "Make sure you have not paid before canceling this order.");
        // The refund line appears only when balance was applied to the order.
        if (order.BalanceApplied > 0)
            message = message + "\n" + Localize("已抵扣的余额将退回账户。", "Any balance used will be returned to your account.");
        var caption = Localize("取消待支付订单？", "Cancel this pending order?");
        // Both variants default to No, so pressing Enter does not cancel.
        var result = owner is null
            ? MessageBox.Show(message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            : MessageBox.Show(owner, message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Fee is due times the percentage over 100 plus the fixed fee, rounded to a whole unit away
    /// from zero and floored at zero. For example, due 20 at 2.5% with fixed 0.3 gives 0.8, which
    /// rounds to 1. Overflow yields 0.
    /// </summary>
    private static decimal MethodFee(PanelPaymentMethod method, decimal due)
    {
        try
        {
            return Math.Max(0m, Math.Round(due * method.PercentageFee / 100 + method.FixedFee,
                MidpointRounding.AwayFromZero));
        }
        catch (OverflowException)
        {
            return 0m;
        }
    }

    private OrderCheck? LookupCheck(string orderNumber)
    {
        // SessionChanged runs before the lookup; the lookup itself never creates a check.
        SessionChanged();
        return paymentChecks.GetValueOrDefault(orderNumber);
    }

    private OrderCheck GetCheck(string orderNumber, AccountSession active, PanelOrderStatus status)
    {
        SessionChanged();
        // A check is never created for a session other than monitoredAccount.
        if (monitoredAccount != active) throw new OperationCanceledException();
        // An existing check is returned unchanged even if status differs; callers pass the new
        // status through RecordStatus.
        if (paymentChecks.TryGetValue(orderNumber, out var existing)) return existing;
        var check = new OrderCheck(status);
        paymentChecks.Add(orderNumber, check);
        return check;
    }

    private async Task RecordStatus(OrderCheck check, PanelOrderStatus status, bool notifyCompletion)
    {
        // A finished check never changes again.
        if (check.Phase == CheckPhase.Finished) return;
        // Terminal statuses finish the check, drop the payment and cancel any running poll.
        if (status is PanelOrderStatus.Cancelled or PanelOrderStatus.Paid or PanelOrderStatus.Abandoned)
        {
            check.Status = status;
            check.Phase = CheckPhase.Finished;
            check.Payment = null;
            check.Cancellation?.Cancel();
            check.Update();
            // The success notice and subscription refresh run only for Paid with notifyCompletion.
            // Cancellation is ignored, and other errors are reported through notify.
            if (notifyCompletion && status == PanelOrderStatus.Paid)
            {
                notify?.Invoke(Localize("支付成功", "Payment successful"));
                try
                {
                    await subscriptionChanged();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception error)
                {
                    notify?.Invoke(ApiMessage(error));
                }
            }
            return;
        }
        // Processing is applied once and clears the payment; after that, only an Unknown status is
        // replaced, by the first known one. Other changes, such as Pending to Pending, are
        // ignored.
        if (status == PanelOrderStatus.Processing && check.Status != PanelOrderStatus.Processing)
        {
            check.Status = status;
            check.Payment = null;
            check.Update();
        }
        else if (check.Status == PanelOrderStatus.Unknown && status != PanelOrderStatus.Unknown)
        {
            check.Status = status;
            check.Update();
        }
    }

    /// <summary>
    /// Stops polling like a terminal status but leaves Status unchanged.
    /// </summary>
    private static void Expire(OrderCheck check)
    {
        check.Phase = CheckPhase.Expired;
        check.Payment = null;
        check.Cancellation?.Cancel();
        check.Update();
    }

    private void StartCheck(PanelClient activeClient, AccountSession activeSession, string number, OrderCheck check)
    {
        // A non-null Cancellation means a poll already started, so each check gets at most one
        // poll.
        if (check.Cancellation is not null || check.Phase is CheckPhase.Finished or CheckPhase.Expired ||
            lifetime.IsCancellationRequested)
            return;
        check.Cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        check.Phase = CheckPhase.Checking;
        check.Update();
        // Poll runs without being awaited; its token source is stored on the check so RecordStatus
        // and Expire can stop it.
        _ = Poll(activeClient, activeSession, number, check, check.Cancellation);
    }

    private (PanelClient Client, AccountSession Session)? CurrentAccount()
    {
        var client = clientProvider();
        var session = accountSessionProvider();
        // Returns null when the client is missing or the session's PanelUrl differs from the
        // client's gateway origin.
        if (client is null || session?.PanelUrl != client.GatewayOrigin) return null;
        return (client, session!);
    }

    /// <summary>
    /// Throws OperationCanceledException when the token is cancelled or when the account or gateway
    /// differs from the one the operation began with. Otherwise returns the gate through which that
    /// account's ticket requests go.
    /// </summary>
    private SupportTicketGate ConfirmScope(PanelClient activeClient, AccountSession activeSession, CancellationToken cancellationToken)
    {
        // The token is checked before the account comparison, so a cancelled operation throws even
        // when the account is unchanged.
        cancellationToken.ThrowIfCancellationRequested();
        if (CurrentAccount() is not { } current || current.Client.GatewayOrigin != activeClient.GatewayOrigin ||
            current.Session != activeSession)
            throw new OperationCanceledException();
        // A new gate is built on every call, bound to the account that passed the check.
        return new SupportTicketGate(activeClient, activeSession, supportTicketMonitor, Localize);
    }
}
