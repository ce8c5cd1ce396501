/*
 * Shows the software update dialog, installs a verified update, opens the official website with
 * quick sign-in when possible, and holds the page table and some timing values. An automatic
 * prompt goes through a Background-priority dispatcher callback and is shown only when the main
 * window is idle on the overview page. ShowUpdateDialogAsync builds the dialog and passes its
 * controls to an UpdateCoordinator, blocks on ShowDialog, and awaits the coordinator's pending
 * work. It then either hands the download to InstallUpdateAsync or disposes it. Website opening
 * keeps one request in websiteOpenRequest and checks after each await that the session, panel and
 * URL are unchanged.
 */
using System.Security.Cryptography;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;
using CalroTor.Windows.Platform;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Pack URIs resolve to resources compiled into the application assembly.
    /// </summary>
    private static readonly Uri IconUri = new("pack://application:,,,/Assets/CalroTor.ico");
    private static readonly Uri LogoUri = new("pack://application:,,,/Assets/logo.png");

    /// <summary>
    /// Checks the window state before queuing so no callback is posted needlessly. It checks again
    /// inside the callback, because Background priority runs only after higher-priority work and
    /// the state can change before then.
    /// </summary>
    private void QueueAutomaticUpdatePrompt()
    {
        if (updateHandoffPending || pendingAutomaticUpdate is null || page != "overview" ||
            !IsVisible || !IsActive || WindowState == WindowState.Minimized) return;
        _ = Dispatcher.InvokeAsync(async () =>
        {
            // Takes a local copy of the pending prompt, since the field can be replaced or cleared
            // while the callback waits in the queue.
            if (pendingAutomaticUpdate is not { } pending) return;
            // A prompt whose scope or route is no longer current, or whose version was already
            // shown, is dropped for good rather than kept for a later try.
            if (!IsCurrentAutomaticUpdate(pending.Scope, pending.Route) || shownUpdateVersions.Contains(pending.Version))
            {
                pendingAutomaticUpdate = null; return;
            }
            // These conditions return without clearing pendingAutomaticUpdate, so a later call can
            // still show the prompt once the window is free, for example after another owned
            // window closes.
            if (updateDialog is not null || updateHandoffPending || starting || connection.IsUpdating || elevationPending ||
                page != "overview" || !IsVisible || !IsActive || WindowState == WindowState.Minimized ||
                OwnedWindows.Cast<Window>().Any(window => window.IsVisible))
                return;
            // Cleared before the await, so the prompt is used up even when ShowUpdateDialogAsync
            // returns early on its own guard.
            pendingAutomaticUpdate = null;
            await ShowUpdateDialogAsync(pending.Release, pending.Route);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// With no initial release, the dialog checks when it loads. With one, it
    /// presents that release as an automatic prompt, and it returns at once unless the route is
    /// still current for this scope.
    /// </summary>
    private async Task ShowUpdateDialogAsync(WindowsRelease? initialRelease = null, UpdateRoute? initialRoute = null)
    {
        // The scope is captured once, so every later check compares against the scope in force
        // when the dialog opened.
        var scope = CurrentUpdateScope;
        // Because && binds tighter than ||, the route test applies only when a release is given. A
        // release with no route returns at once.
        if (updateDialog is not null || updateHandoffPending || elevationPending || !IsCurrentUpdateScope(scope) ||
            initialRelease is not null && (initialRoute is not { } route || !IsCurrentAutomaticUpdate(scope, route))) return;
        var dialog = new Window
        {
            Owner = this, Title = Localize("软件更新", "Software Updates"), Width = 520, Height = 390, MinWidth = 380, MinHeight = 280,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            FontFamily = FontFamily, FontSize = FontSize, Icon = Icon, Language = Language, UseLayoutRounding = true
        };
        // A resource reference rather than a fixed brush, so the background follows theme changes
        // while the dialog is open.
        dialog.SetResourceReference(Control.BackgroundProperty, "WindowBrush");
        // Linked to the window lifetime so shutdown cancels the check, and closing the dialog
        // cancels it too. It is disposed only after the awaited check below has finished.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var token = request.Token;
        var checking = Localize("正在检查更新…", "Checking for Updates…");
        var headline = Ui.Text(initialRelease is null ? checking : Localize("发现新版本", "Update Available"), 19, "TextBrush", true);
        // Collapsed until there is something to report. As a polite live region, screen readers
        // announce it when its text changes.
        var notice = Ui.Gap(Ui.Text("", 12, "WarningBrush"), 4, 0, 0, 0); notice.Visibility = Visibility.Collapsed;
        AutomationProperties.SetHeadingLevel(headline, AutomationHeadingLevel.Level1);
        AutomationProperties.SetLiveSetting(headline, AutomationLiveSetting.Polite);
        AutomationProperties.SetLiveSetting(notice, AutomationLiveSetting.Polite);
        var header = new DockPanel();
        var updateIcon = Ui.Gap(WorkspaceStyle.WorkspaceIcon("\uE777", true, 40), 0, 0, 12, 0);
        DockPanel.SetDock(updateIcon, Dock.Left);
        header.Children.Add(updateIcon);
        header.Children.Add(new Border { Child = Ui.Stack(headline, notice), VerticalAlignment = VerticalAlignment.Center });
        var progress = new ProgressBar { Height = 4, Visibility = Visibility.Collapsed };
        progress.SetResourceReference(ProgressBar.ForegroundProperty, "AccentBrush");
        AutomationProperties.SetName(progress, checking);
        // The installed version comes from brand.Version and does not change while the dialog is
        // open.
        var current = SettingsRow(Localize("当前版本", "Installed Version"), Ui.Text(brand.Version, 14, "AccentTextBrush", true));
        var publishedVersion = Ui.Text(initialRelease?.Version ?? "", 14, "AccentTextBrush", true);
        var publishedRow = Ui.Stack(Ui.Gap(Ui.Divider(), 10, 0, 0, 10), SettingsRow(Localize("发布版本", "Published Version"), publishedVersion));
        // Hidden for a manual check until a release is known. Shown at once for an automatic
        // prompt.
        publishedRow.Visibility = initialRelease is null ? Visibility.Collapsed : Visibility.Visible;
        var versions = Ui.Card(Ui.Stack(current, publishedRow), 14, "SurfaceBrush", 12);
        var notesTitle = Ui.Text(Localize("更新说明", "Release Notes"), 13, "TextBrush", true);
        AutomationProperties.SetHeadingLevel(notesTitle, AutomationHeadingLevel.Level2);
        var notesText = Ui.Text("", 13, "MutedBrush");
        var notes = Ui.Card(Ui.Stack(notesTitle, Ui.Gap(notesText, 8, 0, 0, 0)), 14, "SurfaceBrush", 12);
        notes.Visibility = Visibility.Collapsed;
        var content = Ui.Scroll(Ui.Stack(header, Ui.Gap(progress, 14, 0, 0, 0), Ui.Gap(versions, 14, 0, 0, 0),
            Ui.Gap(notes, 12, 0, 0, 0)));
        // IsCancel lets the Escape key press this button, which closes the dialog.
        var close = new Button { Content = Localize("关闭", "Close"), IsCancel = true, MinWidth = 78, MinHeight = 44 };
        // An empty host whose content is swapped for whichever action button fits the current
        // state.
        var action = new ContentControl();
        var buttons = Ui.Row(close, action);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        var footer = Ui.Gap(buttons, 16, 0, 0, 0);
        DockPanel.SetDock(footer, Dock.Bottom);
        var layout = new DockPanel { Margin = new Thickness(24) };
        // The footer is added first and docked to the bottom, so content, added last, fills the
        // rest of the DockPanel.
        layout.Children.Add(footer);
        layout.Children.Add(content);
        dialog.Content = layout;
        // The coordinator holds the dialog's controls and state, and runs its check, download and
        // install. Its pending task holds the running work, so it is awaited before the download
        // is installed or disposed.
        var coordinator = new UpdateCoordinator
        {
            Owner = this, token = token, scope = scope, request = request, dialog = dialog, initialRoute = initialRoute,
            close = close, initialRelease = initialRelease, pending = Task.CompletedTask, action = action,
            headline = headline, notice = notice, publishedVersion = publishedVersion, publishedRow = publishedRow,
            notesText = notesText, notes = notes, progress = progress, checking = checking
        };
        // Decides in the finally block whether the downloaded installer is kept for the handoff or
        // disposed.
        var transferred = false;
        if (initialRelease is null)
        {
            // A manual check starts only once the dialog has loaded, so its controls exist before
            // the coordinator updates them.
            dialog.Loaded += (_, _) => coordinator.RetryCheckIfIdle();
        }
        else
        {
            dialog.ContentRendered += (_, _) =>
            {
                // Pattern matching turns the captured nullable values into non-null locals for the
                // rest of the handler.
                if (initialRelease is not { } release || initialRoute is not { } route) return;
                // Only this prompt's labels change; the coordinator keeps its own checking text
                // for a later check.
                checking = Localize("发现新版本", "Update Available");
                headline.Text = checking;
                AutomationProperties.SetName(progress, checking);
                progress.Visibility = Visibility.Collapsed;
                close.Content = Localize("稍后安装", "Install Later");
                // The button starts disabled, so it cannot be pressed before the next
                // ContentRendered handler has run.
                action.Content = Ui.Primary(Localize("下载并安装", "Download and Install"),
                    () => _ = ShowUpdateDialogAsync(), false).With(control => control.IsEnabled = false);
            };
            // Runs after the handler above: a prompt whose route has changed closes, and otherwise
            // the release is shown with its download action enabled.
            dialog.ContentRendered += coordinator.OnContentRendered;
        }
        // Closing is refused while the network settings are being restored. Any other close
        // cancels the check or download in progress.
        dialog.Closing += coordinator.OnClosing;
        dialog.Closed += coordinator.OnDialogClosed;
        // The field is cleared only if it still points to this dialog, so a newer dialog assigned
        // since then is not lost.
        dialog.Closed += (_, _) =>
        {
            if (ReferenceEquals(updateDialog, dialog)) updateDialog = null;
        };
        // Set before ShowDialog, so re-entrant calls and QueueAutomaticUpdatePrompt see that a
        // dialog is open and back off.
        updateDialog = dialog;
        try
        {
            // ShowDialog runs a nested message loop and returns only when the dialog closes. The
            // async method carries on after that.
            dialog.ShowDialog();
            await coordinator.pending;
            // install is set only once the installer is verified and the network settings are
            // restored. The scope is checked again because it can change while the dialog is open.
            if (coordinator.install is { } chosen && coordinator.download is { } download && IsCurrentUpdateScope(scope))
                transferred = await InstallUpdateAsync(download, chosen.Version, chosen.Executable, scope);
        }
        finally
        {
            if (ReferenceEquals(updateDialog, dialog)) updateDialog = null;
            // After a successful handoff the download is kept for the installer. On every other
            // path, including exceptions, it is disposed.
            if (transferred) coordinator.download?.PreserveForInstallation(); else coordinator.download?.Dispose();
            // Runs on every exit path, after the download has been dealt with.
            coordinator.ReleaseHandoffHold();
            // Once shutdown has begun, no new prompt or redraw is queued. Otherwise a deferred
            // automatic prompt gets another chance.
            if (!lifetime.IsCancellationRequested)
            {
                QueueAutomaticUpdatePrompt();
                QueueConnectionRedraw();
            }
        }
    }
    /// <summary>
    /// Reads the installer's version resource. The product name must match brand.DisplayName
    /// exactly, and both versions must parse and compare equal, so release "2.1.0" with installer
    /// "2.1.1" returns null. The architecture is the last hyphen-separated part of the file name:
    /// "Client-2.1.0-arm64.exe" gives "ARM64" and must match the OS architecture. An unrecognized
    /// suffix gives null and skips that check. On success the installer's own ProductVersion string
    /// is returned.
    /// </summary>
    private string? GetVerifiedInstallerVersion(WindowsUpdateDownload download, WindowsRelease release)
    {
        var info = FileVersionInfo.GetVersionInfo(download.InstallerPath);
        if (!string.Equals(info.ProductName, brand.DisplayName, StringComparison.Ordinal) ||
            ReleaseVersion.Parse(info.ProductVersion) is not { } installerVersion ||
            ReleaseVersion.Parse(release.Version) is not { } releaseVersion ||
            installerVersion.CompareTo(releaseVersion) != 0) return null;
        var architecture = Path.GetFileNameWithoutExtension(download.InstallerFileName).Split('-').Last().ToUpperInvariant() switch
        {
            "X64" => System.Runtime.InteropServices.Architecture.X64, "ARM64" => System.Runtime.InteropServices.Architecture.Arm64,
            "X86" => System.Runtime.InteropServices.Architecture.X86, _ => (System.Runtime.InteropServices.Architecture?)null
        };
        return architecture is not null && architecture != System.Runtime.InteropServices.RuntimeInformation.OSArchitecture ? null : info.ProductVersion;
    }

    /// <summary>
    /// Any exception that is not a WindowsUpdateDownloadException gives a null Kind, so it falls to
    /// the default network message, as do unlisted kinds.
    /// </summary>
    private string DownloadErrorMessage(Exception error) =>
        (error as WindowsUpdateDownloadException)?.Kind switch
        {
            WindowsUpdateDownloadError.DownprtUnavailable => Localize("未找到此版本的校验信息，请稍后重试。", "No checksum was found for this release. Try again later."),
            WindowsUpdateDownloadError.Hash => Localize("安装包未通过完整性校验，请重新下载。", "The installer failed its integrity check. Download it again."),
            WindowsUpdateDownloadError.InvalidPackage => Localize("安装包与当前客户端或发布版本不匹配。", "The installer doesn't match this client or the published version."),
            WindowsUpdateDownloadError.StorageFailed => Localize("无法保存安装包，请检查磁盘空间和权限。", "Couldn't save the installer. Check available disk space and permissions."),
            WindowsUpdateDownloadError.InstallerTooLarge => Localize("安装包超出允许的大小。", "The installer exceeds the allowed size."),
            _ => Localize("暂时无法下载更新，请检查网络后重试。", "Couldn't download the update. Check your network and try again.")
        };

    /// <summary>
    /// Installs only while disconnected and only when the chosen executable matches the installed
    /// one, compared case-insensitively. Returns true only when QuitAsync reports that the client
    /// is quitting for the handoff.
    /// </summary>
    private async Task<bool> InstallUpdateAsync(WindowsUpdateDownload download, string version, string executable, UpdateScope scope)
    {
        if (!IsCurrentUpdateScope(scope) || connection.State != ConnectionState.Disconnected ||
            !string.Equals(GetInstalledExecutable(), executable, StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            ShowFeedback(Localize("网络设置已恢复，正在退出并安装更新…", "Network settings restored. Closing the client to install the update…"));
            // The handoff is disposed when this method returns, after QuitAsync has used it.
            using var handoff = await WindowsUpdateInstaller.StartAsync(download.InstallerPath, download.Sha256, executable,
                brand.InstallationId, version, English);
            // The scope is checked again after the await, because the installer start can take
            // time during which the update information changes.
            if (IsCurrentUpdateScope(scope)) return await QuitAsync(false, handoff);
            ShowFeedback(Localize("更新信息已变更，请重新检查更新。", "The update information changed. Check for updates again."), true);
            return false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception
                                      or InvalidOperationException or System.Security.SecurityException)
        {
            ShowFeedback(Localize("无法启动安装程序，请重新检查更新。", "Couldn't start the installer. Check for updates again."), true);
            return false;
        }
    }
    /// <summary>
    /// websiteOpenRequest being null is part of the rule, so only one website open can run at a
    /// time and the buttons stay disabled meanwhile.
    /// </summary>
    private bool CanOpenOfficialWebsite =>
        !quitting && !switchingGateway && pendingAccountChange is null &&
        websiteOpenRequest is null && !lifetime.IsCancellationRequested;

    private Button BuildOfficialWebsiteButton(bool sidebar)
    {
        // The sidebar variant uses the flat style. The other passes null and keeps the default
        // button style.
        var button = Ui.Button("", async () => await OpenOfficialWebsiteAsync(), sidebar ? "FlatButton" : null);
        if (sidebar)
        {
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.MinHeight = 43;
            button.Margin = new Thickness(0, 0, 0, 3);
        }
        AutomationProperties.SetHelpText(button, Localize("在默认浏览器中打开", "Opens in your default browser"));
        UpdateOfficialWebsiteButton(button, sidebar);
        return button;
    }

    private void UpdateOfficialWebsiteButtons()
    {
        UpdateOfficialWebsiteButton(websiteNavigationButton, sidebar: true);
        UpdateOfficialWebsiteButton(websiteSupportButton, sidebar: false);
    }

    private void UpdateOfficialWebsiteButton(Button? button, bool sidebar)
    {
        // Either button may not have been built yet, in which case there is nothing to update.
        if (button is null) return;
        var opening = websiteOpenRequest is not null;
        var label = opening ? Localize("正在打开网站…", "Opening website…")
            : sidebar ? Localize("官方网站", "Official Website") : Localize("打开官网", "Open Website");
        button.Content = sidebar ? Ui.LabeledIcon("\uE774", label, "TextBrush") : label;
        // While an open is running, the "Opening website…" label shows on a disabled button,
        // because CanOpenOfficialWebsite is then false.
        button.IsEnabled = CanOpenOfficialWebsite;
        AutomationProperties.SetName(button, label);
    }

    private async Task OpenOfficialWebsiteAsync()
    {
        if (!CanOpenOfficialWebsite || configuration?.WebsiteUrl is not { } website) return;
        var activeSession = session;
        // Without a session there is nothing to sign in with, so the plain website URL is opened.
        if (activeSession is null)
        {
            OpenBrowser(website);
            return;
        }
        var client = panel;
        // If the panel client is missing, points to another website, or is not the gateway the
        // session was issued for, no quick URL is requested.
        if (client is null || client.WebsiteUrl != website || activeSession.PanelUrl != client.GatewayOrigin)
        {
            OpenWebsiteForManualSignIn(website);
            return;
        }

        // The session revision is captured so a sign-out or account switch during the await can be
        // detected afterwards.
        var revision = sessionRevision;
        // Linked to the window lifetime, so shutdown cancels the request, and
        // CancelOfficialWebsiteOpen can cancel it directly.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        websiteOpenRequest = request;
        UpdateOfficialWebsiteButtons();
        try
        {
            // Whether the client is disconnected is passed to QuickWebsiteUrlAsync.
            var quickUrl = await client.QuickWebsiteUrlAsync(activeSession, connection.State == ConnectionState.Disconnected, request.Token);
            if (IsWebsiteOpenCurrent(request, revision, client, activeSession, website))
                OpenBrowser(quickUrl);
        }
        catch (Exception error) when (error is PanelException or OperationCanceledException)
        {
            // A cancelled request fails IsWebsiteOpenCurrent, so cancellation opens nothing. Only
            // a panel failure on a still-current request falls back to manual sign-in.
            if (IsWebsiteOpenCurrent(request, revision, client, activeSession, website))
                OpenWebsiteForManualSignIn(website);
        }
        finally
        {
            // If CancelOfficialWebsiteOpen or a newer request has replaced the field, it is left
            // alone here.
            if (ReferenceEquals(websiteOpenRequest, request))
            {
                websiteOpenRequest = null;
                UpdateOfficialWebsiteButtons();
            }
        }
    }

    /// <summary>
    /// True only if nothing the open depended on has changed since it started: not quitting, not
    /// cancelled, same session revision, request, panel, session and website URL.
    /// </summary>
    private bool IsWebsiteOpenCurrent(CancellationTokenSource request, long revision,
        PanelClient client, AccountSession activeSession, Uri website) =>
        !quitting && !request.IsCancellationRequested && revision == sessionRevision &&
        ReferenceEquals(websiteOpenRequest, request) && ReferenceEquals(panel, client) &&
        session == activeSession && configuration?.WebsiteUrl == website;

    private void OpenWebsiteForManualSignIn(Uri website)
    {
        ShowFeedback(Localize("暂时无法自动登录，请在网站登录。", "Automatic sign-in is unavailable. Sign in on the website."), true);
        OpenBrowser(website);
    }

    private void CancelOfficialWebsiteOpen()
    {
        // The field is cleared before cancelling, so the finally block of the running open sees a
        // different request and leaves the field and buttons to this method.
        var request = websiteOpenRequest;
        websiteOpenRequest = null;
        request?.Cancel();
        UpdateOfficialWebsiteButtons();
    }

    /// <summary>
    /// Each page has a key, Chinese and English titles and details, an icon glyph and a shortcut
    /// key.
    /// </summary>
    private sealed record PageInfo(string Key, string Zh, string En, string ZhDetail, string EnDetail, string Glyph, Key Shortcut);
    /// <summary>
    /// The shortcut digits do not follow the array order, and the account page has empty detail
    /// text in both languages.
    /// </summary>
    private static readonly PageInfo[] Pages =
    [
        new("overview", "首页", "Home", "查看连接状态，选择节点和连接模式。", "View connection status, choose a node and change routing mode.", "\uE80F", Key.D1),
        new("store", "购买套餐", "Buy a Plan", "查看可购买的套餐和计费周期。", "Browse available plans and billing periods.", "\uE719", Key.D4),
        new("invite", "邀请好友", "Invite Friends", "获取邀请码，分享给好友。", "Get an invite code to share with friends.", "\uE8FA", Key.D8),
        new("orders", "订单记录", "Order History", "查看套餐订单和处理状态。", "View your plan orders and their status.", "\uE8A5", Key.D9),
        new("traffic", "流量明细", "Data Usage", "查看账户流量用量与本月记录。", "View your data allowance and this month's records.", "\uE9D9", Key.D7),
        new("support", "在线客服", "Support", "发起在线对话或提交工单。", "Start a live chat or submit a ticket.", "\uE8BD", Key.D6),
        new("settings", "设置", "Settings", "管理外观、语言、代理与更新。", "Manage appearance, language, proxy settings and updates.", "\uE713", Key.D3),
        new("account", "我的账户", "My Account", "", "", "\uE77B", Key.D5),
    ];

    /// <summary>
    /// Internal rather than private, so code outside this class can read it.
    /// </summary>
    internal static readonly TimeSpan HandoffTimeout = TimeSpan.FromSeconds(20);

    private void HandleShowRequested(object? sender, EventArgs e)
    {
        ShowMainWindow();
    }

    /// <summary>
    /// As an async void event handler, any exception from QuitAsync is raised on the dispatcher
    /// rather than returned to the event's sender.
    /// </summary>
    private async void HandleQuitRequested(object? sender, EventArgs e) => await QuitAsync(false, null);
    private static readonly TimeSpan RecentConfigurationAge = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan HomeSubscriptionInterval = TimeSpan.FromMinutes(2);
}
