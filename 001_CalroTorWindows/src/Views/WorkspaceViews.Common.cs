/*
 * Supplies the shared plumbing for the workspace pages: scrolling pages that load their content
 * asynchronously, loading and failure cards, text and button builders, form fields, dialogs, link
 * opening, date and money formatting, and markup-to-text cleanup. Page runs its load delegate with
 * a token linked to the view-wide lifetime and cancels it when the page unloads. ShowLoad shows a
 * loading card while a load runs and turns exceptions into localized failure cards through
 * ApiMessage. Most brushes are set by resource key, so they follow theme changes. The file also
 * resets payment checks when the account session changes, and renders the invite code card.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using CalroTor.Core.Services;
using CalroTor.Windows.Services;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews : IDisposable
{
    /// <summary>
    /// Each page keeps its own request source in the closure. While that source exists, Loaded does
    /// nothing, so a repeated Loaded event cannot start a second load. Unloaded clears the source,
    /// so the next Loaded after the page is reattached loads again.
    /// </summary>
    private FrameworkElement Page(Func<StackPanel, CancellationToken, Task> load)
    {
        StackPanel content = new() { Margin = new Thickness(0, 0, 2, 8) };
        FrameworkElement scroll = Scroll(content);
        CancellationTokenSource? request = null;
        scroll.Loaded += async (_, _) =>
        {
            // A cancelled lifetime means the views were disposed, so no new load is started.
            if (request is not null || lifetime.IsCancellationRequested) return;
            // The token is linked, so either Dispose (through lifetime) or Unloaded (through this
            // source) stops the load.
            CancellationTokenSource next = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            request = next;
            CancellationToken token = next.Token;
            // A cancellation is ignored only when it came from this page's own token. Any other
            // exception, including a cancellation from elsewhere, replaces the content with a
            // failure card.
            try { await load(content, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception error)
            {
                if (!token.IsCancellationRequested)
                    Failure(content, Localize("加载失败", "Couldn't load"), ApiMessage(error));
            }
        };
        // Cancels and disposes the request, then resets it to null so the guard in Loaded lets the
        // next attach reload.
        scroll.Unloaded += (_, _) =>
        {
            request?.Cancel();
            request?.Dispose();
            request = null;
        };
        return scroll;
    }
    /// <summary>
    /// Clears the content and shows a loading card, then awaits load, which is expected to add its
    /// own elements to content. The failure branches replace everything with a message card. The
    /// Try Again button calls ShowLoad again with the same token and delegate, and that call clears
    /// the old failure card itself.
    /// </summary>
    private async Task ShowLoad(
        StackPanel content,
        CancellationToken token,
        string title,
        Func<Task> load,
        string? glyph = null)
    {
        Border loading = LoadingView.Create(title);
        content.Children.Clear();
        content.Children.Add(loading);
        try { await load(); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (OperationCanceledException)
        {
            // The filter on the catch above makes this branch handle only cancellations from
            // another source. They are reported as a sign-in change and the user is asked to
            // reopen the page.
            if (!token.IsCancellationRequested)
                Failure(content, Localize("登录状态已更改", "Sign-in status changed"),
                    Localize("请重新打开此页面。", "Open this page again."), glyph: glyph);
        }
        catch (PanelException error) when (error.Kind == PanelErrorKind.SignInRequired)
        {
            if (!token.IsCancellationRequested)
                Failure(content, Localize("登录已过期", "Session expired"), ApiMessage(error),
                    SignInButton(), glyph);
        }
        catch (Exception error)
        {
            if (!token.IsCancellationRequested)
                Failure(content, Localize("加载失败", "Couldn't load"), ApiMessage(error),
                    ActionButton(Localize("重试", "Try Again"), () => ShowLoad(
                        content, token, title, load, glyph), primary: true), glyph);
        }
        finally { content.Children.Remove(loading); }
    }
    /// <summary>
    /// With no client available it shows a service-unavailable card. That card has a retry button
    /// only when refreshConfiguration is set. With a client present it shows a sign-in prompt that
    /// uses the caller's detail text.
    /// </summary>
    private void MissingAccount(StackPanel content, string signInDetail, Window? dialog = null, string? glyph = null)
    {
        content.Children.Clear();
        if (clientProvider() is null)
            content.Children.Add(Message(Localize("服务暂不可用", "Service unavailable"),
                Localize("请稍后重试。", "Try again shortly."),
                refreshConfiguration is null ? null : ActionButton(Localize("重试", "Try Again"),
                    refreshConfiguration),
                glyph));
        else
            content.Children.Add(Message(Localize("请先登录", "Sign in to continue"),
                signInDetail,
                SignInButton(dialog),
                glyph));
    }
    /// <summary>
    /// Closes the optional dialog first, then navigates to the "account" route.
    /// </summary>
    private Button SignInButton(Window? dialog = null) => ButtonFor(
        Localize("登录账号", "Sign In"),
        () =>
        {
            dialog?.Close();
            navigate("account");
        },
        primary: true);
    /// <summary>
    /// Arm order matters: SignInRequired must be checked before the general PanelException arm.
    /// TaskCanceledException, which HttpClient commonly throws on timeout, is shown as a timeout.
    /// Unknown exceptions fall back to their raw Message.
    /// </summary>
    private string ApiMessage(Exception error) => error switch
    {
        PanelException panel when panel.Kind == PanelErrorKind.SignInRequired => Localize(
            "登录已过期，请重新登录。", "Your session expired. Sign in again."),
        PanelException panel => panel.LocalizedMessage(IsEnglish()),
        HttpRequestException => Localize(
            "暂时无法连接服务，请稍后重试。",
            "Couldn't reach the service. Try again shortly."),
        TimeoutException or TaskCanceledException => Localize(
            "请求超时，请稍后重试。", "The request timed out. Try again shortly."),
        TicketOutcomeUncertainException => Localize(
            "暂时无法确认结果，请刷新后查看。", "Couldn't confirm the result. Refresh to check it."),
        _ => error.Message
    };
    /// <summary>
    /// Uses a resource reference rather than a fixed value, so the brush updates when the resource
    /// changes. Elements that are not FrameworkElement are left unchanged.
    /// </summary>
    private static void SetBrush(DependencyObject element, DependencyProperty property, string key)
    {
        if (element is FrameworkElement framework) framework.SetResourceReference(property, key);
    }
    private static TextBlock Text(string text, double size = 14, string brush = "TextBrush", bool strong = false)
        => Ui.Text(text, size, brush, strong);
    private static TextBlock Heading(string title, double size = 17)
    {
        TextBlock label = Text(title, size, "TextBrush", true);
        // Marks the heading for assistive technology so screen readers can jump between headings.
        AutomationProperties.SetHeadingLevel(label, AutomationHeadingLevel.Level2);
        return label;
    }
    private static TextBlock Note(string text) => Text(text, 13, "MutedBrush");
    /// <summary>
    /// Starts collapsed. The Polite live setting lets screen readers announce later text without
    /// interrupting.
    /// </summary>
    private static TextBlock Feedback()
    {
        TextBlock label = Note("");
        label.Visibility = Visibility.Collapsed;
        AutomationProperties.SetLiveSetting(label, AutomationLiveSetting.Polite);
        return label;
    }
    /// <summary>
    /// Null or whitespace messages hide the label. The live-region event is raised only for visible
    /// text. If no automation peer exists yet, FromElement returns null and the event is skipped.
    /// </summary>
    private static void Report(TextBlock feedback, string? message, bool error = false)
    {
        feedback.Text = message ?? "";
        feedback.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        SetBrush(feedback, TextBlock.ForegroundProperty, error ? "DangerBrush" : "MutedBrush");
        if (feedback.Visibility == Visibility.Visible)
            UIElementAutomationPeer.FromElement(feedback)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
    private static StackPanel Column(params UIElement[] children)
    {
        StackPanel stack = new();
        foreach (UIElement child in children) Add(stack, child);
        return stack;
    }
    /// <summary>
    /// Sets the gap as the top margin of every child except the first, keeping the other three
    /// margins. For example, Column(a, b, c) leaves a unchanged and gives b and c a top margin of
    /// 10.
    /// </summary>
    private static void Add(StackPanel parent, UIElement child, double gap = 10)
    {
        if (child is FrameworkElement framework && parent.Children.Count > 0)
            framework.Margin = new Thickness(framework.Margin.Left, gap,
                framework.Margin.Right, framework.Margin.Bottom);
        parent.Children.Add(child);
    }
    /// <summary>
    /// Replaces each child's margin with 8 on the right and 4 below, so items stay spaced when the
    /// panel wraps onto a new row.
    /// </summary>
    private static WrapPanel Actions(params UIElement[] children)
    {
        WrapPanel panel = new();
        foreach (UIElement child in children)
        {
            if (child is FrameworkElement framework) framework.Margin = new Thickness(0, 0, 8, 4);
            panel.Children.Add(child);
        }
        return panel;
    }
    private static Border Card(UIElement child, double padding = 20)
    {
        Border border = Ui.Card(child, padding, "SurfaceBrush", 14);
        border.Margin = new Thickness(0, 0, 0, 12);
        return border;
    }
    private static ScrollViewer Scroll(UIElement content) => Ui.Scroll(content);
    /// <summary>
    /// With a glyph, the section header carries both title and detail. Without one, it uses a plain
    /// heading over a note. An action is left-aligned and placed 14 below.
    /// </summary>
    private static Border Message(string title, string detail, Button? action = null, string? glyph = null)
    {
        StackPanel stack = glyph is null
            ? Column(Heading(title), Note(detail))
            : Column(WorkspaceStyle.WorkspaceSectionHeader(glyph, title, detail));
        if (action is not null)
        {
            action.HorizontalAlignment = HorizontalAlignment.Left;
            Add(stack, action, 14);
        }
        return Card(stack, 22);
    }
    private static void Failure(
        StackPanel content, string title, string detail, Button? action = null, string? glyph = null)
    {
        content.Children.Clear();
        content.Children.Add(Message(title, detail, action, glyph));
    }
    private static Button MakeButton(string title, bool primary)
    {
        Button button = new()
        {
            Content = title,
            Padding = new Thickness(14, 7, 14, 7),
            MinHeight = 34
        };
        if (primary) button.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
        return button;
    }
    private static Button ButtonFor(string title, Action action, bool primary = false)
    {
        Button button = MakeButton(title, primary);
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// Disables the button while the task runs, so repeated clicks cannot start overlapping
    /// actions. The finally block re-enables it even if the action throws.
    /// </summary>
    private static Button ActionButton(string title, Func<Task> action, bool primary = false)
    {
        Button button = MakeButton(title, primary);
        button.Click += async (_, _) =>
        {
            if (!button.IsEnabled) return;
            button.IsEnabled = false;
            try { await action(); } finally { button.IsEnabled = true; }
        };
        return button;
    }
    /// <summary>
    /// Detaches the input from any previous panel first, because a WPF element can have only one
    /// logical parent. For a TextBox with a placeholder, a hint overlay is added on top of the box.
    /// The hint's style keeps it collapsed, and the DataTrigger shows it only while Text equals "".
    /// The hint ignores hit testing so clicks reach the box, and its margin is bound to the box's
    /// Padding so the hint lines up with typed text.
    /// </summary>
    private static FrameworkElement Field(string title, Control input, string? placeholder = null)
    {
        (input.Parent as Panel)?.Children.Remove(input);
        Label label = new()
        {
            Content = title,
            Target = input,
            Padding = new Thickness(0, 0, 0, 6)
        };
        SetBrush(label, Control.ForegroundProperty, "MutedBrush");
        AutomationProperties.SetName(input, title);
        input.MinHeight = 38;
        if (input is not TextBox box || placeholder is null)
            return new StackPanel { Children = { label, input } };
        DataTrigger hasValue = new()
        {
            Binding = new Binding("Text") { Source = box }, Value = ""
        };
        hasValue.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible));
        TextBlock hint = new()
        {
            Text = placeholder, IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Style = new Style(typeof(TextBlock))
            {
                Setters = { new Setter(UIElement.VisibilityProperty, Visibility.Collapsed) },
                Triggers = { hasValue }
            }
        };
        hint.SetBinding(FrameworkElement.MarginProperty, new Binding("Padding") { Source = box });
        SetBrush(hint, TextBlock.ForegroundProperty, "MutedBrush");
        AutomationProperties.SetHelpText(box, placeholder);
        return new StackPanel { Children = { label, new Grid { Children = { box, hint } } } };
    }
    /// <summary>
    /// The input fills the star-sized first column, and the trailing button sits in an auto-sized
    /// column 8 to its right.
    /// </summary>
    private static FrameworkElement FieldRow(string title, Control input, Button trailing)
    {
        (input.Parent as Panel)?.Children.Remove(input);
        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(input);
        Grid.SetColumn(trailing, 1);
        trailing.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(trailing);
        Label label = new()
        {
            Content = title,
            Target = input,
            Padding = new Thickness(0, 0, 0, 6)
        };
        SetBrush(label, Control.ForegroundProperty, "MutedBrush");
        AutomationProperties.SetName(input, title);
        input.MinHeight = 38;
        return new StackPanel { Children = { label, row } };
    }
    /// <summary>
    /// Like FieldRow but without a label. The right element is vertically centered and placed 12
    /// from the left element.
    /// </summary>
    private static Grid Across(UIElement left, UIElement right)
    {
        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(left);
        Grid.SetColumn(right, 1);
        if (right is FrameworkElement framework)
        {
            framework.VerticalAlignment = VerticalAlignment.Center;
            framework.Margin = new Thickness(12, 0, 0, 0);
        }
        row.Children.Add(right);
        return row;
    }
    /// <summary>
    /// Returns the window and its content panel unshown, for the caller to fill and display.
    /// MinWidth is capped at the requested width, so a 400-wide dialog gets MinWidth 400 rather
    /// than 470. A dialog without an owner shows in the taskbar and centers on the screen. Escape
    /// closes the window.
    /// </summary>
    private static (Window Window, StackPanel Content) Dialog(
        Window? owner, string title, double width = 600, double height = 540)
    {
        StackPanel content = new()
        {
            Margin = new Thickness(24, 18, 24, 20)
        };
        Window window = new()
        {
            Title = title,
            Width = width,
            Height = height,
            MinWidth = Math.Min(470, width),
            MinHeight = 300,
            Owner = owner,
            ShowInTaskbar = owner is null,
            ResizeMode = ResizeMode.CanResize,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Content = Scroll(content)
        };
        SetBrush(window, Control.BackgroundProperty, "WindowBrush");
        window.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Escape) return;
            window.Close();
            args.Handled = true;
        };
        return (window, content);
    }
    /// <summary>
    /// Falls back to the application's main window when the element is not hosted in a window.
    /// </summary>
    private static Window? Owner(DependencyObject element)
        => Window.GetWindow(element) ?? Application.Current?.MainWindow;
    /// <summary>
    /// Accepts only absolute https URIs without user info, and reports anything else as
    /// unavailable. Shell execute hands the URL to the default handler, which may return no
    /// process; the using declaration handles that null. A Win32Exception, such as when no handler
    /// is registered, is reported. Success clears any earlier message.
    /// </summary>
    private bool OpenUrl(Uri? uri, TextBlock feedback)
    {
        if (uri is null || !uri.IsAbsoluteUri ||
            uri.UserInfo.Length > 0 || uri.Scheme != Uri.UriSchemeHttps)
        {
            Report(feedback, Localize("链接不可用。", "The link is unavailable."), true);
            return false;
        }
        try
        {
            using Process? _ = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            Report(feedback, null);
            return true;
        }
        catch (Win32Exception)
        {
            Report(feedback, Localize("无法打开网页，请重试。", "Couldn't open the web page. Try again."), true);
            return false;
        }
    }
    /// <summary>
    /// Uses the short date pattern "d" of UiCulture after converting to local time. A null date
    /// shows an em dash.
    /// </summary>
    private string DateText(DateTimeOffset? date)
        => date?.ToLocalTime().ToString("d", UiCulture) ?? "—";
    /// <summary>
    /// Takes whole cents. For example, 123456 becomes 1234.56 and, with a culture that groups by
    /// comma, "¥1,234.56". The format keeps decimals only when they are needed, so 1500 USD gives
    /// "$15". An unlisted code is prefixed, as in "GBP 15".
    /// </summary>
    private string Money(decimal cents, string currency = "CNY")
    {
        string amount = (cents / 100m).ToString("#,0.##", UiCulture);
        return currency switch
        {
            "CNY" => "¥" + amount,
            "USD" => "$" + amount,
            "EUR" => "€" + amount,
            _ => currency + " " + amount
        };
    }
    /// <summary>
    /// Step order matters. Comments and blocked elements are removed together with their inner text
    /// before the generic tag stripping, which would otherwise leave that text behind. For example,
    /// "&lt;p&gt;Hi&amp;amp;&lt;b&gt;you&lt;/b&gt;&lt;/p&gt;[docs](x)" becomes
    /// "\nHi&amp;amp;you\ndocs", then decodes and trims to "Hi&amp;you\ndocs". Non-breaking spaces
    /// become plain spaces. If any pattern times out, the trimmed source is returned without
    /// cleanup.
    /// </summary>
    private static string PlainText(string source)
    {
        try {
        string text = BlockedMarkup().Replace(source, "");
        text = BlockBreaks().Replace(text, "\n");
        text = Tags().Replace(text, "");
        text = MarkdownLinks().Replace(text, "$1");
        return
            EmptyLines().Replace(WebUtility.HtmlDecode(text).Replace('\u00A0', ' '), "\n\n").Trim();
        } catch (RegexMatchTimeoutException) { return source.Trim(); }
    }
    /// <summary>
    /// The \z alternatives drop an unclosed comment or element through to the end of the text. The
    /// \1 backreference requires a closing tag with the same name as the opening one. Singleline
    /// lets .*? cross line breaks.
    /// </summary>
    [GeneratedRegex(
        "<!--.*?(?:-->|\\z)|<(script|style|iframe|object|svg|template|noscript)\\b[^<>]*>.*?(?:</\\1\\s*>|\\z)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline,
        matchTimeoutMilliseconds: 100)]
    private static partial Regex BlockedMarkup();
    /// <summary>
    /// Both opening and closing block tags become a line break, so
    /// "&lt;li&gt;a&lt;/li&gt;&lt;li&gt;b&lt;/li&gt;" splits a and b onto separate lines.
    /// </summary>
    [GeneratedRegex("</?(?:br|p|div|li|ul|ol|h[1-6]|blockquote|pre|tr)\\b[^<>]*>",
        RegexOptions.IgnoreCase, matchTimeoutMilliseconds: 100)]
    private static partial Regex BlockBreaks();
    /// <summary>
    /// A letter must follow "&lt;", so plain text such as "a &lt; b" is not treated as a tag.
    /// </summary>
    [GeneratedRegex("</?[A-Za-z][^<>]*>", RegexOptions.None, matchTimeoutMilliseconds: 100)]
    private static partial Regex Tags();
    /// <summary>
    /// Keeps only the bracketed text of a link or image, so "![logo](a.png)" becomes "logo". Nested
    /// brackets or parentheses do not match and are left as they are.
    /// </summary>
    [GeneratedRegex("!?\\[([^\\[\\]\\r\\n]*)\\]\\([^()\\[\\]\\r\\n]*\\)",
        RegexOptions.None, matchTimeoutMilliseconds: 100)]
    private static partial Regex MarkdownLinks();
    /// <summary>
    /// Any run of two or more line breaks separated only by whitespace collapses to exactly one
    /// blank line.
    /// </summary>
    [GeneratedRegex("\\n[ \\t\\r\\n]*\\n", RegexOptions.None, matchTimeoutMilliseconds: 100)]
    private static partial Regex EmptyLines();
    /// <summary>
    /// Does nothing when the provider returns the same session as the one already monitored.
    /// Otherwise it cancels every pending payment check before clearing the map, records the new
    /// session, and then notifies subscribers.
    /// </summary>
    public void SessionChanged()
    {
        AccountSession? current = accountSessionProvider();
        if (monitoredAccount == current) return;
        foreach (OrderCheck check in paymentChecks.Values) check.Cancellation?.Cancel();
        paymentChecks.Clear();
        monitoredAccount = current;
        AccountScopeChanged?.Invoke();
    }
    /// <summary>
    /// Cancelling lifetime cancels every page token linked to it, and the guard in Page refuses any
    /// new load afterwards.
    /// </summary>
    public void Dispose()
    {
        lifetime.Cancel();
        lifetime.Dispose();
    }
    /// <summary>
    /// Rendering is handed to an InvitationLoad that holds this host, the page token and the root
    /// panel.
    /// </summary>
    public FrameworkElement Invitations() => Page(async (root, token) =>
    {
        InvitationLoad load = new() { Host = this, token = token, root = root };
        await load.RenderInviteAsync(null);
    });
    /// <summary>
    /// Codes are ordered newest first. The featured code is the newest one that has a share URL, or
    /// else the newest overall. For example, with an older code that has a link and a newer one
    /// without, the older one is featured. The generate button is primary only when there are no
    /// codes. The remaining codes follow below the featured row, separated by dividers.
    /// </summary>
    private Border BuildInviteCard(
        IReadOnlyList<PanelInviteCode> codes, Button refresh, Button generate, TextBlock feedback)
    {
        WrapPanel invitationActions = Actions(
            InvitationButton(refresh, "\uE72C", false, null),
            InvitationButton(generate, "\uE710", codes.Count == 0, null));
        StackPanel header = Column(
            Across(InvitationHeading("\uE8FA", Localize("邀请码", "Invite codes")), invitationActions));
        PanelInviteCode[] orderedCodes = [.. codes.OrderByDescending(code => code.CreatedAt)];
        PanelInviteCode? featured = orderedCodes.FirstOrDefault(code => code.ShareUrl is not null)
            ?? orderedCodes.FirstOrDefault();
        if (featured is null)
            Add(header, Ui.Card(Note(Localize("暂无邀请码。生成后即可分享给好友。", "Generate a code to start inviting friends.")),
                14, "SurfaceAltBrush", 11), 12);
        else
        {
            Add(header, Ui.Card(InviteCodeRow(featured, feedback, true), 14,
                "AccentSoftBrush", 11), 12);
        }
        // A single feedback label sits under the featured row, and every copy button reports into
        // it.
        Add(header, feedback);
        if (featured is not null)
            foreach (PanelInviteCode code in orderedCodes.Where(item => item != featured))
            {
                Add(header, Ui.Divider(1), 12);
                Add(header, Ui.Gap(InviteCodeRow(code, feedback, false), 0, 14, 14, 0), 10);
            }
        return Card(header, 20);
    }
    /// <summary>
    /// Only the featured row shows the share link text. When the featured code has no link, Copy
    /// Code becomes its primary action. Otherwise Copy Link is primary on the featured row.
    /// Automation names include the code, so screen-reader users can tell rows apart.
    /// </summary>
    private Grid InviteCodeRow(PanelInviteCode code, TextBlock feedback, bool featured)
    {
        TextBlock codeText = Ui.Text(code.Code, featured ? 19 : 15, "TextBrush", true, true);
        codeText.ToolTip = code.Code;
        StackPanel details = Ui.Stack(codeText);
        if (featured && code.ShareUrl is { } link)
        {
            TextBlock linkText = Ui.Text(link.AbsoluteUri, 12, "MutedBrush", false, true);
            linkText.ToolTip = link.AbsoluteUri;
            details.Children.Add(Ui.Gap(linkText, 4, 0, 0, 0));
        }
        if (code.CreatedAt is { } created)
            details.Children.Add(Ui.Gap(Ui.Text(DateText(created), 12,
                "MutedBrush"), 3, 0, 0, 0));
        bool promoted = featured && code.ShareUrl is null;
        Button copyCode = InvitationButton(ButtonFor(
            Localize("复制邀请码", "Copy Code"),
            () => Copy(code.Code, feedback, Localize("邀请码已复制。", "Invite code copied.")),
            primary: promoted
        ), "\uE8C8", promoted, Localize("复制邀请码 " + code.Code, "Copy code " + code.Code));
        // Codes without a share URL get only the copy-code button.
        if (code.ShareUrl is not { } invitation)
            return Across(details, Actions(copyCode));
        string copyTitle = featured ? Localize("复制邀请链接", "Copy Invite Link") : Localize("复制链接", "Copy Link");
        Button copyLink = InvitationButton(ButtonFor(
            copyTitle,
            () => Copy(invitation.AbsoluteUri, feedback, Localize("邀请链接已复制。", "Invite link copied.")),
            primary: featured
        ), "\uE71B", featured, featured ? copyTitle : Localize("复制链接 " + code.Code, "Copy link for " + code.Code));
        return Across(details, Actions(copyCode, copyLink));
    }
}
