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
    async Task LoadPlansAsync()
    {
        var current = CurrentAccount();
        if (current == null)
        {
            loadedLine = null;
            renewal = false;
            notice = Localize("请先登录后查看可购买套餐。", "Sign in to view available plans.");
            render();
            return;
        }

        // The "plans-" plus line key matches the one given to ReloadStatusButton when the plans
        // fail to load.
        op("plans-" + current.Value.client.Line, "正在加载可用套餐…", "Loading available plans…");
        try
        {
            var plansTask = current.Value.client.PlansAsync(current.Value.session, token);
            var ordersTask = ReadOpenOrders(current.Value.client, current.Value.session, token);
            // Both requests run concurrently, and WhenAll waits for both before either result is
            // used, so a failure in one still lets the other finish first.
            await Task.WhenAll(plansTask, ordersTask);
            // This runs after both requests and before anything is rendered, so if it throws,
            // nothing from this load is drawn.
            ConfirmScope(current.Value.client, current.Value.session, token);
            var plans = await plansTask;
            var orders = await ordersTask;
            RenderPlans(plans, orders, current.Value.client, current.Value.session);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (PanelException error) when (error.Kind is PanelErrorKind.Network or PanelErrorKind.Timeout or PanelErrorKind.Service)
        {
            // All cached plan and order state is cleared so plans from an earlier load are not
            // shown beside this line's error.
            plans = Array.Empty<PanelPlan>();
            activeOrders = Array.Empty<PanelOrder>();
            activeOrderError = null;
            activeClient = null;
            activeSession = null;
            loadedLine = current.Value.client.Line;
            notice = error.Message;
            render();
        }
    }

    void RenderPlans(IReadOnlyList<PanelPlan> plans, IReadOnlyList<PanelOrder> orders, PanelClient activeClient, AccountSession activeSession)
    {
        // This snapshot is captured by the order and checkout closures below.
        var activeOrders = orders.ToArray();
        if (plans.Count == 0 || loadedLine != activeClient.Line)
        {
            notice = Localize("当前线路没有开通的套餐，请切换线路后重试。", "No plan is available for the current line. Switch the line and try again.");
            Failure(root, Localize("暂无可用套餐", "No Plans Available"), notice, Button(Localize("重新加载套餐", "Reload Plans"), () => RequestRefresh(true)), ReloadStatusButton("plans-" + activeClient.Line, Workspace.ReloadPlans));
            return;
        }

        Add(root, Group(Icons.Cart, Localize("续费", "Renewal"), renewal ? Localize("选择续费周期和套餐。", "Choose a renewal period and plan.") : Localize("选择周期和套餐后继续结算。", "Choose a period and plan, then continue to checkout.")));

        void RenderActiveOrders()
        {
            if (activeOrders.Length == 0) return;
            var continueGroup = Column(WorkspaceStyle.WorkspaceSectionHeader("\uE8A5", Localize("继续处理订单", "Resume an Order")));
            foreach (var order in activeOrders)
            {
                var openOrder = CommerceAction(ActionButton(Localize("查看订单", "View Order"), async () =>
                {
                    ShowCheckout(Owner(root), activeClient, activeSession, null, null, 0, order);
                    // Reflect a paid order on this screen once the checkout window returns.
                    await LoadPlansAsync();
                }, false), "\uE76C");
                var status = EffectiveStatus(order);
                Add(continueGroup, Ui.Card(WorkspaceStyle.WorkspaceSectionHeader(
                    "\uE8A5",
                    OrderName(order),
                    $"{order.OrderNumber} · {StatusText(status)}",
                    openOrder), 10, "SurfaceAltBrush", 10), 8);
            }
            root.Children.Add(Card(continueGroup, 16));
        }

        RenderActiveOrders();

        bool HasPricedPeriod(PanelPeriod period) => plans.Any(plan => plan.Prices.ContainsKey(period));
        // A renewal may only continue the account's current plan family.
        bool HasPreferredStorePlan(PanelPeriod period) => plans.Any(plan => IsPreferredStorePlan(plan, period, purchase!));
        var options = new List<(PanelPeriod, string)>();
        // Periods are offered in this fixed order, and a period with no matching plan is left out
        // of the picker.
        foreach (var current in new[] { PanelPeriod.Month, PanelPeriod.Quarter, PanelPeriod.HalfYear, PanelPeriod.Year })
        {
            if (renewal ? HasPreferredStorePlan(current) : HasPricedPeriod(current))
            {
                options.Add((current, ChargePeriodWord(current)));
            }
        }

        var picker = CatalogList(options, renewal);
        var cards = new UniformGrid { Columns = 1 };
        void UpdateColumns()
        {
            // Until the grid has been measured, the root width plus 10 stands in. If nothing is
            // laid out yet, that gives 10.
            var compact = cards.ActualWidth > 0 ? cards.ActualWidth : root.ActualWidth + 10;
            // At 720 or more there are 3 columns, from 440 to 719 there are 2, and at 10 or less
            // (not laid out) also 2; otherwise 1. The result is capped by the card count, so a
            // 500-wide grid with one card gets 1 column.
            var columns = Math.Min(compact >= 720 ? 3 : compact >= 440 || compact <= 10 ? 2 : 1, Math.Max(1, cards.Children.Count));
            // Assigning only on change keeps repeated size events from re-setting the property.
            if (cards.Columns != columns) cards.Columns = columns;
        }
        void RebuildCards()
        {
            cards.Children.Clear();
            // With no period picked, the enum's default value is used.
            var period = selectedPeriod.GetValueOrDefault();
            var eligible = plans.Where(plan => plan.Prices.ContainsKey(period));
            var ordered = eligible
                .Select(plan => (Plan: plan, Preferred: IsPreferredStorePlan(plan, period, purchase!)))
                .OrderByDescending(item => item.Preferred); // recommended first; stable order otherwise
            foreach (var (plan, preferred) in ordered)
            {
                var price = plan.Prices[period];
                // In renewal mode, only plans in the current family get the Renew action; the rest
                // show Choose Plan.
                var renewPlan = renewal && preferred;
                var select = CommerceAction(ActionButton(renewPlan ? Localize("续费", "Renew") : Localize("选择套餐", "Choose Plan"), async () =>
                {
                    ShowCheckout(Owner(root), activeClient, activeSession, plan, period, price, null, OrderBlock(activeOrders), renewPlan ? Localize("确认续费", "Confirm Renewal") : null);
                    await LoadPlansAsync();
                }, true), "\uE76C");
                AutomationProperties.SetName(select, renewPlan ? Localize($"续费 {plan.Name}", $"Renew {plan.Name}") : Localize($"选择套餐 {plan.Name}", $"Choose plan {plan.Name}"));
                string? badge = null;
                if (preferred)
                {
                    badge = renewPlan ? Localize("当前套餐", "Current plan") : Localize("推荐", "Recommended");
                }

                var cardContent = new Grid();
                cardContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                cardContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Ui.Put(cardContent, PlanSummary(plan, price, period, 5, badge), 0, 0);
                Ui.Put(cardContent, Ui.Gap(select, 14), 0, 1);
                var card = Ui.Card(cardContent, 16, "SurfaceBrush", 14);
                card.Margin = new Thickness(5, 0, 5, 10);
                cards.Children.Add(card);
            }

            UpdateColumns();
        }
        void OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdateColumns();
        void OnPeriodPicked(object sender, SelectionChangedEventArgs e)
        {
            // A pick that yields no period leaves the current cards unchanged.
            if (Selected<PanelPeriod>(picker) is { } period)
            {
                this.selectedPeriod = period;
                RebuildCards();
            }
        }

        root.SizeChanged += OnSizeChanged;
        picker.SelectionChanged += OnPeriodPicked;
        // The cards are built before they are added, so the first pass sizes columns from the root
        // width.
        RebuildCards();
        Add(root, picker);
        Add(root, cards);
        Add(root, Catalog(Localize("支持支付宝和微信支付。", "Alipay and WeChat Pay are supported."), Localize("支付方式在下一步选择。", "Choose a payment method on the next step.")));
    }

    void RenderAnnouncements(StackPanel root, string title, Window window)
    {
        // Entries are keyed by Id, and TryAdd keeps the first copy, so a notice repeated on a
        // later page is not shown twice.
        var notices = new Dictionary<int, PanelAnnouncement>();
        // Null means there are no further pages; loading starts at page 1.
        int? nextPage = 1;
        TextBlock? feedback = null;
        bool loading = false;
        bool showingDetail = false;
        var cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        EventHandler closing = (_, _) => cancellation.Cancel();
        RoutedEventHandler onRefresh = async (_, _) => await LoadPageAsync();

        void ShowList()
        {
            showingDetail = false;
            root.Children.Clear();
            Add(root, Across(Heading(title, 24), ButtonFor(Localize("关闭", "Close"), window.Close)), 10);
            // The empty message appears only once paging has finished with nothing loaded.
            if (notices.Count == 0 && nextPage is null)
            {
                Add(root, Message(Localize("暂无公告", "No announcements"), Localize("新公告会显示在这里。", "New announcements will appear here.")), 10);
            }

            foreach (var notice in notices.Values)
            {
                var name = string.IsNullOrWhiteSpace(notice.Title) ? Localize("公告", "Announcement") : PlainText(notice.Title);
                var content = PlainText(notice.Content);
                // Content longer than 124 characters is cut to 124 and followed by an ellipsis.
                // For example, 300 characters become 124 plus "…".
                var snippet = content.Length > 124 ? content[..124] + "…" : content;
                var copy = Column(Heading(name, 16), Note(DateText(notice.PublishedAt)));
                if (snippet.Length > 0) Add(copy, Note(snippet), 6);
                var open = ButtonFor(Localize("查看", "Read"), () => ShowDetail(name, content, notice.PublishedAt));
                AutomationProperties.SetName(open, Localize($"查看公告 {name}", $"Read announcement {name}"));
                Add(root, Card(Across(copy, open), 15), 10);
            }

            // The same feedback element is re-added after every clear, so it must exist before the
            // first ShowList call.
            Add(root, feedback!, 10);
            if (nextPage is not null)
            {
                // If the first page never loaded, the button retries; otherwise it fetches the
                // next page.
                var load = ActionButton(notices.Count == 0 ? Localize("重试", "Try Again") : Localize("加载更多", "Load More"), LoadPageAsync, false);
                load.IsEnabled = !loading;
                Add(root, Actions(load), 10);
            }
        }

        void ShowDetail(string name, string content, DateTimeOffset? published)
        {
            showingDetail = true;
            root.Children.Clear();
            Add(root, Actions(ButtonFor(Localize("返回公告", "Back to Announcements"), ShowList)), 10);
            Add(root, Card(Column(Heading(name, 24), Note(DateText(published)), Text(content)), 20), 10);
        }

        async Task LoadPageAsync()
        {
            // This guards against overlapping loads, exhausted paging and a closed window.
            if (loading || nextPage is not { } page || token.IsCancellationRequested) return;
            var current = CurrentAccount();
            if (current == null)
            {
                MissingAccount(root, Localize("登录后可查看服务公告。", "Sign in to read service announcements."), window);
                return;
            }

            loading = true;
            // The first load replaces the whole panel, while later pages keep the list and report
            // only through the feedback line.
            if (notices.Count == 0)
            {
                root.Children.Clear();
                Add(root, Heading(title, 24), 10);
                Add(root, Note(Localize("正在加载公告…", "Loading announcements…")), 10);
            }
            else
            {
                Report(feedback!, Localize("正在加载…", "Loading…"), false);
            }

            try
            {
                var announcements = await current.Value.client.AnnouncementsAsync(current.Value.session, page, token);
                ConfirmScope(current.Value.client, current.Value.session, token);
                foreach (var notice in announcements.Announcements)
                {
                    notices.TryAdd(notice.Id, notice);
                }

                // The int.MaxValue check keeps page + 1 from overflowing.
                nextPage = announcements.HasMore && page < int.MaxValue ? page + 1 : null;
                Report(feedback!, null, false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (PanelException error) when (error.Kind == PanelErrorKind.Auth)
            {
                if (!token.IsCancellationRequested)
                {
                    // The session is past saving here, so the retry action is sign-in itself.
                    showingDetail = true;
                    // Setting showingDetail stops the finally block from redrawing the list over
                    // this failure.
                    Failure(root, Localize("登录已过期", "Session expired"), ApiMessage(error), SignInButton(window), null);
                }
            }
            catch (Exception error)
            {
                if (token.IsCancellationRequested) return;
                Report(feedback!, ApiMessage(error), true);
            }
            finally
            {
                loading = false;
                // A page that finishes while a detail is open does not replace it; the new notices
                // appear after going back.
                if (!token.IsCancellationRequested && !showingDetail) ShowList();
            }
        }

        root.Unloaded += onRefresh;
        window.Closed += closing;
        // This is created before ShowList and LoadPageAsync, both of which dereference it.
        feedback = Note("");
        ShowList();
        _ = LoadPageAsync();
    }
}
