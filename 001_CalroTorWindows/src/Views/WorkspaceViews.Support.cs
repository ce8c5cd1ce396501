/*
 * Holds the per-window state and handlers for two dialogs nested in WorkspaceViews. The support
 * ticket view loads a ticket through the panel client and re-confirms the account scope before and
 * after each await. Reading, writing, expiry and a pending change all gate the controls through
 * UpdateControls. A sent reply or close is stored as a pending change and followed by a refresh,
 * which clears it once the server detail reflects it. The cancel context keeps an order's status
 * in sync with an OrderCheck and the account scope, and removes both subscriptions when its window
 * closes.
 */
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CalroTor.Core.Services;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews
{
    /// <summary>
    /// State and handlers for one support ticket window; the public fields are filled in before the
    /// window is shown.
    /// </summary>
    private sealed class SupportTicketView
    {
        public bool writing;
        public CancellationToken token;
        public bool closed;
        public CancellationTokenSource request = null!;
        public WorkspaceViews Workspace = null!;
        public PanelClient activeClient = null!;
        public AccountSession activeSession = null!;
        public bool expired;
        public PanelSupportTicketDetail? detail;
        public TextBlock subject = null!;
        public string title = null!;
        public StackPanel metadata = null!;
        public TextBox reply = null!;
        public StackPanel conversation = null!;
        public TextBlock feedback = null!;
        public TextBlock loadFeedback = null!;
        public bool verified;
        public bool reading;
        public SupportTicketChange? pending;
        public FrameworkElement editor = null!;
        public Button send = null!;
        public Button resolve = null!;
        public Button refresh = null!;
        public Button done = null!;
        public TextBlock validation = null!;
        public TextBlock availability = null!;
        public ContentControl badge = null!;
        public Window window = null!;
        public ScrollViewer body = null!;
        public PanelSupportTicket ticket = null!;
        public bool acknowledged;
        public bool refreshHistory;

        internal async void OnLoaded(object? sender, RoutedEventArgs args)
        {
            await RefreshAsync();
        }

        /// <summary>
        /// Blocks closing while a reply or close request is in flight, unless the token is already
        /// cancelled, so a write is not cut off mid-way by the user.
        /// </summary>
        internal void OnClosing(object? sender, CancelEventArgs args) => args.Cancel = writing && !token.IsCancellationRequested;

        internal void OnClosed(object? sender, EventArgs args)
        {
            closed = true;
            // Setting closed first turns later UpdateControls and scroll calls into no-ops;
            // cancelling the source stops any load or write still awaiting.
            request.Cancel();
        }

        internal void OnReplyTextChanged(object? sender, TextChangedEventArgs args) => UpdateControls();

        internal void OnRefreshClicked(object? sender, RoutedEventArgs args) => _ = RefreshAsync();

        internal void OnResolveClicked(object? sender, RoutedEventArgs args) => ConfirmClose();

        internal void OnSendClicked(object? sender, RoutedEventArgs args) => SendReply();

        /// <summary>
        /// A failed scope check surfaces as OperationCanceledException and switches the window to
        /// the expired state.
        /// </summary>
        internal void ValidateScope()
        {
            if (closed) return;
            try
            {
                Workspace.ConfirmScope(activeClient, activeSession, token);
            }
            catch (OperationCanceledException)
            {
                ShowExpired(Workspace.SupportTicketScopeChanged());
            }
        }

        internal void ShowExpired(string message)
        {
            // Expiry is permanent for this window: the detail, draft and conversation are
            // discarded, and every write and refresh control stays disabled afterwards.
            expired = true;
            request.Cancel();
            detail = null;
            subject.Text = title;
            metadata.Visibility = Visibility.Collapsed;
            reply.Clear();
            conversation.Children.Clear();
            Report(feedback, null, false);
            Report(loadFeedback, message, true);
            UpdateControls();
        }

        /// <summary>
        /// True only after a successful load, with no load or write running, not expired, no
        /// unconfirmed change outstanding and the token still live.
        /// </summary>
        internal bool IsInteractive() => verified && !reading && !writing && !expired && pending is null && !token.IsCancellationRequested;

        internal void UpdateControls()
        {
            if (closed) return;
            bool writeReady = IsInteractive();
            bool replyable = detail?.CanReply == true;
            string reply = NormalizeTicketMessage(this.reply.Text);
            // The limit counts UTF-8 bytes, not characters. For example, 30,000 Chinese characters
            // at 3 bytes each give 90,000 bytes, which is over 65,536 even though Length is
            // 30,000.
            bool tooLong = Encoding.UTF8.GetByteCount(reply) > 64 * 1024;
            // A non-empty draft keeps the editor visible even when replies are unavailable, so the
            // text is not hidden from the user.
            bool showEditor = !expired && (replyable || reply.Length > 0);
            editor.Visibility = showEditor ? Visibility.Visible : Visibility.Collapsed;
            this.reply.IsReadOnly = !writeReady || !replyable;
            send.Visibility = replyable ? Visibility.Visible : Visibility.Collapsed;
            send.IsEnabled = writeReady && replyable && reply.Length > 0 && !tooLong;
            resolve.Visibility = detail?.CanClose == true ? Visibility.Visible : Visibility.Collapsed;
            resolve.IsEnabled = writeReady && detail?.CanClose == true;
            refresh.IsEnabled = !reading && !writing && !expired && !token.IsCancellationRequested;
            // Mirrors OnClosing: Done stays disabled during a write unless the token is cancelled.
            done.IsEnabled = !writing || token.IsCancellationRequested;
            Report(validation, showEditor && tooLong ? Workspace.Localize("回复过长，请精简后发送。", "Shorten the reply before sending.") : null, true);
            // The hint appears only when a detail is loaded and replies are off. An open ticket is
            // waiting for support, a closed one needs no hint, and any other status gets a generic
            // message.
            Report(availability, detail is { CanReply: false } ? detail.Ticket.Status switch
            {
                PanelSupportTicketStatus.Open => Workspace.Localize("客服回复后可继续回复。", "You can reply after support responds."),
                PanelSupportTicketStatus.Closed => null,
                _ => Workspace.Localize("当前无法回复此工单。", "Replies are currently unavailable."),
            } : null, false);
        }

        internal void ShowDetail(PanelSupportTicketDetail latest)
        {
            // This is a lifted comparison, so it is false whenever either side has no messages,
            // including the first load when detail is null. For example, a previous last id of 41
            // and a latest of 43 gives true and triggers the scroll below.
            bool hasNewerMessage = latest.Messages.LastOrDefault()?.Id > detail?.Messages.LastOrDefault()?.Id;
            detail = latest;
            subject.Text = latest.Ticket.Subject;
            badge.Content = Workspace.SupportTicketStatusBadge(latest.Ticket.Status);
            conversation.Children.Clear();
            if (latest.Messages.Count == 0)
            {
                conversation.Children.Add(Card(Note(Workspace.Localize("暂无对话记录。", "There are no messages yet.")), 20));
            }

            foreach (var message in latest.Messages) conversation.Children.Add(Workspace.TicketMessageCard(message));
            if (hasNewerMessage)
            {
                // Queued at Loaded priority so the new message cards are laid out before
                // ScrollToEnd measures the content.
                window.Dispatcher.InvokeAsync(() =>
                {
                    if (!closed) body.ScrollToEnd();
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        internal void ScrollToLatest()
        {
            if (!closed) body.ScrollToEnd();
        }

        internal async Task RefreshAsync()
        {
            // Guards against overlapping loads, or a load during a write; refresh clicks that
            // arrive during either are ignored.
            if (reading || writing || token.IsCancellationRequested) return;
            reading = true;
            // Clearing verified makes IsInteractive false until this load succeeds.
            verified = false;
            UpdateControls();
            // The spinner is shown only when nothing has been loaded yet; later refreshes keep the
            // old conversation and show a text notice instead.
            Border? placeholder = detail is null ? LoadingView.Create(Workspace.Localize("正在加载工单…", "Loading ticket…")) : null;
            if (placeholder != null) conversation.Children.Add(placeholder);
            Report(loadFeedback, placeholder is null ? Workspace.Localize("正在刷新…", "Refreshing…") : null, false);
            try
            {
                Workspace.ConfirmScope(activeClient, activeSession, token);
                PanelSupportTicketDetail latest = await activeClient.SupportTicketAsync(ticket.Id, activeSession, token);
                // Checked again after the await because the account or session may have changed
                // while the request was running.
                Workspace.ConfirmScope(activeClient, activeSession, token);
                ShowDetail(latest);
                verified = true;
                Report(loadFeedback, null, false);
                // A pending reply or close is settled only when the fetched detail shows it; until
                // then it keeps IsInteractive false.
                if (pending is { } change && change.IsReflectedIn(latest))
                {
                    pending = null;
                    reply.Text = "";
                    Report(feedback, change.IsClose ? Workspace.Localize("工单已关闭。", "Ticket closed.") : Workspace.Localize("回复已发送。", "Reply sent."), false);
                }

                // Marking as read is deferred to Background priority and skipped if the window was
                // hidden or closed, or if a newer load has replaced detail in the meantime.
                await window.Dispatcher.InvokeAsync(() =>
                {
                    if (!closed && window.IsVisible && !token.IsCancellationRequested && ReferenceEquals(detail, latest))
                    {
                        Workspace.ConfirmScope(activeClient, activeSession, token);
                        Workspace.supportTicketMonitor.MarkRead(latest, activeClient, activeSession);
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException)
            {
                ShowExpired(Workspace.SupportTicketScopeChanged());
            }
            catch (PanelException exception) when (exception.Kind == PanelErrorKind.SignInRequired)
            {
                if (!token.IsCancellationRequested) ShowExpired(Workspace.ApiMessage(exception));
            }
            catch
            {
                if (!token.IsCancellationRequested)
                {
                    Report(loadFeedback, Workspace.Localize("暂时无法加载工单，点击刷新重试。", "Couldn't load the ticket. Choose Refresh to try again."), true);
                }
            }
            finally
            {
                // Removed on every path, including failures, so a later load never finds a stale
                // spinner.
                if (placeholder != null) conversation.Children.Remove(placeholder);
                reading = false;
                UpdateControls();
            }
        }

        internal void SendReply()
        {
            if (!send.IsEnabled || detail == null) return;
            // Baseline is the highest message id, or 0 when there are none; ids 3, 7 and 5 give 7.
            int baseline = detail.Messages.Select(message => message.Id).DefaultIfEmpty(0).Max();
            _ = SubmitChangeAsync(new SupportTicketChange(NormalizeTicketMessage(reply.Text), baseline));
        }

        internal void ConfirmClose()
        {
            if (!IsInteractive() || detail?.CanClose != true) return;
            if (MessageBox.Show(window, Workspace.Localize("关闭后仍可在工单记录中查看对话。", "The conversation will remain in your ticket history."),
                Workspace.Localize("关闭此工单？", "Close this ticket?"), MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // A null message marks the change as a close, which selects CloseSupportTicketAsync
            // below.
            _ = SubmitChangeAsync(new SupportTicketChange(null, 0));
        }

        internal async Task SubmitChangeAsync(SupportTicketChange operation)
        {
            // Re-checked here because the state may have changed between the button click and this
            // call.
            if (!IsInteractive() || detail is null || (operation.IsClose ? !detail.CanClose : !detail.CanReply)) return;
            writing = true;
            UpdateControls();
            Report(feedback, operation.IsClose ? Workspace.Localize("正在关闭工单…", "Closing ticket…") : Workspace.Localize("正在发送回复…", "Sending reply…"), false);
            try
            {
                Workspace.ConfirmScope(activeClient, activeSession, token);
                if (operation.Message is { } message)
                    await activeClient.ReplyToSupportTicketAsync(ticket.Id, message, activeSession, token);
                else await activeClient.CloseSupportTicketAsync(ticket.Id, activeSession, token);
                Workspace.ConfirmScope(activeClient, activeSession, token);
                // Success is recorded as a pending change so the refresh below can confirm it;
                // acknowledged selects the wording of the follow-up notice.
                acknowledged = true;
                pending = operation;
                refreshHistory = true;
                reply.Text = "";
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException)
            {
                ShowExpired(Workspace.SupportTicketScopeChanged());
            }
            catch (PanelException exception) when (exception.Kind == PanelErrorKind.SignInRequired)
            {
                if (!token.IsCancellationRequested) ShowExpired(Workspace.ApiMessage(exception));
            }
            catch (PanelException exception) when (exception.Kind == PanelErrorKind.Rejected)
            {
                // A rejected request leaves pending unset, so the refresh at the end is skipped
                // and the error stays visible.
                if (!token.IsCancellationRequested) Report(feedback, Workspace.ApiMessage(exception), true);
            }
            catch
            {
                if (!token.IsCancellationRequested)
                {
                    // An unexpected failure may still have reached the server, so the change is
                    // kept pending and a refresh checks whether it took effect.
                    acknowledged = false;
                    pending = operation;
                    refreshHistory = true;
                }
            }
            finally
            {
                // writing must be false before the refresh below, or RefreshAsync would return
                // without loading.
                writing = false;
                UpdateControls();
            }

            if (pending is not null && !token.IsCancellationRequested)
            {
                Report(feedback, acknowledged
                    ? Workspace.Localize("操作已提交，刷新可查看最新记录。", "Action submitted. Refresh to see the latest activity.")
                    : Workspace.Localize("暂时无法确认结果，请刷新工单后查看。", "Couldn't confirm the result. Refresh the ticket to check it."),
                    !acknowledged);
                await RefreshAsync();
            }
        }
    }

    private sealed partial class CancelContext
    {
        /// <summary>
        /// State for one order window; the fields are assigned before the window is shown.
        /// </summary>
        public bool busy;
        public WorkspaceViews Host = null!;
        public bool closing;
        public CancellationTokenSource cancellation = null!;
        public OrderCheck? check;
        public PanelOrder? order;
        public AccountSession activeSession = null!;
        public bool sessionExpired;
        public PanelClient activeClient = null!;
        public CancellationToken token;
        public TextBlock feedback = null!;
        public StackPanel root = null!;
        public StackPanel actions = null!;
        public PanelPlan plan = null!;
        public int amount;
        public PanelPeriod? period;
        public Window window = null!;
        public string orderNumber = null!;
        public string orderBlock = null!;
        public bool uncertainCreation;
        public bool closeForHistory;
        public bool orderVerified;
        public bool needsPaymentReview;
        public IReadOnlyList<PanelPaymentMethod> methods = null!;
        public PanelPaymentMethod? selectedMethod;
        public Action ContinueAction = null!;

        /// <summary>
        /// Closing is blocked while busy unless the host's own lifetime token is ending.
        /// </summary>
        internal void OnClosing(object? sender, CancelEventArgs args) => args.Cancel = busy && !Host.lifetime.IsCancellationRequested;

        internal void OnClosed(object? sender, EventArgs args)
        {
            closing = true;
            cancellation.Cancel();
            // Both handlers are detached so the host and the check stop reaching a closed window.
            Host.AccountScopeChanged -= OnAccountScopeChanged;
            if (check != null) check.Changed -= OnCheckChanged;
        }

        /// <summary>
        /// The live check's status takes precedence over the order snapshot; when there is no
        /// check, the snapshot status (possibly null) is returned.
        /// </summary>
        internal PanelOrderStatus? CurrentStatus()
        {
            OrderCheck? current = check;
            if (current == null) return order?.Status;
            return current.Status;
        }

        internal void OnAccountScopeChanged()
        {
            // Scope changes that leave this window's session current are ignored; otherwise the
            // window is marked expired and redrawn.
            if (Host.CurrentAccount()?.Session == activeSession) return;
            sessionExpired = true;
            OnCheckChanged();
        }

        internal void OpenPaymentUrl(Uri url)
        {
            // Payment links open only while the order is still pending.
            if (CurrentStatus() != PanelOrderStatus.Pending) return;
            try
            {
                Host.ConfirmScope(activeClient, activeSession, token);
                Host.OpenUrl(url, feedback);
            }
            catch (OperationCanceledException)
            {
                OnAccountScopeChanged();
            }
        }

        internal void OnCheckChanged()
        {
            // Changes that arrive while busy are skipped and not queued.
            if (closing || token.IsCancellationRequested || busy) return;
            RefreshPanel();
        }

        internal void SetCheck(OrderCheck current)
        {
            // Reassigning the same check is ignored to avoid subscribing twice; otherwise the
            // handler moves from the old check to the new one.
            if (ReferenceEquals(check, current)) return;
            if (check != null) check.Changed -= OnCheckChanged;
            check = current;
            check.Changed += OnCheckChanged;
        }
    }
}
