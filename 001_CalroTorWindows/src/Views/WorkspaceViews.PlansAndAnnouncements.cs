/*
 * Loads and shows two account screens: store plans with resumable orders, and paged service
 * announcements. Plan loading requests plans and open orders together, then renders them through
 * PlanGridContext. PlanGridContext lists the open orders as resumable cards and lays out one card
 * per plan priced in the chosen period, fitting the grid's columns to its width. Each checkout
 * action reloads the plans once checkout returns. AnnouncementPanel collects fetched pages in a
 * dictionary and switches the window between a list and a detail view. Its loading flag and
 * cancellation token keep page loads from overlapping or running after a cancel.
 */
using CalroTor.Core.Services;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WindowsClipboard = System.Windows.Clipboard;

namespace CalroTor.Windows.Views;

sealed partial class WorkspaceViews : IDisposable
{
    private sealed partial class PlanLoadContext
    {
        /// <summary>
        /// Reads the plans and the open orders of the account StorePlanSection captured. Failures go to
        /// ShowLoad, which reports them.
        /// </summary>
        internal async Task LoadPlanDataAsync()
        {
            // Both requests start before either is awaited, so they run at the same time; WhenAll
            // rethrows a failure from either one.
            var (client, session) = current;
            var token = Section.token;
            var plansTask = client.PlansAsync(session, token);
            var ordersTask = ReadOpenOrders(client, session, token);
            await Task.WhenAll(plansTask, ordersTask);
            // Scope is confirmed only after both reads finish, so if this call throws, nothing is
            // rendered.
            Section.Catalog.Host.ConfirmScope(client, session, token);
            // Both tasks have already completed here, so these awaits only unwrap their results.
            var plans = await plansTask;
            var orders = await ordersTask;
            Section.RenderPlans(plans, orders, client, session);
        }
    }

    /// <summary>
    /// Shared state for one plan screen, filled in by its creator before any method runs; the card
    /// actions capture these fields.
    /// </summary>
    private sealed class PlanGridContext
    {
        public StorePlanSection Host = null!;
        public PanelClient activeClient = null!;
        public AccountSession activeSession = null!;
        public IReadOnlyList<PanelPlan> plans = null!;
        /// <summary>
        /// This snapshot is captured by the order and checkout actions below.
        /// </summary>
        public PanelOrder[] activeOrders = null!;
        public bool renewal;
        public ComboBox picker = null!;
        public UniformGrid cards = null!;

        internal void RenderActiveOrders()
        {
            WorkspaceViews host = Host.Catalog.Host;
            // With no open orders, no resume group is added at all.
            if (activeOrders.Length == 0) return;
            var continueGroup = Column(WorkspaceStyle.WorkspaceSectionHeader("\uE8A5", host.Localize("继续处理订单", "Resume an Order")));
            foreach (var order in activeOrders)
            {
                var openOrder = CommerceAction(ActionButton(host.Localize("查看订单", "View Order"), async () =>
                {
                    // A null plan and period with a zero price, plus the order, reopens that
                    // existing order instead of starting a new purchase.
                    host.ShowCheckout(Owner(Host.root), activeClient, activeSession, null, null, 0, order);
                    // Reflect a paid order on this screen once the checkout window returns.
                    await Host.LoadPlansAsync();
                }, false), "\uE76C");
                var status = host.EffectiveStatus(order);
                Add(continueGroup, Ui.Card(WorkspaceStyle.WorkspaceSectionHeader(
                    "\uE8A5",
                    host.OrderName(order),
                    $"{order.OrderNumber} · {host.StatusText(status)}",
                    openOrder), 10, "SurfaceAltBrush", 10), 8);
            }
            Host.root.Children.Add(Card(continueGroup, 16));
        }

        /// <summary>
        /// True when at least one plan has a price for the period.
        /// </summary>
        internal bool HasPricedPeriod(PanelPeriod period) => plans.Any(plan => plan.Prices.ContainsKey(period));
        // A renewal may only continue the account's current plan family.
        internal bool HasPreferredStorePlan(PanelPeriod period) => plans.Any(plan => IsPreferredStorePlan(plan, period, Host.Catalog.purchase));

