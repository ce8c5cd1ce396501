/*
 * Covers three areas of the workspace view: deciding whether a new order may be created,
 * support-ticket screens, and saved sign-in storage. Order status merges the server's status with
 * a local check kept per order number. The two ticket dialogs (new ticket and ticket details)
 * follow one pattern. Each first checks the account scope, links a token to the view lifetime and
 * the page, and gets a SupportTicketGate from ConfirmScope before every server call. An
 * OperationCanceledException from either step leads to an expire path that disables the form. Each
 * dialog closes when the account scope changes or the page ends, and tells its caller whether the
 * ticket history needs refreshing. Saved credentials are stored per server authority as a file
 * protected with DPAPI.
 */
using CalroTor.Core.Services;
using CalroTor.Windows.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews : IDisposable
{
    /// <summary>
    /// Pending takes precedence over Processing, so with both present only the payment message is
    /// shown. Null, including for no orders, means creating a new order is allowed.
    /// </summary>
    string? OrderBlock(IEnumerable<PanelOrder> orders)
    {
        // Materialized once, so each order's effective status is computed a single time even
        // though Contains runs twice. For example, the states [Processing, Pending] produce the
        // payment message, not the activation one.
        var states = orders.Select(EffectiveStatus).ToArray();
        if (states.Contains(PanelOrderStatus.Pending))
        {
            return Localize(
                "请先完成支付或取消待支付订单，再创建新订单。",
                "Pay or cancel your unpaid order before creating a new one.");
        }

        return states.Contains(PanelOrderStatus.Processing)
            ? Localize(
                "有订单正在开通。请等待开通完成后再创建新订单。",
                "An order is being activated. Wait for it to finish before creating a new one.")
            : null;
    }

    /// <summary>
    /// A finished check overrides everything. Otherwise the server's Paid, Processing, Cancelled and
    /// Credit are final. An unfinished check can replace only the other statuses, such as Pending.
    /// </summary>
    PanelOrderStatus EffectiveStatus(PanelOrder order)
    {
        // A missing check (null) makes the rules fall through to order.Status. Example: server
        // Paid with an unfinished check at Pending gives Paid. Server Pending with an unfinished
        // check at Paid gives Paid. A finished check at Cancelled gives Cancelled whatever the
        // server says.
        var check = LookupCheck(order.OrderNumber);
        if (check?.Phase == CheckPhase.Finished)
            return check.Status;
        if (order.Status is PanelOrderStatus.Paid
            or PanelOrderStatus.Processing
            or PanelOrderStatus.Cancelled
            or PanelOrderStatus.Credit)
            return order.Status;
        return check?.Status ?? order.Status;
    }

    string OrderName(PanelOrder order) =>
        order.PlanName ?? Localize("套餐订单", "Plan order");

    string StatusText(PanelOrderStatus value) => value switch
    {
        PanelOrderStatus.Pending => Localize("待支付", "Pending payment"),
        PanelOrderStatus.Processing => Localize("订单处理中", "Order processing"),
        PanelOrderStatus.Cancelled => Localize("订单已取消", "Order canceled"),
        PanelOrderStatus.Paid => Localize("支付已完成", "Payment complete"),
        PanelOrderStatus.Credit => Localize("订单已折抵", "Order applied as credit"),
        _ => Localize("暂时无法确认订单状态", "Order status unconfirmed")
    };

    /// <summary>
    /// Lines are split on CR or LF and whitespace-trimmed, then leading bullet marks and spaces are
    /// stripped. A line holding only a bullet becomes empty and is dropped. For example, "•
    /// Fast\r\n\r\n- 10 GB" yields "Fast" and "10 GB".
    /// </summary>
    static IEnumerable<string> PlanLines(string content) =>
        PlainText(content)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.TrimStart('•', '·', '-', '*', '✓', '✔').TrimStart())
            .Where(line => line.Length > 0);

    /// <summary>
    /// Each item carries its value in Tag for Selected and SelectedRef to read back. If several
    /// values equal selected, the last one stays selected because SelectedItem is reassigned. If
    /// none match, nothing is selected.
    /// </summary>
    static ComboBox Choice<T>(IEnumerable<(string Label, T Value)> choices, T selected)
    {
        var box = new ComboBox { MinWidth = 130, MinHeight = 34 };
        foreach (var pair in choices)
        {
            var item = new ComboBoxItem { Content = pair.Label, Tag = pair.Value };
            box.Items.Add(item);
            if (EqualityComparer<T>.Default.Equals(pair.Value, selected))
                box.SelectedItem = item;
        }
        return box;
    }

    /// <summary>
    /// Yields null when nothing is selected or the Tag is not a T. Struct and class types need
    /// separate helpers because T? means Nullable&lt;T&gt; only for structs.
    /// </summary>
    static T? Selected<T>(ComboBox box) where T : struct =>
        ((ComboBoxItem ?)box.SelectedItem)?.Tag is T value ? value : null;

    static T? SelectedRef<T>(ComboBox box) where T : class =>
        ((ComboBoxItem ?)box.SelectedItem)?.Tag as T;

    /// <summary>
    /// Builds an empty row that UpdateSupportTicketRow fills in later. The returned record keeps
    /// the parts that must change per ticket.
    /// </summary>
    static SupportTicketHistoryRow SupportTicketRow(Action open)
    {
        var subject = Text("", 14, "TextBrush", true);
        var subtitle = Note("");
        var unread = Ui.Gap(Ui.UnreadDot(), 0, 0, 10, 0);
        // Hidden, unlike Collapsed, keeps the dot's space in the layout, so the subject text does
        // not shift when the dot appears.
        unread.Visibility = System.Windows.Visibility.Hidden;
        DockPanel.SetDock(unread, System.Windows.Controls.Dock.Left);
        // The docked dot is added first, so the stack, as the last child, fills the remaining
        // width.
        var content = new DockPanel();
        content.Children.Add(unread);
        content.Children.Add(Ui.Stack(subject, Ui.Gap(subtitle, 4, 0, 0, 0)));
        var badge = new ContentControl();
        var trailing = Ui.Row(badge, Ui.Gap(Ui.Icon("\uE76C", 11, "MutedBrush"), 0, 9, 0, 0));
        var row = Ui.Button(Across(content, trailing), open, "FlatButton");
        row.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        row.Padding = new Thickness(11, 8, 11, 8);
        row.MinHeight = 56;
        return new SupportTicketHistoryRow(row, subject, subtitle, badge, unread);
    }

    void UpdateSupportTicketRow(SupportTicketHistoryRow row, PanelSupportTicket ticket)
    {
        // Skips all work when the same ticket (as judged by the type's == operator) is already
        // shown.
        if (row.Ticket == ticket) return;

        var label = Localize($"工单 #{ticket.Id}", $"Ticket #{ticket.Id}");
        // Falls back to the creation time. If both times are null, the subtitle is the ticket
        // label alone.
        var updated = ticket.UpdatedAt ?? ticket.CreatedAt;
        row.Subject.Text = ticket.Subject;
        row.Subtitle.Text = updated is { } when
            ? label + " · " + DateText(when)
            : label;
        // The badge is rebuilt only when the status changes. On the first update row.Ticket is
        // null, so the comparison is true and a badge is always built.
        if (row.Ticket?.Status != ticket.Status)
            row.Badge.Content = SupportTicketStatusBadge(ticket.Status);
        // Screen readers announce subject, ticket number and status together, since the visible
        // parts are separate text elements.
        AutomationProperties.SetName(
            row.Button,
            $"{ticket.Subject}, " +
            $"{label}, " +
            $"{SupportTicketStatusText(ticket.Status)}");
        row.Ticket = ticket;
    }

    string SupportTicketStatusText(PanelSupportTicketStatus status) => status switch
    {
        PanelSupportTicketStatus.Open => Localize(
            "待客服回复",
            "Awaiting Support"),
        PanelSupportTicketStatus.Answered => Localize("已回复", "Answered"),
        PanelSupportTicketStatus.Closed => Localize("已关闭", "Closed"),
        _ => Localize("状态未知", "Unknown")
    };

    Border SupportTicketStatusBadge(PanelSupportTicketStatus status)
    {
        // Open is shown in warning colours and Answered in accent colours. Closed and any unknown
        // status share the muted style.
        var (foreground, background) = status switch
        {
            PanelSupportTicketStatus.Open => (
                "WarningBrush",
                "SurfaceBrush"),
            PanelSupportTicketStatus.Answered => (
                "AccentTextBrush",
                "AccentSoftBrush"),
            _ => ("MutedBrush", "SurfaceBrush")
        };
        var badge = Ui.Card(
            Text(SupportTicketStatusText(status), 12, foreground, true),
            0,
            background,
            10);
        badge.BorderThickness = new Thickness(0);
        badge.Padding = new Thickness(8, 4, 8, 4);
        return badge;
    }

    public void OpenSupportTicketFromNotification(
        System.Windows.Window owner,
        PanelClient activeClient,
        AccountSession activeSession,
        PanelSupportTicket ticket,
        CancellationToken windowToken)
    {
        // The notification path refreshes the ticket monitor when the dialog reports a change. The
        // returned task is discarded.
        ShowSupportTicket(
            owner,
            activeClient,
            activeSession,
            ticket,
            windowToken,
            () => _ = supportTicketMonitor.RefreshAfterChangeAsync());
    }

    /// <summary>
    /// Returns true when the caller should refresh the ticket history. That happens after a
    /// successful submit or an uncertain outcome, and only if the page is still alive.
    /// </summary>
    bool ShowNewSupportTicket(
        System.Windows.Window owner,
        PanelClient activeClient,
        AccountSession activeSession,
        CancellationToken pageToken)
    {
        if (!MayOpenSupportTicket(activeClient, activeSession, pageToken))
            return false;

        var title = Localize("提交工单", "Submit a Ticket");
        var (window, conversation) = Dialog(owner, title, 550, 490);
        // Cancelled when the view lifetime or the page ends, or when this window closes (see the
        // Closed handler). It is disposed only when this method returns after ShowDialog.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.Token, pageToken);
        var token = request.Token;
        if (token.IsCancellationRequested) return false;
        var subject = new TextBox();
        var message = TicketEditor(138);
        var validation = Feedback();
        var feedback = Feedback();
        var close = ButtonFor(Localize("取消", "Cancel"), window.Close, false);
        var submit = MakeButton(Localize("提交", "Submit"), true);
        // Closes the dialog just like Cancel. Any follow-up is left to the caller, which reads the
        // returned flag.
        var history = ButtonFor(Localize("查看工单记录", "View Ticket History"), window.Close);
        var actions = Actions(close, submit, history);
        actions.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        // submitting blocks closing the window. closed keeps Submit disabled once a ticket exists
        // or the dialog has expired. uncertain locks the form after an unknown server outcome.
        // refreshHistory becomes the return value.
        var submitting = false;
        var closed = false;
        var uncertain = false;
        var refreshHistory = false;

        conversation.Children.Add(Card(Column(
            WorkspaceStyle.WorkspaceSectionHeader("\uE8BD", title, null, null),
            Field(Localize("标题", "Subject"), subject),
            Field(Localize("问题描述", "Issue Description"), message),
            validation,
            feedback,
            actions)));

        // History stays disabled while the outcome is uncertain, even after the request ends.
        void SetInProgress(bool inProgress)
        {
            submitting = inProgress;
            subject.IsEnabled = !inProgress;
            message.IsEnabled = !inProgress;
            submit.IsEnabled = !inProgress;
            submit.Content = Busy(
                inProgress ? Localize("提交中", "Submitting") : Localize("提交", "Submit"),
                inProgress);
            history.IsEnabled = !inProgress && !uncertain;
            close.IsEnabled = !inProgress;
        }
        // Sets only the validation text, not button states. A length error takes precedence over
        // empty fields and is shown as an error. Missing input is shown in muted text. Lengths
        // here count the raw text, so each CRLF counts as two characters, while submitIfValid
        // checks normalized text.
        void UpdateButtons()
        {
            if (subject.Text.Length > 160)
                status(Localize("标题不能超过 160 个字符。", "Subject must be 160 characters or fewer."), true);
            else if (message.Text.Length > 5000)
                status(Localize("问题描述不能超过 5,000 个字符。", "Issue description must be 5,000 characters or fewer."), true);
            else if (string.IsNullOrWhiteSpace(subject.Text)
                || string.IsNullOrWhiteSpace(message.Text))
                status(Localize("请填写标题和问题描述。", "Enter a subject and issue description."), false);
            else
                status(Localize("准备就绪。", "Ready to submit."), false);
        }

        // Prevents a second submission of the same ticket and relabels Cancel as Done.
        void rememberClosed()
        {
            closed = true;
            submit.IsEnabled = false;
            close.Content = Localize("完成", "Done");
        }

        void status(string message, bool error)
        {
            validation.Foreground = Ui.Brush(error ? "ErrorBrush" : "MutedBrush");
            validation.Text = message;
        }

        void outcome(string? message)
        {
            // Uses warning colouring while the outcome is uncertain, and error colouring
            // otherwise.
            feedback.Foreground = Ui.Brush(uncertain ? "WarningBrush" : "ErrorBrush");
            feedback.Text = message ?? "";
        }

        // Leaves the form in a final, closed state. The scope is checked against the page token
        // only. If ConfirmScope throws, or ClearAccountAsync (called with an already-cancelled
        // token) returns false, the sign-in-changed message is shown. A true result ends here with
        // nothing shown.
        async Task expire()
        {
            SetInProgress(false);
            rememberClosed();
            history.IsEnabled = false;
            SupportTicketGate? gate = null;
            try { gate = ConfirmScope(activeClient, activeSession, pageToken); }
            catch (OperationCanceledException) { gate = null; }
            if (gate != null && await gate.ClearAccountAsync(
                activeClient,
                () => window.Close(),
                SupportTicketScopeChanged,
                new CancellationToken(true)))
                return;
            outcome(SupportTicketScopeChanged());
        }

        window.Loaded += (_, _) =>
        {
            // The scope or tokens may have changed between building the dialog and showing it.
            if (!MayOpenSupportTicket(activeClient, activeSession, pageToken)
                || token.IsCancellationRequested)
            {
                _ = expire();
                return;
            }
            subject.Focus();
        };
        window.Closing += (_, e) =>
        {
            // Closing is refused while a submit is running, so its result is not lost. After an
            // uncertain outcome the window may close.
            if (!submitting || uncertain) return;
            e.Cancel = true;
            WindowPresentation.Attention(window);
        };
        // Cancelling the linked token stops in-flight calls and fires the dismiss registration,
        // which closes the window only when the page or lifetime has ended.
        window.Closed += (_, _) => request?.Cancel();
        subject.KeyDown += (_, e) =>
        {
            // Enter in the subject box submits. The message box accepts returns, so Enter there
            // inserts a newline.
            if (e.Key != Key.Enter || submitting || uncertain) return;
            _ = submitIfValid();
        };
        subject.TextChanged += (_, _) => { if (!submitting && !uncertain) UpdateButtons(); };
        message.TextChanged += (_, _) => { if (!submitting && !uncertain) UpdateButtons(); };

        async Task submitIfValid()
        {
            // Validation is repeated on normalized text (CRLF turned into LF, then trimmed). Input
            // that is blank or too long after normalization only refreshes the validation message.
            var normalizedSubject = NormalizeTicketMessage(subject.Text);
            var normalizedMessage = NormalizeTicketMessage(message.Text);
            if (string.IsNullOrWhiteSpace(normalizedSubject)
                || string.IsNullOrWhiteSpace(normalizedMessage)
                || normalizedSubject.Length > 160
                || normalizedMessage.Length > 5000)
            {
                UpdateButtons();
                return;
            }

            SetInProgress(true);
            try
            {
                SupportTicketGate gate;
                try
                {
                    gate = ConfirmScope(activeClient, activeSession, token);
                }
                catch (OperationCanceledException)
                {
                    await expire();
                    return;
                }
                var ticket = await gate.CreateTicketAsync(normalizedSubject, normalizedMessage, token);
                // If the dialog or page ended while the request ran, the ticket is already
                // created, but control goes to expire. The success message is skipped and
                // refreshHistory is not set.
                token.ThrowIfCancellationRequested();
                refreshHistory = true;
                feedback.Foreground = Ui.Brush("MutedBrush");
                feedback.Text = Localize(
                    $"工单 #{ticket.Id} 已提交。",
                    $"Ticket #{ticket.Id} submitted.");
                SetInProgress(false);
                rememberClosed();
            }
            catch (OperationCanceledException)
            {
                await expire();
                return;
            }
            catch (Exception ex)
            {
                // On an ordinary failure the typed text is kept and the inputs are re-enabled so
                // the user can retry. Unless a ticket was already created, closed is false here.
                submitting = false;
                outcome(ApiMessage(ex));
                submit.IsEnabled = !closed;
                subject.IsEnabled = !closed;
                message.IsEnabled = !closed;
                history.IsEnabled = !closed && !uncertain;
                close.IsEnabled = true;
                // The label is restored by borrowing the Content of a new Submit button, since
                // Busy replaced it while submitting.
                submit.Content = MakeButton(Localize("提交", "Submit"), true).Content;
                subject.Focus();
                // The server may or may not have created the ticket. Everything is locked so the
                // same ticket cannot be submitted twice, and the window is brought to the user's
                // attention.
                if (ex is TicketOutcomeUncertainException)
                {
                    uncertain = true;
                    rememberClosed();
                    close.IsEnabled = false;
                    subject.IsEnabled = false;
                    message.IsEnabled = false;
                    history.IsEnabled = false;
                    WindowPresentation.Attention(window);
                }
                // Only an uncertain outcome asks the caller to refresh the history, so the user
                // can see whether the ticket exists.
                refreshHistory = uncertain;
            }
        }

        submit.Click += async (_, _) => await submitIfValid();
        // Shows the initial prompt before the window appears.
        UpdateButtons();

        // The registration is disposed after ShowDialog returns, so it cannot close a later
        // window.
        using var dismiss = DismissSupportTicketWhenPageEnds(
            window,
            pageToken,
            token);
        void CloseOnScopeChange() => window.Close();
        // Unsubscribed in finally, so the handler does not outlive this dialog.
        AccountScopeChanged += CloseOnScopeChange;
        try { window.ShowDialog(); }
        finally { AccountScopeChanged -= CloseOnScopeChange; }
        return refreshHistory && !pageToken.IsCancellationRequested;
    }

    /// <summary>
    /// Shows a ticket's messages with controls to refresh, reply, close or reopen. Once the dialog
    /// has closed, changed runs if any write happened and the page is still alive.
    /// </summary>
    void ShowSupportTicket(
        System.Windows.Window owner,
        PanelClient activeClient,
        AccountSession activeSession,
        PanelSupportTicket ticket,
        CancellationToken pageToken,
        Action changed)
    {
        if (!MayOpenSupportTicket(activeClient, activeSession, pageToken))
            return;

        var title = Localize("工单详情", "Ticket Details");
        var (window, conversation) = Dialog(owner, title, 650, 620);
        using var request = CancellationTokenSource.CreateLinkedTokenSource(
            lifetime.Token, pageToken);
        var token = request.Token;
        if (token.IsCancellationRequested) return;
        // Dialog's content must be a ScrollViewer, or this cast throws. It is detached and reused
        // as the scrolling message area. As the last DockPanel child it fills the space between
        // the fixed header and the composer.
        var body = (ScrollViewer)window.Content!;
        window.Content = null;
        window.MinHeight = 430;
        var subject = Heading(ticket.Subject, 20);
        var badge = new ContentControl { Content = SupportTicketStatusBadge(ticket.Status) };
        var refresh = MakeButton(Localize("刷新", "Refresh"), false);
        var metadata = Ui.Row(badge, Ui.Gap(Note(Localize($"工单 #{ticket.Id}", $"Ticket #{ticket.Id}")), 0, 8, 0, 0));
        var header = Card(Column(Across(subject, refresh), metadata));
        header.Margin = new Thickness(24, 18, 24, 0);
        DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
        var feedback = Feedback();
        var loadFeedback = Feedback();
        var availability = Feedback();
        var validation = Feedback();
        var reply = TicketEditor(82);
        var editor = Field(Localize("回复内容", "Reply Message"), reply);
        var done = ButtonFor(Localize("完成", "Done"), window.Close, false);
        var resolve = MakeButton(Localize("关闭工单", "Close Ticket"), false);
        var send = MakeButton(Localize("发送回复", "Send Reply"), true);
        var footer = Actions(resolve, done, send);
        footer.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        var composer = Column(availability, editor, validation, loadFeedback, feedback, footer);
        composer.Margin = new Thickness(24, 0, 24, 16);
        DockPanel.SetDock(composer, System.Windows.Controls.Dock.Bottom);
        window.Content = new DockPanel
        {
            Children = { header, composer, body },
        };

        // detail stays null until the first successful load, and resolve and send do nothing
        // without it. reading and writing disable the controls while calls run. expired disables
        // them for good.
        PanelSupportTicketDetail? detail = null;
        var reading = false;
        var writing = false;
        var closed = false;
        var expired = false;
        var refreshHistory = false;

        window.Loaded += async (_, _) =>
        {
            if (!MayOpenSupportTicket(activeClient, activeSession, pageToken)
                || token.IsCancellationRequested)
            {
                await expire();
                return;
            }
            reply.Focus();
            await loadAsync();
        };
        // Only writes block closing. An unfinished load is abandoned, because closing cancels the
        // token.
        window.Closing += (_, e) =>
        {
            if (!writing) return;
            e.Cancel = true;
            WindowPresentation.Attention(window);
        };
        window.Closed += (_, _) => request?.Cancel();
        reply.TextChanged += (_, _) => { if (!writing) UpdateControls(); };
        refresh.Click += async (_, _) => await loadAsync();

        void SetReading(bool value)
        {
            reading = value;
            UpdateControls();
        }

        void SetWriting(bool value)
        {
            writing = value;
            UpdateControls();
        }

        // The ticket can't be closed or answered while busy or before the ticket has loaded.
        // Sending also needs a non-blank reply of at most 5,000 characters after normalization.
        // Done stays enabled even after expiry so the user can leave.
        void UpdateControls()
        {
            var busy = reading || writing || expired;
            refresh.IsEnabled = !busy;
            resolve.IsEnabled = !busy && detail != null;
            reply.IsEnabled = !busy;
            send.IsEnabled = !busy && detail != null
                && !string.IsNullOrWhiteSpace(reply.Text)
                && NormalizeTicketMessage(reply.Text).Length <= 5000;
            done.IsEnabled = !writing;
        }

        void rememberClosed()
        {
            closed = true;
        }

        void outcome(string? message)
        {
            feedback.Foreground = Ui.Brush("ErrorBrush");
            feedback.Text = message ?? "";
        }

        // Puts the unsent draft back so a failed reply is not lost.
        void restore(string text, string message)
        {
            reply.Text = text;
            outcome(message);
        }

        // The write may have reached the server, so the history is flagged for refresh. The draft
        // is put back when given, so the user can check before resending.
        void SetUncertain(string message, string? text = null)
        {
            refreshHistory = true;
            if (text != null) reply.Text = text;
            feedback.Foreground = Ui.Brush("WarningBrush");
            feedback.Text = message;
        }

        // Synchronous here. The completed task only matches the awaited call sites.
        Task expire()
        {
            expired = true;
            UpdateControls();
            outcome(SupportTicketScopeChanged());
            return Task.CompletedTask;
        }

        // Fetches the detail, shows it, then marks replies as seen. A failure in marking them seen
        // is reported through LoadError even though the detail is already shown. After loading,
        // the scope is checked again, and the dialog expires if it was lost during the call.
        async Task loadAsync()
        {
            SetReading(true);
            loadFeedback.Text = "";
            loadFeedback.Foreground = Ui.Brush("ErrorBrush");
            try
            {
                SupportTicketGate gate;
                try { gate = ConfirmScope(activeClient, activeSession, token); }
                catch (OperationCanceledException)
                {
                    await expire();
                    return;
                }
                detail = await gate.GetTicketAsync(ticket.Id, token);
                token.ThrowIfCancellationRequested();
                // Runs only after the cancellation check, so a cancelled load never draws stale
                // content.
                renderDetail(detail);
                await gate.MarkTicketRepliesSeenAsync(detail, token);
            }
            catch (OperationCanceledException) { await expire(); return; }
            catch (Exception e) { LoadError(e); }
            finally { SetReading(false); }
            UpdateControls();
            if (!MayOpenSupportTicket(activeClient, activeSession, pageToken))
                _ = expire();
        }

        // Messages without a positive Id or a creation time are not shown. The status is read from
        // detail, which every caller has just set to current. A closed ticket still accepts
        // replies.
        void renderDetail(PanelSupportTicketDetail current)
        {
            subject.Text = current.Ticket.Subject;
            badge.Content = SupportTicketStatusBadge(current.Ticket.Status);
            header.Margin = new Thickness(24, 18, 24, 0);
            DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
            body.Content = Column(current.Messages
                .Where(m => m is { Id: > 0, CreatedAt: not null })
                .Select(TicketMessageCard).ToArray());
            if (detail!.Ticket.Status == PanelSupportTicketStatus.Closed)
            {
                resolve.Content = Localize("重新打开工单", "Reopen Ticket");
                // These direct enables are overridden by UpdateControls, which each caller runs
                // next through SetReading or SetWriting.
                reply.IsEnabled = true;
                send.IsEnabled = !reading;
                send.Content = Localize("发送回复", "Send Reply");
                validation.Foreground = Ui.Brush("MutedBrush");
                validation.Text = Localize(
                    "此工单已关闭，可重新打开或发送回复。",
                    "This ticket is closed. Reopen it or send a reply.");
            }
            else
            {
                resolve.Content = Localize("关闭工单", "Close Ticket");
                validation.Text = "";
            }
        }

        // When the account is no longer usable the dialog expires. Otherwise the error is shown.
        // UpdateControls runs afterwards in loadAsync's finally block and re-enables the buttons
        // if an earlier load had set detail, so they stay disabled only when nothing has loaded.
        void LoadError(Exception error)
        {
            if (AccountUnavailable(activeClient, activeSession, error))
                _ = expire();
            else
            {
                loadFeedback.Text = ApiMessage(error);
                loadFeedback.Foreground = Ui.Brush("ErrorBrush");
                resolve.IsEnabled = false;
                send.IsEnabled = false;
            }
        }

        async Task resolveAsync()
        {
            if (detail == null) return;
            // Toggles: a closed ticket is reopened as Open, and any other status is
            // closed.
            var current = detail.Ticket.Status == PanelSupportTicketStatus.Closed
                ? PanelSupportTicketStatus.Open
                : PanelSupportTicketStatus.Closed;
            SetWriting(true);
            try
            {
                SupportTicketGate gate;
                try { gate = ConfirmScope(activeClient, activeSession, token); }
                catch (OperationCanceledException)
                {
                    await expire();
                    return;
                }
                // refreshHistory is set before the cancellation check, because the server has
                // already applied the change even if the dialog then expires.
                detail = await gate.ResolveTicketAsync(detail.Ticket, current, token);
                refreshHistory = true;
                token.ThrowIfCancellationRequested();
                renderDetail(detail);
                await gate.MarkTicketRepliesSeenAsync(detail, token);
                if (current == PanelSupportTicketStatus.Closed)
                {
                    rememberClosed();
                    loadFeedback.Foreground = Ui.Brush("MutedBrush");
                    loadFeedback.Text = Localize("工单已关闭。", "Closed.");
                }
                else
                {
                    loadFeedback.Foreground = Ui.Brush("MutedBrush");
                    loadFeedback.Text = Localize("工单已重新打开。", "Ticket reopened.");
                }
            }
            catch (OperationCanceledException) { await expire(); }
            catch (TicketOutcomeUncertainException e) { SetUncertain(ApiMessage(e)); }
            catch (Exception e)
            {
                // Clears writing before showing the error. The finally block then runs
                // UpdateControls through SetWriting.
                writing = false;
                outcome(ApiMessage(e));
            }
            finally { SetWriting(false); }
        }

        resolve.Click += async (_, _) => await resolveAsync();
        async Task sendReply()
        {
            if (detail == null) return;
            // The raw draft is kept for restoring after a failure, while the normalized text is
            // what gets sent.
            var draft = reply.Text;
            var normalized = NormalizeTicketMessage(draft);
            if (string.IsNullOrWhiteSpace(normalized) || normalized.Length > 5000)
            {
                UpdateControls();
                return;
            }

            SetWriting(true);
            try
            {
                SupportTicketGate gate;
                try { gate = ConfirmScope(activeClient, activeSession, token); }
                catch (OperationCanceledException)
                {
                    await expire();
                    return;
                }
                detail = await gate.AddTicketReplyAsync(detail.Ticket, normalized, token);
                // Cleared as soon as the server accepts the reply, before the cancellation check,
                // so an accepted reply cannot be sent twice.
                reply.Text = "";
                refreshHistory = true;
                token.ThrowIfCancellationRequested();
                renderDetail(detail);
                await gate.MarkTicketRepliesSeenAsync(detail, token);
                loadFeedback.Foreground = Ui.Brush("MutedBrush");
                loadFeedback.Text = Localize("回复已发送。", "Sent.");
                reply.Focus();
            }
            catch (OperationCanceledException) { await expire(); }
            catch (TicketOutcomeUncertainException e) { SetUncertain(ApiMessage(e), draft); }
            catch (Exception e)
            {
                writing = false;
                restore(draft, ApiMessage(e));
            }
            finally { SetWriting(false); }
        }

        send.Click += async (_, _) => await sendReply();
        UpdateControls();

        using var dismiss = DismissSupportTicketWhenPageEnds(
            window,
            pageToken,
            token);
        void CloseOnScopeChange() => window.Close();
        AccountScopeChanged += CloseOnScopeChange;
        try
        {
            window.ShowDialog();
            // Runs after the dialog closes and only if the page is still active. A cancelled page
            // has no history to refresh.
            if (refreshHistory && !pageToken.IsCancellationRequested)
                changed();
        }
        finally { AccountScopeChanged -= CloseOnScopeChange; }
    }

    /// <summary>
    /// Returns false when the view lifetime has ended or ConfirmScope throws
    /// OperationCanceledException. The gate it returns is discarded here. Other exceptions
    /// propagate.
    /// </summary>
    bool MayOpenSupportTicket(
        PanelClient activeClient,
        AccountSession activeSession,
        CancellationToken pageToken)
    {
        if (lifetime.IsCancellationRequested) return false;
        try
        {
            ConfirmScope(activeClient, activeSession, pageToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    CancellationTokenRegistration DismissSupportTicketWhenPageEnds(
        System.Windows.Window window,
        CancellationToken pageToken,
        CancellationToken token)
    {
        // The callback fires when the linked token is cancelled, which can happen on any thread,
        // so closing is marshalled to the window's dispatcher. Cancellation caused only by the
        // window closing is ignored, and a window that is no longer visible is left alone.
        return token.Register(() =>
        {
            if (!pageToken.IsCancellationRequested && !lifetime.IsCancellationRequested)
                return;
            _ = window.Dispatcher.InvokeAsync(() =>
            {
                if (window.IsVisible) window.Close();
            });
        });
    }

    /// <summary>
    /// The user's messages sit on the right with the accent background. Support messages sit on the
    /// left. A read-only TextBox lets the text be selected and copied, and LabeledBy links it to
    /// the sender name for assistive tools.
    /// </summary>
    Border TicketMessageCard(PanelSupportTicketMessage message)
    {
        var customer = message.IsFromCurrentUser;
        var sender = Text(
            customer ? Localize("你", "You") : Localize("客服", "Support"),
            12,
            "AccentTextBrush",
            true);
        var edit = new TextBox
        {
            Text = message.Text,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            MinHeight = 0,
            Background = System.Windows.Media.Brushes.Transparent,
        };
        AutomationProperties.SetLabeledBy(edit, sender);
        var headline = message.CreatedAt is { } created
            ? Ui.Row(sender, Ui.Gap(Note(created.ToLocalTime().ToString("g", UiCulture)), 0, 8, 0, 0))
            : Ui.Row(sender);
        var card = Card(Column(headline, edit), 12);
        SetBrush(card, Border.BackgroundProperty,
            customer ? "AccentSoftBrush" : "SurfaceBrush");
        card.MaxWidth = 470;
        card.HorizontalAlignment = customer
            ? System.Windows.HorizontalAlignment.Right
            : System.Windows.HorizontalAlignment.Left;
        return card;
    }

    static TextBox TicketEditor(int height)
    {
        return new TextBox
        {
            Height = height,
            AcceptsReturn = true,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
    }

    /// <summary>
    /// Line breaks become LF before TrimSupportTicketText, so limits count each break as one
    /// character. For example, "Hi\r\nthere" becomes "Hi\nthere", 8 characters instead of 9, before
    /// trimming.
    /// </summary>
    static string NormalizeTicketMessage(string value) =>
        PanelClient.TrimSupportTicketText(value.Replace(
            "\r\n",
            "\n",
            StringComparison.Ordinal));

    string SupportTicketScopeChanged() => Localize(
        "登录状态已更改，请重新打开工单。",
        "Your sign-in changed. Open the ticket again.");

    void RaiseStoreChanged()
    {
        navigate("store");
    }

    private sealed record SavedCredentials(string Email, string Password)
    {
        /// <summary>
        /// One file per server authority, meaning scheme, host and any non-default port. Paths on
        /// the same authority share a file, while another scheme or port gets its own. The name is
        /// the uppercase hex SHA-256 of the authority.
        /// </summary>
        static string PathFor(Uri origin)
        {
            var authority = origin.GetLeftPart(UriPartial.Authority);
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(authority)));
            return Path.Combine(App.UserDataDirectory, "credentials", $"{hash}.dpapi");
        }

        public static bool Exists(Uri origin) => File.Exists(PathFor(origin));

        /// <summary>
        /// DPAPI with CurrentUser scope can decrypt only for the same Windows user. ReadAllBytes
        /// throws for a missing file, so callers check Exists first. A JSON null becomes a
        /// JsonException, and the decrypted bytes are zeroed whether or not parsing succeeds.
        /// </summary>
        public static SavedCredentials Load(Uri origin)
        {
            var protectedPayload = File.ReadAllBytes(PathFor(origin));
            var payload = System.Security.Cryptography.ProtectedData.Unprotect(
                protectedPayload,
                null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            try
            {
                return JsonSerializer.Deserialize<SavedCredentials>(payload)
                    ?? throw new JsonException();
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
            }
        }

        public static void Save(Uri origin, SavedCredentials saved)
        {
            var destination = PathFor(origin);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // A unique temporary name next to the destination lets the finished file replace the
            // old one in one move, so a failed write does not damage existing credentials.
            var temporary = destination + "." + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
            var payload = JsonSerializer.SerializeToUtf8Bytes(saved);
            try
            {
                var protectedPayload = System.Security.Cryptography.ProtectedData.Protect(
                    payload,
                    null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                File.WriteAllBytes(temporary, protectedPayload);
                File.Move(temporary, destination, overwrite: true);
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
                // After a successful move the temporary file no longer exists, and File.Delete
                // does not throw for a missing file. After a failure this removes the partial
                // file.
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Mutable state of a local payment check, looked up by order number for EffectiveStatus.
    /// Setting properties raises nothing, so listeners hear of changes only when Update is called.
    /// </summary>
    private sealed class OrderCheck(PanelOrderStatus status)
    {
        public PanelOrderStatus Status { get; set; } = status;
        public CheckPhase Phase { get; set; }
        public PanelCheckout? Payment { get; set; }
        public CancellationTokenSource? Cancellation { get; set; }
        public event Action? Changed;

        public void Update() => Changed?.Invoke();
    }
}
