/*
 * Builds the support page: a chat card, then a ticket history card driven by the host's shared
 * support ticket monitor. PageContext.RenderAsync shows a retry card when no client is available
 * or a sign-in card when no account is signed in; otherwise it sets up a TicketPanel, subscribes
 * it to the monitor's Changed event, starts a load if needed, and waits until the page token is
 * cancelled before unsubscribing. TicketPanel turns monitor state into content and keeps one row
 * per ticket id. Refreshes only go ahead while the signed-in account matches the one captured at
 * render. NewTicketDialogState holds the new-ticket dialog's fields and flags, checking input on
 * each edit and guarding submission against closing, cancellation and account changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CalroTor.Core.Services;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews : IDisposable {
  /// <summary>
  /// The support page: the chat card the window builds, then the ticket history.
  /// </summary>
  public FrameworkElement Support(Func<FrameworkElement> chatCard) => Page(new PageContext { Host = this, chatCard = chatCard }.RenderAsync);
  /// <summary>
  /// Carries the host and chat card factory into RenderAsync, which Support hands to Page as the
  /// renderer.
  /// </summary>
  private sealed class PageContext {
    public Func<FrameworkElement>? chatCard;
    public WorkspaceViews Host = null!;
    /// <summary>
    /// Clears the root first so each render replaces the previous content.
    /// </summary>
    internal async Task RenderAsync(StackPanel root, CancellationToken token) {
      var panel = new TicketPanel { Parent = this, root = root, token = token };
      panel.root.Children.Clear();
      panel.root.Children.Add(chatCard!());
      var heading = Host.Localize("工单", "Support Tickets");
      // Without a client the card offers Try Again only when a configuration refresh callback
      // exists; otherwise the header has no action.
      if (Host.clientProvider() is null) {
        var retryTickets = Host.refreshConfiguration is null ? null : CommerceAction(ActionButton(Host.Localize("重试", "Try Again"), Host.refreshConfiguration, false), "\uE72C");
        Add(panel.root, Card(WorkspaceStyle.WorkspaceSectionHeader(SupportTicketGlyph, heading, Host.Localize("工单服务暂时不可用。", "Support tickets are temporarily unavailable."), retryTickets), 20), 14);
        return;
      }
      if (Host.CurrentAccount() is not { } account) {
        var signInTickets = CommerceAction(Host.SignInButton(), "\uE77B");
        Add(panel.root, Card(WorkspaceStyle.WorkspaceSectionHeader(SupportTicketGlyph, heading, Host.Localize("登录后可提交工单并查看客服回复。", "Sign in to submit tickets and view replies."), signInTickets), 20), 14);
        return;
      }
      // This account becomes the baseline that CurrentAccountIfUnchanged compares against for the
      // life of the panel.
      panel.account = account;
      panel.history = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
      panel.feedback = Feedback();
      panel.loading = Ui.Gap(LoadingView.CreateContent(Host.Localize("正在加载工单…", "Loading support tickets…")), 16, 0, 0, 12);
      panel.empty = Ui.Card(Note(Host.Localize("暂无工单记录。", "No tickets yet.")), 14, "SurfaceAltBrush");
      panel.signInAgain = CommerceAction(Host.SignInButton(), "\uE77B");
      panel.signInAgain.HorizontalAlignment = HorizontalAlignment.Left;
      panel.rows = new StackPanel();
      panel.rowsCard = Ui.Card(panel.rows, 3, "SurfaceAltBrush");
      panel.rowsById = new Dictionary<int, SupportTicketHistoryRow>();
      panel.displayedTickets = null;
      panel.order = [];
      panel.refresh = CommerceAction(MakeButton(Host.Localize("刷新", "Refresh"), false), "\uE72C");
      panel.submit = CommerceAction(MakeButton(Host.Localize("新建工单", "New Ticket"), true), "\uE710");
      panel.refresh.Click += panel.OnRefreshClicked;
      panel.submit.Click += panel.OnSubmitClicked;
      var buttons = Ui.Row(panel.refresh, Ui.Gap(panel.submit, 0, 8, 0, 0));
      Add(panel.root, Card(Column(WorkspaceStyle.WorkspaceSectionHeader(SupportTicketGlyph, heading, null, buttons), panel.feedback, panel.history), 20), 14);
      // Subscribing before the first UpdateState means a monitor change between the two calls is
      // not missed.
      Host.supportTicketMonitor.Changed += panel.UpdateState;
      try {
        panel.UpdateState();
        // Loaded or in-progress monitor state is reused as is. WaitAsync lets page cancellation
        // end this await without waiting for the refresh itself.
        if (Host.supportTicketMonitor.State is SupportTicketLoadState.Idle or SupportTicketLoadState.Failed)
          await panel.RefreshTicketsAsync().WaitAsync(panel.token);
        // Keeps the render alive for the page's lifetime; cancellation throws here and the finally
        // detaches the handler so the monitor stops calling a dead panel.
        await Task.Delay(Timeout.Infinite, panel.token);
      }
      finally {
        Host.supportTicketMonitor.Changed -= panel.UpdateState;
      }
    }
  }
  /// <summary>
  /// Per-render state of the ticket card, filled in by RenderAsync before any handler can run.
  /// </summary>
  private sealed class TicketPanel {
    public StackPanel root = null!;
    public CancellationToken token;
    public (PanelClient Client, AccountSession Session) account;
    public Button refresh = null!;
    public Button submit = null!;
    /// <summary>
    /// Ticket ids in displayed order. Starting empty makes a first Loaded state with no tickets
    /// show the empty note.
    /// </summary>
    public int[] order = null!;
    public Border? empty;
    public Border rowsCard = null!;
    public Button signInAgain = null!;
    public StackPanel? loading;
    public ContentControl history = null!;
    public TextBlock feedback = null!;
    public IReadOnlyList<PanelSupportTicket>? displayedTickets;
    public Dictionary<int, WorkspaceViews.SupportTicketHistoryRow> rowsById = null!;
    public StackPanel rows = null!;
    public PageContext Parent = null!;
    internal async void OnRefreshClicked(object sender, RoutedEventArgs e) => await RefreshTicketsAsync(false);
    internal async void OnSubmitClicked(object sender, RoutedEventArgs e) {
      // ShowNewSupportTicket returning true is taken as a ticket having been created, which
      // triggers a post-change refresh.
      if (CurrentAccountIfUnchanged() is not { } current || !Parent.Host.ShowNewSupportTicket(Owner(root), current.Client, current.Session, token)) return;
      await RefreshTicketsAsync(true);
    }
    /// <summary>
    /// The account counts as unchanged only when the session is equal and the gateway origin
    /// matches; after cancellation it is treated as changed.
    /// </summary>
    internal (PanelClient Client, AccountSession Session)? CurrentAccountIfUnchanged() => !token.IsCancellationRequested && Parent.Host.CurrentAccount() is { } current && current.Session == account.Session && current.Client.GatewayOrigin == account.Client.GatewayOrigin ? current : null;
    /// <summary>
    /// Returns a completed task when the account changed, so callers can await either way.
    /// </summary>
    internal Task RefreshTicketsAsync(bool afterChange = false) => CurrentAccountIfUnchanged() is null ? Task.CompletedTask : !afterChange ? Parent.Host.supportTicketMonitor.RefreshAsync() : Parent.Host.supportTicketMonitor.RefreshAfterChangeAsync();
    internal void UpdateState() {
      if (token.IsCancellationRequested) return;
      // Changed can be raised off the UI thread; the update is re-queued on the dispatcher.
      if (!root.Dispatcher.CheckAccess()) { root.Dispatcher.InvokeAsync(UpdateState); return; }
      if (CurrentAccountIfUnchanged() is null) { refresh.IsEnabled = submit.IsEnabled = false; ShowContent(null, Parent.Host.Localize("登录状态已更改，请重新打开此页面。", "Your sign-in changed. Open this page again.")); return; }
      var state = Parent.Host.supportTicketMonitor.State;
      refresh.IsEnabled = !Parent.Host.supportTicketMonitor.IsRefreshing;
      // Submit is allowed once loaded, or after a failure while no refresh runs. For example,
      // Failed with IsRefreshing true disables both buttons.
      submit.IsEnabled = state == SupportTicketLoadState.Loaded || state == SupportTicketLoadState.Failed && refresh.IsEnabled;
      switch (state) {
        case SupportTicketLoadState.Loaded:
          UpdateUnreadMarkers(Parent.Host.supportTicketMonitor.Tickets);
          ShowContent(order.Length == 0 ? empty : rowsCard, Parent.Host.supportTicketMonitor.LastRefreshFailed ? Parent.Host.Localize("暂时无法刷新工单记录，正在显示上次结果。", "Couldn't refresh support tickets. Showing the last results.") : null);
          break;
        case SupportTicketLoadState.Expired:
          ShowContent(signInAgain, Parent.Host.Localize("登录已过期，请重新登录。", "Your session expired. Sign in again."));
          break;
        // A failure during a retry falls through to default and shows the loading view instead of
        // the error.
        case SupportTicketLoadState.Failed when !Parent.Host.supportTicketMonitor.IsRefreshing:
          ShowContent(null, Parent.Host.Localize("暂时无法加载工单记录，请刷新重试。", "Couldn't load support tickets. Choose Refresh to try again."));
          break;
        default:
          ShowContent(loading, null);
          break;
      }
    }
    internal void ShowContent(FrameworkElement? content, string? problem = null) {
      // Content is reassigned only when it is a different element, so repeated updates don't
      // re-set the same view.
      if (!ReferenceEquals(history.Content, content)) history.Content = content;
      // A null problem is compared as an empty string, so clearing an already empty message is
      // skipped.
      if (feedback.Text != (problem ?? "")) WorkspaceViews.Report(feedback, problem);
    }
    internal void UpdateUnreadMarkers(IReadOnlyList<PanelSupportTicket> tickets) {
      // Rows are rebuilt only when the monitor supplies a new list instance; unread dots are
      // rechecked on every update.
      if (!ReferenceEquals(displayedTickets, tickets)) { SyncRows(tickets); displayedTickets = tickets; }
      foreach (var (id, row) in rowsById) {
        var unread = Parent.Host.supportTicketMonitor.IsUnread(id);
        var dot = unread ? Visibility.Visible : Visibility.Collapsed;
        // The automation item status is changed together with the dot, so screen readers hear
        // about the unread reply.
        if (row.Dot.Visibility != dot) {
          row.Dot.Visibility = dot;
          AutomationProperties.SetItemStatus(row.Button, unread ? Parent.Host.Localize("有未读回复", "Unread reply") : "");
        }
      }
    }
    internal void SyncRows(IReadOnlyList<PanelSupportTicket> tickets) {
      var ids = tickets.Select(item => item.Id).ToArray();
      foreach (var ticket in tickets) {
        var id = ticket.Id;
        // Each id gets one row. Its click handler captures the id, not the ticket, so
        // OpenTicketAsync reads whatever ticket the row holds when clicked.
        if (!rowsById.TryGetValue(id, out var row)) { row = WorkspaceViews.SupportTicketRow(() => _ = OpenTicketAsync(id)); rowsById.Add(id, row); }
        Parent.Host.UpdateSupportTicketRow(row, ticket);
      }
      // With the same id sequence the buttons stay in place and only their contents were updated
      // above.
      if (ids.SequenceEqual(order)) return;
      var current = ids.ToHashSet();
      // Drops rows whose ids disappeared. For example, order [3,5] and ids [5,7] removes 3; the
      // row for 7 was already added in the loop above.
      foreach (var id in order) if (!current.Contains(id)) rowsById.Remove(id);
      // The focused button is found before the rows are cleared so keyboard focus can be restored
      // if that ticket is still listed.
      var focused = rows.Children.OfType<Button>().FirstOrDefault(button => button.IsKeyboardFocusWithin);
      order = ids;
      rows.Children.Clear();
      foreach (var id in order) {
        // Dividers go only between rows, never before the first one.
        if (rows.Children.Count > 0) rows.Children.Add(Ui.Gap(Ui.Divider(), 0, 8, 8, 0));
        rows.Children.Add(rowsById[id].Button);
      }
      if (focused is not null && rows.Children.Contains(focused)) focused.Focus();
    }
    internal async Task OpenTicketAsync(int id) {
      if (CurrentAccountIfUnchanged() is not { } current || !rowsById.TryGetValue(id, out var row) || row.Ticket is not { } ticket) return;
      var changed = false;
      // changed is set by the callback and read only after ShowSupportTicket returns, giving at
      // most one refresh per open.
      Parent.Host.ShowSupportTicket(Owner(root), current.Client, current.Session, ticket, token, () => changed = true);
      if (changed) await RefreshTicketsAsync(true);
    }
  }
  /// <summary>
  /// Fields and flags for one new-ticket dialog; UpdateButtons derives all control states from
  /// them.
  /// </summary>
  private sealed class NewTicketDialogState {
    public bool submitting;
    public CancellationToken token;
    public bool closed;
    public CancellationTokenSource request = null!;
    public TextBox subject = null!;
    public TextBox message = null!;
    public WorkspaceViews Workspace = null!;
    public PanelClient activeClient = null!;
    public AccountSession activeSession = null!;
    public bool expired;
    public TextBlock feedback = null!;
    public TextBlock validation = null!;
    public bool uncertain;
    public Button submit = null!;
    public Button history = null!;
    public Button close = null!;
    public bool refreshHistory;
    public Window window = null!;
    internal void OnLoaded(object sender, RoutedEventArgs e) => subject.Focus();
    /// <summary>
    /// Closing is blocked during a submission unless the token is already cancelled.
    /// </summary>
    internal void OnClosing(object sender, System.ComponentModel.CancelEventArgs args) => args.Cancel = submitting && !token.IsCancellationRequested;
    /// <summary>
    /// Setting closed stops later UpdateButtons and CheckScope calls from touching the dialog.
    /// </summary>
    internal void OnClosed(object sender, EventArgs e) { closed = true; request.Cancel(); }
    /// <summary>
    /// Enter in the one-line subject moves focus to the message instead of going any further.
    /// </summary>
    internal void OnSubjectKeyDown(object sender, System.Windows.Input.KeyEventArgs args) {
      if (args.Key != System.Windows.Input.Key.Enter) return;
      args.Handled = true;
      message.Focus();
    }
    internal void OnSubjectChanged(object sender, TextChangedEventArgs e) => UpdateButtons();
    internal void OnMessageChanged(object sender, TextChangedEventArgs e) => UpdateButtons();
    internal void OnSubmitButtonClicked(object sender, RoutedEventArgs e) => _ = SubmitAsync();
    /// <summary>
    /// ConfirmScope signals a changed account by throwing OperationCanceledException, which is
    /// turned into a terminal failure.
    /// </summary>
    internal void CheckScope() {
      if (closed) return;
      try { Workspace.ConfirmScope(activeClient, activeSession, token); }
      catch (OperationCanceledException) { FailWithMessage(Workspace.SupportTicketScopeChanged()); }
    }
    /// <summary>
    /// expired makes the fields read-only, hides the history button and relabels Cancel as Close.
    /// </summary>
    internal void FailWithMessage(string detail) { expired = true; request.Cancel(); WorkspaceViews.Report(feedback, detail); UpdateButtons(); }
    internal void UpdateButtons() {
      if (closed) return;
      var trimmed = PanelClient.TrimSupportTicketText(subject.Text);
      var description = NormalizeTicketMessage(message.Text);
      // Take(256) stops counting early: a 300-character subject counts 256, which is over 255 and
      // fails. The description limit is 65535 UTF-8 bytes, not characters.
      var problem = trimmed.EnumerateRunes().Take(256).Count() > 255 || trimmed.Any(char.IsControl) ? Workspace.Localize("请缩短标题，并使用单行文字。", "Shorten the subject and keep it to one line.") : Encoding.UTF8.GetByteCount(description) > 65535 ? Workspace.Localize("问题描述过长，请精简后提交。", "Shorten the description before submitting.") : null;
      WorkspaceViews.Report(validation, problem, problem is not null);
      var editable = !submitting && !expired && !uncertain && !token.IsCancellationRequested;
      subject.IsReadOnly = message.IsReadOnly = !editable;
      submit.IsEnabled = editable && problem is null && trimmed.Length > 0 && description.Length > 0;
      submit.Visibility = uncertain ? Visibility.Collapsed : Visibility.Visible;
      // History is offered only when the outcome is unknown and the session is still valid.
      history.Visibility = uncertain && !expired ? Visibility.Visible : Visibility.Collapsed;
      close.IsEnabled = !submitting || token.IsCancellationRequested;
      close.Content = uncertain || expired ? Workspace.Localize("关闭", "Close") : Workspace.Localize("取消", "Cancel");
    }
    internal async Task SubmitAsync() {
      // Guards against double submission from repeated clicks.
      if (!submit.IsEnabled || submitting || token.IsCancellationRequested) return;
      submitting = true; UpdateButtons();
      WorkspaceViews.Report(feedback, Workspace.Localize("正在提交…", "Submitting…"), false);
      // The account is checked on both sides of the request, so a ticket sent while the account
      // changed is not reported as submitted. Any error other than cancellation, sign-in or
      // rejection marks the result uncertain: submit is hidden and the history is refreshed, since
      // the ticket may exist.
      try {
        Workspace.ConfirmScope(activeClient, activeSession, token);
        await activeClient.SubmitSupportTicketAsync(PanelClient.TrimSupportTicketText(subject.Text), NormalizeTicketMessage(message.Text), 0, activeSession, token);
        Workspace.ConfirmScope(activeClient, activeSession, token);
        // submitting is cleared before Close so OnClosing does not cancel this close.
        refreshHistory = true; submitting = false; window.Close();
        Workspace.notify?.Invoke(Workspace.Localize("工单已提交。", "Ticket submitted."));
      } catch (OperationCanceledException) when (token.IsCancellationRequested) { }
      catch (OperationCanceledException) { FailWithMessage(Workspace.SupportTicketScopeChanged()); }
      catch (PanelException e) when (e.Kind == PanelErrorKind.SignInRequired) { if (!token.IsCancellationRequested) FailWithMessage(Workspace.ApiMessage(e)); }
      catch (PanelException e) when (e.Kind == PanelErrorKind.Rejected) { if (!token.IsCancellationRequested) WorkspaceViews.Report(feedback, Workspace.ApiMessage(e)); }
      catch { if (!token.IsCancellationRequested) { refreshHistory = uncertain = true; WorkspaceViews.Report(feedback, Workspace.Localize("暂时无法确认提交结果，请先查看工单记录。", "Couldn't confirm submission. Check your ticket history before trying again.")); } }
      finally { submitting = false; UpdateButtons(); }
    }
  }
}
