/*
 * Runs a commission dialog and a store plan section. The dialog loads commission options, then
 * shows either a withdrawal form (payment method and account) or a transfer form (amount). Before
 * it submits, it checks that the available commission still matches a fresh invite overview, and
 * it closes the window once the submission succeeds. The shared busy flag blocks both a second
 * submission and closing the window while a request is running. The plan section loads plans for
 * the current account, lists open orders, and builds a billing-period picker above a two-column
 * grid of plan cards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CalroTor.Core.Services;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews : IDisposable
{
    /// <summary>Invite commission transfer and withdrawal submission flow.</summary>
    private sealed class CommissionDialogState
    {
        /// <summary>
        /// Set only while a submission is running; it makes repeat clicks do nothing and lets
        /// OnWindowClosing refuse to close.
        /// </summary>
        public bool busy;
        public WorkspaceViews Host;
        public CancellationTokenSource cancellation;
        public StackPanel root;
        public string title;
        public PanelClient activeClient;
        public AccountSession activeSession;
        /// <summary>
        /// Passed to every client call; once cancellation is requested, errors and cancellations
        /// are swallowed instead of reported.
        /// </summary>
        public CancellationToken token;
        public Window window;
        /// <summary>
        /// Compared directly with the fresh overview's AvailableCommissionCents before submitting,
        /// so it must be held in the same units.
        /// </summary>
        public decimal available;
        public bool withdraw;
        public TextBlock feedback;
        /// <summary>
        /// Set once the pre-submission overview check is reached, whether it passes or finds a
        /// changed balance; it stays false when local validation or the overview request fails.
        /// </summary>
        public bool submissionAttempted;

        internal void OnWindowClosing(object sender, CancelEventArgs args)
        {
            // A close is refused while busy, unless the host lifetime is cancelled, so shutting
            // down the app can still close a dialog that is mid-submit.
            args.Cancel = busy && !Host.lifetime.IsCancellationRequested;
        }

        internal void OnWindowClosed(object sender, EventArgs args)
        {
            // Cancelling on close stops any load or submission still running, and the
            // token-filtered catches then drop the results quietly.
            cancellation.Cancel();
        }

        /// <summary>
        /// This is async void because it is an event handler; RunLoadAsync catches its own
        /// failures.
        /// </summary>
        internal async void OnWindowLoaded(object sender, RoutedEventArgs args)
        {
            await RunLoadAsync();
        }

        internal async Task RunLoadAsync()
        {
            // The panel is rebuilt on every attempt, so Try Again (which calls this method again)
            // replaces the error view with the loading note.
            root.Children.Clear();
            Add(root, Heading(title));
            Add(root, Note(Host.Localize("正在查询佣金设置…", "Loading commission options…")));
            try
            {
                PanelCommissionOptions options = await activeClient.CommissionOptionsAsync(activeSession, token);
                Host.ConfirmScope(activeClient, activeSession, token);
                ShowCommissionForm(options);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception error)
            {
                // A failure that arrives after cancellation is ignored rather than written into a
                // window that is closing.
                if (token.IsCancellationRequested) { return; }
                root.Children.Clear();
                Add(root, Heading(title));
                Add(root, Note(Host.ApiMessage(error)));
                Add(root, Actions(ActionButton(Host.Localize("重试", "Try Again"), RunLoadAsync), ButtonFor(Host.Localize("关闭", "Close"), window.Close)));
            }
        }

        internal void ShowCommissionForm(PanelCommissionOptions options)
        {
            root.Children.Clear();
            Add(root, Heading(title));
            Add(root, Card(Across(Note(Host.Localize("可用佣金", "Available commission")), Text(Host.Money(available, options.CurrencyCode), 18, "TextBrush", true)), 14));
            var input = new TextBox();
            ComboBox? methods = null;
            if (withdraw)
            {
                // With withdrawals closed or no methods offered, only a Close button is shown and
                // no submit path exists.
                if (options.WithdrawalsClosed || options.WithdrawalMethods.Count == 0)
                {
                    Add(root, Note(Host.Localize("暂时无法提现。", "Withdrawals are currently unavailable.")));
                    Add(root, Actions(ButtonFor(Host.Localize("关闭", "Close"), window.Close)));
                    return;
                }
                Add(root, Note(Host.Localize("提现申请将以工单形式提交，等待审核。", "Your withdrawal request will be submitted as a support ticket for review.")));
                // Each method string serves as both label and value, and the first one is
                // preselected.
                methods = Choice(options.WithdrawalMethods.Select(method => (method, method)), options.WithdrawalMethods[0]);
                Add(root, Field(Host.Localize("收款方式", "Payment method"), methods), 10);
                Add(root, Field(Host.Localize("收款账号", "Payment account"), input), 10);
            }
            else
            {
                Add(root, Note(Host.Localize("佣金将划转至账户余额。", "Commission will be moved to your account balance.")));
                Add(root, Field(Host.Localize($"划转金额（{options.CurrencyCode}）", $"Transfer amount ({options.CurrencyCode})"), input), 10);
            }
            // The same feedback block is reused, so earlier messages stay until Report replaces
            // them.
            Add(root, feedback, 10);
            var submit = ActionButton(withdraw ? Host.Localize("提交提现申请", "Submit Withdrawal") : Host.Localize("确认划转", "Confirm Transfer"), async () =>
            {
                if (busy) { return; }
                // In transfer mode this same trimmed text is the amount that TransferCents parses.
                string account = input.Text.Trim();
                if (withdraw && (account.Length == 0 || methods is null || SelectedRef<string>(methods) is null))
                {
                    Report(feedback, Host.Localize("请填写收款账号并选择收款方式。", "Select a payment method and enter your payment account."), true);
                    input.Focus();
                    return;
                }
                // A null result means the amount was rejected, and nothing is sent.
                int? transferCents = withdraw ? null : Host.TransferCents(account, available);
                if (!withdraw && transferCents is null)
                {
                    Report(feedback, Host.Localize("请填写大于零、不超过可用佣金的金额，最多保留两位小数。",
                        "Enter an amount above zero and within your available commission, with up to two decimal places."), true);
                    input.Focus();
                    return;
                }
                // Inputs are disabled for the whole round trip so the submitted values cannot
                // change under it.
                busy = true;
                input.IsEnabled = false; if (methods is not null) { methods.IsEnabled = false; }
                bool completed = false;
                Report(feedback, Host.Localize("正在提交…", "Submitting…"));
                try
                {
                    // ConfirmScope is called before the first await and after each one, checking
                    // the same client, session and token each time.
                    Host.ConfirmScope(activeClient, activeSession, token);
                    PanelInviteOverview overview = await activeClient.InviteOverviewAsync(activeSession, token);
                    Host.ConfirmScope(activeClient, activeSession, token);
                    // Example: if the dialog opened with 5000 and the server now reports 4000,
                    // nothing is submitted and the user must reopen the window with the new
                    // figure.
                    if (overview.Statistics.AvailableCommissionCents != available)
                    {
                        submissionAttempted = true;
                        Report(feedback, Host.Localize("可用佣金已更新，请关闭窗口后重试。", "The available commission changed. Close this window and try again."), true);
                        return;
                    }
                    submissionAttempted = true;
                    // methods and its selection are non-null here because the withdraw check above
                    // returned early otherwise.
                    if (withdraw) { await activeClient.RequestCommissionWithdrawalAsync(SelectedRef<string>(methods!)!, account, activeSession, token); }
                    else { await activeClient.TransferCommissionAsync(transferCents!.Value, activeSession, token); }
                    Host.ConfirmScope(activeClient, activeSession, token);
                    completed = true;
                    Host.notify?.Invoke(withdraw ? Host.Localize("提现申请已提交。", "Withdrawal request submitted.") : Host.Localize("佣金已划转至账户余额。", "Commission transferred to your account balance."));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                catch (Exception error)
                {
                    // Failures are reported in place and leave the form enabled for another try.
                    if (!token.IsCancellationRequested) { Report(feedback, Host.ApiMessage(error), true); }
                }
                finally
                {
                    // This runs on every path, including the early return for a changed balance,
                    // so the form never stays locked.
                    busy = false;
                    input.IsEnabled = true; if (methods is not null) { methods.IsEnabled = true; }
                }
                // The close comes after the finally block has cleared busy; otherwise
                // OnWindowClosing would cancel it.
                if (completed) { window.Close(); }
            }, true);
            Add(root, Actions(submit, ButtonFor(Host.Localize("关闭", "Close"), window.Close)));
        }
    }

    /// <summary>
    /// Holds the host and an optional purchase intent; its Kind decides whether the plan grid runs
    /// in renewal mode.
    /// </summary>
    private sealed class PlanCatalog
    {
        public WorkspaceViews Host;
        public SubscriptionPurchaseAction? purchase;

        internal async Task RenderPlansAsync(StackPanel root, CancellationToken token)
        {
            // Each render starts a fresh section with no selected period, so the picker falls back
            // to its default choice.
            var section = new StorePlanSection { Catalog = this, token = token, root = root, selectedPeriod = null };
            await section.LoadPlansAsync();
        }

        /// <summary>
        /// An order counts as open when its effective status is Pending or Processing.
        /// </summary>
        internal bool IsActiveOrder(PanelOrder order) => Host.EffectiveStatus(order) is PanelOrderStatus.Pending or PanelOrderStatus.Processing;

        internal void OpenOrderHistory() => Host.navigate("orders");

        /// <summary>
        /// Pairs a localized period title with the period value for the picker.
        /// </summary>
        internal (string, PanelPeriod) PeriodChoice(PanelPeriod period) => (PanelPeriods.Title(period, Host.IsEnglish()), period);
    }

    private sealed class StorePlanSection
    {
        public CancellationToken token;
        public StackPanel root;
        public PanelPeriod? selectedPeriod;
        public PlanCatalog Catalog;

        internal async Task LoadPlansAsync()
        {
            WorkspaceViews host = Catalog.Host;
            var context = new PlanLoadContext { Section = this };
            if (token.IsCancellationRequested) { return; }
            (PanelClient, AccountSession)? current = host.CurrentAccount();
            if (current is null)
            {
                // Without a signed-in account, a sign-in prompt replaces the plan list.
                host.MissingAccount(root, host.Localize("登录后可浏览当前可购买的订阅。", "Sign in to browse available subscriptions."), null, "\uE719");
                return;
            }
            context.current = current.Value;
            // ShowLoad is given the context's loader, which receives the client and session stored
            // just above.
            await host.ShowLoad(root, token, host.Localize("正在加载套餐…", "Loading plans…"), context.LoadPlanDataAsync, "\uE719");
        }

        internal void RenderPlans(IReadOnlyList<PanelPlan> plans, IReadOnlyList<PanelOrder> orders, PanelClient activeClient, AccountSession activeSession)
        {
            WorkspaceViews host = Catalog.Host;
            var grid = new PlanGridContext { Host = this, activeClient = activeClient, activeSession = activeSession, plans = plans };
            root.Children.Clear();
            // Open orders are collected first and shown above the plans in their own card.
            grid.activeOrders = orders.Where(Catalog.IsActiveOrder).ToArray();
            if (grid.activeOrders.Length > 0)
            {
                Button action = CommerceAction(ButtonFor(host.Localize("查看订单记录", "Order History"), Catalog.OpenOrderHistory), "\uE8A5");
                root.Children.Add(Card(WorkspaceStyle.WorkspaceSectionHeader("\uE916", host.Localize("未结订单", "Open orders"), host.OrderBlock(grid.activeOrders), action), 12));
            }
            // Periods keep enum order, and only those for which the grid finds a priced plan are
            // offered.
            PanelPeriod[] periods = Enum.GetValues<PanelPeriod>().Where(grid.HasPricedPeriod).ToArray();
            if (periods.Length == 0)
            {
                // Refresh reruns the whole load against this same section.
                Button action = CommerceAction(ActionButton(host.Localize("刷新", "Refresh"), LoadPlansAsync), "\uE72C");
                root.Children.Add(Card(WorkspaceStyle.WorkspaceSectionHeader("\uE719", host.Localize("暂无可购买的套餐", "No plans available"), host.Localize("有新套餐上架时，会显示在这里。", "New plans will appear here when available."), action), 16));
                grid.RenderActiveOrders();
                return;
            }
            // The earliest period that has a preferred store plan, or null if none has one.
            PanelPeriod? first = periods.Where(grid.HasPreferredStorePlan).Select(period => (PanelPeriod?)period).FirstOrDefault();
            // Example: with a previous selection of a period that is no longer offered, the
            // selection moves to the first preferred period, or else to periods[0]; a selection
            // that is still valid is kept.
            if (selectedPeriod is not { } selectedValue || !periods.Contains(selectedValue)) { selectedPeriod = first ?? periods[0]; }
            grid.renewal = Catalog.purchase?.Kind == SubscriptionPurchaseKind.Renew;
            // A renewal with no preferred period still shows the picker, but with an explanatory
            // note.
            string? renewalUnavailable = grid.renewal && first is null ? host.Localize("当前套餐暂无可续费周期。", "Renewal is unavailable for your current plan.") : null;
            grid.picker = Choice(periods.Select(Catalog.PeriodChoice), selectedPeriod.Value);
            var priceLabel = Ui.Gap(Ui.Text(host.Localize("计费周期", "Billing period"), 12, "MutedBrush"), 0, 0, 8, 0);
            AutomationProperties.SetName(grid.picker, host.Localize("计费周期", "Billing period"));
            root.Children.Add(Card(WorkspaceStyle.WorkspaceSectionHeader("\uE719", host.Localize("可选套餐", "Available plans"), renewalUnavailable,
                Ui.Row(priceLabel, grid.picker)), 14));
            grid.cards = new UniformGrid { Columns = 2, Margin = new Thickness(-5, 0, -5, 0) };
            root.Children.Add(grid.cards);
            grid.RebuildCards();
            // Handlers are attached after the first build, so resizing and picking a period
            // rebuild the cards from the grid context.
            grid.cards.SizeChanged += grid.OnSizeChanged;
            grid.picker.SelectionChanged += grid.OnPeriodPicked;
            grid.RenderActiveOrders();
        }
    }

    private sealed partial class PlanLoadContext
    {
        /// <summary>
        /// Filled in by LoadPlansAsync before ShowLoad calls LoadPlanDataAsync.
        /// </summary>
        public (PanelClient, AccountSession) current;
        public StorePlanSection Section;
    }
}