        void UpdateColumns()
        {
            // Before the grid has been measured, the root width plus 10 is used instead; a
            // 500-wide root gives 510.
            var width = cards.ActualWidth > 0 ? cards.ActualWidth : Host.root.ActualWidth + 10;
            // Width 800 gives 3 columns, 500 gives 2, 300 gives 1, and 10 or less gives 2. The
            // result is capped by the card count with a floor of 1, so width 800 with one card
            // gives 1 column.
            var columns = Math.Min(width >= 720 ? 3 : width >= 440 || width <= 10 ? 2 : 1, Math.Max(1, cards.Children.Count));
            // The column count is written only when it changes, which avoids a needless layout
            // pass.
            if (cards.Columns != columns) cards.Columns = columns;
        }
        internal void RebuildCards()
        {
            WorkspaceViews host = Host.Catalog.Host;
            cards.Children.Clear();
            // With no period selected, the default PanelPeriod value is used.
            var period = Host.selectedPeriod.GetValueOrDefault();
            var eligible = plans.Where(plan => plan.Prices.ContainsKey(period));
            var ordered = eligible
                .Select(plan => (Plan: plan, Preferred: IsPreferredStorePlan(plan, period, Host.Catalog.purchase)))
                .OrderByDescending(item => item.Preferred); // recommended first; stable order otherwise
            foreach (var (plan, preferred) in ordered)
            {
                // The indexer cannot miss a key, because eligible keeps only plans priced for this
                // period.
                var price = plan.Prices[period];
                // The Renew label and renewal confirmation apply only on a renewal screen, and
                // only to the preferred plan.
                var renewPlan = renewal && preferred;
                var select = CommerceAction(ActionButton(renewPlan ? host.Localize("续费", "Renew") : host.Localize("选择套餐", "Choose Plan"), async () =>
                {
                    // The order block is built from the activeOrders snapshot taken when the
                    // screen was built, not from a fresh read.
                    host.ShowCheckout(Owner(Host.root), activeClient, activeSession, plan, period, price, null, host.OrderBlock(activeOrders), renewPlan ? host.Localize("确认续费", "Confirm Renewal") : null);
                    await Host.LoadPlansAsync();
                }, true), "\uE76C");
                AutomationProperties.SetName(select, renewPlan ? host.Localize($"续费 {plan.Name}", $"Renew {plan.Name}") : host.Localize($"选择套餐 {plan.Name}", $"Choose plan {plan.Name}"));
                // Plans that are not preferred get no badge.
                string? badge = null;
                if (preferred)
                {
                    badge = renewPlan ? host.Localize("当前套餐", "Current plan") : host.Localize("推荐", "Recommended");
                }

                var cardContent = new Grid();
                // The summary row takes the remaining height and the button row sizes to its
                // content, so the button sits below the summary.
                cardContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                cardContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Ui.Put(cardContent, host.PlanSummary(plan, price, period, 5, badge), 0, 0);
                Ui.Put(cardContent, Ui.Gap(select, 14), 0, 1);
                var card = Ui.Card(cardContent, 16, "SurfaceBrush", 14);
                card.Margin = new Thickness(5, 0, 5, 10);
                cards.Children.Add(card);
            }

            // Columns are recomputed because the number of cards may have changed with the period.
            UpdateColumns();
        }
        internal void OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdateColumns();
        internal void OnPeriodPicked(object sender, SelectionChangedEventArgs e)
        {
            // A cleared or unmatched selection leaves the period and the cards unchanged.
            if (Selected<PanelPeriod>(picker) is { } period)
            {
                Host.selectedPeriod = period;
                RebuildCards();
            }
        }
    }

    private sealed class AnnouncementPanel
    {
        public WorkspaceViews Host = null!;
        public string title = null!;
        public Window window = null!;
        public StackPanel root = null!;
        public CancellationTokenSource? cancellation;
        public CancellationToken token;
        /// <summary>
        /// Keyed by announcement Id, so TryAdd skips a notice that a later page repeats.
        /// </summary>
        public Dictionary<int, PanelAnnouncement> notices = null!;
        /// <summary>
        /// Null means no further page to fetch; LoadPageAsync returns at once in that case.
        /// </summary>
        public int? nextPage;
        public TextBlock feedback = null!;
        public bool loading;
        /// <summary>
        /// While true, the finally block in LoadPageAsync does not redraw the list over the current
        /// view.
        /// </summary>
        public bool showingDetail;

        internal void OnCancelRequested(object? sender, EventArgs e) => cancellation?.Cancel();

        /// <summary>
        /// The first page loads once the window is shown.
        /// </summary>
        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            ShowList();
            _ = LoadPageAsync();
        }

