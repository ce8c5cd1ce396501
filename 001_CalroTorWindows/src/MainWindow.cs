/*
 * Builds the main window's home page and its connection status text, and prepares the checks used
 * before handing off to an elevated copy of the app. Connection events are moved onto the UI
 * thread and grouped behind the redraw timer rather than redrawn at once. RefreshConnectionUi
 * compares a HomeSnapshot of the state that shapes the layout with the one saved by BuildHome, so
 * the overview is rebuilt only when that state changes and rates are otherwise updated in place.
 * The elevation helpers accept the installed executable only if it matches the uninstall registry
 * entry, reject user data paths that contain reparse points, and poll for the elevated process to
 * signal a named event.
 */
using CalroTor.Core.Connection;
using CalroTor.Core.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window {
    /// <summary>
    /// Stopping and then starting the timer restarts its interval, so a new message gets the full
    /// display time even while an earlier one is still visible.
    /// </summary>
    private void ShowFeedback(string text, bool error = false) {
        feedbackText.Text = text;
        feedbackText.SetResourceReference(TextBlock.ForegroundProperty, error ? "DangerBrush" : "AccentBrush");
        feedbackBar.Visibility = Visibility.Visible;
        feedbackTimer.Stop();
        feedbackTimer.Start();
    }

    /// <summary>
    /// Stacks an icon, a title, a detail line and an optional action button, all centred, in a card
    /// tall enough that short messages do not collapse.
    /// </summary>
    private Border Message(string title, string detail, Button? action = null, string glyph = "\uE946") {
        var stack = Ui.Stack(
            Ui.Icon(glyph, 24, "AccentBrush"),
            Ui.Gap(Ui.Text(title, 17, "TextBrush", bold: true), 9),
            Ui.Gap(Ui.Text(detail, 13, "MutedBrush"), 5));
        if (action is not null) stack.Children.Add(Ui.Gap(action, 14));
        // TextBlocks also get centred text alignment, so wrapped detail lines stay centred rather
        // than only the block itself.
        foreach (var child in stack.Children.OfType<FrameworkElement>()) {
            child.HorizontalAlignment = HorizontalAlignment.Center;
            if (child is TextBlock text) text.TextAlignment = TextAlignment.Center;
        }
        var card = Ui.Card(stack, 24, "SurfaceBrush");
        card.MinHeight = 158;
        stack.VerticalAlignment = VerticalAlignment.Center;
        return card;
    }

    /// <summary>
    /// Only http and https URIs are passed to the shell, and any other scheme returns silently with
    /// no feedback; launch failures go to the caller's callback when one is given, otherwise to the
    /// feedback bar.
    /// </summary>
    private void OpenBrowser(Uri url, Action<string>? reportFailure = null) {
        if (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp) return;
        try {
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        } catch (Exception exception) when (exception is Win32Exception or InvalidOperationException) {
            var message = Localize("无法打开网页。", "Couldn't open the web page.");
            if (reportFailure is null) ShowFeedback(message, error: true);
            else reportFailure(message);
        }
    }

    /// <summary>
    /// The name lives in the session-local namespace and is unique per token; the N format writes
    /// the Guid as 32 hex digits with no hyphens.
    /// </summary>
    internal static string HandoffEventName(Guid token) => $@"Local\{App.Brand.InstallationId}.Elevation.{token:N}.Ready";

    /// <summary>
    /// Returns the running executable's path only when it is exactly
    /// InstallLocation\app\&lt;assembly&gt;.exe on a fixed local drive and is neither a directory
    /// nor a reparse point; every other case, including any listed exception, returns null.
    /// </summary>
    internal static string? GetInstalledExecutable() {
        try {
            // Choosing the 64-bit view on a 64-bit OS means a 32-bit process still reads the
            // native uninstall key instead of the redirected one.
            using var machine = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            using var uninstall = machine.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{App.Brand.InstallationId}");
            // Environment names are left unexpanded, so a location stored as %VAR%\... is not
            // fully qualified and is rejected.
            if (uninstall?.GetValue("InstallLocation", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string location
                || !Path.IsPathFullyQualified(location)) return null;
            var root = Path.GetPathRoot(location);
            // A three-character root such as "C:\" is required, so UNC roots are refused, and
            // removable or network drives fail the DriveType check.
            if (root is not { Length: 3 } || new DriveInfo(root).DriveType != DriveType.Fixed) return null;
            var current = Environment.ProcessPath;
            if (current is null || !Path.IsPathFullyQualified(current)) return null;
            var assemblyName = typeof(App).Assembly.GetName().Name;
            // The assembly name must be a bare file name, so combining it with the install folder
            // cannot point outside the app directory.
            if (assemblyName is null or { Length: 0 } || Path.GetFileName(assemblyName) != assemblyName) return null;
            var expected = Path.GetFullPath(Path.Combine(location, "app", assemblyName + ".exe"));
            var running = Path.GetFullPath(current);
            if (!string.Equals(expected, running, StringComparison.OrdinalIgnoreCase)) return null;
            const FileAttributes protectedEntry = FileAttributes.Directory | FileAttributes.ReparsePoint;
            // A missing file makes GetAttributes throw an IOException, which the catch turns into
            // null.
            return (File.GetAttributes(expected) & protectedEntry) == 0 ? expected : null;
        } catch (Exception exception) when (
            exception is ArgumentException or IOException or UnauthorizedAccessException or System.Security.SecurityException) {
            return null;
        }
    }

    /// <summary>
    /// Walks from the user data directory up to the drive root and fails if any existing level is a
    /// file or a reparse point, skipping levels that do not exist yet; if the directory exists, its
    /// top-level entries and the children of a "credentials" subfolder must contain no reparse
    /// points.
    /// </summary>
    internal static bool HasSafeElevatedUserState() {
        var directory = App.UserDataDirectory;
        if (!Path.IsPathFullyQualified(directory)) return false;
        try {
            var selected = new DirectoryInfo(directory);
            var foundDirectory = false;
            for (var current = selected; current is not null; current = current.Parent) {
                FileAttributes attributes;
                try {
                    attributes = File.GetAttributes(current.FullName);
                } catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) {
                    continue;
                }
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint))
                    != FileAttributes.Directory) return false;
                // This is true only when the data directory itself exists, because the first
                // iteration uses the same selected instance that ReferenceEquals compares against.
                foundDirectory |= ReferenceEquals(current, selected);
            }
            // A data directory that does not exist yet has no entries that could redirect, so the
            // ancestor checks are enough.
            if (!foundDirectory) return true;
            foreach (var path in Directory.EnumerateFileSystemEntries(directory)) {
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0) return false;
                if ((attributes & FileAttributes.Directory) != 0
                    && string.Equals(Path.GetFileName(path), "credentials", StringComparison.OrdinalIgnoreCase)
                    && Directory.EnumerateFileSystemEntries(path).Any(child =>
                        (File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0)) return false;
            }
            return true;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException) {
            return false;
        }
    }

    /// <summary>
    /// Polls every 100 ms and returns true once the ready event is signalled, false if the process
    /// exits or HandoffTimeout passes, and throws if cancellation is requested.
    /// </summary>
    private static async Task<bool> WaitForElevatedAppAsync(
        Process elevated, EventWaitHandle ready, CancellationToken cancellationToken) {
        var elapsed = Stopwatch.StartNew();
        while (elapsed.Elapsed < HandoffTimeout) {
            cancellationToken.ThrowIfCancellationRequested();
            // A zero timeout makes this a non-blocking check of the event.
            if (ready.WaitOne(0)) return true;
            // Access denied (error 5) when reading HasExited is ignored, so the loop keeps waiting
            // on the event until the timeout.
            try {
                if (elevated.HasExited) return false;
            } catch (Win32Exception exception) when (exception.NativeErrorCode == 5) {
            }
            await Task.Delay(100, cancellationToken);
        }
        return false;
    }

    /// <summary>
    /// A null snapshot never matches a newly built one, so the next refresh renders the overview
    /// again, and the cleared controls stop rate updates from writing to a discarded page.
    /// </summary>
    private void ResetHomeFields() {
        sessionClock = homeDetail = uploadRate = downloadRate = null;
        homeSnapshot = null;
    }

    /// <summary>
    /// The event can be raised off the UI thread, so the redraw request is posted to the dispatcher
    /// unless it is already shutting down.
    /// </summary>
    private void ConnectionChanged(object? sender, EventArgs args) {
        if (!Dispatcher.HasShutdownStarted)
            _ = Dispatcher.InvokeAsync(QueueConnectionRedraw);
    }
    /// <summary>
    /// Starting the timer only when it is idle turns a burst of events into one pending redraw.
    /// </summary>
    private void QueueConnectionRedraw() {
        if (lifetime.IsCancellationRequested) return;
        if (!redraw.IsEnabled) redraw.Start();
    }

    /// <summary>
    /// The header and settings status are always refreshed, but the overview is rebuilt only when
    /// its snapshot changed; a status notice is shown only when the message text changes, and a
    /// blank message is recorded without being shown.
    /// </summary>
    private void RefreshConnectionUi() {
        if (quitting || lifetime.IsCancellationRequested) return;
        UpdateHeaderStatus();
        refreshSettingsStatus?.Invoke();
        if (!starting && page == "overview" && CurrentHomeSnapshot() != homeSnapshot) RenderPage();
        UpdateHomeRates();
        refreshNodeDialog?.Invoke();
        RefreshConnectedUpdateCheck();
        var message = connection.StatusMessage;
        if (message == previousConnectionNotice) return;
        previousConnectionNotice = message;
        if (!string.IsNullOrWhiteSpace(message)) {
            ShowFeedback(TranslateConnectionMessage(message), error: connection.HasError);
        }
    }

    /// <summary>
    /// Active connection states take precedence, and configuration failure titles apply only when
    /// no panel is loaded and nothing is loading; for example, Disconnected with a null panel and a
    /// MissingKey failure gives "Service Configuration Setup Required".
    /// </summary>
    private string ConnectionTitle => (connection.State, LoadingConfiguration, panel, configurationFailure) switch {
        (ConnectionState.Connecting, _, _, _) => Localize("正在连接", "Connecting"),
        (ConnectionState.Connected, _, _, _) => Localize("已连接", "Connected"),
        (ConnectionState.Disconnecting, _, _, _) => Localize("正在断开", "Disconnecting"),
        (ConnectionState.RestorationRequired, _, _, _) => connection.HasPendingSystemProxyRestore
            ? Localize("需要恢复代理设置", "Proxy settings need restoring")
            : Localize("需要恢复网络设置", "Network settings need restoring"),
        (_, true, _, _) => Localize("正在加载服务配置", "Loading service configuration"),
        (_, false, null, not null) => configurationFailure.Kind switch {
            RemoteConfigurationError.MissingKey or RemoteConfigurationError.MissingGatewayKey
                => Localize("等待部署服务配置", "Service Configuration Setup Required"),
            RemoteConfigurationError.InvalidKey or RemoteConfigurationError.InvalidDocument
                => Localize("服务配置校验失败", "Service Configuration Verification Failed"),
            RemoteConfigurationError.Unavailable => Localize("配置服务器连接失败", "Configuration Server Unreachable"),
            _ => Localize("服务配置未就绪", "Service Configuration Unavailable"),
        },
        (_, false, null, _) => Localize("服务配置未就绪", "Service Configuration Unavailable"),
        _ => Localize("已断开", "Disconnected"),
    };
    /// <summary>
    /// The arms are checked in order: connection state, pending elevation, configuration, session,
    /// node choice, then elevation need. Disconnected with a session, a selected node and Global
    /// mode in a non-elevated process yields "Reopen as Administrator".
    /// </summary>
    private string ConnectionAction => (connection.State, LoadingConfiguration, panel, session, elevationPending) switch {
        (ConnectionState.Connecting, _, _, _, _) => Localize("取消连接", "Cancel Connection"),
        (ConnectionState.Connected, _, _, _, _) => Localize("断开连接", "Disconnect"),
        (ConnectionState.Disconnecting, _, _, _, _) => Localize("正在断开", "Disconnecting"),
        (ConnectionState.RestorationRequired, _, _, _, _) => Localize("重试恢复", "Retry Restore"),
        (_, _, _, _, true) => Localize("正在重新打开", "Reopening " + brand.DisplayName),
        (_, true, null, _, _) => Localize("正在加载配置", "Loading Configuration"),
        (_, false, null, _, _) => Localize("重新加载配置", "Reload Configuration"),
        (_, _, _, null, _) when restoringSession => Localize("正在恢复登录", "Restoring Sign-In"),
        (_, _, _, null, _) => Localize("登录账户", "Sign In"),
        (_, _, _, _, _) when connection.SelectedNode is null => Localize("查看节点", "View Nodes"),
        (_, _, _, _, _) when NeedsGlobalElevation => Localize("以管理员身份重新打开", "Reopen as Administrator"),
        _ => Localize("连接节点", "Connect"),
    };
    /// <summary>
    /// Unlike the title, the configuration arm ignores the loading flag, so the unavailable detail
    /// also shows while configuration is loading.
    /// </summary>
    private string ConnectionDetail => (connection.State, LoadingConfiguration, panel, session, nodesLoading) switch {
        (ConnectionState.Connected, _, _, _, _) => Localize("累计连接时间 ", "Connected for ") + Elapsed(),
        (ConnectionState.Connecting, _, _, _, _) => Localize("正在检查节点连通性。", "Checking node connectivity."),
        (ConnectionState.Disconnecting, _, _, _, _) => Localize("正在断开连接并恢复网络设置。", "Closing the connection and restoring network settings."),
        (ConnectionState.RestorationRequired, _, _, _, _) => connection.HasPendingSystemProxyRestore
            ? Localize("选择「重试恢复」还原连接前的代理设置。", "Choose Retry Restore to restore your previous proxy settings.")
            : Localize("选择「重试恢复」清理全局模式的网络连接。", "Choose Retry Restore to clean up the Global Mode connection."),
        (_, _, null, _, _) => ConfigurationUnavailableDetail,
        (_, _, _, null, _) when restoringSession => Localize("正在验证此设备保存的登录会话。", "Verifying the sign-in saved on this device."),
        (_, _, _, null, _) => Localize("登录后可同步套餐下的节点。", "Sign in to load the nodes included in your plan."),
        (_, _, _, _, true) => Localize("正在读取订阅节点…", "Loading subscription nodes…"),
        (_, _, _, _, false) when connection.SelectedNode is null => Localize("暂无可用节点。", "No nodes available."),
        (_, _, _, _, false) when NeedsGlobalElevation => Localize("点击右侧按钮以管理员身份重新打开后连接", "Global mode uses TUN. Reopen as administrator, then connect."),
        (_, _, _, _, false) => Localize("点击右侧按钮建立安全连接", "Use the power button to connect."),
    };
    /// <summary>
    /// Returns resource keys rather than brushes, so the marker follows theme changes through
    /// SetResourceReference.
    /// </summary>
    private string MarkerBrush => connection.State switch {
        ConnectionState.Connected => "SignalBrush",
        ConnectionState.RestorationRequired => "WarningBrush",
        ConnectionState.Connecting or ConnectionState.Disconnecting => "AccentBrush",
        _ => "MutedBrush",
    };
    /// <summary>
    /// The node can change only in the Disconnected or Connected state, and only while no elevation
    /// or update handoff, node load or connection update is in progress.
    /// </summary>
    private bool CanSelectNode => !quitting && !elevationPending && !updateHandoffPending && !nodesLoading && !connection.IsUpdating && connection.State is ConnectionState.Disconnected or ConnectionState.Connected;
    /// <summary>
    /// Global mode counts as needing elevation whenever this process is not elevated, which drives
    /// the "Reopen as Administrator" action and detail.
    /// </summary>
    private bool NeedsGlobalElevation => connection.Mode == RouteMode.Global && !ConnectionManager.IsRunningElevated;

    /// <summary>
    /// The header controls may not be built yet, so this does nothing until both exist.
    /// </summary>
    private void UpdateHeaderStatus() {
        if (headerStatus is null || headerDot is null) return;
        headerStatus.Text = ConnectionTitle;
        headerDot.SetResourceReference(Shape.FillProperty, MarkerBrush);
    }

    /// <summary>
    /// Captures every input that changes the home layout; transfer rates and connected time are
    /// left out, so they never force a rebuild.
    /// </summary>
    private HomeSnapshot CurrentHomeSnapshot() => new(
        connection.State,
        connection.Mode,
        connection.SelectedNode,
        QuickNodesKey(),
        connection.IsUpdating,
        panel is not null,
        LoadingConfiguration,
        session is not null,
        nodesLoading,
        LoadingSignInNodes,
        elevationPending || updateHandoffPending
    );

    private string QuickNodesKey() => string.Join('\u001F', QuickNodes().Select(node => node.Id + ":" + node.FlagCode)) + ":" + SelectedNodeBadge();

    /// <summary>
    /// Nodes measured with a null delay are dropped, while unmeasured nodes stay and sort by their
    /// own latency, with unknown delays last through int.MaxValue; at most three are kept.
    /// </summary>
    private ProxyNode[] QuickNodes() =>
        connection.Nodes
            .Where(node => !connection.Latencies.TryGetValue(node.Id, out var delay) || delay is not null)
            .OrderBy(node => NodeDelay(node) ?? int.MaxValue)
            .Take(3)
            .ToArray();

    /// <summary>
    /// A measured entry wins even when it is null, so a measured null does not fall back to
    /// node.Latency.
    /// </summary>
    private int? NodeDelay(ProxyNode node) => connection.Latencies.TryGetValue(node.Id, out var delay) ? delay : node.Latency;

    /// <summary>
    /// The snapshot is recorded first so the next refresh compares against exactly the state this
    /// page was built from, and quick nodes appear only when nodes exist.
    /// </summary>
    private FrameworkElement BuildHome() {
        homeSnapshot = CurrentHomeSnapshot();
        var root = Ui.Stack(BuildHero());
        if (connection.Nodes.Count > 0)
            root.Children.Add(Ui.Gap(BuildQuickNodes(), 16));
        var modes = BuildModes();
        var lower = new Grid();
        lower.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        lower.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        lower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.08, GridUnitType.Star) });
        lower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Ui.Put(lower, modes);
        var live = BuildLiveNetwork();
        Ui.Put(lower, live, 1);
        // Below 680 px width the live panel moves to row 1 and spans both columns with a top
        // margin instead of a left one.
        lower.SizeChanged += (_, _) => {
            var vertical = lower.ActualWidth < 680;
            Grid.SetColumnSpan(modes, vertical ? 2 : 1);
            Grid.SetColumn(live, vertical ? 0 : 1);
            Grid.SetColumnSpan(live, vertical ? 2 : 1);
            Grid.SetRow(live, vertical ? 1 : 0);
            live.Margin = vertical ? new Thickness(0, 16, 0, 0) : new Thickness(16, 0, 0, 0);
        };
        live.Margin = new Thickness(16, 0, 0, 0);
        root.Children.Add(Ui.Gap(lower, 16, 0, 0, 7));
        UpdateHomeRates();
        var content = Ui.Scroll(root);
        // While sign-in nodes load, the content is disabled and covered by a translucent scrim and
        // a loading badge, which draw on top because grid children layer in the order they are
        // added.
        if (LoadingSignInNodes) {
            content.IsEnabled = false;
            var scrim = new Border { Opacity = 0.28, CornerRadius = new CornerRadius(16) };
            scrim.SetResourceReference(Border.BackgroundProperty, "TextBrush");
            var badge = Ui.Card(Views.LoadingView.CreateContent(Localize("正在加载线路，请稍后", "Loading routes, please wait")), 24, "SurfaceBrush");
            badge.MinWidth = 248;
            badge.HorizontalAlignment = HorizontalAlignment.Center;
            badge.VerticalAlignment = VerticalAlignment.Center;
            var overlay = new Grid();
            overlay.Children.Add(content);
            overlay.Children.Add(scrim);
            overlay.Children.Add(badge);
            return overlay;
        }
        return content;
    }

    /// <summary>
    /// Puts the status text and the node button in the flexible column and the power button in a
    /// fixed 190 px column.
    /// </summary>
    private Border BuildHero() {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        var eyebrow = Ui.Row(Ui.Dot(MarkerBrush), Ui.Gap(Ui.Text(Localize("连接状态", "Connection Status"), 12, "AccentBrush", bold: true), 0, 7, 0, 0));
        var title = Ui.Text(ConnectionTitle, 43, "TextBrush", bold: true);
        // Marks the title as a level-2 heading for screen readers.
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        homeDetail = Ui.Text(ConnectionDetail, 13, "MutedBrush");
        var selectedNode = connection.SelectedNode;
        var nodeName = selectedNode?.Name ?? Localize("暂无节点", "No node selected");
        var nodeState = selectedNode is null ? Localize("查看节点线路", "View nodes") : Localize("当前代理线路", "Current proxy node");
        var nodeContent = Ui.Stack(Ui.Text(nodeName, 14, "TextBrush", bold: true, trim: true), Ui.Gap(Ui.Text(nodeState, 11, "MutedBrush"), 3));
        var nodeGrid = new Grid();
        nodeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        nodeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        nodeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Ui.Put(nodeGrid, NodeGlyph(selectedNode, 37));
        Ui.Put(nodeGrid, Ui.Gap(nodeContent, 0, 10, 7, 0), 1);
        var delay = SelectedNodeBadge();
        // The badge turns to the warning colour when it equals the localized timeout text, and
        // uses the same Localize call so the comparison matches the current language.
        var action = Ui.Row(Ui.Text(delay, 11, delay == Localize("超时", "Timeout") ? "WarningBrush" : "AccentBrush", bold: true), Ui.Gap(Ui.Icon("\uE76C", 11, "AccentBrush"), 0, 8, 0, 0));
        Ui.Put(nodeGrid, action, 2);
        // The accessible name pairs the node name with the action, so screen readers announce
        // both.
        var nodeButton = Ui.Button(nodeGrid, ShowNodes, name: nodeName + " · " + Localize("查看节点线路", "View nodes"));
        nodeButton.ToolTip = nodeName;
        nodeButton.HorizontalAlignment = HorizontalAlignment.Left;
        nodeButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        nodeButton.MinHeight = 58;
        nodeButton.Width = 340;
        var info = Ui.Stack(eyebrow, Ui.Gap(title, 8), Ui.Gap(homeDetail, 5), Ui.Gap(nodeButton, 17));
        info.VerticalAlignment = VerticalAlignment.Center;
        info.Margin = new Thickness(0, 0, 12, 0);
        Ui.Put(grid, info, 0);
        Ui.Put(grid, BuildPowerButton(), 1);
        var card = Ui.Card(grid, 24, "HeroBrush", 19);
        card.MinHeight = 260;
        return card;
    }
}
