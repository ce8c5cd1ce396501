using System.Windows;
using System.Windows.Controls;
using CalroTor.Core.Services;
using CalroTor.Windows.Platform;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// The unread dot beside the sidebar's support entry; CreateLayout places it.
    /// </summary>
    private FrameworkElement? supportUnreadDot;
    private Window? chatWindow;

    private FrameworkElement BuildSupport() => commerce.Support(BuildChatCard);

    /// <summary>
    /// The chat card at the top of the support page. Without a chat address in the service
    /// configuration the button stays disabled.
    /// </summary>
    private FrameworkElement BuildChatCard()
    {
        var available = configuration?.CrispUrl is not null;
        var start = TrafficAction("\uE8BD", Localize("开始对话", "Start Chat"), ShowSupportChat, primary: true);
        start.IsEnabled = available;
        // The page's "Open Website" button; UpdateOfficialWebsiteButtons keeps it in step with the
        // sidebar one.
        websiteSupportButton = BuildOfficialWebsiteButton(sidebar: false);
        websiteSupportButton.MinHeight = 36;
        return Ui.Card(WorkspaceStyle.WorkspaceSectionHeader("\uE8BD", Localize("在线客服", "Live Chat"),
            available
                ? Localize("与客服在线对话，通常几分钟内回复。", "Chat with support. Replies usually come within minutes.")
                : Localize("在线客服暂时不可用，可以提交工单。", "Live chat is unavailable right now. You can submit a ticket."),
            Ui.Row(websiteSupportButton, Ui.Gap(start, 0, 8))), 20, "SurfaceBrush", 14);
    }

    /// <summary>
    /// One chat window at a time: a second request brings the open one to the front.
    /// </summary>
    private void ShowSupportChat()
    {
        if (chatWindow is not null)
        {
            chatWindow.Activate();
            return;
        }
        if (configuration?.CrispUrl is not { } url) return;
        var chat = new ChatWindowState { Owner = this, url = url, body = new Grid() };
        var window = new Window
        {
            Title = Localize("在线客服", "Live Chat"),
            Width = 420,
            Height = 640,
            MinWidth = 360,
            MinHeight = 420,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = chat.body,
        };
        window.SetResourceReference(BackgroundProperty, "WindowBrush");
        window.Closed += chat.OnHostClosed;
        window.Closed += (_, _) => chatWindow = null;
        chatWindow = window;
        window.Show();
        _ = chat.InitializeAsync();
    }

    /// <summary>
    /// A verified support reply for the signed-in account raises a desktop notification. Its click
    /// brings the window back and opens that ticket.
    /// </summary>
    private void OnNewSupportReply(PanelClient client, AccountSession account, PanelSupportTicket ticket, int messageId)
    {
        if (quitting || !ReferenceEquals(client, panel) || account != session) return;
        ticketNotifications ??= new TicketDesktopNotifications(trayIcon);
        ticketNotifications.Show(Localize("客服回复了你的工单", "Support replied to your ticket"), ticket.Subject, () =>
        {
            ShowMainWindow();
            commerce.OpenSupportTicketFromNotification(this, client, account, ticket, lifetime.Token);
        });
    }

    /// <summary>
    /// Notifications still queued belong to the previous account or to a closing app.
    /// </summary>
    private void ClearTicketNotifications() => ticketNotifications?.Clear();

    private void UpdateSupportNavigationUnread()
    {
        if (supportUnreadDot is not null)
            supportUnreadDot.Visibility = supportTickets.HasUnreadReplies ? Visibility.Visible : Visibility.Collapsed;
    }
}
