using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;
using CalroTor.Windows.Platform;

namespace CalroTor.Windows;

internal sealed partial class MainWindow
{
    /// <summary>
    /// The work behind each arm of ConnectionAction, in the same order. Null where the arm only
    /// reports progress, so the button is disabled. Connect, disconnect and cancel all go through
    /// ToggleAsync, which stops any state other than Disconnected.
    /// </summary>
    private Func<Task>? PowerAction => (connection.State, LoadingConfiguration, panel, session, elevationPending) switch
    {
        (ConnectionState.Connecting or ConnectionState.Connected, _, _, _, _) => ToggleConnectionAsync,
        (ConnectionState.Disconnecting, _, _, _, _) => null,
        (ConnectionState.RestorationRequired, _, _, _, _) => () => RunConnectionAsync(connection.DisconnectAsync),
        (_, _, _, _, true) => null,
        (_, true, null, _, _) => null,
        (_, false, null, _, _) => RefreshConfigurationAsync,
        (_, _, _, null, _) when restoringSession => null,
        (_, _, _, null, _) => () => { Navigate("account"); return Task.CompletedTask; },
        _ when connection.SelectedNode is null => () => { ShowNodes(); return Task.CompletedTask; },
        _ when NeedsGlobalElevation => ReopenAsAdministratorAsync,
        _ => ToggleConnectionAsync,
    };

    private Task ToggleConnectionAsync() => RunConnectionAsync(() => connection.ToggleAsync(preferences.ProxyPort));

    private UIElement BuildPowerButton()
    {
        bool connected = connection.State == ConnectionState.Connected;
        TextBlock glyph = Ui.Icon("\uE7E8", 44, connected ? "SurfaceBrush" : "AccentBrush");
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        // A 120 px card with a 60 px radius is a circle; the ring takes the status colour.
        Border ring = Ui.Card(glyph, 0, connected ? "AccentBrush" : "SurfaceBrush", 60);
        ring.Width = ring.Height = 120;
        ring.BorderThickness = new Thickness(6);
        ring.SetResourceReference(Border.BorderBrushProperty, connected ? "AccentSoftBrush" : MarkerBrush);
        TextBlock label = Ui.Text(ConnectionAction, 14, "TextBrush", true);
        label.TextAlignment = TextAlignment.Center;
        // The action is read again on click, so a state change since rendering never runs the
        // wrong arm (for example a connect that has become a disconnect).
        Button button = Ui.Button(Ui.Stack(ring, Ui.Gap(label, 12)), async () =>
        {
            if (!updateHandoffPending && PowerAction is { } action) await action();
        }, "FlatButton", ConnectionAction);
        button.IsEnabled = PowerAction is not null && !updateHandoffPending;
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.VerticalAlignment = VerticalAlignment.Center;
        return button;
    }

    private FrameworkElement BuildModes()
    {
        StackPanel choices = new();
        foreach ((RouteMode mode, string glyph, string title, string detail) in new[]
        {
            (RouteMode.Smart, "\uE8B0", Localize("智能模式", "Smart Mode"), Localize("按规则分流，本地网站直接连接。", "Routes by rules; local sites connect directly.")),
            (RouteMode.Global, "\uE774", Localize("全局模式", "Global Mode"), Localize("全部流量经由节点，需要管理员权限。", "Sends all traffic through the node; needs administrator rights.")),
        })
        {
            bool selected = connection.Mode == mode;
            DockPanel content = new();
            Border icon = WorkspaceStyle.WorkspaceIcon(glyph, selected);
            DockPanel.SetDock(icon, Dock.Left);
            content.Children.Add(icon);
            content.Children.Add(Ui.Gap(Ui.Stack(Ui.Text(title, 14, "TextBrush", true), Ui.Gap(Ui.Text(detail, 12, "MutedBrush"), 3)), 0, 12));
            Button button = SettingsChoice(Ui.Button(content, async () => await RunConnectionAsync(() => connection.SetModeAsync(mode)), null, title),
                selected, Localize("当前模式", "Current mode"));
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // The mode changes under the same conditions as the node.
            button.IsEnabled = CanSelectNode;
            choices.Children.Add(Ui.Gap(button, choices.Children.Count == 0 ? 0 : 8));
        }
        return Ui.Card(Ui.Stack(WorkspaceStyle.WorkspaceSectionHeader("\uE8AB", Localize("连接模式", "Connection Mode")), Ui.Gap(choices, 14)));
    }

