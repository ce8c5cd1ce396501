/*
 * Builds the node page from the connection's node list, the sign-in state and the search box.
 * UpdateView sorts nodes by measured delay, but during a latency test it keeps the order captured
 * when the test began. It then filters by the search term and compares a key of the visible
 * content with the previous pass. When neither the key nor the list instance has changed, it only
 * refreshes the latency text of the existing rows. Otherwise it shows a message or rebuilds the
 * header, rows and scroll area, and keeps the scroll position. NodeSearchState holds the term,
 * header and scroll viewer for one rebuild, and NodeRowContext holds the select action of one row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CalroTor.Core.Connection;

namespace CalroTor.Windows;

internal sealed partial class MainWindow
{
    private sealed partial class NodeDialogState
    {
        internal void UpdateView()
        {
            // The status message is kept so the notice line can show it when nothing with higher
            // precedence is active.
            if (lastConnectionStatus != Window.connection.StatusMessage)
            {
                lastConnectionStatus = Window.connection.StatusMessage;
            }
            bool configurationReady = Window.panel is not null;
            bool signedIn = configurationReady && Window.session is not null;
            IReadOnlyList<ProxyNode> source = Window.connection.Nodes;

            // Keep the page's own affordances coherent with the current
            // capabilities so the user is never offered a control that cannot
            // do anything.
            filter.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            // Refreshing the list is offered only while disconnected, signed in, and not already
            // loading or testing.
            refresh.IsEnabled = signedIn && !Window.nodesLoading && !Window.connection.IsTesting && Window.connection.State == ConnectionState.Disconnected;
            // A test needs at least one node and a state in which a node can be selected.
            test.IsEnabled = signedIn && !Window.nodesLoading && !Window.connection.IsTesting && Window.CanSelectNode && source.Count > 0;
            // Visible progress so a latency test does not read as an
            // unresponsive app.
            string progress = $"{Window.connection.LatencyTestsCompleted:N0} / {source.Count:N0}";
            // Precedence is loading, then testing with a count such as "3 / 12", then the node
            // notice, then the translated connection status when signed in.
            status.Text = Window.nodesLoading ? Window.Localize("正在读取订阅节点…", "Loading subscription nodes…")
                : Window.connection.IsTesting ? Window.Localize("正在测试节点延迟… " + progress, "Testing node latency… " + progress)
                : Window.nodeNotice ?? (signedIn && lastConnectionStatus is not null ? Window.TranslateConnectionMessage(lastConnectionStatus) : "");
            notice.Visibility = status.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // A latency test streams in results one at a time; re-sorting live
            // would keep moving rows. Freeze the current sequence for the whole
            // run and settle to the final order once it finishes.
            ProxyNode[] sorted;
            if (Window.connection.IsTesting)
            {
                // The starting order is the order shown last, or the delay order if nothing has
                // been shown yet.
                var current = previousOrder is { Length: > 0 }
                    ? previousOrder.AsEnumerable()
                    : source.OrderBy(DelayRank);
                // The ??= builds the map only on the first pass of a test run and maps each Id to
                // its position, so rows shown as B, A, C give B→0, A→1, C→2.
                orderDuringTest ??= current.Select((node, index) => (node.Id, index)).ToDictionary(pair => pair.Id, pair => pair.index);
                // Nodes missing from the map rank int.MaxValue and go last, and the stable OrderBy
                // keeps their source order.
                sorted = [.. source.OrderBy(TestOrderRank)];
            }
            else
            {
                // Clearing the map lets the next test capture a fresh starting order.
                orderDuringTest = null;
                sorted = [.. source.OrderBy(DelayRankOnly)];
            }
            // This becomes the starting order for the next test run.
            previousOrder = sorted;

            // The trimmed term goes into the key, so surrounding spaces alone do not force a
            // rebuild.
            NodeSearchState searchState = new() { Dialog = this, term = search.Text.Trim() };
            ProxyNode[] visible = [.. sorted.Where(searchState.MatchesSearch)];

            // The key is the content the user actually sees, so a latency
            // refresh that reorders rows is not mistaken for an unchanged list.
            string key = string.Join('\u001E',
                configurationReady, signedIn, configurationReady ? "" : Window.ConfigurationUnavailableDetail,
                Window.nodesLoading, Window.CanSelectNode,
                Window.connection.SelectedNode?.Id, searchState.term, Window.nodeNotice,
                string.Join<string>('\u001F', visible.Select(node => node.Id)));

            // The key lists the visible Ids in order, so rows[index] belongs to visible[index].
            // After a message pass rows is empty and the loop does nothing.
            if (key == lastKey && ReferenceEquals(source, previousSource))
            {
                // Delay-only refresh (test progress / completion): the state,
                // order and row set are unchanged, so update the latency text
                // in place instead of rebuilding every row.
                for (int index = 0; index < rows.Length; index++)
                {
                    Window.UpdateNodeRowLatency(rows[index], visible[index]);
                }
                return;
            }
            lastKey = key;
            previousSource = source;
            // Rows are emptied before the branches, so a message pass leaves nothing for the
            // in-place update to touch.
            rows = Array.Empty<NodeRow>();

            if (!configurationReady)
            {
                host.Content = Window.Message(Window.Localize("服务配置未就绪", "Service Configuration Unavailable"), Window.ConfigurationUnavailableDetail, Ui.Button(Window.Localize("重新加载配置", "Reload Configuration"), ReloadConfiguration, null, null), "\uE774");
                return;
            }
            if (!signedIn)
            {
                host.Content = Window.Message(Window.Localize("登录后查看节点", "Sign in to view nodes"), Window.Localize("可用线路取决于当前套餐。", "Available nodes depend on your plan."), Ui.Button(Window.Localize("登录账户", "Sign In"), OpenAccountPage, "PrimaryButton", null), "\uE77B");
                return;
            }
            // The loading message appears only when there is nothing to list. Nodes that are
            // already loaded stay on screen during a reload.
            if (Window.nodesLoading && sorted.Length == 0)
            {
                host.Content = Window.Message(Window.Localize("正在读取订阅节点…", "Loading subscription nodes…"), Window.Localize("正在准备当前套餐的线路。", "Preparing the nodes included in your plan."), null, "\uE774");
                return;
            }
            if (sorted.Length == 0)
            {
                // A node notice, if present, replaces the generic hint.
                host.Content = Window.Message(Window.Localize("暂无可用节点", "No nodes available"), Window.nodeNotice ?? Window.Localize("可刷新线路，或前往「购买套餐」查看可选套餐。", "Refresh the list or browse available plans."), Ui.Button(Window.Localize("浏览套餐", "Browse Plans"), OpenStorePage, null, null), "\uE774");
                return;
            }
            if (visible.Length == 0)
            {
                host.Content = Window.Message(Window.Localize("找不到匹配的节点", "No matching nodes"), Window.Localize("试试其他节点名称或地区。", "Try another node name or region."), Ui.Button(Window.Localize("清除搜索", "Clear Search"), ClearSearch, null, null), "\uE721");
                return;
            }

            // The offset is read from the previous scroll viewer before the new one replaces it.
            double previousOffset = listScroll?.VerticalOffset ?? 0;
            StackPanel list = new();
            DockPanel header = new();
            searchState.rightHeader = Ui.Text(Window.Localize("延迟 / 状态", "Latency / Status"), 12, "MutedBrush", true, false);
            searchState.rightHeader.Width = NodeStatusWidth;
            searchState.rightHeader.TextAlignment = TextAlignment.Center;
            // The right margin starts at NodeMarkerWidth, and OnScrollChanged widens it while a
            // vertical scroll bar takes up width.
            Ui.Gap(searchState.rightHeader, 0, 0, NodeMarkerWidth, 0);
            // The header is docked before the title is added, so the title as the last child fills
            // the remaining width.
            DockPanel.SetDock(searchState.rightHeader, Dock.Right);
            header.Children.Add(searchState.rightHeader);
            header.Children.Add(Ui.Text(Window.Localize("节点 / 地区", "Node / Region"), 12, "MutedBrush", true, false));
            DockPanel wrapper = new();
            Border headerCard = Ui.Card(header, 12, "SurfaceAltBrush", 9);
            DockPanel.SetDock(headerCard, Dock.Top);
            wrapper.Children.Add(Ui.Gap(headerCard, 0, 0, 0, 8));

            // Rows follow the order of visible, which the in-place latency update depends on.
            rows = [.. visible.Select(Window.BuildNodeRow)];
            foreach (NodeRow row in rows)
            {
                list.Children.Add(Ui.Gap(row.Button, 0, 0, 0, 4));
            }

            searchState.scroll = Ui.Scroll(list);
            searchState.scroll.ScrollChanged += searchState.OnScrollChanged;
            listScroll = searchState.scroll;
            wrapper.Children.Add(searchState.scroll);
            host.Content = Ui.Card(wrapper, 10, "SurfaceBrush", 14);

            // Restore where the user was reading instead of snapping back to
            // the top of the list.
            searchState.scroll.ScrollToVerticalOffset(previousOffset);
        }

        /// <summary>
        /// A node without a measured delay ranks int.MaxValue, after all measured nodes.
        /// </summary>
        internal int DelayRank(ProxyNode node)
        {
            return Window.NodeDelay(node) ?? int.MaxValue;
        }

        internal int TestOrderRank(ProxyNode node)
        {
            // An Id that is not in the captured map ranks last.
            return orderDuringTest.GetValueOrDefault(node.Id, int.MaxValue);
        }

        /// <summary>
        /// Same ranking as DelayRank; it sets the order once no test is running.
        /// </summary>
        internal int DelayRankOnly(ProxyNode node)
        {
            return Window.NodeDelay(node) ?? int.MaxValue;
        }

        internal async void ReloadConfiguration()
        {
            await Window.RefreshConfigurationAsync();
        }

        internal void OpenAccountPage()
        {
            CloseAndNavigate("account");
        }

        internal void OpenStorePage()
        {
            CloseAndNavigate("store");
        }

        internal void ClearSearch()
        {
            // Empties the search box, so the next UpdateView shows all nodes again.
            search.Clear();
        }

        internal void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateView();
        }

        internal void FocusSearchBox(object sender, RoutedEventArgs e)
        {
            search.Focus();
        }
    }

    /// <summary>
    /// Per-rebuild holder, so the filter predicate and the scroll handler share the term, header
    /// and scroll viewer built in one UpdateView pass.
    /// </summary>
    private sealed class NodeSearchState
    {
        public string term = "";
        public TextBlock rightHeader = null!;
        public ScrollViewer scroll = null!;
        public NodeDialogState Dialog = null!;

        internal bool MatchesSearch(ProxyNode node)
        {
            // An empty term matches every node.
            return term.Length == 0 || Dialog.Window.MatchesNode(node, term);
        }

        internal void OnScrollChanged(object sender, ScrollChangedEventArgs args)
        {
            // Only a change of the viewport width (the vertical bar appearing or
            // disappearing) moves the right header.
            if (args.ViewportWidthChange != 0)
            {
                // For example, ActualWidth 600 with viewport 583 gives a margin of 18 + 17 = 35.
                // When the bar disappears and the viewport is 600, the margin returns to 18.
                Ui.Gap(rightHeader, 0, 0, NodeMarkerWidth + Math.Max(0, scroll.ActualWidth - args.ViewportWidth), 0);
            }
        }
    }

    /// <summary>
    /// Binds one node to its row's select action.
    /// </summary>
    private sealed class NodeRowContext
    {
        public MainWindow Window = null!;
        public ProxyNode node = null!;
        public Func<Task>? SelectAction;

        internal async void StartSelect()
        {
            // The ??= creates the delegate on the first click and reuses it on later clicks;
            // RunConnectionAsync runs the selection.
            await Window.RunConnectionAsync(SelectAction ??= SelectNodeTask);
        }

        internal Task SelectNodeTask()
        {
            return Window.connection.SelectNodeAsync(node.Id);
        }
    }
}
