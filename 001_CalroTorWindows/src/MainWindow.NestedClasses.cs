/*
 * Nested helper classes hold the state that MainWindow's asynchronous workflows need: loading
 * nodes and parsing profiles, matching proxy nodes to panel nodes, the embedded support-chat
 * WebView2 pane, and update checking. Each class keeps a back-reference to the owning MainWindow
 * plus the fields for one workflow, and its instance methods serve as callbacks, so handlers share
 * that state through fields. In the chat flow, ChatWindowState.InitializeAsync builds the WebView2
 * and wires its events. NavigationContext then either reveals the view or routes the failure to
 * ShowError. In the update flow, UpdateCoordinator drives the dialog, uses its pending task so
 * only one check or download runs at a time, and uses IsStillCurrent to drop results from a
 * superseded scope.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Per-load state: request cancels the load, and observedPlan remembers the last plan passed to
    /// PlanNeedsTicket.
    /// </summary>
    private sealed class NodeLoadContext
    {
        public MainWindow Owner;
        public CancellationTokenSource request;
        public PanelSubscription? observedPlan;
        public Action? OnTicketReceived;

        /// <summary>
        /// The TicketReceived startup step is marked only while the request is not cancelled, so a
        /// cancelled load never advances startup.
        /// </summary>
        internal void CompleteTicketStep()
        {
            if (!request.IsCancellationRequested) Owner.CompleteStartupStep(StartupStep.TicketReceived);
        }

        /// <summary>
        /// Reports that a ticket is needed when SubscriptionPlans.Issue returns no value for the
        /// plan at the current UTC time, and records the plan either way.
        /// </summary>
        internal bool PlanNeedsTicket(PanelSubscription plan)
        {
            observedPlan = plan;
            return !SubscriptionPlans.Issue(plan, DateTimeOffset.UtcNow).HasValue;
        }
    }

    private sealed class NodeProfileContext
    {
        public Task? ticketCompletion;
        public byte[] bytes;
        public NodeLoadContext Context;

        /// <summary>
        /// The delegate is created once and cached in OnTicketReceived, so later calls reuse it.
        /// The step is posted to the UI dispatcher, and the resulting task is kept in
        /// ticketCompletion so callers can await it.
        /// </summary>
        internal void DispatchTicketCompletion()
        {
            Action complete = Context.OnTicketReceived ??= Context.CompleteTicketStep;
            ticketCompletion = Context.Owner.Dispatcher.InvokeAsync(complete).Task;
        }
    }

    private sealed class ProfileBuildContext
    {
        public NodeVisibility visibility;
        public NodeProfileContext LoadContext;

        /// <summary>
        /// Needs LoadContext.bytes to hold the downloaded profile before it is called; visibility
        /// and the state directory are passed through to the transformer.
        /// </summary>
        internal MihomoProfile ParseProfile() =>
            MihomoProfileTransformer.CreateProfile(LoadContext.bytes, visibility, AppInstallation.MihomoStateDirectory);
    }

    /// <summary>
    /// Two lookups over the same panel nodes, one keyed by raw name and one by NormalizeNode's key.
    /// </summary>
    private sealed class NodeLookup
    {
        public ILookup<string, PanelNode> exact;
        public ILookup<string, PanelNode> normalized;

        /// <summary>
        /// Pairs the proxy node's id with its panel node; the node is null when no match or more
        /// than one match exists.
        /// </summary>
        internal (string, PanelNode?) MapNodeEntry(ProxyNode node) => (node.Id, FindNode(node.Name));

        /// <summary>
        /// At most two matches are taken, which is enough to tell one from many. The normalized
        /// lookup is tried only when the exact lookup finds nothing and the key is non-empty.
        /// Example: two panel nodes with the same raw name give two exact matches, so the result is
        /// null and the normalized lookup is never tried. A missing key in an ILookup yields an
        /// empty sequence, not an exception.
        /// </summary>
        internal PanelNode? FindNode(string name)
        {
            PanelNode[] matches = exact[name].Take(2).ToArray();
            if (matches.Length == 0)
            {
                string? key = NormalizeNode(name);
                if (!string.IsNullOrEmpty(key)) matches = normalized[key].Take(2).ToArray();
            }
            return matches.Length == 1 ? matches[0] : null;
        }
    }

    /// <summary>
    /// web is the live WebView2 inside body, or null. closed is set by OnHostClosed and checked
    /// after each await and in each callback, so late events never touch a closed window.
    /// </summary>
    private sealed class ChatWindowState
    {
        public MainWindow Owner;
        public Uri url;
        public Microsoft.Web.WebView2.Wpf.WebView2? web;
        public Grid body;
        public bool closed;
        public Action? showNavigationFailure;

        internal void OpenInBrowser() => Owner.OpenBrowser(url, null);

        /// <summary>
        /// Removes the view from the visual tree before disposing it; setting web to null makes
        /// repeated calls no-ops.
        /// </summary>
        internal void RemoveWebView()
        {
            if (web == null) return;
            body.Children.Remove(web);
            web.Dispose();
            web = null;
        }

        /// <summary>
        /// Ignored after closing. The body is cleared and replaced by a message. When canRetry is
        /// true the button reruns InitializeAsync; otherwise it opens the chat in the external
        /// browser.
        /// </summary>
        internal void ShowError(string detail, bool canRetry)
        {
            if (closed) return;
            RemoveWebView();
            body.Children.Clear();
            var button = canRetry
                ? Ui.Button(Owner.Localize("重试", "Try Again"), async () => await InitializeAsync())
                : Ui.Button(Owner.Localize("在浏览器打开", "Open in Browser"), OpenExternal);
            body.Children.Add(Owner.Message(Owner.Localize("无法加载对话", "Couldn't load chat"), detail, button, "\uE8BD"));
        }

        internal async void OnRetryClicked()
        {
            await InitializeAsync();
        }

        internal void OpenExternal() => Owner.OpenBrowser(url, null);

        /// <summary>
        /// The placeholder message is added first. After each await the closed flag is checked,
        /// because the host window may close while the environment or core is still being created.
        /// </summary>
        internal async Task InitializeAsync()
        {
            body.Children.Clear();
            body.Children.Add(Owner.Message(Owner.Localize("正在打开客服对话…", "Opening support chat…"), Owner.Localize("请稍候。", "Please wait."), null, "\uE8BD"));
            try
            {
                NavigationContext navigation = new() { Host = this };
                // Browser data is kept in its own support-webview folder under the app's user data
                // directory.
                string folder = Path.Combine(App.UserDataDirectory, "support-webview");
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, folder, null);
                if (closed) return;
                // The view starts hidden and becomes visible only after NavigationContext sees a
                // successful navigation.
                navigation.view = new Microsoft.Web.WebView2.Wpf.WebView2 { Visibility = Visibility.Hidden };
                web = navigation.view;
                // Inserted at index 0, so in the Grid the placeholder at index 1 draws on top
                // until OnNavigationCompleted removes it.
                body.Children.Insert(0, navigation.view);
                await navigation.view.EnsureCoreWebView2Async(environment);
                if (closed) return;
                CoreWebView2 core = navigation.view.CoreWebView2;
                // Host objects, web messages, dev tools, password saving and autofill are all
                // turned off for this page.
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.NavigationStarting += OnNavigationStarting;
                core.NewWindowRequested += OnNewWindowRequested;
                // Every permission request from the page is denied.
                core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
                core.NavigationCompleted += navigation.OnNavigationCompleted;
                core.ProcessFailed += OnProcessFailed;
                core.Navigate(url.AbsoluteUri);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                ShowError(Owner.Localize("此设备缺少 WebView2 运行时，可在浏览器中继续。", "WebView2 Runtime is unavailable. You can continue in your browser."), false);
            }
            catch (Exception)
            {
                ShowError(Owner.Localize("请重试，或在浏览器中打开客服。", "Try again or open chat in your browser."), true);
            }
        }

        /// <summary>
        /// Only absolute https addresses on the default port, on the chat URL's host
        /// (case-insensitive) and with no user info, may load. Anything else is cancelled. For
        /// example, an https address on port 8443 of the same host is blocked. If the user started
        /// the navigation and the address parsed, it is opened in the external browser.
        /// </summary>
        internal void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? target)
                && target.Scheme == Uri.UriSchemeHttps
                && target.IsDefaultPort
                && target.Host.Equals(url.Host, StringComparison.OrdinalIgnoreCase)
                && target.UserInfo.Length == 0)
            {
                return;
            }
            e.Cancel = true;
            if (e.IsUserInitiated && target != null) Owner.OpenBrowser(target, null);
        }

        internal void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled stops WebView2 from opening its own popup. Only
            // user-initiated requests with a valid absolute URI go to the external browser.
            e.Handled = true;
            if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? target)) Owner.OpenBrowser(target, null);
        }

        internal void ShowNavigationFailure()
        {
            ShowError(Owner.Localize("请重试，或在浏览器中打开客服。", "Try again or open chat in your browser."), true);
        }

        internal void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // The failure is posted through the dispatcher before any UI change is made.
            Owner.Dispatcher.BeginInvoke(new Action(ShowProcessFailure));
        }

        internal void ShowProcessFailure()
        {
            ShowError(Owner.Localize("请重试，或在浏览器中打开客服。", "Try again or open chat in your browser."), true);
        }

        internal async void OnRetryButtonClick(object sender, RoutedEventArgs e)
        {
            await InitializeAsync();
        }

        internal void OnHostClosed(object? sender, EventArgs e)
        {
            // closed is set before the view is removed, so pending awaits and queued callbacks see
            // it and return.
            closed = true;
            RemoveWebView();
        }
    }

    /// <summary>
    /// Links the view made by one InitializeAsync call to its completion handler and to the shared
    /// chat state.
    /// </summary>
    private sealed class NavigationContext
    {
        public Microsoft.Web.WebView2.Wpf.WebView2 view;
        public ChatWindowState Host;

        internal void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (Host.closed) return;
            // Success means IsSuccess and an HTTP status from 200 to 399. The placeholder is
            // removed only if it is still there, since a later navigation leaves just the view as
            // a child.
            if (e.IsSuccess && e.HttpStatusCode >= 200 && e.HttpStatusCode < 400)
            {
                if (Host.body.Children.Count > 1) Host.body.Children.RemoveAt(1);
                view.Visibility = Visibility.Visible;
                return;
            }
            // Cancelled navigations are not reported as failures. Other failures are posted to the
            // dispatcher with a delegate cached in showNavigationFailure.
            if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                Action failure = Host.showNavigationFailure ??= Host.ShowNavigationFailure;
                Host.Owner.Dispatcher.BeginInvoke(failure);
            }
        }
    }

    private sealed class ReleaseResolutionState
    {
        public MainWindow Owner;
        public CancellationToken cancellationToken;
        public UpdateScope scope;
        public UpdateRoute? route;

        internal Task<RemoteConfigurationResult> LoadRemoteConfig() =>
            Owner.remote.LoadForUpdateAsync(Owner.brand.OssUrls, cancellationToken);

        /// <summary>
        /// Throws OperationCanceledException if the token is cancelled or the scope is no longer
        /// current. It also throws when a route was captured and it no longer matches the owner's
        /// current route; a null route skips that check.
        /// </summary>
        internal void ThrowIfSuperseded()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Owner.IsCurrentUpdateScope(scope) || (route.HasValue && route != Owner.CurrentUpdateRoute)) throw new OperationCanceledException();
        }
    }

    private sealed partial class UpdateCoordinator
    {
        /// <summary>
        /// pending is the single running check or download; new work starts only once it has
        /// completed. holdingHandoff records whether this coordinator set the owner's
        /// updateHandoffPending flag.
        /// </summary>
        public CancellationToken token;
        public MainWindow Owner;
        public UpdateScope scope;
        public bool restoring;
        public CancellationTokenSource request;
        public Window dialog;
        public UpdateRoute? initialRoute;
        public Button close;
        public WindowsRelease? initialRelease;
        public Task pending;
        public ContentControl action;
        public TextBlock headline;
        public TextBlock notice;
        public TextBlock publishedVersion;
        public StackPanel publishedRow;
        public TextBlock notesText;
        public Border notes;
        public bool downloading;
        public ProgressBar progress;
        public WindowsUpdateDownload? download;
        public bool holdingHandoff;
        public (string Version, string Executable)? install;
        public string checking;
        public Action<string>? OpenDownloadStatus;

        internal bool IsStillCurrent() => !token.IsCancellationRequested && Owner.IsCurrentUpdateScope(scope);

        internal void OnRetryClicked(object sender, RoutedEventArgs e)
        {
            RetryCheckIfIdle();
        }

        internal void OnClosing(object? sender, CancelEventArgs args)
        {
            // The dialog cannot close while restoring is true and this coordinator is still
            // current.
            args.Cancel = restoring && IsStillCurrent();
        }

        internal void OnDialogClosed(object? sender, EventArgs e)
        {
            // Clears the owner's reference to this dialog and cancels request.
            Owner.updateDialog = null;
            request.Cancel();
        }

        internal void OnContentRendered(object? sender, EventArgs args)
        {
            // Unsubscribes first so the initial result is shown only once. If the route changed
            // since the dialog was opened, the dialog is closed instead of showing a stale
            // release.
            dialog.ContentRendered -= OnContentRendered;
            if (!IsStillCurrent()) return;
            if (initialRoute != Owner.CurrentUpdateRoute) { dialog.Close(); return; }
            close.Focus();
            try { ShowReleaseResult(initialRelease, false); }
            catch (Exception) { ShowCheckFailure(Owner.Localize("请稍后重试。", "Try again later.")); }
        }

        internal void RetryCheckIfIdle()
        {
            // Does nothing while a check or download is still running or after the scope is
            // superseded.
            if (pending.IsCompleted && IsStillCurrent()) pending = CheckForUpdateAsync();
        }

        internal void SetActionButton(Button button)
        {
            button.MinHeight = 44;
            action.Content = Ui.Gap(button, top: 8);
        }

        internal void ShowCheckFailure(string message)
        {
            SetSettingsStatus(headline, Owner.Localize("无法检查更新", "Couldn't Check for Updates"));
            SetSettingsStatus(notice, message);
            SetActionButton(Ui.Button(Owner.Localize("重试", "Try Again"), RetryCheckIfIdle));
        }

        /// <summary>
        /// Flow: a null release shows "no update". An unparsable installed or published version
        /// shows a failure. A published version that is not newer shows "up to date". Otherwise the
        /// update is offered. Cached results are never marked required, never offer a direct
        /// download, and are not recorded as shown.
        /// </summary>
        internal void ShowReleaseResult(WindowsRelease? release, bool isCached)
        {
            if (isCached) SetSettingsStatus(notice, Owner.Localize("暂时无法获取实时更新信息，以下为缓存结果。", "Couldn't load live update information. Showing cached information."));
            if (release == null)
            {
                SetSettingsStatus(headline, isCached ? Owner.Localize("缓存中暂无 Windows 发布信息", "No Windows release is listed in the cache") : Owner.Localize("暂无可用更新", "No update is available"));
                return;
            }
            var installed = ReleaseVersion.Parse(Owner.brand.Version);
            if (installed == null) { ShowCheckFailure(Owner.Localize("无法识别当前安装的版本。", "Couldn't identify the installed version.")); return; }
            var published = ReleaseVersion.Parse(release.Version);
            if (published == null) { ShowCheckFailure(Owner.Localize("发布信息中的版本号无效。", "The published version number is invalid.")); return; }
            publishedVersion.Text = release.Version;
            publishedRow.Visibility = Visibility.Visible;
            if (installed.CompareTo(published) >= 0)
            {
                SetSettingsStatus(headline, isCached ? Owner.Localize("缓存中没有更新的版本", "The cache doesn't list a newer version") : Owner.Localize("已是最新版本", "You're up to date"));
                return;
            }
            // Example: installed 1.2.0, published 1.3.0, minimum 1.2.5. Installed is below the
            // minimum, so the update is required on a live result even when IsRequired is false.
            bool isRequired = !isCached && (release.IsRequired || (ReleaseVersion.Parse(release.MinimumVersion) is { } minimum && installed.CompareTo(minimum) < 0));
            SetSettingsStatus(headline, isRequired ? Owner.Localize("需要更新", "Update Required") : Owner.Localize("发现新版本", "Update Available"));
            if (!string.IsNullOrWhiteSpace(release.ReleaseNotes))
            {
                notesText.Text = release.ReleaseNotes;
                notes.Visibility = Visibility.Visible;
            }
            // A direct download is offered only for a live result that WindowsUpdateDownloader
            // accepts and when the installed executable can be found; otherwise the download page
            // is offered.
            if (!isCached && WindowsUpdateDownloader.CanDownload(release) && GetInstalledExecutable() is { } executable)
            {
                SetSettingsStatus(notice, Owner.Localize("校验通过后，客户端将断开连接、安装更新并重启。", "After verification, the client will disconnect, install the update, and restart."));
                ShowDownloadAction(release, executable);
            }
            else
            {
                if (!isCached) SetSettingsStatus(notice, Owner.Localize("此版本请通过下载页安装。", "Install this version from the download page."));
                string label = Owner.Localize("打开下载页", "Open Download"); SetActionButton(Ui.Button(WorkspaceStyle.WorkspaceActionLabel("\uE8A7", label), () =>
                {
                    // The status callback is cached once and shows browser-open messages in the
                    // notice line.
                    if (IsStillCurrent()) Owner.OpenBrowser(release.DownloadUrl, OpenDownloadStatus ??= message => SetSettingsStatus(notice, message, true));
                }, "PrimaryButton", label));
            }
            // Only versions shown from live data are added to the owner's shownUpdateVersions.
            if (!isCached) Owner.shownUpdateVersions.Add(published);
        }

        internal void ShowNotice(string message)
        {
            SetSettingsStatus(notice, message, true);
        }

        internal void ShowDownloadAction(WindowsRelease release, string executable)
        {
            string label = Owner.Localize("下载并安装", "Download and Install");
            SetActionButton(Ui.Button(WorkspaceStyle.WorkspaceActionLabel("\uE8A7", label), () =>
            {
                if (pending.IsCompleted && IsStillCurrent()) pending = DownloadAndInstallAsync(release, executable);
            }, "PrimaryButton", label));
        }

        internal void ReportDownloadProgress(WindowsUpdateDownloadProgress value)
        {
            // Updates are skipped when no download is running, the scope is stale, or the total
            // size is unknown or zero. Example: 50 of 200 bytes gives 25; the value is capped at
            // 100.
            if (!downloading || !IsStillCurrent() || value.TotalBytes is not > 0) return;
            progress.IsIndeterminate = false;
            progress.Value = Math.Min(100, value.BytesReceived / (double)value.TotalBytes.Value * 100);
        }

        internal void ReleaseHandoffHold()
        {
            // Clears both this coordinator's flag and the owner's flag, but only if this
            // coordinator holds the handoff.
            if (holdingHandoff) holdingHandoff = Owner.updateHandoffPending = false;
        }

        /// <summary>
        /// The close button becomes Cancel and is focused only when cancelling is allowed. The
        /// action slot is cleared, the notice is collapsed, and the progress bar runs indeterminate
        /// until ReportDownloadProgress sets real values.
        /// </summary>
        internal void ShowBusy(string label, bool canCancel)
        {
            if (canCancel) close.Focus();
            close.Content = Owner.Localize("取消", "Cancel");
            close.IsEnabled = canCancel;
            action.Content = null;
            SetSettingsStatus(headline, label);
            SetSettingsStatus(notice, "");
            notice.Visibility = Visibility.Collapsed;
            AutomationProperties.SetName(progress, label);
            progress.Value = 0;
            progress.IsIndeterminate = true;
            progress.Visibility = Visibility.Visible;
        }

        internal void ShowIdle()
        {
            // Reverses ShowBusy: hides the progress bar and restores an enabled Close button.
            progress.IsIndeterminate = false;
            progress.Visibility = Visibility.Collapsed;
            close.IsEnabled = true;
            close.Content = Owner.Localize("关闭", "Close");
        }

        /// <summary>
        /// Hides the published-version row and the notes before the new result arrives.
        /// Cancellation is ignored only once the coordinator is no longer current. A cancellation
        /// while still current falls through to the general handler and shows the retry message.
        /// The idle state is restored only for a current scope.
        /// </summary>
        internal async Task CheckForUpdateAsync()
        {
            ShowBusy(checking, true);
            publishedRow.Visibility = notes.Visibility = Visibility.Collapsed;
            try
            {
                var (latest, isCached) = await Owner.ResolveWindowsReleaseAsync(scope, token, null);
                if (IsStillCurrent()) ShowReleaseResult(latest, isCached);
            }
            catch (OperationCanceledException) when (!IsStillCurrent())
            {
            }
            catch (RemoteConfigurationException error)
            {
                if (!IsStillCurrent()) return;
                // The two known remote-configuration errors get their own messages; any other kind
                // uses the exception's own localized text.
                string message = error.Kind switch
                {
                    RemoteConfigurationError.Unavailable => Owner.Localize("无法连接更新服务器，请检查网络后重试。", "Couldn't connect to the update server. Check your network and try again."),
                    RemoteConfigurationError.InvalidDocument => Owner.Localize($"无法验证发布信息，请联系 {Owner.brand.DisplayName} 支持。", $"Couldn't verify the published update. Contact {Owner.brand.DisplayName} support."),
                    _ => error.LocalizedMessage(Owner.English)
                };
                ShowCheckFailure(message);
            }
            catch (Exception)
            {
                if (IsStillCurrent()) ShowCheckFailure(Owner.Localize("请稍后重试。", "Try again later."));
            }
            finally { if (IsStillCurrent()) ShowIdle(); }
        }
    }
}