    /// <summary>
    /// The fastest nodes of QuickNodes as one-click choices, each shown by flag and name.
    /// QuickNodesKey holds their ids and flags, so the home page is rebuilt when either changes.
    /// </summary>
    private FrameworkElement BuildQuickNodes()
    {
        ProxyNode[] nodes = QuickNodes();
        Grid grid = Ui.Columns(1, 1, 1);
        for (int index = 0; index < nodes.Length; index++)
        {
            ProxyNode node = nodes[index];
            DockPanel content = new();
            FrameworkElement flag = Ui.Gap(NodeGlyph(node, 26), 0, 0, 10, 0);
            DockPanel.SetDock(flag, Dock.Left);
            content.Children.Add(flag);
            content.Children.Add(Ui.Text(node.Name, 13, "TextBrush", true, true));
            Button button = SettingsChoice(Ui.Button(content, async () => await SelectNodeAsync(node), null, node.Name),
                node.Id == connection.SelectedNode?.Id, Localize("当前节点", "Current node"));
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.MinHeight = 50;
            button.ToolTip = node.Name;
            button.IsEnabled = CanSelectNode;
            Ui.Put(grid, Ui.Gap(button, 0, index == 0 ? 0 : 5, index == 2 ? 0 : 5), index);
        }
        return Ui.Stack(Ui.Text(Localize("快速切换", "Quick Nodes"), 13, "MutedBrush", true), Ui.Gap(grid, 8));
    }

    private FrameworkElement BuildLiveNetwork()
    {
        sessionClock = Ui.Text("", 17, "TextBrush", true, true);
        uploadRate = Ui.Text("", 17, "TextBrush", true, true);
        downloadRate = Ui.Text("", 17, "TextBrush", true, true);
        Grid metrics = Ui.Columns(1, 1, 1);
        Ui.Put(metrics, LiveMetric("\uE916", Localize("连接时长", "Connected"), sessionClock));
        Ui.Put(metrics, LiveMetric("\uE898", Localize("上传", "Upload"), uploadRate), 1);
        Ui.Put(metrics, LiveMetric("\uE896", Localize("下载", "Download"), downloadRate), 2);
        return Ui.Card(Ui.Stack(WorkspaceStyle.WorkspaceSectionHeader("\uE9D9", Localize("实时网络", "Live Network")), Ui.Gap(metrics, 14)));
    }

    private static StackPanel LiveMetric(string glyph, string label, TextBlock value) =>
        Ui.Stack(Ui.Row(Ui.Icon(glyph, 13), Ui.Gap(Ui.Text(label, 12, "MutedBrush"), 0, 6)), Ui.Gap(value, 6));

    /// <summary>
    /// Refreshes the parts of the home page that change without a re-render: the detail line, the
    /// connected time and the traffic rates. Does nothing once the page is gone.
    /// </summary>
    private void UpdateHomeRates()
    {
        if (homeDetail is not null) homeDetail.Text = ConnectionDetail;
        if (sessionClock is null || uploadRate is null || downloadRate is null) return;
        sessionClock.Text = connection.State == ConnectionState.Connected ? Elapsed() : "—";
        // Traffic is null between streams and while disconnected.
        TrafficRates? traffic = connection.Traffic;
        uploadRate.Text = traffic is null ? "—" : FormatBytes(traffic.UploadBytesPerSecond) + "/s";
        downloadRate.Text = traffic is null ? "—" : FormatBytes(traffic.DownloadBytesPerSecond) + "/s";
    }

    /// <summary>
    /// Runs on each clock tick: the connected time moves on, and the home page checks the
    /// subscription when it is due.
    /// </summary>
    private void OnClockTick(object? sender, EventArgs e)
    {
        UpdateHomeRates();
        CheckHomeSubscription();
    }

    /// <summary>
    /// Hours keep counting past a day, e.g. "26:05:09".
    /// </summary>
    private string Elapsed()
    {
        TimeSpan span = connection.ConnectedAt is { } since ? DateTimeOffset.Now - since : TimeSpan.Zero;
        return $"{(int)span.TotalHours:00}:{span:mm\\:ss}";
    }

