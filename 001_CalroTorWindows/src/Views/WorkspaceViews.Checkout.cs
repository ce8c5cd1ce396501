/*
 * Drives a checkout panel for a single plan order. RefreshPanel rebuilds the summary card, hints
 * and action buttons from shared state fields such as plan, order, check, busy, sessionExpired,
 * uncertainCreation and needsPaymentReview. Each button's work runs through RunBusyRequest, which
 * blocks overlapping requests, disables the panel, turns failures into feedback messages and
 * rebuilds the panel at the end. The normal path is to create an order, load it along with its
 * payment methods, then either prepare payment, which opens a payment URL and starts status
 * checking, or cancel the pending order. OnLoaded starts the path with a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using CalroTor.Core;
using System.Runtime.InteropServices;
using CalroTor.Core.Services;
using CalroTor.Windows.Services;

namespace CalroTor.Windows.Views
{
    internal sealed partial class WorkspaceViews : IDisposable
    {
    private sealed partial class CancelContext
    {
    /// <summary>
    /// The state branches are tried in a fixed order, so an expired session hides every order
    /// action, and an unsaved plan is shown before any question about whether the order loaded.
    /// </summary>
    internal void RefreshPanel()
    {
        // Both containers are emptied first because every refresh rebuilds them from scratch, and
        // leftover elements from the previous state would otherwise pile up.
        root.Children.Clear(); actions.Children.Clear();
        // A loaded order takes precedence over the plan, so once an order exists its summary
        // replaces the plan summary.
        if (order != null) Add(root, Card(Host.OrderSummary(order, CurrentStatus()), 16), 10);
        else if (plan != null) Add(root, Card(Host.PlanSummary(plan, amount, period), 16), 10);
        var buttons = new List<UIElement>();
        if (sessionExpired || check?.Phase == CheckPhase.Expired)
        {
            Add(root, CheckoutHint("\uE946", Host.Localize("登录已过期，请重新登录。", "Your session expired. Sign in again.")), 10);
            buttons.Add(CommerceAction(Host.SignInButton(window!), "\uE77B"));
        }
        else if (orderNumber == null && plan != null)
        {
            // With no orderBlock, this shows the balance hint and a create button. When orderBlock
            // holds a message, that message is shown instead and the only offer is order history.
            Add(root, CheckoutHint(orderBlock == null ? "\uE946" : "\uE916", orderBlock ?? Host.Localize("创建订单时，会优先使用账户余额抵扣。", "Your account balance is applied first when you create an order.")), 10);
            // While uncertainCreation is set, the same button is labelled as a lookup, because
            // CreateOrderAsync will search open orders before saving again.
            if (orderBlock == null) buttons.Add(CommerceAction(ActionButton(
                uncertainCreation ? Host.Localize("重新查询订单", "Check for Order") : Host.Localize("创建订单", "Create Order"),
                CreateOrder, true), uncertainCreation ? "\uE72C" : "\uE710"));
            else buttons.Add(CommerceAction(ButtonFor(Host.Localize("查看订单记录", "View Order History"), CloseForHistory, true), "\uE8A5"));
        }
        else if (order == null || !orderVerified) buttons.Add(CommerceAction(ActionButton(Host.Localize("重新读取订单", "Reload Order"), ReloadOrder, true), "\uE72C"));
        else if (CurrentStatus() == PanelOrderStatus.Pending)
        {
            // A recorded checkout takes priority over method selection, so a payment already
            // started is never offered a second time.
            if (check?.Payment is { Url: var url } payment)
            {
                Add(root, CheckoutHint("\uE946", payment.Kind == PanelCheckoutKind.Assisted ? Host.Localize("支付已提交，正在确认订单。", "Payment submitted. Confirming the order.") : Host.Localize("请在支付页面完成付款。", "Complete your payment on the payment page.")), 10);
                if (url != null) buttons.Add(CommerceAction(ButtonFor(Host.Localize("重新打开支付页面", "Reopen Payment Page"), () => OpenPaymentUrl(url), true), "\uE8A7"));
                buttons.Add(CommerceAction(ActionButton(Host.Localize("刷新状态", "Refresh Status"), ReloadOrder), "\uE72C"));
            }
            else if (needsPaymentReview)
            {
                Add(root, CheckoutHint("\uE946", Host.Localize("请先确认上次订单请求的结果。", "Check the result of the previous order request first.")), 10);
                buttons.Add(CommerceAction(ActionButton(Host.Localize("查询订单状态", "Check Order Status"), ReloadOrder, true), "\uE72C"));
                buttons.Add(CommerceAction(ButtonFor(Host.Localize("前往账户网站", "Open Account Website"), OpenWebsite, false), "\uE8A7"));
            }
            else if (order.AmountDue <= 0) buttons.Add(CommerceAction(ActionButton(Host.Localize("完成订单", "Complete Order"), PreparePayment, true), "\uE73E"));
            else if (methods.Count > 0)
            {
                // This branch runs only when methods is non-empty, so methods[0] is a safe default
                // when nothing is selected yet.
                var methodPicker = Choice(methods.Select(method => (method.Name, method)), selectedMethod ?? methods[0]);
                AutomationProperties.SetName(methodPicker, Host.Localize("支付方式", "Payment method"));
                var fee = Note("");
                Add(root, Card(Column(WorkspaceStyle.WorkspaceSectionHeader("\uE8C7", Host.Localize("支付方式", "Payment method")), methodPicker, fee), 16), 10);
                // Reads the picker's current item back into selectedMethod and shows the fee and
                // total. For example, an amount due of 100 with a MethodFee of 3 shows Fee 3 and
                // Total 103, each formatted by Host.Money.
                void update()
                {
                    selectedMethod = SelectedRef<PanelPaymentMethod>(methodPicker);
                    if (selectedMethod == null) { fee.Text = ""; return; }
                    var methodFee = MethodFee(selectedMethod, order.AmountDue);
                    var total = Host.Money(order.AmountDue + methodFee);
                    fee.Text = Host.Localize($"支付手续费 {Host.Money(methodFee)} · 合计 {total}", $"Fee {Host.Money(methodFee)} · Total {total}");
                }
                methodPicker.SelectionChanged += (_, _) => update();
                // This call fills the fee line for the initial selection, since SelectionChanged
                // fires only on later changes.
                update();
                buttons.Add(CommerceAction(ActionButton(Host.Localize("继续支付", "Continue to Payment"), PreparePayment, true), "\uE8C7"));
            }
            else buttons.Add(CommerceAction(ActionButton(Host.Localize("加载支付方式", "Load Payment Methods"), ReloadOrder, true), "\uE72C"));
            // Inserting at index 0 places Cancel first in the button row, ahead of whichever
            // payment action was chosen above.
            if (CanCancelPending(PanelOrderStatus.Pending, check)) buttons.Insert(0, CommerceAction(ActionButton(Host.Localize("取消订单", "Cancel Order"), CancelPendingOrder), "\uE711"));
        }
        else if (CurrentStatus() is PanelOrderStatus.Expired or PanelOrderStatus.PaymentFailed) buttons.Add(CommerceAction(ActionButton(Host.Localize("刷新状态", "Refresh Status"), ReloadOrder, true), "\uE72C"));
        if (check?.Phase == CheckPhase.Checking) Add(root, CommerceDetail("\uE916", Host.Localize("正在查询支付状态…", "Checking payment status…"), false), 10);
        if (check?.Phase == CheckPhase.Paused) Add(root, CommerceDetail("\uE916", Host.Localize("已暂停自动查询，可手动刷新。", "Automatic checking paused. You can refresh manually.")), 10);
        // Visibility is decided from the buttons list and the feedback state before anything is
        // added. Actions stay disabled while busy is true.
        actions.IsEnabled = !busy; actions.Visibility = buttons.Count > 0 || feedback.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
        // Only the divider depends on having buttons. The feedback element is added on every
        // refresh so that error and progress messages stay visible.
        if (buttons.Count > 0) Add(actions, Ui.Divider(), 10); Add(actions, feedback, 9);
        if (buttons.Count > 0) { var row = Actions(buttons.ToArray()); row.HorizontalAlignment = HorizontalAlignment.Right; Add(actions, row, 9); }
    }

    /// <summary>
    /// The flag is set before Close is called.
    /// </summary>
    internal void CloseForHistory()
    {
        closeForHistory = true;
        window!.Close();
    }

    internal void OpenWebsite()
    {
        OpenPaymentUrl(activeClient.WebsiteUrl);
    }

    /// <summary>
    /// A request is skipped when another is running, the window is closing, or the token is
    /// cancelled. The panel is rebuilt afterwards unless closing or cancellation occurred.
    /// </summary>
    internal async Task RunBusyRequest(string? progress, Func<Task> request)
    {
        // This guard is what keeps double clicks from sending duplicate create or checkout calls.
        if (busy || closing || token.IsCancellationRequested) return;
        busy = true;
        actions.IsEnabled = false; root.IsEnabled = false;
        Report(feedback, progress);
        try
        {
            Host.ConfirmScope(activeClient, activeSession, token);
            await request();
            // The progress text is cleared only if the request left it unchanged. A message the
            // request reported itself, such as no available payment methods, stays on screen.
            if (feedback.Text == progress) Report(feedback, null);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (OperationCanceledException)
        {
            // A cancellation that did not come from this panel's token is treated as the sign-in
            // having changed.
            sessionExpired = true;
            Report(feedback, Host.Localize("登录状态已更改，请重新登录。", "Your sign-in changed. Sign in again."), true);
        }
        catch (PanelException ex) when (ex.Kind == PanelErrorKind.SignInRequired)
        {
            // The check is expired only while the panel is still live, so cancellation during
            // shutdown does not alter it.
            sessionExpired = true; if (!token.IsCancellationRequested && check != null) Expire(check);
            if (!token.IsCancellationRequested) Report(feedback, Host.ApiMessage(ex), true);
        }
        catch (Exception ex) { if (!token.IsCancellationRequested) Report(feedback, Host.ApiMessage(ex), true); }
        finally { busy = false; root.IsEnabled = true; if (!closing && !token.IsCancellationRequested) RefreshPanel(); }
    }

    /// <summary>
    /// Does nothing while no order number is known. Each awaited call is followed by ConfirmScope
    /// before its result is stored in shared fields.
    /// </summary>
    internal async Task LoadOrderAsync()
    {
        if (orderNumber != null)
        {
            var loaded = await activeClient.OrderDetailsAsync(orderNumber, activeSession, token);
            Host.ConfirmScope(activeClient, activeSession, token);
            order = loaded;
            orderVerified = true;
            // The check is fetched using the freshly loaded status. Whether it should be recorded
            // as active depends on an existing payment or on checking already being in progress.
            var orderCheck = Host.GetCheck(orderNumber, activeSession, loaded.Status);
            SetCheck(orderCheck);
            await Host.RecordStatus(orderCheck, loaded.Status, orderCheck.Payment != null || orderCheck.Phase == CheckPhase.Checking);
            // Background checking starts for failed payments and for pending orders that already
            // have a checkout. Pending orders without a checkout wait for the user to pick a
            // method.
            if (orderCheck.Status == PanelOrderStatus.PaymentFailed || (orderCheck.Status == PanelOrderStatus.Pending && orderCheck.Payment != null)) Host.StartCheck(activeClient, activeSession, orderNumber, orderCheck);
            if (orderCheck.Status == PanelOrderStatus.Pending && loaded.AmountDue > 0 && orderCheck.Payment == null)
            {
                methods = await activeClient.PaymentMethodsAsync(activeSession, token);
                Host.ConfirmScope(activeClient, activeSession, token);
                // The previous choice is kept by Id if it is still offered, otherwise the first
                // method is used. An empty list leaves selectedMethod null.
                selectedMethod = methods.FirstOrDefault(method => method.Id == selectedMethod?.Id) ?? methods.FirstOrDefault();
                if (selectedMethod == null) Report(feedback, Host.Localize("暂无可用的支付方式。", "No payment methods are currently available."));
            }
        }
    }

    internal bool IsSelectedMethod(PanelPaymentMethod method)
    {
        return method.Id == selectedMethod?.Id;
    }

    internal Task ReloadOrder()
    {
        return RunBusyRequest(Host.Localize("正在读取订单…", "Loading order…"), ReloadAndClearReview);
    }

    internal async Task ReloadAndClearReview()
    {
        await LoadOrderAsync();
        needsPaymentReview = false;
    }

    internal Task CreateOrder()
    {
        return RunBusyRequest(Host.Localize("正在创建订单…", "Creating order…"), CreateOrderAsync);
    }

    /// <summary>
    /// Saves an order for the plan and period, then loads it. A save that got no readable answer
    /// may still have been applied, so it leaves uncertainCreation set, and the next try takes the
    /// newest open order rather than saving a second one (the panel keeps one open order at a time).
    /// </summary>
    internal async Task CreateOrderAsync()
    {
        // When a save may have succeeded unseen, the newest open order by CreatedAt is adopted. If
        // none exists, MaxBy yields null and a fresh save follows below.
        if (uncertainCreation)
        {
            var open = await activeClient.PendingOrdersAsync(activeSession, token);
            Host.ConfirmScope(activeClient, activeSession, token);
            orderNumber = open.MaxBy(item => item.CreatedAt)?.OrderNumber!;
        }
        if (orderNumber == null)
        {
            // The flag is raised before saving, so cancellation, other exception types and
            // uncertain panel errors all leave it set for the next attempt.
            uncertainCreation = true;
            try { orderNumber = await activeClient.SaveOrderAsync(plan.Id, period!.Value, activeSession, token); }
            catch (PanelException ex) when (!SupportTicketGate.OutcomeUncertain(ex))
            { uncertainCreation = false; throw; }
            Host.ConfirmScope(activeClient, activeSession, token);
        }
        // Once an order number is known, from the lookup or the save, the uncertainty is resolved.
        uncertainCreation = false;
        await LoadOrderAsync();
    }

    internal Task PreparePayment()
    {
        return RunBusyRequest(Host.Localize("正在准备支付…", "Preparing payment…"), PreparePaymentAsync);
    }

    internal async Task PreparePaymentAsync()
    {
        // Nothing happens without a loaded pending order, or when a checkout is already recorded.
        // Zero-due orders may proceed without a method.
        if (order == null || CurrentStatus() != PanelOrderStatus.Pending || check?.Payment != null) return;
        if (order.AmountDue > 0 && selectedMethod == null) return;
        // This flag is raised before the checkout call, so if the call fails RefreshPanel shows
        // the review prompt instead of offering another checkout.
        needsPaymentReview = true;
        PanelCheckout checkout;
        // A method is sent only when money is owed. An unsupported checkout falls back to a web
        // checkout at the account website.
        try { checkout = await activeClient.CheckoutAsync(order.OrderNumber, order.AmountDue > 0 ? selectedMethod : null, activeSession, token); }
        catch (PanelException ex) when (ex.Kind == PanelErrorKind.UnsupportedCheckout)
        { checkout = new PanelCheckout(PanelCheckoutKind.Web, activeClient.WebsiteUrl); }
        Host.ConfirmScope(activeClient, activeSession, token);
        var orderCheck = Host.GetCheck(order.OrderNumber, activeSession, order.Status);
        SetCheck(orderCheck);
        orderCheck.Payment = checkout;
        // The review flag is cleared only after the checkout has been stored on the check.
        needsPaymentReview = false;
        if (checkout.Url != null) OpenPaymentUrl(checkout.Url);
        Host.StartCheck(activeClient, activeSession, order.OrderNumber, orderCheck);
    }

    /// <summary>
    /// The pending status and cancellability are checked here as well as when the button is built,
    /// because state can change between rendering and the click.
    /// </summary>
    internal async Task CancelPendingOrder()
    {
        if (order == null || CurrentStatus() != PanelOrderStatus.Pending || !CanCancelPending(PanelOrderStatus.Pending, check)) return;
        var state = new CancelCheckState { Context = this };
        state.activeOrder = order;
        state.cancelled = false;
        await RunBusyRequest(Host.Localize("正在核对订单状态…", "Checking order status…"), state.RunCancelAsync);
        // The window is closed only if RunCancelAsync marked the order cancelled and the window is
        // not already closing.
        if (state.cancelled && !closing) window!.Close();
    }

    internal void MarkPaymentReviewNeeded()
    {
        needsPaymentReview = true;
    }

    /// <summary>
    /// The event handler is async void, and errors are expected to be handled inside
    /// RunBusyRequest.
    /// </summary>
    internal async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await ReloadOrder();
    }
    }
    }
}
