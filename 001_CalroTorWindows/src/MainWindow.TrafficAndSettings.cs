/*
 * Builds parts of the main window: the selectable node rows with their status badges, the
 * data-usage page, the settings page, and the one-time startup sequence. Node rows are built by
 * BuildNodeRow and can later be refreshed in place by UpdateNodeRowLatency. The usage page loads
 * its quota and its records together when the page is loaded, and cancels that load when the page
 * is unloaded. Choices on the settings page go through SavePreferences. StartAsync runs only once:
 * it initializes, then clears the session if the subscription nodes could not be loaded.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Linq;
using WinForms = System.Windows.Forms;
using CalroTor.Core.Services;
using CalroTor.Core.Connection;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// A case-insensitive substring match against the name, region, code, flag code and every tag.
    /// Null fields and a null tag list count as no match instead of throwing, so the term "jp"
    /// matches a node whose FlagCode is "JP" even when it has no tags.
    /// </summary>
    private bool MatchesNode(ProxyNode node, string term) =>
        new[] { node.Name, node.Region, node.Code, node.FlagCode }
            .Concat(node.Tags ?? Array.Empty<string>())
            .Any(value => value?.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false);

    private NodeRow BuildNodeRow(ProxyNode node)
    {
        // Nodes are compared by Id, so a null SelectedNode leaves every row unselected.
        bool selected = node.Id == connection.SelectedNode?.Id;
        DockPanel content = new();
        Border marker = new() { Width = NodeMarkerWidth };
        if (selected)
        {
            TextBlock check = Ui.Icon("\uE73E", 14, "AccentBrush");
            check.HorizontalAlignment = HorizontalAlignment.Right;
            marker.Child = check;
        }
        // DockPanel lays children out in the order they are added, and its last child fills the
        // space left. The marker is added first and sits at the far right, the status badge goes
        // to its left, the glyph docks left by default, and the labels fill the rest.
        DockPanel.SetDock(marker, Dock.Right);
        content.Children.Add(marker);
        // The text starts empty, and the real status strings are never empty, so the first
        // UpdateNodeRowLatency call always passes its unchanged-text check and sets the brushes
        // and the accessible name.
        TextBlock result = Ui.Text("", 12, "TextBrush", true, false);
        result.TextAlignment = TextAlignment.Center;
        Border badge = Ui.Card(result, 0, "SurfaceAltBrush", 10);
        badge.Padding = new Thickness(9, 4, 9, 4);
        badge.HorizontalAlignment = HorizontalAlignment.Center;
        badge.VerticalAlignment = VerticalAlignment.Center;
        Border status = new() { Width = NodeStatusWidth, Child = badge };
        DockPanel.SetDock(status, Dock.Right);
        content.Children.Add(status);
        content.Children.Add(Ui.Gap(NodeGlyph(node, 38), 0, 0, 10, 0));
        string name = node.Name;
        string region = node.Region;
        StackPanel labels = Ui.Stack(Ui.Text(name, 14, "TextBrush", true, true));
        labels.VerticalAlignment = VerticalAlignment.Center;
        // The region line is shown only when it adds something beyond the name.
        if (!string.IsNullOrEmpty(region) && region != name)
        {
            labels.Children.Add(Ui.Gap(Ui.Text(region, 11, "MutedBrush", false, true), 3, 0, 0, 0));
        }
        content.Children.Add(labels);
        Button button = Ui.Button(content, async () => await SelectNodeAsync(node), null, null);
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.MinHeight = 56;
        // CanSelectNode is read once, when the row is built.
        button.IsEnabled = CanSelectNode;
        button.ToolTip = name;
        button.SetResourceReference(Control.BackgroundProperty, selected ? "AccentSoftBrush" : "SurfaceBrush");
        if (selected)
        {
            AutomationProperties.SetItemStatus(button, Localize("当前节点", "Current node"));
        }
        NodeRow row = new(button, badge, result);
        // Sets the initial badge state through the same path that later refreshes it.
        UpdateNodeRowLatency(row, node);
        return row;
    }

    /// <summary>
    /// Resolves the badge state from a pending test, a fresh test result, or the node's own
    /// latency. Pending gives Untested. A test result of 120 gives Online, and a test result of
    /// null gives Timeout. With no test result, a node latency of 80 gives Online and a null node
    /// latency gives Untested.
    /// </summary>
    private void UpdateNodeRowLatency(NodeRow row, ProxyNode node)
    {
        bool pending = connection.IsLatencyTestPending(node.Id);
        bool tested = connection.Latencies.TryGetValue(node.Id, out int? latency);
        bool online = !pending && (tested ? latency : node.Latency).HasValue;
        bool timedOut = !pending && tested && !online;
        string text;
        string brush;
        if (online)
        {
            text = Localize("在线", "Online");
            brush = "AccentBrush";
        }
        else if (timedOut)
        {
            text = Localize("超时", "Timeout");
            brush = "WarningBrush";
        }
        else
        {
            text = Localize("未测试", "Untested");
            brush = "MutedBrush";
        }
        // Each state maps to one text and one brush, so when the text already matches, nothing
        // else needs to change and the resource and name updates are skipped.
        if (row.Result.Text == text)
        {
            return;
        }
        row.Result.Text = text;
        row.Result.SetResourceReference(TextBlock.ForegroundProperty, brush);
        row.Badge.SetResourceReference(Border.BackgroundProperty, online ? "AccentSoftBrush" : "SurfaceAltBrush");
        // The accessible name carries both the node and its status, for example "Tokyo · Online".
        AutomationProperties.SetName(row.Button, node.Name + " · " + text);
    }

    /// <summary>
    /// The page has three states: an unavailable usage service with a retry button, no session with
    /// a sign-in prompt, or a live load that starts each time the scroll viewer is loaded.
    /// </summary>
    private FrameworkElement BuildTraffic()
    {
        StackPanel content = new() { Margin = new Thickness(0, 0, 2, 8) };
        // The client and session are captured in locals so the handlers below keep working with
        // the values that were current when the page was built.
        PanelClient? client = panel;
        if (client is null)
        {
            content.Children.Add(TrafficState("\uE9D9", Localize("流量服务暂不可用", "Usage service unavailable"), ConfigurationUnavailableDetail,
                TrafficAction("\uE72C", Localize("重试", "Try Again"), async () => await RefreshConfigurationAsync(), false)));
            return Ui.Scroll(content);
        }

        AccountSession? active = session;
        if (active is null)
        {
            content.Children.Add(TrafficState("\uE77B", Localize("登录后查看流量明细", "Sign in to see data usage"),
                Localize("登录 " + brand.DisplayName + " 账户后可查看套餐用量和流量记录。", "Sign in to view your plan allowance and usage history."),
                TrafficAction("\uE77B", Localize("前往登录", "Sign In"), () => Navigate("account"), true)));
            return Ui.Scroll(content);
        }

        FrameworkElement scroll = Ui.Scroll(content);
        // The Loaded and Unloaded handlers share this field. A non-null value means a load is in
        // flight, and a second Loaded event is ignored while it is.
        CancellationTokenSource? request = null;
        scroll.Loaded += async (_, _) =>
        {
            if (request is not null)
            {
                return;
            }
            using CancellationTokenSource load = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            request = load;
            Border loading = CalroTor.Windows.Views.LoadingView.Create(Localize("正在加载流量明细…", "Loading data usage…"));
            // Replaces any earlier content with the loading view.
            content.Children.Clear();
            content.Children.Add(loading);
            try
            {
                await LoadTrafficAsync(content, client, active, load.Token);
            }
            // Leaving the page cancels the load; that is no failure to report.
            catch (OperationCanceledException) when (load.IsCancellationRequested)
            {
            }
            finally
            {
                // The loading view is removed even if the load fails. The field is cleared only if
                // it still holds this load, because Unloaded may have reset it and a later Loaded
                // may have started a new one.
                content.Children.Remove(loading);
                if (request == load)
                {
                    request = null;
                }
            }
        };
        scroll.Unloaded += (_, _) =>
        {
            // Cancelling makes LoadTrafficAsync end quietly. Clearing the field lets the next
            // Loaded event start a fresh load.
            request?.Cancel();
            request = null;
        };
        return scroll;
    }

    /// <summary>Loads plan usage while containing failures to that portion of the page.</summary>
    private async Task LoadTrafficAsync(StackPanel content, PanelClient client, AccountSession active, CancellationToken token)
    {
        // Both tasks start before either is awaited, so the quota request and the records request
        // run at the same time.
        Task<(PanelTrafficQuota? Value, bool Expired)> quotaTask = ReadUsageAsync(() => client.TrafficQuotaAsync(active, token));
        Task<(IReadOnlyList<PanelTrafficRecord>? Value, bool Expired)> recordsTask = ReadUsageAsync(() => client.TrafficRecordsAsync(active, token));
        (PanelTrafficQuota? quota, bool quotaExpired) = await quotaTask;
        (IReadOnlyList<PanelTrafficRecord>? records, bool recordsExpired) = await recordsTask;
        // Results are dropped if the load was cancelled or the session object was replaced while
        // the requests were in flight. The session is compared by reference.
        if (token.IsCancellationRequested || session != active)
        {
            return;
        }

        content.Children.Clear();
        // If either part reports an expired sign-in, the whole page becomes a sign-in prompt
        // instead of partial data.
        if (quotaExpired || recordsExpired)
        {
            content.Children.Add(TrafficState("\uE77B", Localize("登录已过期", "Your session expired"), Localize("请打开账户页面并重新登录。", "Open My Account and sign in again."),
                TrafficAction("\uE77B", Localize("打开账户", "Open Account"), () => Navigate("account"), true)));
            return;
        }

        Button refresh = TrafficAction("\uE72C", Localize("刷新", "Refresh"), RenderPage);
        AutomationProperties.SetName(refresh, Localize("刷新流量明细", "Refresh Usage"));
        StackPanel quotaSection = Ui.Stack(WorkspaceStyle.WorkspaceSectionHeader("\uE9D9", Localize("套餐流量", "Plan Allowance"), null, refresh));
        if (quota is not null)
        {
            UniformGrid metrics = new() { Columns = 3 };
            // The three metrics are shown side by side, one per column, in the order used,
            // remaining, total.
            metrics.Children.Add(WorkspaceStyle.WorkspaceMetric("\uE9D2", Localize("已用流量", "Used"), FormatBytes(quota.UsedBytes), false));
            // The remaining allowance is the user's most actionable figure, so it keeps primary emphasis.
            metrics.Children.Add(WorkspaceStyle.WorkspaceMetric("\uE916", Localize("剩余流量", "Remaining"), FormatBytes(quota.RemainingBytes), true));
            metrics.Children.Add(WorkspaceStyle.WorkspaceMetric("\uE9D9", Localize("总流量", "Total"), FormatBytes(quota.LimitBytes), false));
            quotaSection.Children.Add(Ui.Gap(metrics, 10, -4, -4, -4));
        }
        else
        {
            quotaSection.Children.Add(Ui.Gap(TrafficNotice(Localize("暂时无法读取套餐流量。", "Plan allowance is temporarily unavailable."), true), 12, 0, 0, 0));
        }
        content.Children.Add(Ui.Card(quotaSection));

        StackPanel recordsSection = Ui.Stack(WorkspaceStyle.WorkspaceSectionHeader("\uE8A5", Localize("本月流量记录", "This Month’s Traffic")));
        // This pattern is true only for a non-null list with at least one record.
        if (records is { Count: > 0 })
        {
            string[] headers = [Localize("日期", "Date"), Localize("上传", "Upload"), Localize("下载", "Download"), Localize("计入流量", "Counted Total")];
            // The header row is a TrafficRow called without column names, which makes it render in
            // header style.
            StackPanel list = Ui.Stack(Ui.Card(TrafficRow(headers), 0, "SurfaceAltBrush", 9));
            foreach (PanelTrafficRecord record in records)
            {
                list.Children.Add(Ui.Divider());
                list.Children.Add(TrafficRow([
                    record.RecordedAt.ToLocalTime().ToString("d", CurrentCulture),
                    FormatBytes(record.UploadedBytes), FormatBytes(record.DownloadedBytes),
                    record.CountedBytes is { } bytes ? FormatBytes(bytes) : "—"], headers));
            }
            recordsSection.Children.Add(Ui.Gap(list, 12, 0, 0, 0));
        }
        else
        {
            // Null means the read failed, so a warning is shown. An empty list is a normal month
            // with no records, so a neutral notice is shown.
            bool warning = records is null;
            recordsSection.Children.Add(Ui.Gap(TrafficNotice(warning
                ? Localize("暂时无法读取本月流量记录。", "This month’s records are temporarily unavailable.")
                : Localize("本月暂无流量记录。", "There are no traffic records for this month."), warning), 12, 0, 0, 0));
        }
        content.Children.Add(Ui.Gap(Ui.Card(recordsSection), 12, 0, 0, 0));
    }

    /// <summary>
    /// Renders a header row when columns is null and a data row otherwise, with column widths in
    /// the ratio 1.15:1:1:1.15. Data rows index columns with each value's position, so columns must
    /// hold at least as many entries as values.
    /// </summary>
    private static Grid TrafficRow(IReadOnlyList<string> values, IReadOnlyList<string>? columns = null)
    {
        Grid row = Ui.Columns(1.15, 1, 1, 1.15);
        bool header = columns is null;
        row.MinHeight = header ? 36 : 42;
        for (int i = 0; i < values.Count; i++)
        {
            // In data rows the fourth column, the counted total, uses the accent brush to stand
            // out.
            string brush = header ? "MutedBrush" : i == 3 ? "AccentTextBrush" : "TextBrush";
            TextBlock cell = Ui.Text(values[i], header ? 12 : 13, brush, header || i == 3);
            // The date column aligns left and the byte columns align right.
            cell.TextAlignment = i == 0 ? TextAlignment.Left : TextAlignment.Right;
            if (columns is not null)
            {
                // Each data cell is announced with its header, for example "Upload 1.2 MB", so a
                // screen reader does not read bare numbers.
                AutomationProperties.SetName(cell, $"{columns[i]} {values[i]}");
            }
            Ui.Put(row, Ui.Gap(cell, 6, 10, 10, 6), i);
        }
        return row;
    }

    /// <summary>
    /// A warning notice uses WarningBrush, while an informational one uses MutedBrush. Both sit on
    /// the same card.
    /// </summary>
    private static Border TrafficNotice(string message, bool warning) => Ui.Card(
        Ui.Text(message, 13, warning ? "WarningBrush" : "MutedBrush"), 14, "SurfaceAltBrush", 10);

    private static Border TrafficState(string glyph, string title, string? detail = null, Button? action = null) => Ui.Card(
        WorkspaceStyle.WorkspaceSectionHeader(glyph, title, detail, action));

    /// <summary>
    /// A primary action gets the "PrimaryButton" style. Every action is at least 36 high.
    /// </summary>
    private static Button TrafficAction(string glyph, string label, Action action, bool primary = false) => Ui.Button(
        WorkspaceStyle.WorkspaceActionLabel(glyph, label), action, primary ? "PrimaryButton" : null, label).With(button => button.MinHeight = 36);

    /// <summary>Reads independent usage data without letting a partial failure hide the rest of the page.</summary>
    private static async Task<(T? Value, bool Expired)> ReadUsageAsync<T>(Func<Task<T?>> read) where T : class
    {
        // Cancellation is rethrown so it is not shown as missing data. An authentication failure
        // reports Expired, and any other PanelException yields a null value, so the caller warns
        // about just that part. Exceptions of other types propagate.
        try { return (await read(), false); }
        catch (OperationCanceledException) { throw; }
        catch (PanelException error) when (error.Kind == PanelErrorKind.SignInRequired) { return (null, true); }
        catch (PanelException) { return (null, false); }
    }

    /// <summary>
    /// Builds three cards: appearance and language, proxy port, and software updates. Theme and
    /// language buttons save their choice directly, while the port needs an explicit save.
    /// </summary>
    private FrameworkElement BuildSettings()
    {
        StackPanel themes = Ui.Row(
            ThemeButton("mint", "#254D3B", Localize("淡绿", "Mint")),
            Ui.Gap(ThemeButton("blue", "#25557D", Localize("浅蓝", "Blue")), 0, 7, 0, 0),
            Ui.Gap(ThemeButton("violet", "#573D7D", Localize("浅紫", "Violet")), 0, 7, 0, 0));
        StackPanel languages = Ui.Row(LanguageButton("zh-Hans", "简体中文"), Ui.Gap(LanguageButton("en", "English"), 0, 7, 0, 0));
        StackPanel appearance = Ui.Stack(
            SettingsRow(Localize("主题颜色", "Theme Color"), themes),
            Ui.Gap(Ui.Divider(), 10, 0, 0, 10),
            SettingsRow(Localize("语言", "Language"), languages));
        Border appearanceCard = Ui.Card(Ui.Stack(
            WorkspaceStyle.WorkspaceSectionHeader("\uE790", Localize("外观与语言", "Appearance and Language")),
            Ui.Gap(Ui.Card(appearance, 14, "SurfaceAltBrush", 11), 14, 0, 0, 0)));
        // The saved port is shown in invariant culture, and the box is left empty when the port is
        // automatic.
        TextBox port = new()
        {
            Text = preferences.ProxyPort?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
            Width = 121,
            ToolTip = Localize("留空时自动分配", "Leave blank for automatic"),
        };
        AutomationProperties.SetName(port, Localize("本地代理端口", "Local Proxy Port"));
        TextBlock portStatus = Ui.Text("", 12, "AccentBrush");
        // A polite live region, so screen readers announce save and validation messages without
        // interrupting.
        AutomationProperties.SetLiveSetting(portStatus, AutomationLiveSetting.Polite);
        portStatus.Visibility = Visibility.Collapsed;
        string saveLabel = Localize("保存", "Save");
        Button saveProxy = Ui.Button(WorkspaceStyle.WorkspaceActionLabel("\uE74E", saveLabel), () =>
        {
            int? value = null;
            // The input is trimmed. "" is accepted with a null value (automatic), and " 8080 " is
            // accepted as 8080. "0", "70000" and "abc" are rejected. The assignment inside the
            // pattern always counts as not null; it exists only to store the parsed value.
            bool ok = port.Text.Trim() is "" || (int.TryParse(port.Text.Trim(), out int parsed) && parsed is >= 1 and <= 65535 && (value = parsed) is not null);
            if (!ok)
            {
                SetSettingsStatus(portStatus, Localize("端口必须是 1–65535，或留空以自动分配", "Port must be 1–65535, or blank for automatic"), announceAgain: true);
                return;
            }
            // The next connect passes the saved port to ToggleAsync.
            SavePreferences(preferences with { ProxyPort = value }, persistHighPriority: true);
            SetSettingsStatus(portStatus, Localize("已保存；更改会在下次连接时生效", "Saved; the change takes effect on next connection"), announceAgain: true);
        }, null, saveLabel);
        port.KeyDown += (_, e) =>
        {
            // Enter raises the same Click event as the button, so the save logic runs from one
            // place. Marking the key handled stops it from going further.
            if (e.Key == Key.Enter) { e.Handled = true; saveProxy.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); }
        };
        StackPanel proxy = Ui.Stack(
            SettingsRow(Localize("本地代理端口", "Local Proxy Port"), Ui.Row(port, Ui.Gap(saveProxy, 0, 8, 0, 0)),
                Localize("留空会自动分配端口。手动端口范围为 1–65535，更改在下次连接时生效。", "Leave blank for an automatic port. Enter 1–65535 to set a port for the next connection.")),
            Ui.Gap(portStatus, 8, 0, 0, 0));
        // The button starts with empty content and is passed to UpdateRestoreButton at the end of
        // this method.
        Button restore = Ui.Button("", async () =>
        {
            // While the network needs restoring, the same button restores it instead.
            if (connection.State == ConnectionState.RestorationRequired)
            {
                await RunConnectionAsync(connection.DisconnectAsync);
                return;
            }
            WinForms.DialogResult result = WinForms.MessageBox.Show(
                Localize("这会恢复默认代理设置（自动分配端口），下次连接时生效。继续吗？", "This restores the default proxy settings (an automatic port) for the next connection. Continue?"),
                brand.DisplayName, WinForms.MessageBoxButtons.OKCancel, WinForms.MessageBoxIcon.Warning);
            // Anything other than OK, including closing the box, leaves the preferences unchanged.
            if (result != WinForms.DialogResult.OK) return;
            // Theme and language are kept. Only the proxy port returns to automatic; the connection
            // reads it at the next connect.
            SavePreferences(preferences with
            {
                ProxyPort = null,
            }, persistHighPriority: true);
            // Clears the box so it matches the saved automatic port.
            port.Text = "";
            SetSettingsStatus(portStatus, Localize("已恢复默认代理设置", "Default proxy settings restored"), announceAgain: true);
            RenderPage();
        });
        restore.HorizontalAlignment = HorizontalAlignment.Left;
        Border proxyCard = Ui.Card(Ui.Stack(
            WorkspaceStyle.WorkspaceSectionHeader("\uE774", Localize("代理设置", "Proxy Settings")),
            Ui.Gap(Ui.Card(proxy, 14, "SurfaceAltBrush", 11), 14, 0, 0, 0),
            Ui.Gap(restore, 12, 0, 0, 0)));
        string checkLabel = Localize("检查更新", "Check for Updates");
        Button checkUpdates = Ui.Button(WorkspaceStyle.WorkspaceActionLabel("\uE72C", checkLabel), () => ShowUpdateDialog(), null, checkLabel);
        TextBlock version = Ui.Text(brand.Version, 14, "AccentTextBrush", true);
        Border updateCard = Ui.Card(Ui.Stack(WorkspaceStyle.WorkspaceSectionHeader("\uE777", Localize("软件更新", "Software Updates"), null, checkUpdates),
            Ui.Gap(Ui.Card(SettingsRow(Localize("当前版本", "Installed Version"), version), 14, "SurfaceAltBrush", 11), 14, 0, 0, 0)));
        // Stored in a field so the restore button can be refreshed after this method returns. It
        // is also run once now, for the initial state.
        refreshSettingsStatus = () => UpdateRestoreButton(restore);
        refreshSettingsStatus();
        return Ui.Scroll(Ui.Stack(appearanceCard, Ui.Gap(proxyCard, 12, 0, 0, 0), Ui.Gap(updateCard, 12, 0, 0, 8)));
    }

    /// <summary>
    /// Identical text is skipped unless announceAgain is set, which lets a repeated save or error
    /// be announced a second time.
    /// </summary>
    private static void SetSettingsStatus(TextBlock status, string text, bool announceAgain = false)
    {
        if (status.Text == text && !announceAgain)
        {
            return;
        }
        status.Text = text;
        status.Visibility = Visibility.Visible;
        // The automation peer is created and the event raised only when an automation client is
        // listening for live-region changes.
        if (AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
        {
            UIElementAutomationPeer.CreatePeerForElement(status)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }

    private Button ThemeButton(string key, string color, string label)
    {
        // The dot's fill is replaced with the fixed swatch color, so each button shows its own
        // theme color whatever the current accent is.
        Ellipse dot = Ui.Dot("AccentBrush", 12).With(ellipse => ellipse.Fill = Ui.Color(color));
        return SettingsChoice(Ui.Button(Ui.Row(dot, Ui.Gap(Ui.Text(label, 12, "TextBrush", true), 0, 7, 0, 0)), () => SavePreferences(preferences with { Theme = key }, persistHighPriority: true),
            null, label),
            preferences.Theme == key, Localize("当前主题", "Current theme"));
    }

    private Button LanguageButton(string language, string name)
        => SettingsChoice(Ui.Button(name, () => SavePreferences(preferences with { Language = language }, persistHighPriority: true)), preferences.Language == language,
            Localize("当前语言", "Current language"));

    /// <summary>
    /// Marks the current choice three ways: a selection background, an accent border, and an
    /// accessible item status.
    /// </summary>
    private static Button SettingsChoice(Button button, bool selected, string selectedStatus)
    {
        button.SetResourceReference(Control.BackgroundProperty, selected ? "SelectionBrush" : "SurfaceBrush");
        if (selected)
        {
            button.SetResourceReference(Control.BorderBrushProperty, "AccentBrush");
            AutomationProperties.SetItemStatus(button, selectedStatus);
        }
        return button;
    }

    /// <summary>
    /// A two-by-two grid. In the wide layout the actions sit to the right of the label; in the
    /// compact layout they drop below it into the second row.
    /// </summary>
    private static Grid SettingsRow(string title, FrameworkElement actions, string? detail = null)
    {
        Grid grid = new() { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } }, RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } } };
        StackPanel label = Ui.Stack(Ui.Text(title, 13, "TextBrush", true));
        if (!string.IsNullOrWhiteSpace(detail))
        {
            label.Children.Add(Ui.Gap(Ui.Text(detail, 12, "MutedBrush"), 4, 0, 0, 0));
        }
        label.VerticalAlignment = VerticalAlignment.Center;
        actions.VerticalAlignment = VerticalAlignment.Center;
        Ui.Put(grid, label, 0, 0);
        Ui.Put(grid, actions, 1, 0);
        void LayoutRow(bool compact)
        {
            if (compact)
            {
                Grid.SetColumn(actions, 0);
                Grid.SetRow(actions, 1);
                actions.Margin = new Thickness(0, 10, 0, 0);
            }
            else
            {
                Grid.SetColumn(actions, 1);
                Grid.SetRow(actions, 0);
                actions.Margin = new Thickness();
            }
        }
        LayoutRow(false);
        grid.SizeChanged += (_, _) =>
        {
            if (grid.ActualWidth <= 0)
            {
                return;
            }
            // Uses the actions' size from the last measure, with the label space kept at 126 or
            // more. With a grid 500 wide and actions 200 wide, the label gets 280, which is below
            // 320, so the row goes compact. At 700 wide the label gets 480 and stays inline if the
            // label needs no more than 481.
            double labelWidth = Math.Max(126, grid.ActualWidth - actions.DesiredSize.Width - 20);
            label.Measure(new Size(labelWidth, double.PositiveInfinity));
            // The one-pixel allowance keeps rounding in the measured width from forcing the
            // compact layout.
            bool compact = labelWidth < 320 || label.DesiredSize.Width > labelWidth + 1;
            LayoutRow(compact);
        };
        return grid;
    }

    /// <summary>
    /// True only while nodes are loading, the sign-in request is the current node request, and it
    /// has not been cancelled. A null sign-in request makes the comparison with false fail, so the
    /// result is false.
    /// </summary>
    private bool LoadingSignInNodes => nodesLoading && signInNodeRequest?.IsCancellationRequested == false && signInNodeRequest == nodeRequest;

    /// <summary>
    /// The startupStarted flag makes this run only once.
    /// </summary>
    private async Task StartAsync()
    {
        if (startupStarted)
        {
            return;
        }
        startupStarted = true;
        // Yields at Background priority so the window can render before initialization starts.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        await InitializeAsync();
        if (lifetime.IsCancellationRequested)
        {
            return;
        }
        // A session whose nodes did not load, with no plan issue to explain it, is signed out. The
        // connection profile is cleared and a notice is shown.
        if (session is not null && !StartupNodesReady && CurrentPlanIssue is null)
        {
            sessionRevision++;
            session = null;
            OnAccountSessionChanged();
            await connection.SetProfileAsync(null);
            // Keeps any session notice that is already set and only fills in the default.
            sessionNotice ??= Localize("启动时未能加载订阅，请登录后重试。", "Couldn't load the subscription. Sign in to try again.");
            // A node-specific notice takes precedence and is then cleared so it is not shown a
            // second time.
            ShowFeedback(nodeNotice ?? sessionNotice, true);
            nodeNotice = null;
        }
        // FinishStartup is queued at Background priority and skipped if the window's lifetime has
        // already been cancelled.
        await Dispatcher.InvokeAsync(() => { if (!lifetime.IsCancellationRequested) FinishStartup(); }, DispatcherPriority.Background);
        RefreshConnectedUpdateCheck();
    }

    /// <summary>
    /// The parameterless form passes false, which lets the Retry action on the usage page call it
    /// directly.
    /// </summary>
    private Task RefreshConfigurationAsync() => RefreshConfigurationAsync(false);
}