        void ShowList()
        {
            showingDetail = false;
            root.Children.Clear();
            Add(root, Across(Heading(title, 24), ButtonFor(Host.Localize("关闭", "Close"), window.Close)), 10);
            // The empty message appears only when nothing was loaded and no page is left to try.
            if (notices.Count == 0 && nextPage is null)
            {
                Add(root, Message(Host.Localize("暂无公告", "No announcements"), Host.Localize("新公告会显示在这里。", "New announcements will appear here.")), 10);
            }

            foreach (var notice in notices.Values)
            {
                var name = string.IsNullOrWhiteSpace(notice.Title) ? Host.Localize("公告", "Announcement") : PlainText(notice.Title);
                var content = PlainText(notice.Content);
                // Content of 200 characters becomes its first 124 characters plus an ellipsis;
                // shorter content is shown whole.
                var snippet = content.Length > 124 ? content[..124] + "…" : content;
                var copy = Column(Heading(name, 16), Note(Host.DateText(notice.PublishedAt)));
                if (snippet.Length > 0) Add(copy, Note(snippet), 6);
                // The button keeps the full plain-text content so the detail view shows more than
                // the snippet.
                var open = ButtonFor(Host.Localize("查看", "Read"), () => ShowDetail(name, content, notice.PublishedAt));
                AutomationProperties.SetName(open, Host.Localize($"查看公告 {name}", $"Read announcement {name}"));
                Add(root, Card(Across(copy, open), 15), 10);
            }

            Add(root, feedback, 10);
            if (nextPage is not null)
            {
                // No notices with a page still pending means the first load failed, so the button
                // offers a retry.
                var load = ActionButton(notices.Count == 0 ? Host.Localize("重试", "Try Again") : Host.Localize("加载更多", "Load More"), LoadPageAsync, false);
                // The button is disabled while a load is running, and the guard in LoadPageAsync
                // blocks a second load as well.
                load.IsEnabled = !loading;
                Add(root, Actions(load), 10);
            }
        }

        void ShowDetail(string name, string content, DateTimeOffset? published)
        {
            showingDetail = true;
            root.Children.Clear();
            Add(root, Actions(ButtonFor(Host.Localize("返回公告", "Back to Announcements"), ShowList)), 10);
            Add(root, Card(Column(Heading(name, 24), Note(Host.DateText(published)), Text(content)), 20), 10);
        }

        async Task LoadPageAsync()
        {
            if (loading || nextPage is not { } page || token.IsCancellationRequested) return;
            var current = Host.CurrentAccount();
            if (current == null)
            {
                Host.MissingAccount(root, Host.Localize("登录后可查看服务公告。", "Sign in to read service announcements."), window);
                return;
            }

            loading = true;
            // The first load replaces the whole window; later loads only show progress in the
            // feedback line.
            if (notices.Count == 0)
            {
                root.Children.Clear();
                Add(root, Heading(title, 24), 10);
                Add(root, Note(Host.Localize("正在加载公告…", "Loading announcements…")), 10);
            }
            else
            {
                Report(feedback, Host.Localize("正在加载…", "Loading…"), false);
            }

            try
            {
                var announcements = await current.Value.Client.AnnouncementsAsync(current.Value.Session, page, token);
                Host.ConfirmScope(current.Value.Client, current.Value.Session, token);
                foreach (var notice in announcements.Announcements)
                {
                    notices.TryAdd(notice.Id, notice);
                }

                // For example, page 3 with more pages available gives 4. The int.MaxValue check
                // stops the increment from overflowing and ends paging there.
                nextPage = announcements.HasMore && page < int.MaxValue ? page + 1 : null;
                Report(feedback, null, false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (PanelException error) when (error.Kind == PanelErrorKind.SignInRequired)
            {
                if (!token.IsCancellationRequested)
                {
                    // The session is past saving here, so the retry action is sign-in itself.
                    showingDetail = true;
                    // showingDetail is set just above, so the finally block leaves this failure
                    // view in place.
                    Failure(root, Host.Localize("登录已过期", "Session expired"), Host.ApiMessage(error), Host.SignInButton(window), null);
                }
            }
            catch (Exception error)
            {
                // After a cancel, the feedback line is left unchanged.
                if (token.IsCancellationRequested) return;
                Report(feedback, Host.ApiMessage(error), true);
            }
            finally
            {
                loading = false;
                // The list is redrawn to show new notices and re-enable the button, but a load
                // that finishes while a notice is open does not pull the reader back to the list.
                if (!token.IsCancellationRequested && !showingDetail) ShowList();
            }
        }
    }
}