    /// <summary>
    /// The selected node's delay, or the timeout text when its last measurement failed.
    /// </summary>
    private string SelectedNodeBadge() =>
        connection.SelectedNode is not { } node ? Localize("查看", "View")
        : connection.Latencies.TryGetValue(node.Id, out int? measured) && measured is null ? Localize("超时", "Timeout")
        : NodeDelay(node) is { } delay ? delay.ToString(CurrentCulture) + " ms"
        : Localize("未测试", "Untested");

    private static FrameworkElement NodeGlyph(ProxyNode? node, double size) => FlagIcon.Create(node?.FlagCode, size);

    private Task SelectNodeAsync(ProxyNode node) =>
        CanSelectNode ? RunConnectionAsync(() => connection.SelectNodeAsync(node.Id)) : Task.CompletedTask;

    /// <summary>
    /// The manager reports its own outcomes through StatusMessage; only what escapes it is shown
    /// here.
    /// </summary>
    private async Task RunConnectionAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception) when (quitting || lifetime.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            ShowFeedback(error is CoreException ? TranslateConnectionMessage(error.Message)
                : Localize("无法完成连接操作，请重试。", "Couldn't complete the connection action. Try again."), true);
        }
    }

    /// <summary>
    /// The Core's status texts are English; they are shown in Chinese unless the language is
    /// English. Texts with a name, a count or an inner error match a pattern, and the inner text
    /// is translated in turn.
    /// </summary>
    private string TranslateConnectionMessage(string message)
    {
        if (English) return message;
        if (ConnectionMessages.TryGetValue(message, out string? chinese)) return chinese;
        foreach ((Regex pattern, string format) in ConnectionMessagePatterns)
        {
            if (pattern.Match(message) is { Success: true } match)
                return string.Format(format, match.Groups.Cast<Group>().Skip(1).Select(group => TranslateConnectionMessage(group.Value)).ToArray<object>());
        }
        return message;
    }

    private static readonly Dictionary<string, string> ConnectionMessages = new(StringComparer.Ordinal)
    {
        ["No nodes are available. Refresh the subscription and try again."] = "暂无可用节点，请刷新订阅后重试。",
        ["Preparing connection…"] = "正在准备连接…",
        ["Connection canceled"] = "已取消连接",
        ["Restoring system proxy…"] = "正在恢复系统代理…",
        ["Restoring network settings…"] = "正在恢复网络设置…",
        ["Disconnecting…"] = "正在断开连接…",
        ["System proxy restored"] = "系统代理已恢复",
        ["Network settings restored"] = "网络设置已恢复",
        ["Disconnected"] = "已断开连接",
        ["Switching nodes…"] = "正在切换节点…",
        ["Switching connection mode…"] = "正在切换连接模式…",
        ["Connection mode switched"] = "连接模式已切换",
        ["Global mode requires administrator permissions."] = "全局模式需要管理员权限。",
        ["No nodes to test. Refresh the subscription and try again."] = "没有可测试的节点，请刷新订阅后重试。",
        ["Testing node latency…"] = "正在测试节点延迟…",
        ["The Windows tunnel stopped. Reconnect to continue."] = "Windows 隧道已停止，请重新连接。",
        ["The Windows proxy settings changed. Reconnect to continue."] = "Windows 代理设置已被更改，请重新连接。",
        ["The proxy core is missing. Reinstall the client."] = "代理核心缺失，请重新安装客户端。",
        ["The proxy core could not start."] = "代理核心无法启动。",
        ["The proxy core stopped unexpectedly. Reconnect to continue."] = "代理核心意外停止，请重新连接。",
        ["The proxy core did not respond."] = "代理核心没有响应。",
        ["The node did not respond. Choose another node and try again."] = "节点没有响应，请选择其他节点后重试。",
        ["The proxy core could not apply the change. Reconnect to continue."] = "代理核心无法应用更改，请重新连接。",
        ["The proxy core failed."] = "代理核心出错。",
        ["The saved proxy settings are unreadable."] = "无法读取保存的代理设置。",
    };

    private static readonly (Regex Pattern, string Format)[] ConnectionMessagePatterns =
    [
        (new(@"^Connected to (.+)$"), "已连接到 {0}"),
        (new(@"^Switched to (.+)$"), "已切换到 {0}"),
        (new(@"^Could not switch connection mode\. (.+) Previous mode restored\.$"), "无法切换连接模式：{0} 已恢复之前的模式。"),
        (new(@"^Could not switch connection mode or reconnect\. (.+)$"), "无法切换连接模式，也未能重新连接：{0}"),
        (new(@"^Could not complete the latency test\. (.+)$"), "无法完成延迟测试：{0}"),
        (new(@"^No valid probe response for (\d+) nodes\.$"), "{0} 个节点都没有有效的探测响应。"),
        (new(@"^(\d+) online · (\d+) timed out$"), "{0} 个在线 · {1} 个超时"),
    ];

    /// <summary>
    /// Starts the installed copy elevated and hands the app over to it. The new copy signals the
    /// handoff event once it has opened the instance objects; this copy then quits and releases
    /// them. elevationPending holds other quits, node changes and prompts back meanwhile.
    /// </summary>
    private async Task ReopenAsAdministratorAsync()
    {
        if (elevationPending || quitting || updateHandoffPending) return;
        // The elevated copy refuses any other location, so only the installed executable is
        // started.
        if (GetInstalledExecutable() is not { } executable)
        {
            ShowFeedback(Localize("请从已安装的 " + brand.DisplayName + " 以管理员身份重新打开。",
                "Reopen as administrator from the installed copy of " + brand.DisplayName + "."), true);
            return;
        }
        string? sid;
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) sid = identity.User?.Value;
        if (sid is null) return;
        Guid token = Guid.NewGuid();
        elevationPending = true;
        QueueConnectionRedraw();
        try
        {
            // Created before the start, so the new copy can open it by name.
            using EventWaitHandle ready = new(false, EventResetMode.ManualReset, HandoffEventName(token));
            using Process? elevated = Process.Start(new ProcessStartInfo(executable, $"--calrotor-global-handoff {token:N} {sid}")
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            if (elevated is null || !await WaitForElevatedAppAsync(elevated, ready, lifetime.Token))
            {
                ShowFeedback(Localize("管理员模式未能启动，请重试。", "Administrator mode didn't start. Try again."), true);
                return;
            }
            await QuitAsync(true, null);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // 1223 is ERROR_CANCELLED: the user declined the UAC prompt.
            ShowFeedback(Localize("已取消以管理员身份重新打开。", "Reopening as administrator was canceled."));
        }
        catch (Win32Exception)
        {
            ShowFeedback(Localize("无法以管理员身份重新打开。", "Couldn't reopen as administrator."), true);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            elevationPending = false;
            QueueConnectionRedraw();
        }
    }

    /// <summary>
    /// In the RestorationRequired state the button restores the network; otherwise it restores
    /// the default proxy preferences. Its label follows the action.
    /// </summary>
    private void UpdateRestoreButton(Button restore)
    {
        string actionName = connection.State != ConnectionState.RestorationRequired ? Localize("恢复默认代理设置", "Restore Default Proxy Settings")
            : connection.HasPendingSystemProxyRestore ? Localize("恢复系统代理", "Restore System Proxy") : Localize("清理全局模式网络连接", "Clean Up Global Mode Connection");
        // Rebuild the content only when the action changes, so repeated calls leave the
        // button untouched.
        if (AutomationProperties.GetName(restore) != actionName)
        {
            restore.Content = WorkspaceStyle.WorkspaceActionLabel("\uE72C", actionName);
            AutomationProperties.SetName(restore, actionName);
        }
    }

    /// <summary>
    /// A failed read changes nothing; the next check comes after HomeSubscriptionInterval, which
    /// BeginSubscriptionCheck has already scheduled.
    /// </summary>
    private async Task RefreshSubscriptionAsync(PanelClient gateway, AccountSession active)
    {
        long revision = BeginSubscriptionCheck();
        subscriptionCheckInFlight = revision;
        try
        {
            PanelSubscription plan = await gateway.SubscriptionAsync(active, lifetime.Token);
            if (session == active) SetKnownSubscription(revision, plan);
        }
        catch (Exception)
        {
        }
        finally
        {
            // Revisions are at least 1 once a check has begun, so 0 never matches one.
            if (subscriptionCheckInFlight == revision) subscriptionCheckInFlight = 0;
        }
    }

    /// <summary>
    /// True when the user chooses to open the store for the offered action.
    /// </summary>
    private bool ShowSubscriptionPlanNotice(SubscriptionPlanIssue issue, SubscriptionPurchaseAction action)
    {
        string problem = issue switch
        {
            SubscriptionPlanIssue.NoPlan => Localize("当前账户还没有套餐。", "Your account doesn't have a plan yet."),
            SubscriptionPlanIssue.Expired => Localize("你的套餐已到期。", "Your plan has expired."),
            _ => Localize("本周期的流量已用完。", "You've used all the data for this period."),
        };
        string offer = action.Title(English);
        return MessageBox.Show(this, problem + Localize("要前往「" + offer + "」吗？", " Go to " + offer + "?"),
            brand.DisplayName, MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// The profile is converted only for a plan that can carry traffic now. A plan with an issue
    /// leaves the node list empty, and the home page offers the store instead.
    /// </summary>
    private static bool ConversionReady(PanelSubscription plan) => plan.Issue(DateTimeOffset.UtcNow) is null;

    /// <summary>
    /// Shows the node window. It is modal, so the window behind cannot change the page meanwhile.
    /// </summary>
    private void ShowNodes()
    {
        NodeDialogState state = new(this);
        refreshNodeDialog = state.UpdateView;
        state.UpdateView();
        state.dialog.ShowDialog();
    }

    private sealed partial class NodeDialogState
    {
        internal readonly MainWindow Window;
        internal readonly System.Windows.Window dialog;
        private readonly UIElement filter;
        private readonly TextBox search = new() { BorderThickness = new Thickness(0) };
        private readonly Button refresh;
        private readonly Button test;
        private readonly TextBlock status = Ui.Text("", 12, "MutedBrush");
        private readonly UIElement notice;
        private readonly ContentControl host = new() { Focusable = false };
        private string? lastConnectionStatus;
        private ProxyNode[]? previousOrder;
        private Dictionary<string, int>? orderDuringTest;
        private string? lastKey;
        private IReadOnlyList<ProxyNode>? previousSource;
        private NodeRow[] rows = [];
        private ScrollViewer? listScroll;

        internal NodeDialogState(MainWindow window)
        {
            Window = window;
            AutomationProperties.SetName(search, window.Localize("搜索节点", "Search nodes"));
            search.ToolTip = window.Localize("按名称、地区或标签搜索", "Search by name, region or tag");
            search.TextChanged += OnSearchTextChanged;
            DockPanel searchBox = new();
            TextBlock glyph = Ui.Gap(Ui.Icon("\uE721", 14, "MutedBrush"), 0, 0, 8, 0);
            DockPanel.SetDock(glyph, Dock.Left);
            searchBox.Children.Add(glyph);
            searchBox.Children.Add(search);
            filter = Ui.Card(searchBox, 8, "SurfaceBrush", 10);
            string refreshLabel = window.Localize("刷新线路", "Refresh Nodes");
            refresh = Ui.Button(WorkspaceStyle.WorkspaceActionLabel("\uE72C", refreshLabel), RefreshNodes, null, refreshLabel);
            string testLabel = window.Localize("测试延迟", "Test Latency");
            test = Ui.Button(WorkspaceStyle.WorkspaceActionLabel("\uE9D9", testLabel), TestLatency, null, testLabel);
            Grid toolbar = Ui.Columns(1);
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Ui.Put(toolbar, filter);
            Ui.Put(toolbar, Ui.Gap(refresh, 0, 8), 1);
            Ui.Put(toolbar, Ui.Gap(test, 0, 8), 2);
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
            notice = Ui.Gap(Ui.Card(status, 10, "SurfaceAltBrush", 10), 10);
            DockPanel layout = new() { Margin = new Thickness(18) };
            DockPanel.SetDock(toolbar, Dock.Top);
            DockPanel.SetDock(notice, Dock.Top);
            layout.Children.Add(toolbar);
            layout.Children.Add(notice);
            layout.Children.Add(Ui.Gap(host, 12));
            dialog = new System.Windows.Window
            {
                Owner = window,
                Title = window.Localize("节点线路", "Nodes"),
                Width = 560,
                Height = 640,
                MinWidth = 420,
                MinHeight = 420,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = layout,
            };
            dialog.SetResourceReference(System.Windows.Window.BackgroundProperty, "WindowBrush");
            dialog.Loaded += FocusSearchBox;
            // Once closed, the window no longer follows connection changes.
            dialog.Closed += (_, _) => Window.refreshNodeDialog = null;
        }

        internal async void RefreshNodes()
        {
            await Window.LoadNodesAsync(feedback: true);
        }

        internal async void TestLatency()
        {
            await Window.RunConnectionAsync(Window.connection.TestLatencyAsync);
        }

        internal void CloseAndNavigate(string page)
        {
            dialog.Close();
            Window.Navigate(page);
        }
    }
}
