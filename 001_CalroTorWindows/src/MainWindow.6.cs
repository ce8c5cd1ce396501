using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;
using CalroTor.Windows.Platform;
using CalroTor.Windows.Views;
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
}
