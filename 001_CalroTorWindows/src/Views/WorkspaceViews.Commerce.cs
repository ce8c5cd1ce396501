/*
 * Builds the commerce parts of the workspace: an invitation statistics card, a paged commission
 * table, the commission transfer and withdraw dialog, the store and orders pages, and the plan,
 * order and status pieces they share. LoadCommissionPage fetches one page from the panel client
 * and rebuilds its section. Its previous, next and retry buttons call the method again with the
 * same client, session and token, so one cancellation stops the whole chain. ShowCommission blocks
 * on a modal dialog whose state lives in a CommissionDialogState. Store and Orders pass their
 * rendering to PlanCatalog and OrdersPanelLoader through Page.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CalroTor.Core.Services;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews
{
    /// <summary>
    /// Each metric shows "—" when its value is null. The rate arrives as a percent and is divided
    /// by 100 before percent formatting, so 12.5 becomes 0.125 and displays as "12.5%". The
    /// commission amounts are in cents and go to Money with the given currency.
    /// </summary>
    private Border BuildInviteStatistics(PanelInviteStatistics statistics, string currency, Button transfer, Button withdraw)
    {
        var metrics = new UniformGrid { Columns = 2 };
        metrics.Children.Add(WorkspaceStyle.WorkspaceMetric("\uE902", Localize("已邀请人数", "People invited"),
            statistics.InvitedCount?.ToString("N0", UiCulture) ?? "—"));
        metrics.Children.Add(WorkspaceStyle.WorkspaceMetric("\uE94C", Localize("佣金比例", "Commission rate"),
            statistics.CommissionRatePercent is decimal rate ? (rate / 100m).ToString("0.##%", UiCulture) : "—"));
        metrics.Children.Add(WorkspaceStyle.WorkspaceMetric("\uE916", Localize("待确认佣金", "Pending commission"),
            statistics.PendingCommissionCents is decimal pending ? Money(pending, currency) : "—"));
        metrics.Children.Add(WorkspaceStyle.WorkspaceMetric("\uE8C7", Localize("可用佣金", "Available commission"),
            statistics.AvailableCommissionCents is decimal available ? Money(available, currency) : "—", true));
        metrics.SizeChanged += (_, args) =>
        {
            // Four columns fit from 624 pixels wide, otherwise two. Columns is only assigned when
            // the count changes, so an ordinary resize leaves the grid alone.
            int columns = args.NewSize.Width >= 624 ? 4 : 2;
            if (columns != metrics.Columns)
                metrics.Columns = columns;
        };

        // The transfer and withdraw buttons come from the caller, and InvitationButton replaces
        // their text content with an icon row.
        var actions = Actions(InvitationButton(transfer, "\uE8AB"), InvitationButton(withdraw, "\uE8C7"));
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        return Card(Column(
            InvitationHeading("\uE9D2", Localize("邀请统计", "Invitation statistics")),
            Ui.Gap(metrics, 0, -4, -4, 0),
            actions), 20);
    }

    private static StackPanel InvitationHeading(string glyph, string label) =>
        Ui.Row(WorkspaceStyle.WorkspaceIcon(glyph, true, 34), Ui.Gap(Heading(label, 17), 0, 10, 0, 0));

    private static Button InvitationButton(Button button, string glyph, bool primary = false, string? accessibleName = null)
    {
        // The direct cast needs Content to still be a string. After this method it holds a row
        // panel, so a second call on the same button would throw InvalidCastException.
        string label = (string)button.Content;
        var icon = Ui.Icon(glyph, 14, "AccentBrush");
        var text = Ui.Text(label, 13, "TextBrush", true);
        // Primary buttons draw both icon and text in white, in place of the accent and text
        // brushes.
        if (primary)
            (icon.Foreground, text.Foreground) = (Brushes.White, Brushes.White);
        button.Content = Ui.Row(icon, Ui.Gap(text, 0, 7, 0, 0));
        button.MinHeight = 36;
        // The visible content is no longer plain text, so screen readers get the label, or the
        // caller's override, as the accessible name.
        AutomationProperties.SetName(button, accessibleName ?? label);
        return button;
    }
    private async Task LoadCommissionPage(
        StackPanel section,
        PanelClient activeClient,
        AccountSession activeSession,
        string currency,
        int page,
        CancellationToken token)
    {
        // The loading view is kept in a local so the finally block can remove exactly this
        // element.
        var loading = Ui.Gap(
            LoadingView.CreateContent(Localize("正在加载佣金明细…", "Loading commission details…")),
            16,
            0,
            0,
            16);
        section.Children.Clear();
        section.Children.Add(loading);
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the section updates below need.
            var detail = await activeClient
                .CommissionDetailsAsync(page, activeSession, token)
                .ConfigureAwait(true);
            // ConfirmScope runs before the section is touched. Anything it throws goes to the
            // catch blocks below.
            ConfirmScope(activeClient, activeSession, token);
            section.Children.Clear();
            if (detail.Records.Count == 0)
            {
                Add(section, Note(Localize("暂无佣金明细。", "No commission records on this page.")), 10);
            }
            else
            {
                var table = Ui.Stack(Ui.Card(CommissionRow(
                    Localize("订单号", "Order number"),
                    Localize("日期", "Date"),
                    Localize("订单金额", "Order amount"),
                    Localize("佣金", "Commission"),
                    header: true), 0, "SurfaceAltBrush", 9));
                foreach (var record in detail.Records)
                {
                    table.Children.Add(Ui.Divider());
                    table.Children.Add(CommissionRow(
                        record.OrderNumber,
                        DateText(record.CreatedAt),
                        Money(record.OrderAmountCents, currency),
                        Money(record.CommissionAmountCents, currency)));
                }

                section.Children.Add(table);
            }

            // Each button re-enters this method with the same token for page − 1 or page + 1.
            var previous = InvitationButton(ActionButton(Localize("上一页", "Previous"),
                () => LoadCommissionPage(section, activeClient, activeSession, currency, page - 1, token)),
                "\uE72B");
            var next = InvitationButton(ActionButton(Localize("下一页", "Next"),
                () => LoadCommissionPage(section, activeClient, activeSession, currency, page + 1, token)),
                "\uE72A");
            previous.IsEnabled = page > 1;
            // The page < int.MaxValue check keeps page + 1 from overflowing when the server keeps
            // reporting more.
            next.IsEnabled = detail.HasMore && page < int.MaxValue;
            // The pager row appears only when at least one direction is open. Page 1 with HasMore
            // false shows no pager.
            if (previous.IsEnabled || next.IsEnabled)
                Add(section, Across(Ui.Gap(Note(Localize($"第 {page} 页", $"Page {page}")), 8, 0, 0, 0), Actions(previous, next)), 10);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            // Any other failure that arrives after cancellation is also dropped, so a closing view
            // never shows an error.
            if (token.IsCancellationRequested)
                return;
            section.Children.Clear();
            Add(section, Note(ApiMessage(exception)), 10);
            // Retry reloads the same page number.
            Add(section, Actions(InvitationButton(ActionButton(Localize("重试", "Try Again"),
                () => LoadCommissionPage(section, activeClient, activeSession, currency, page, token)), "\uE72C")), 10);
        }
        finally
        {
            // This runs on every path, including the early returns, so the loading placeholder
            // never stays behind.
            section.Children.Remove(loading);
        }
    }
    /// <summary>
    /// Lays out four proportional columns, 1.35 : 0.8 : 1 : 1, for order, date, amount and
    /// commission. Header rows are shorter at 36 and use 12pt muted bold text. Data rows use 13pt
    /// text.
    /// </summary>
    private static Grid CommissionRow(string order, string date, string amount, string commission, bool header = false)
    {
        var row = Ui.Columns(1.35, 0.8, 1, 1);
        row.MinHeight = header ? 36 : 42;
        (string value, string? role)[] cells =
        [
            (order, null),
            (date, null),
            (amount, null),
            (commission, "AccentTextBrush")
        ];
        for (int i = 0; i < cells.Length; i++)
        {
            var (value, role) = cells[i];
            // In the header, every cell is muted. In data rows, only the commission cell has a
            // role, so it alone is accent-coloured and bold.
            string color = header ? "MutedBrush" : role ?? "TextBrush";
            var label = Ui.Text(value, header ? 12 : 13, color, header || role is not null);
            // Indexes 2 and 3 are the money columns, which are right-aligned.
            if (i >= 2)
                label.TextAlignment = TextAlignment.Right;
            Ui.Put(row, Ui.Gap(label, 6, 10, 10, 6), i, 0);
        }

        return row;
    }

    /// <summary>
    /// Returns whether a submission was attempted, read after the modal dialog closes. Everything
    /// the dialog handlers need travels in the state object.
    /// </summary>
    private bool ShowCommission(
        Window owner,
        PanelClient activeClient,
        AccountSession activeSession,
        decimal available,
        bool withdraw)
    {
        var state = new CommissionDialogState
        {
            Host = this,
            activeClient = activeClient,
            activeSession = activeSession,
            available = available,
            withdraw = withdraw
        };
        state.title = state.withdraw ? Localize("佣金提现", "Withdraw Commission") : Localize("佣金划转", "Transfer Commission");
        (state.window, state.root) = Dialog(owner, state.title, 540, 430);
        // The linked source cancels when the workspace lifetime ends. The using disposes it when
        // this method returns, after ShowDialog has come back.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        state.cancellation = cancellation;
        state.token = cancellation.Token;
        state.feedback = Feedback();
        // The flags are reset before the handlers are attached and the window is shown.
        state.busy = false;
        state.submissionAttempted = false;
        state.window.Closing += state.OnWindowClosing;
        state.window.Closed += state.OnWindowClosed;
        state.window.Loaded += state.OnWindowLoaded;
        // ShowDialog blocks until the window closes, so all handlers must be attached before this
        // call.
        state.window.ShowDialog();

        return state.submissionAttempted;
    }

    /// <summary>
    /// Returns the amount in cents, or null. Input is split on the UI culture's decimal separator.
    /// More than one separator, an empty whole part, a fraction of zero or more than two digits, or
    /// any character other than 0–9 is rejected. That rules out signs, spaces and group separators.
    /// With "." as separator, "12.5" passes, while "12.", ".5" and "1,000" fail.
    /// </summary>
    private int? TransferCents(string raw, decimal available)
    {
        string separator = UiCulture.NumberFormat.NumberDecimalSeparator;
        var parts = raw.Split(separator);
        if (parts.Length > 2 || parts[0].Length == 0 ||
            (parts.Length == 2 && (parts[1].Length is < 1 or > 2)) ||
            parts.Any(segment => segment.Any(character => character is < '0' or > '9')))
            return null;
        // Also rejected are zero or less, anything whose cents would exceed int.MaxValue, and
        // anything above available, which is in cents. With available 2000, "12.5" gives 12.5 ≤ 20
        // and returns 1250.
        if (!decimal.TryParse(
                raw,
                System.Globalization.NumberStyles.AllowDecimalPoint,
                UiCulture,
                out var amount) || amount <= 0 || amount > int.MaxValue / 100m || amount > available / 100)
            return null;
        // At most two decimals passed the checks above, so the product is a whole number of cents.
        return decimal.ToInt32(amount * 100);
    }

    private void Copy(string value, TextBlock feedback, string success)
    {
        try
        {
            // Clipboard failures surface as ExternalException, which is reported in the feedback
            // text rather than thrown.
            Clipboard.SetText(value);
            Report(feedback, success, false);
        }
        catch (ExternalException)
        {
            Report(feedback, Localize("剪贴板暂不可用，请重试。", "The clipboard is temporarily unavailable. Try again."), true);
        }
    }
    public FrameworkElement Store(SubscriptionPurchaseAction? purchase = null)
    {
        // The optional purchase goes to the catalog, which can use it to pick a preferred plan.
        var catalog = new PlanCatalog { Host = this, purchase = purchase };
        return Page(catalog.RenderPlansAsync);
    }

    /// <summary>
    /// A plan qualifies only when there is a purchase, its capacity is not zero or below, the
    /// period is not ResetTraffic, and a price exists for it. A null capacity counts as available.
    /// Renew wants the same plan and any recurring period. Upgrade wants a different plan whose
    /// allowance, in gigabytes times 2^30 computed as long, beats the current bytes. For example,
    /// 100 GB gives 107,374,182,400 bytes, which qualifies against a 50 GiB current allowance.
    /// </summary>
    private static bool IsPreferredStorePlan(PanelPlan plan, PanelPeriod period, SubscriptionPurchaseAction? purchase) =>
        purchase is not null && plan.RemainingCapacity is not <= 0 &&
        period != PanelPeriod.ResetTraffic && plan.Prices.ContainsKey(period) && purchase.Kind switch
        {
            SubscriptionPurchaseKind.Renew => plan.Id == purchase.PlanId && period != PanelPeriod.OneTime,
            SubscriptionPurchaseKind.Upgrade => plan.Id != purchase.PlanId &&
                purchase.CurrentAllowanceBytes is > 0 && plan.TransferGb is int gigabytes &&
                gigabytes * 1_073_741_824L > purchase.CurrentAllowanceBytes.GetValueOrDefault(),
            _ => false
        };

    /// <summary>
    /// Panel errors other than sign-in required become an empty list, so the page still renders
    /// without open orders. Sign-in errors, and errors after cancellation, still propagate.
    /// </summary>
    private static async Task<IReadOnlyList<PanelOrder>> ReadOpenOrders(PanelClient activeClient, AccountSession activeSession, CancellationToken token)
    {
        try
        {
            return await activeClient.PendingOrdersAsync(activeSession, token).ConfigureAwait(true);
        }
        catch (PanelException exception) when (exception.Kind != PanelErrorKind.SignInRequired && !token.IsCancellationRequested)
        {
            return [];
        }
    }

    /// <summary>
    /// Page supplies the root and token, and OrdersPanelLoader fills the root.
    /// </summary>
    public FrameworkElement Orders() =>
        Page(async (root, token) =>
        {
            var loader = new OrdersPanelLoader { owner = this, token = token, root = root };
            await loader.LoadAsync();
        });

    /// <summary>
    /// A badge is built only when a label is given. The price is always shown in CNY, with the
    /// billing period under it when one is known. The allowance line appears only for a positive
    /// TransferGb. The plan's text lines are capped at maximumHighlights, which is unlimited by
    /// default.
    /// </summary>
    private StackPanel PlanSummary(
        PanelPlan plan,
        int amount,
        PanelPeriod? period,
        int maximumHighlights = int.MaxValue,
        string? label = null)
    {
        Border? badge = null;
        if (label is not null)
        {
            badge = Ui.Card(Ui.Text(label, 12, "AccentTextBrush", true),
                0,
                "AccentSoftBrush",
                12);
            badge.Padding = new Thickness(9, 4, 9, 4);
            badge.BorderThickness = new Thickness(0);
            badge.VerticalAlignment = VerticalAlignment.Center;
        }

        var column = Column(WorkspaceStyle.WorkspaceSectionHeader("\uE719", plan.Name, null, badge));
        var amountColumn = Column(Text(Money(amount, "CNY"), 27, "AccentTextBrush", true));
        if (period is { } billedPeriod)
            Add(amountColumn, Note(PanelPeriods.Title(billedPeriod, IsEnglish())), 4);
        Add(column, Ui.Card(amountColumn, 12, "AccentSoftBrush", 10), 12);

        if (plan.TransferGb is > 0)
        {
            string allowance = Localize($"套餐流量 {plan.TransferGb} GB", $"{plan.TransferGb} GB allowance");
            Add(column, CommerceDetail("\uE9D2", allowance, true), 11);
        }

        foreach (string line in PlanLines(plan.Content).Take(maximumHighlights))
            Add(column, CommerceDetail("\uE73E", line), 7);
        return column;
    }

    private Grid OrderHistorySummary(PanelOrder order, PanelOrderStatus status)
    {
        var orderLabel = Localize("订单号", "Order number");
        // A borderless read-only TextBox makes the order number selectable, so it can be copied
        // with Ctrl+C as the help text says.
        var value = new TextBox
        {
            Text = order.OrderNumber,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            TextWrapping = TextWrapping.Wrap,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 18,
            FontFamily = new System.Windows.Media.FontFamily("Consolas, Segoe UI"),
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        SetBrush(value, Control.ForegroundProperty, "MutedBrush");
        value.SetResourceReference(FrameworkElement.FocusVisualStyleProperty, "FocusOutline");
        AutomationProperties.SetName(value, orderLabel);
        AutomationProperties.SetHelpText(value, Localize("选中订单号后按 Ctrl+C 复制。", "Select the order number and press Ctrl+C to copy it."));

        var orderNumberRow = new DockPanel();
        var orderLabelBlock = Ui.Gap(
            Ui.Text(orderLabel, 12, "MutedBrush"),
            0, 0, 8, 0);
        DockPanel.SetDock(orderLabelBlock, Dock.Left);
        orderNumberRow.Children.Add(orderLabelBlock);
        orderNumberRow.Children.Add(value);

        var detail = Ui.Stack(Heading(OrderName(order), 17), Ui.Gap(orderNumberRow, 3, 0, 0, 0));

        var meta = new WrapPanel();
        // The creation time is converted to local time and formatted with a pattern chosen for the
        // UI language.
        if (order.CreatedAt is { } created)
            meta.Children.Add(Ui.Gap(Ui.Text(created.ToLocalTime().ToString(Localize("yyyy年M月d日 HH:mm", "MMM d, yyyy h:mm tt"), UiCulture), 12, "MutedBrush"), 0, 0, 10, 0));
        if (order.Period is { } period)
            meta.Children.Add(Ui.Gap(Ui.Text(PanelPeriods.Title(period, IsEnglish()), 12, "MutedBrush"), 0, 0, 10, 0));
        if (order.BalanceApplied > 0)
            meta.Children.Add(Ui.Text(Localize("余额抵扣 " + Money(order.BalanceApplied, "CNY"), "Balance applied " + Money(order.BalanceApplied, "CNY")), 12, "MutedBrush"));

        // The metadata row is added only when at least one of date, period or balance produced an
        // item.
        if (meta.Children.Count > 0)
            detail.Children.Add(Ui.Gap(meta, 3, 0, 0, 0));

        var badge = OrderStatusBadge(status, true);
        badge.HorizontalAlignment = HorizontalAlignment.Right;

        var amount = Ui.Row(
            Ui.Text(Localize("应付金额", "Amount due"), 11, "MutedBrush"),
            Ui.Gap(Ui.Text(Money(order.AmountDue, "CNY"), 18, "TextBrush", true), 0, 6, 0, 0));
        amount.HorizontalAlignment = HorizontalAlignment.Right;

        var statusColumn = Ui.Stack(badge, Ui.Gap(amount, 7, 0, 0, 0));

        var row = Across(detail, statusColumn);
        statusColumn.VerticalAlignment = VerticalAlignment.Top;
        return row;
    }

    /// <summary>
    /// The header detail shows the order number, followed by the date when CreatedAt is set. A
    /// status badge appears only when a status is passed.
    /// </summary>
    private StackPanel OrderSummary(PanelOrder order, PanelOrderStatus? status)
    {
        string detail = order.CreatedAt is { } created
            ? order.OrderNumber + " · " + DateText(created)
            : order.OrderNumber;
        var column = Column(WorkspaceStyle.WorkspaceSectionHeader("\uE8A5", OrderName(order), detail,
            status is { } current ? OrderStatusBadge(current) : null));

        var amountColumn = Column(Note(Localize("应付金额", "Amount due")));
        Add(amountColumn, Text(Money(order.AmountDue, "CNY"), 26, "AccentTextBrush", true), 4);
        Add(column, Ui.Card(amountColumn, 12, "AccentSoftBrush", 10), 11);

        var meta = new WrapPanel();
        if (order.Period is { } period)
            meta.Children.Add(Ui.Gap(CommerceDetail("\uE787", PanelPeriods.Title(period, IsEnglish())), 0, 0, 16, 4));
        if (order.BalanceApplied > 0)
            meta.Children.Add(Ui.Gap(CommerceDetail("\uE8AB", Localize("余额抵扣 " + Money(order.BalanceApplied, "CNY"), "Balance applied " + Money(order.BalanceApplied, "CNY"))), 0, 0, 0, 4));

        if (meta.Children.Count > 0)
            Add(column, meta, 10);

        return column;
    }

    /// <summary>
    /// Pending orders are drawn in the warning colour. Unknown and cancelled orders are muted, and
    /// every other status uses the accent. Processing, paid and credit get the soft accent
    /// background. The compact form uses the history wording without a dot, while the full form
    /// puts a coloured dot before StatusText.
    /// </summary>
    private Border OrderStatusBadge(PanelOrderStatus status, bool compact = false)
    {
        string foreground = status switch
        {
            PanelOrderStatus.Unknown => "MutedBrush",
            PanelOrderStatus.Pending => "WarningBrush",
            PanelOrderStatus.Cancelled => "MutedBrush",
            _ => "AccentTextBrush"
        };
        string background = status is PanelOrderStatus.Processing or PanelOrderStatus.Paid
            or PanelOrderStatus.Credit ? "AccentSoftBrush" : "SurfaceAltBrush";
        string text = compact ? HistoryStatusText(status) : StatusText(status);
        var label = Ui.Text(text, 12, foreground, true);
        UIElement child = label;
        if (!compact)
        {
            var dot = Ui.Gap(Ui.Dot(foreground, 6), 0, 0, 6, 0);
            DockPanel.SetDock(dot, Dock.Left);
            DockPanel row = new();
            row.Children.Add(dot);
            row.Children.Add(label);
            child = row;
        }

        var badge = Ui.Card(child, 0, background, compact ? 14 : 10);
        badge.BorderThickness = new Thickness(0);
        badge.Padding = new Thickness(9, 5, 9, 5);
        badge.MaxWidth = 168;
        badge.VerticalAlignment = VerticalAlignment.Center;
        return badge;
    }

    /// <summary>
    /// Unknown, and any status not listed here, reads as unconfirmed.
    /// </summary>
    private string HistoryStatusText(PanelOrderStatus status) => status switch
    {
        PanelOrderStatus.Pending => Localize("待支付", "Pending payment"),
        PanelOrderStatus.Processing => Localize("处理中", "Processing"),
        PanelOrderStatus.Cancelled => Localize("已取消", "Canceled"),
        PanelOrderStatus.Paid => Localize("已完成", "Completed"),
        PanelOrderStatus.Credit => Localize("已折抵", "Credit applied"),
        _ => Localize("待确认", "Unconfirmed")
    };

    /// <summary>
    /// A prominent detail uses the normal text brush in bold. Others are muted and regular weight.
    /// </summary>
    private static DockPanel CommerceDetail(string glyph, string label, bool prominent = false)
    {
        var icon = Ui.Gap(Ui.Icon(glyph, 13, "AccentBrush"), 0, 0, 7, 0);
        DockPanel row = new() { LastChildFill = true };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(Ui.Text(label, 13,
            prominent ? "TextBrush" : "MutedBrush", prominent));
        return row;
    }

    /// <summary>
    /// Buttons whose content is no longer a string come back unchanged, so repeated calls are
    /// harmless.
    /// </summary>
    private static Button CommerceAction(Button button, string glyph)
    {
        if (button.Content is not string label)
            return button;
        button.Content = WorkspaceStyle.WorkspaceActionLabel(glyph, label);
        button.MinHeight = 36;
        AutomationProperties.SetName(button, label);
        return button;
    }
}
