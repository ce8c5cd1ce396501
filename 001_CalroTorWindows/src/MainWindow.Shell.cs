using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;
using CalroTor.Windows.Platform;
using CalroTor.Windows.Views;
using Path = System.IO.Path;
using WinForms = System.Windows.Forms;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window
{
    private const double NodeMarkerWidth = 18;
    private const double NodeStatusWidth = 96;

    private readonly BrandConfiguration brand = App.Brand;
    private readonly CancellationTokenSource lifetime = new();
    private readonly DesktopStorage storage;
    private readonly ConnectionManager connection;
    private readonly RemoteConfigurationClient remote;
    private readonly SupportTicketMonitor supportTickets;
    private readonly WorkspaceViews commerce;
    private readonly DispatcherTimer clock;
    private readonly DispatcherTimer redraw;
    private readonly DispatcherTimer feedbackTimer;
    private readonly HashSet<Uri> ignoredSessions = [];
    private readonly HashSet<ReleaseVersion> shownUpdateVersions = [];
    private readonly Dictionary<PanelSubscription, bool?> confirmedPlanConversion = [];
    private Preferences preferences;
    private PanelClient? panel;
    private AccountSession? session;
    private RemoteConfiguration? configuration;
    private RemoteConfigurationException? configurationFailure;
    private TicketDesktopNotifications? ticketNotifications;
    private WinForms.NotifyIcon? tray;
    private System.Drawing.Icon? trayIcon;
    private TextBlock feedbackText = null!;
    private UIElement feedbackBar = null!;
    private TextBlock? headerStatus;
    private Shape? headerDot;
    private TextBlock? homeDetail;
    private TextBlock? sessionClock;
    private TextBlock? uploadRate;
    private TextBlock? downloadRate;
    private HomeSnapshot? homeSnapshot;
    private ProgressBar? startupProgress;
    private Window? updateDialog;
    private AutomaticUpdate? pendingAutomaticUpdate;
    private Button? websiteNavigationButton;
    private Button? websiteSupportButton;
    private Action? refreshSettingsStatus;
    private Action? refreshNodeDialog;
    private bool quitting;
    private bool starting = true;
    private bool elevationPending;
    private bool updateHandoffPending;
    private bool nodesLoading;
    private bool restoringSession;
    private bool recoveringProxy;
    private bool refreshingConfiguration;
    private bool switchingGateway;
    private bool startupStarted;
    private bool canClose;
    private string page = "overview";
    private string? sessionNotice;
    private string? nodeNotice;
    private string? previousConnectionNotice;
    private long sessionRevision;
    private long subscriptionRevision;
    private long subscriptionCheckInFlight;
    private long? pendingAccountChange;
    private CancellationTokenSource? nodeRequest;
    private CancellationTokenSource? signInNodeRequest;
    private CancellationTokenSource? websiteOpenRequest;
    private PanelSubscription? accountSubscription;
    private DateTimeOffset nextSubscriptionCheck;
    private (SubscriptionPlanIssue, SubscriptionPurchaseAction)? shownPlanNotice;
    private SubscriptionPurchaseAction? storePurchase;

    private bool English => preferences.Language == "en";

    private IFormatProvider CurrentCulture => System.Globalization.CultureInfo.GetCultureInfo(English ? "en-US" : "zh-CN");

    private string Localize(string chinese, string english) => English ? english : chinese;

    // The shell's own controls; CreateLayout builds them again when the language changes.
    private readonly Dictionary<string, Button> navigation = [];
    private ContentControl? pageHost;
    private TextBlock? pageTitle;
    private TextBlock? pageDetail;

    public MainWindow(bool handoff)
    {
        storage = new DesktopStorage(App.UserDataDirectory);
        preferences = storage.ReadPreferences();
        Ui.ApplyTheme(preferences.Theme);
        // The core sits beside the program unless CALROTOR_CORE names another one.
        var corePath = Environment.GetEnvironmentVariable("CALROTOR_CORE") is { Length: > 0 } configured
            ? configured
            : Path.Combine(AppContext.BaseDirectory, "core", "mihomo.exe");
        connection = new ConnectionManager(new WindowsSystemProxy(App.UserDataDirectory),
            AppInstallation.MihomoStateDirectory, corePath, brand.InstallationId);
        remote = new RemoteConfigurationClient(App.UserDataDirectory);
        supportTickets = new SupportTicketMonitor(App.UserDataDirectory);
        commerce = new WorkspaceViews(() => panel, () => session, SetSessionAsync, () => English, key => Navigate(key),
            purchase => Navigate("store", purchase), () => LoadNodesAsync(), supportTickets, RefreshConfigurationAsync,
            () => sessionNotice, RestoreSessionAsync, text => ShowFeedback(text));
        // InitializeAsync clears this once the previous run's proxy settings are restored; no
        // configuration refresh starts before then.
        recoveringProxy = true;
        // The elevated copy was opened to connect in Global mode, so it continues in that mode.
        if (handoff) _ = connection.SetModeAsync(RouteMode.Global);

        clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        clock.Tick += OnClockTick;
        // A short delay folds a burst of connection changes into one redraw.
        redraw = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        redraw.Tick += (_, _) =>
        {
            redraw.Stop();
            RefreshConnectionUi();
        };
        feedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        feedbackTimer.Tick += (_, _) =>
        {
            feedbackTimer.Stop();
            feedbackBar.Visibility = Visibility.Collapsed;
        };
        // Built once, so feedback given during start-up shows in the layout that follows.
        feedbackText = Ui.Text("", 13, "AccentBrush");
        AutomationProperties.SetLiveSetting(feedbackText, AutomationLiveSetting.Polite);
        feedbackBar = Ui.Gap(Ui.Card(feedbackText, 12, "SurfaceBrush", 12), 14);
        feedbackBar.Visibility = Visibility.Collapsed;

        Title = brand.DisplayName;
        Icon = BitmapFrame.Create(IconUri);
        Width = 1120;
        Height = 760;
        MinWidth = 880;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI");
        UseLayoutRounding = true;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        Content = BuildStartupView();

        using (var icon = Application.GetResourceStream(IconUri).Stream)
            trayIcon = new System.Drawing.Icon(icon);
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("", null, HandleShowRequested);
        menu.Items.Add("", null, HandleQuitRequested);
        tray = new WinForms.NotifyIcon { Icon = trayIcon, Text = brand.DisplayName, ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += HandleShowRequested;
        LocalizeTray();

        connection.Changed += ConnectionChanged;
        supportTickets.Changed += UpdateSupportNavigationUnread;
        supportTickets.NewReply += OnNewSupportReply;
        // Closing hides the window to the tray; only QuitAsync sets canClose before it closes.
        Closing += (_, e) =>
        {
            if (canClose) return;
            e.Cancel = true;
            Hide();
        };
        PreviewKeyDown += OnShortcut;
        // A waiting update prompt shows only on the overview of an active window.
        Activated += (_, _) => QueueAutomaticUpdatePrompt();
        Loaded += async (_, _) => await StartAsync();
        clock.Start();
    }

    /// <summary>
    /// Ctrl with a page's number key opens that page once the layout is up.
    /// </summary>
    private void OnShortcut(object sender, KeyEventArgs e)
    {
        if (starting || Keyboard.Modifiers != ModifierKeys.Control ||
            Pages.FirstOrDefault(info => info.Shortcut == e.Key) is not { } target) return;
        e.Handled = true;
        Navigate(target.Key);
    }

    private void LocalizeTray()
    {
        if (tray?.ContextMenuStrip is not { } menu) return;
        menu.Items[0].Text = Localize("显示主窗口", "Show");
        menu.Items[1].Text = Localize("退出", "Quit");
    }

    /// <summary>
    /// The sidebar with one entry per page, the header with the page title and connection status,
    /// the page host and the feedback bar.
    /// </summary>
    private UIElement CreateLayout()
    {
        var logo = new Image { Source = new BitmapImage(LogoUri), Width = 30, Height = 30, Clip = new RectangleGeometry(new Rect(0, 0, 30, 30), 8, 8) };
        var brandRow = Ui.Row(logo, Ui.Gap(Ui.Text(brand.DisplayName, 16, "TextBrush", true, true), 0, 10));
        brandRow.Margin = new Thickness(8, 0, 0, 22);
        websiteNavigationButton = BuildOfficialWebsiteButton(sidebar: true);
        var entries = new StackPanel();
        navigation.Clear();
        foreach (var info in Pages)
        {
            var label = Ui.Row(Ui.Icon(info.Glyph, 15), Ui.Gap(Ui.Text(Localize(info.Zh, info.En), 13, "TextBrush", true), 0, 10));
            if (info.Key == "support")
            {
                supportUnreadDot = Ui.Gap(Ui.UnreadDot(), 0, 8);
                label.Children.Add(supportUnreadDot);
            }
            var button = Ui.Button(label, () => Navigate(info.Key), "FlatButton", Localize(info.Zh, info.En));
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.MinHeight = 43;
            button.Margin = new Thickness(0, 0, 0, 3);
            button.ToolTip = "Ctrl+" + (info.Shortcut - Key.D0);
            navigation[info.Key] = button;
            entries.Children.Add(button);
        }
        var sidebar = new DockPanel();
        DockPanel.SetDock(brandRow, Dock.Top);
        DockPanel.SetDock(websiteNavigationButton, Dock.Bottom);
        sidebar.Children.Add(brandRow);
        sidebar.Children.Add(websiteNavigationButton);
        sidebar.Children.Add(Ui.Scroll(entries));
        var side = new Border { Child = sidebar, Width = 232, Padding = new Thickness(14, 22, 14, 16), BorderThickness = new Thickness(0, 0, 1, 0) };
        side.SetResourceReference(Border.BackgroundProperty, "SidebarBrush");
        side.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

        pageTitle = Ui.Text("", 22, "TextBrush", true);
        AutomationProperties.SetHeadingLevel(pageTitle, AutomationHeadingLevel.Level1);
        pageDetail = Ui.Gap(Ui.Text("", 13, "MutedBrush"), 4);
        headerDot = Ui.Dot("MutedBrush", 8);
        headerStatus = Ui.Text("", 12, "TextBrush", true);
        AutomationProperties.SetLiveSetting(headerStatus, AutomationLiveSetting.Polite);
        var status = Ui.Card(Ui.Row(headerDot, Ui.Gap(headerStatus, 0, 8)), 0, "SurfaceBrush", 15);
        status.Padding = new Thickness(12, 6, 12, 6);
        status.VerticalAlignment = VerticalAlignment.Center;
        var header = new Grid { Margin = new Thickness(0, 0, 0, 18) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Ui.Put(header, Ui.Gap(Ui.Stack(pageTitle, pageDetail), 0, 0, 16));
        Ui.Put(header, status, 1);

        pageHost = new ContentControl { Focusable = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        // The feedback bar outlives the layout it was placed in, so it leaves the old one first.
        if (feedbackBar is FrameworkElement { Parent: Panel previous }) previous.Children.Remove(feedbackBar);
        var main = new DockPanel { Margin = new Thickness(28, 24, 28, 18) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(feedbackBar, Dock.Bottom);
        main.Children.Add(header);
        main.Children.Add(feedbackBar);
        main.Children.Add(pageHost);
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        Ui.Put(root, side);
        Ui.Put(root, main, 1);
        return root;
    }

    private void Navigate(string page, SubscriptionPurchaseAction? purchase = null)
    {
        this.page = page;
        // The purchase stays with the store page until another navigation or a subscription reset.
        storePurchase = purchase;
        UpdateShell();
        RenderPage();
        QueueAutomaticUpdatePrompt();
    }

    /// <summary>
    /// Builds the current page again. References to the controls of the page being replaced are
    /// dropped first, so later updates no longer reach them.
    /// </summary>
    private void RenderPage()
    {
        if (pageHost is null) return;
        ResetHomeFields();
        refreshSettingsStatus = null;
        websiteSupportButton = null;
        pageHost.Content = page switch
        {
            "store" => commerce.Store(storePurchase),
            "invite" => commerce.Invitations(),
            "orders" => commerce.Orders(),
            "traffic" => BuildTraffic(),
            "support" => BuildSupport(),
            "settings" => BuildSettings(),
            "account" => commerce.Account(),
            _ => BuildHome(),
        };
    }

    private void UpdateShell()
    {
        if (pageTitle is null || pageDetail is null) return;
        var current = Pages.FirstOrDefault(info => info.Key == page) ?? Pages[0];
        pageTitle.Text = Localize(current.Zh, current.En);
        pageDetail.Text = Localize(current.ZhDetail, current.EnDetail);
        pageDetail.Visibility = pageDetail.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        foreach (var (key, button) in navigation)
        {
            if (key == page) button.SetResourceReference(BackgroundProperty, "SelectionBrush");
            else button.ClearValue(BackgroundProperty);
            AutomationProperties.SetItemStatus(button, key == page ? Localize("当前页面", "Current page") : "");
        }
        UpdateHeaderStatus();
        UpdateOfficialWebsiteButtons();
        UpdateSupportNavigationUnread();
    }

    internal void ShowMainWindow()
    {
        // Once shutdown has begun the window is closing and doesn't come back.
        if (lifetime.IsCancellationRequested) return;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Applies and saves the preferences. When the file can't be written, a high-priority change
    /// still applies for this session; any other is dropped, and preferences keeps the old value.
    /// </summary>
    private void SavePreferences(Preferences value, bool persistHighPriority)
    {
        try
        {
            storage.SavePreferences(value);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ShowFeedback(Localize("无法保存设置。", "Couldn't save the settings."), true);
            if (!persistHighPriority) return;
        }
        var previous = preferences;
        preferences = value;
        if (value.Theme != previous.Theme) Ui.ApplyTheme(value.Theme);
        if (starting || value.Theme == previous.Theme && value.Language == previous.Language) return;
        // Text is localized as it is built, so a new language builds the whole shell again; a new
        // theme re-renders the page to mark the chosen one.
        if (value.Language != previous.Language)
        {
            LocalizeTray();
            Content = CreateLayout();
            UpdateShell();
        }
        RenderPage();
    }

    /// <summary>
    /// True while the first usable configuration is being loaded. A refresh with a panel already
    /// in place runs in the background and keeps the current state on screen.
    /// </summary>
    private bool LoadingConfiguration => refreshingConfiguration && panel is null;

    private string ConfigurationUnavailableDetail => LoadingConfiguration
        ? Localize("正在读取服务配置，请稍候。", "Reading the service configuration. Please wait.")
        : configurationFailure?.LocalizedMessage(English)
          ?? Localize("服务配置暂不可用，请重新加载。", "The service configuration is unavailable. Reload it to try again.");

    /// <summary>
    /// The same binary units as the account pages, e.g. 1536 gives "1.5 KiB".
    /// </summary>
    private static string FormatBytes(long bytes) => WorkspaceViews.Bytes(bytes);
}
