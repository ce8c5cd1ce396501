/*
 * Builds the pieces behind two account views: a holder for the controls of one support-ticket
 * history row, a record that tells whether a sent reply or close request now shows in a ticket's
 * detail, and a loader that fills an orders panel. OrdersPanelLoader needs its owner, token and
 * root fields set before LoadAsync runs. Each load fetches the order history, clears the panel and
 * rebuilds it with a refresh button and either an empty-state card or one card per order. The
 * cancel, continue and refresh actions all end by calling LoadAsync again, so they share the same
 * panel and token.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using CalroTor.Core.Services;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using InputScope = System.Windows.Input.InputScope;
using Orientation = System.Windows.Controls.Orientation;
using PasswordBox = System.Windows.Controls.PasswordBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using TextBox = System.Windows.Controls.TextBox;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews : IDisposable
{
    private sealed partial record SupportTicketHistoryRow
    {
        private Button button;
        private TextBlock rowSubject;
        private TextBlock rowSubtitle;
        private ContentControl rowBadge;
        private System.Windows.FrameworkElement rowDot;
        /// <summary>
        /// Ticket is the only settable property and the constructor leaves it null, so a row has no
        /// ticket until one is assigned after construction.
        /// </summary>
        private PanelSupportTicket? rowTicket;

        public SupportTicketHistoryRow(Button Button, TextBlock Subject, TextBlock Subtitle, ContentControl Badge, System.Windows.FrameworkElement Dot)
        {
            button = Button;
            rowSubject = Subject;
            rowSubtitle = Subtitle;
            rowBadge = Badge;
            rowDot = Dot;
        }

        public Button Button { get => button; init => button = value; }

        public TextBlock Subject { get => rowSubject; init => rowSubject = value; }

        public TextBlock Subtitle { get => rowSubtitle; init => rowSubtitle = value; }

        public ContentControl Badge { get => rowBadge; init => rowBadge = value; }

        public System.Windows.FrameworkElement Dot { get => rowDot; init => rowDot = value; }

        public PanelSupportTicket? Ticket { get => rowTicket; set => rowTicket = value; }

        /// <summary>
        /// Ticket is not among the outputs, so positional patterns on a row see only its five
        /// controls.
        /// </summary>
        public void Deconstruct(out Button Button, out TextBlock Subject, out TextBlock Subtitle, out ContentControl Badge, out System.Windows.FrameworkElement Dot)
        {
            Button = this.Button;
            Subject = this.Subject;
            Subtitle = this.Subtitle;
            Badge = this.Badge;
            Dot = this.Dot;
        }
    }

    /// <summary>
    /// A null Message means a close request, and a non-null one holds the reply text.
    /// AfterMessageId is the newest message id to ignore when looking for that reply.
    /// </summary>
    private sealed record SupportTicketChange(string? Message, int AfterMessageId)
    {
        public bool IsClose => Message is null;

        /// <summary>
        /// A close counts as reflected once the status is Closed. A reply counts only if a
        /// current-user message newer than AfterMessageId has normalized text equal to Message. For
        /// example, with AfterMessageId 40, a matching message with id 41 counts but one with id 40
        /// does not. Only the detail side is normalized, so Message must already hold normalized
        /// text.
        /// </summary>
        public bool IsReflectedIn(PanelSupportTicketDetail detail) => IsClose
            ? detail.Ticket.Status == PanelSupportTicketStatus.Closed
            : detail.Messages.Any(message => message.IsFromCurrentUser
                && message.Id > AfterMessageId
                && NormalizeTicketMessage(message.Text) == Message);
    }
    /// <summary>
    /// The fields are public and start null, so the creator must assign owner, token and root
    /// before calling LoadAsync.
    /// </summary>
    private sealed class OrdersPanelLoader
    {
        public WorkspaceViews owner = null!;
        public CancellationToken token;
        public StackPanel root = null!;

        internal async Task LoadAsync()
        {
            if (token.IsCancellationRequested)
                return;
            // If no account is available, the else branch shows a sign-in prompt in root instead
            // of loading.
            if (owner.CurrentAccount() is (var client, var current))
            {
                await owner.ShowLoad(root, token, owner.Localize("正在加载订单…", "Loading orders…"), async () =>
                {
                    IReadOnlyList<PanelOrder> orders = await client.OrderHistoryAsync(current, token);
                    // This runs after the fetch and before root is cleared, so if it throws, the
                    // panel's previous children stay in place.
                    owner.ConfirmScope(client, current, token);
                    // The whole panel is rebuilt on every load, so repeated refreshes replace the
                    // cards instead of adding more.
                    root.Children.Clear();
                    Button refresh = CommerceAction(
                        ActionButton(owner.Localize("刷新", "Refresh"), async () => await LoadAsync(), false), "\uE72C");
                    refresh.HorizontalAlignment = HorizontalAlignment.Right;
                    refresh.SetResourceReference(Control.BackgroundProperty, "WindowBrush");
                    root.Children.Add(Ui.Gap(refresh, 0, 0, 0, 12));
                    // With no orders, a card with a buy button that navigates to "store" is shown,
                    // and the early return skips the per-order loop.
                    if (orders.Count == 0)
                    {
                        Button buy = CommerceAction(ButtonFor(owner.Localize("购买套餐", "Buy a Plan"), () => owner.navigate("store"), true), "\uE719");
                        root.Children.Add(Card(Column(
                            WorkspaceStyle.WorkspaceSectionHeader(
                                "\uE8A5",
                                owner.Localize("暂无订单", "No orders yet"),
                                owner.Localize("购买的套餐和支付状态会显示在这里。", "Your plan purchases and payment statuses will appear here."),
                                null),
                            Actions(buy)), 16));
                        return;
                    }
                    // Orders are listed newest first by CreatedAt.
                    foreach (PanelOrder order in orders.OrderByDescending(item => item.CreatedAt))
                    {
                        PanelOrderStatus status = owner.EffectiveStatus(order);
                        StackPanel body = Column(owner.OrderHistorySummary(order, status));
                        OrderCheck? check = owner.LookupCheck(order.OrderNumber);
                        // A note is added only while a payment check is Checking or Paused. Any
                        // other phase, or no check at all, adds nothing.
                        if (check is
                        {
                            Phase: CheckPhase.Checking or CheckPhase.Paused
                        })
                            Add(body, Note(check.Phase == CheckPhase.Checking ? owner.Localize("正在查询支付状态…", "Checking payment status…") : owner.Localize("请手动刷新订单状态。", "Refresh the order status manually.")), 6);
                        // Cancel and Continue appear only for orders that CanCancelPending accepts
                        // for this status and check.
                        if (CanCancelPending(status, check))
                        {
                            TextBlock feedback = Feedback();
                            async Task CancelAsync()
                            {
                                // The panel is disabled during the cancel call and re-enabled in
                                // finally, so another action cannot start in the meantime.
                                root.IsEnabled = false;
                                try
                                {
                                    var (outcome, _) = await owner.CancelPendingOrderAsync(
                                        Owner(root), client, current, order.OrderNumber, token, null);
                                    if (outcome == CancelOutcome.Unavailable)
                                        owner.notify?.Invoke(owner.Localize("此订单目前无法取消。", "This order can no longer be canceled."));
                                    // Every outcome reloads the list so the row shows the server's
                                    // current state, a cancelled order included. Only Unavailable
                                    // also raises a notice.
                                    await LoadAsync();
                                }
                                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                                catch (Exception ex)
                                {
                                    // If the token is cancelled by the time an error arrives, the
                                    // error is dropped. Otherwise it is shown in this order's
                                    // feedback text.
                                    if (!token.IsCancellationRequested)
                                        Report(feedback, owner.ApiMessage(ex), true);
                                }
                                finally { root.IsEnabled = true; }
                            }

                            async Task ContinueAsync()
                            {
                                // ShowCheckout is not awaited, so the reload runs as soon as it
                                // returns.
                                owner.ShowCheckout(Owner(root), client, current, null, null, 0, order, null,
                                    owner.Localize("订单支付", "Order Payment"));
                                await LoadAsync();
                            }

                            Button cancel = CommerceAction(ActionButton(owner.Localize("取消订单", "Cancel Order"), CancelAsync, false), "\uE711");
                            Button pay = CommerceAction(ActionButton(owner.Localize("继续支付", "Continue to Payment"), ContinueAsync, true), "\uE8C7");
                            // The feedback block sits in the same row as the buttons, so cancel
                            // errors appear next to the order they belong to.
                            Add(body, Across(feedback, Ui.Row(cancel, Ui.Gap(pay, 0, 8, 0, 0))), 8);
                        }
                        root.Children.Add(Card(body, 14));
                    }
                }, "\uE8A5");
            }
            else
                owner.MissingAccount(root,
                    owner.Localize("登录后可查看你的套餐订单和支付状态。", "Sign in to see your orders and payment statuses."),
                    null, glyph: "\uE8A5");
        }
    }
}
