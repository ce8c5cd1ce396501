/*
 * Manages the window's service state: loading remote configuration into a panel client, restoring
 * and changing the signed-in session, fetching and applying the proxy node profile, and tracking
 * startup progress and subscription plan notices. RefreshConfigurationAsync installs a new panel
 * client and then hands off to RestoreSessionAsync or LoadNodesAsync, and SetSessionAsync changes
 * the account and then starts a node load. The fields sessionRevision, nodeRequest and
 * subscriptionRevision act as generation markers, so results from superseded async work are
 * dropped instead of being applied to a newer gateway or account. Startup steps must be reported
 * in enum order, because CompleteStartupStep accepts only the step after the current one.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Loads configuration and builds a new panel client on the thread pool, then commits both on
    /// the UI thread. If the gateway origin changed, it first disconnects and clears the session
    /// before the new client replaces the old one. Because &amp;&amp; binds tighter than ||, the
    /// guard lets an initial load run even while quitting, but never while a proxy recovery or
    /// another refresh is running.
    /// </summary>
    private async Task RefreshConfigurationAsync(bool initialLoad)
    {
        if (recoveringProxy || refreshingConfiguration || quitting && !initialLoad) return;

        // Set before the first await so that an overlapping call returns at the guard above.
        refreshingConfiguration = true;
        // With no panel yet, the full configuration UI is redrawn. Otherwise only the settings
        // status callback runs, if one is registered.
        if (panel is null)
        {
            UpdateConfigurationUi();
        }
        else
        {
            refreshSettingsStatus?.Invoke();
        }

        try
        {
            // Both the remote load and the client construction run off the UI thread. The tuple
            // carries the kept settings and the new client back to the dispatcher.
            var (settings, updated) = await Task.Run(async () =>
            {
                // The startup path passes RecentConfigurationAge to LoadForStartupAsync. Later
                // refreshes call LoadAsync. Both observe the window lifetime token.
                RemoteConfigurationResult result = initialLoad
                    ? await remote.LoadForStartupAsync(
                        brand.OssUrls,
                        RecentConfigurationAge,
                        lifetime.Token).ConfigureAwait(false)
                    : await remote.LoadAsync(brand.OssUrls, lifetime.Token).ConfigureAwait(false);
                lifetime.Token.ThrowIfCancellationRequested();

                var installedVersion = ReleaseVersion.Parse(brand.Version) is not null
                    ? brand.Version
                    : typeof(App).Assembly.GetName().Version!.ToString(3);
                // The client receives two product tokens: the installation id with the installed
                // version, and a comment holding the three-part Windows NT version.
                var updatedPanel = result.Configuration.CreatePanelClient(
                    App.UserDataDirectory,
                    PackagedServiceKeys.ReadGatewayKey,
                    [
                        new ProductInfoHeaderValue(brand.InstallationId, installedVersion),
                        new ProductInfoHeaderValue(
                            $"(Windows NT {Environment.OSVersion.Version.ToString(3)})")
                    ]);

                // The kept settings are a copy with GatewaySiteKey set to null. The client was
                // already built from the unmodified configuration.
                return (
                    Settings: result.Configuration with { GatewaySiteKey = null },
                    Client: updatedPanel);
            }, lifetime.Token);

            // Checked again after resuming on the UI thread, so a shutdown during the load never
            // commits new state.
            lifetime.Token.ThrowIfCancellationRequested();
            // Keep the last usable configuration if no client could be created.
            if (updated is null)
            {
                // This goes to the general catch below, so panel and configuration keep their
                // previous values. On a first load, the error is also kept as
                // configurationFailure.
                throw new RemoteConfigurationException(
                    RemoteConfigurationError.MissingGatewayKey);
            }

            // On a first load previousGateway is null, so the teardown below runs only when an
            // existing gateway changes origin.
            var previousGateway = panel?.GatewayOrigin;
            if (previousGateway is not null && previousGateway != updated.GatewayOrigin)
            {
                // The saved token authenticates this exact gateway. No valid
                // proxy profile can survive the service identity transition.
                switchingGateway = true;
                InvalidateUpdateScope();
                CancelOfficialWebsiteOpen();
                await connection.DisconnectAsync();
                // If the proxy could not be restored, the refresh stops here and the old panel
                // stays active. The finally block still clears switchingGateway and the refreshing
                // flag.
                if (connection.State != ConnectionState.Disconnected)
                {
                    ShowFeedback(
                        Localize(
                            "请先恢复系统代理，再重试配置更新。",
                            "Restore the system proxy before refreshing configuration."),
                        true);
                    return;
                }

                nodeRequest?.Cancel();
                // Bumping the revision makes any in-flight RestoreSessionAsync or SetSessionAsync
                // for the old gateway discard its result.
                sessionRevision++;
                session = null;
                sessionNotice = null;
                OnAccountSessionChanged();
                // The node profile came from the old gateway, so it is cleared before the new
                // client is installed.
                await connection.SetProfileAsync(null);
            }

            // Commit point: from here on, every reader sees the new configuration and client
            // together.
            configuration = settings;
            panel = updated;
            switchingGateway = false;
            InvalidateUpdateScope();
            CancelOfficialWebsiteOpen();
            SyncSupportTicketScope();
            configurationFailure = null;
            // Counts only if the startup bar currently sits one step before ConfigurationLoaded.
            CompleteStartupStep(StartupStep.ConfigurationLoaded);

            if (session is null)
            {
                // RestoreSessionAsync sets restoringSession before its first await, so the UI
                // update between the start and the await already shows the restore in progress.
                var restore = RestoreSessionAsync();
                UpdateConfigurationUi();
                await restore;
            }
            else if (connection.State == ConnectionState.Disconnected)
            {
                // Signed in and disconnected: reload nodes from the new client. A live connection
                // is left untouched.
                await LoadNodesAsync();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // A trust failure before the first gateway is active must drive the
            // normal blocked-start screen rather than remaining in "starting".
            if (panel is null) configurationFailure = error as RemoteConfigurationException;
            // Panel and configuration exceptions show their own localized text. Anything else
            // shows the generic message.
            ShowFeedback(ServiceError(error, Localize("服务配置暂不可用。", "Service configuration is unavailable.")), true);
        }
        finally
        {
            // Runs on every exit path, including the early return after a failed disconnect, so
            // the flags never stay set.
            switchingGateway = false;
            refreshingConfiguration = false;
            UpdateConfigurationUi();
        }
    }

    /// <summary>
    /// Does nothing during startup or shutdown. Otherwise it redraws the shell, then either the
    /// settings status (on the settings page) or the current page, then the node dialog and the
    /// connected update check.
    /// </summary>
    private void UpdateConfigurationUi()
    {
        if (starting || quitting || lifetime.IsCancellationRequested) return;

        UpdateShell();
        if (page == "settings") refreshSettingsStatus?.Invoke();
        else RenderPage();
        refreshNodeDialog?.Invoke();
        RefreshConnectedUpdateCheck();
    }

    // Ambiguous failures must not sign out. SignInRequired is the only error that
    // clears the saved session of this gateway.
    private async Task RestoreSessionAsync()
    {
        // Keep the exact gateway that owns this refresh. The user may switch while
        // the request is in flight; an old result must never mutate the new scope.
        var client = panel;
        // Skips when there is no client, someone is already signed in, a restore is running, or
        // this gateway is listed in ignoredSessions because an earlier saved record could not be
        // removed.
        if (client is null || session is not null || quitting || restoringSession ||
            ignoredSessions.Contains(client.GatewayOrigin)) return;

        restoringSession = true;
        // Captured before any await. SetSessionAsync and a gateway switch both increment
        // sessionRevision, which marks this result as stale.
        var revision = sessionRevision;
        sessionNotice = null;
        try
        {
            // Storage failures here fall to the storage catch below, which never deletes the
            // record.
            var saved = storage.ReadSession(client.GatewayOrigin);
            if (saved is null)
            {
                CompleteStartupStep(StartupStep.SessionChecked);
                return;
            }

            // Only a thrown PanelException of kind SignInRequired leads to deletion. Every other
            // failure leaves the saved record for a later retry.
            await client.ValidateSessionAsync(saved, lifetime.Token);
            if (revision != sessionRevision || panel?.GatewayOrigin != client.GatewayOrigin ||
                session is not null || quitting)
            {
                // A newer sign-in/out or gateway switch superseded this result.
                return;
            }
            // Sign the account into the UI before node retrieval. Subscription
            // endpoints may still be cold on the first launch; that must not
            // make a valid credential look absent.
            session = saved;
            OnAccountSessionChanged();
            CompleteStartupStep(StartupStep.SessionChecked);
            // Started before the UI update because LoadNodesAsync sets nodesLoading before its
            // first await, so the redraw already shows nodes loading.
            var nodeLoad = LoadNodesAsync();
            UpdateConfigurationUi();
            await nodeLoad;
        }
        catch (PanelException error) when (error.Kind == PanelErrorKind.SignInRequired)
        {
            // A stale SignInRequired must not delete a record that may now belong to a newer sign-in
            // or gateway.
            if (revision != sessionRevision || panel?.GatewayOrigin != client.GatewayOrigin ||
                session is not null)
            {
                return;
            }

            // Reached only for a current result, so the session check counts exactly once.
            CompleteStartupStep(StartupStep.SessionChecked);
            try
            {
                // Deletion uses the gateway captured at the start, which the check above proved is
                // still active.
                storage.DeleteSession(client.GatewayOrigin);
                sessionNotice = Localize(
                    "上次登录已过期，请重新登录。",
                    "Your previous session expired. Sign in again.");
            }
            catch (Exception removalError) when (removalError is IOException or
                                                  UnauthorizedAccessException)
            {
                // Do not restore an authorization state that was proved unsafe;
                // the user can still recover by signing in again.
                sessionNotice = Localize(
                    "登录已过期，无法清除本机记录。",
                    "Your previous session expired and couldn't be removed.");
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception storageError) when (storageError is IOException or
                                              UnauthorizedAccessException or
                                              System.Security.Cryptography.CryptographicException or
                                              System.Text.Json.JsonException)
        {
            // Never infer sign-out from a local storage or permission failure.
            sessionNotice = Localize("无法读取本机登录记录。", "Couldn't read the saved sign-in.");
        }
        catch (Exception)
        {
            // Network and service failures keep the saved record, so the user can retry without
            // signing in again.
            sessionNotice = Localize(
                "暂时无法验证上次登录，可重试或重新登录。",
                "Couldn't verify the saved session. Retry or sign in again.");
        }
        finally
        {
            // Redraws the shell, and the account page when it is showing, so the notice set above
            // becomes visible.
            restoringSession = false;
            if (!starting && !quitting && !lifetime.IsCancellationRequested)
            {
                UpdateShell();
                if (page == "account") RenderPage();
            }
        }
    }

    /// <summary>
    /// Resets all per-account state whenever the session changes: update prompts already shown,
    /// update scope, subscription data, ticket notifications, commerce state and the support ticket
    /// scope.
    /// </summary>
    private void OnAccountSessionChanged()
    {
        CancelOfficialWebsiteOpen();
        shownUpdateVersions.Clear();
        InvalidateUpdateScope();
        ResetSubscription();
        ClearTicketNotifications();
        commerce.SessionChanged();
        SyncSupportTicketScope();
    }

    private void SyncSupportTicketScope()
    {
        // Skipped during startup. FinishStartup calls this again once the layout exists.
        if (!starting && !quitting) supportTickets.Configure(panel, session);
    }

    // Completion is deferred until the profile write succeeds.
    private async Task SetSessionAsync(AccountSession? updated, bool afterSignIn)
    {
        // Callers treat OperationCanceledException as "abandoned". It is also thrown when a
        // session from a different gateway than the active panel is offered.
        if (quitting) throw new OperationCanceledException();
        if (updated is not null && (panel is null || updated.PanelUrl != panel.GatewayOrigin))
        {
            throw new OperationCanceledException();
        }

        // Any later SetSessionAsync or gateway switch increments this again, which cancels this
        // call at the checks after each await.
        var revision = ++sessionRevision;
        var last = session;
        // When the session is unchanged, the disconnect is skipped and only the steps below run.
        if (last != updated)
        {
            // Current wire data belongs to the active gateway. Retire it before
            // the first await.
            pendingAccountChange = revision;
            CancelOfficialWebsiteOpen();
            try
            {
                InvalidateUpdateScope();
                nodeRequest?.Cancel();
                await connection.DisconnectAsync();
                // Signing in requires a disconnected proxy. Signing out proceeds even if the
                // disconnect did not finish. The exception reaches the caller after the finally
                // block runs.
                if (updated is not null && connection.State != ConnectionState.Disconnected)
                {
                    throw new InvalidOperationException(Localize("请先恢复系统代理，再重试。", "Restore the system proxy, then try again."));
                }
            }
            finally
            {
                if (pendingAccountChange == revision)
                {
                    pendingAccountChange = null;
                    UpdateOfficialWebsiteButtons();
                }
            }
        }

        // Rechecked after the await, because a newer session change or a quit may have happened
        // during the disconnect.
        if (quitting || revision != sessionRevision) throw new OperationCanceledException();

        sessionNotice = null;
        if (updated is null)
        {
            // Signing out deletes the record saved for the previous session's gateway. If deletion
            // fails, that gateway goes into ignoredSessions so RestoreSessionAsync will not bring
            // the record back.
            var oldGateway = last?.PanelUrl;
            if (oldGateway is not null)
            {
                try
                {
                    storage.DeleteSession(oldGateway);
                }
                catch (Exception error) when (error is IOException or
                                              UnauthorizedAccessException)
                {
                    ignoredSessions.Add(oldGateway);
                    sessionNotice = Localize(
                        "已退出，无法清除本机登录记录。",
                        "Signed out. The saved session couldn't be removed.");
                    ShowFeedback(sessionNotice, true);
                }
            }
        }
        session = updated;
        OnAccountSessionChanged();
        if (updated is not null)
        {
            try
            {
                // A successful save removes the gateway from ignoredSessions, so a later launch
                // can restore it again.
                storage.SaveSession(updated);
                ignoredSessions.Remove(updated.PanelUrl);
            }
            catch (Exception error) when (error is IOException or
                                          UnauthorizedAccessException or
                                          System.Security.Cryptography.CryptographicException)
            {
                // Keep the verified account usable for this app session.
                // Never retain an unremoved unknown durable credential.
                sessionNotice = Localize(
                    "无法保存登录会话。",
                    "Couldn't save the sign-in session.");
                // On a failed save, the gateway is ignored and any older record under it is
                // deleted. The account stays signed in only for this run.
                var unsavedGateway = updated.PanelUrl;
                ignoredSessions.Add(unsavedGateway);
                try
                {
                    storage.DeleteSession(unsavedGateway);
                }
                catch (Exception removalError) when (removalError is IOException or
                                                     UnauthorizedAccessException)
                {
                    // Any durable leftover is ignored until explicit removal.
                }
                ShowFeedback(sessionNotice, true);
            }
        }
        // Every session change clears the proxy profile. Nodes are loaded again only for a
        // signed-in account.
        await connection.SetProfileAsync(null);
        // Rechecked after the await: a newer change, a quit, or a gateway switch away from the new
        // session's gateway abandons this call.
        if (quitting || revision != sessionRevision ||
            (updated is not null && updated.PanelUrl != panel?.GatewayOrigin))
        {
            throw new OperationCanceledException();
        }

        nodeNotice = null;
        UpdateShell();
        // Signing out only redraws. Signing in starts a node load without awaiting it and passes
        // afterSignIn along.
        if (updated is null) RenderPage();
        else _ = LoadNodesAsync(afterSignIn: afterSignIn);
    }

    // Fetch encrypted profile bytes while disconnected. Decrypt and validate it off
    // the UI thread before the cancellable connection state mutation.
    private async Task LoadNodesAsync(bool feedback = false, bool afterSignIn = false)
    {
        // Node loads run only while disconnected. The feedback flag decides whether the user is
        // told why nothing happened.
        if (quitting) return;
        if (connection.State != ConnectionState.Disconnected)
        {
            if (feedback)
            {
                ShowFeedback(
                    Localize("请断开连接后再更新线路。", "Disconnect before refreshing nodes."),
                    true);
            }
            return;
        }
        // Needs an active client, a session and a configuration. Without all three there is
        // nothing to load.
        if (panel is not { } currentPanel || session is not { } account ||
            configuration is not { } currentConfiguration) return;

        // Cancels any earlier load. The new source is linked to the lifetime token, so a shutdown
        // also cancels it.
        nodeRequest?.Cancel();
        var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        nodeRequest = request;
        // signInNodeRequest tracks only loads started right after signing in, and is cleared with
        // the request.
        signInNodeRequest = afterSignIn ? request : null;
        nodesLoading = true;
        nodeNotice = null;
        QueueConnectionRedraw();
        var enriching = false;
        // The returned revision lets SetKnownSubscription drop the plan if the subscription was
        // reset during this load.
        var subscriptionCheck = BeginSubscriptionCheck();
        // Request metadata with the profile so the renewal boundary is one
        // observation. Profile internals remain an atomic application below.
        PanelSubscription? observedPlan = null;
        // Starts the node metadata request alongside the profile request without awaiting it.
        // Failures become an empty list, and the result is used only for tags after nodes are
        // applied.
        var metadata = ReadNodeMetadataAsync(currentPanel, account, request.Token);
        try
        {
            // Stays completed unless the startup callback below replaces it.
            var ticketCompletion = Task.CompletedTask;
            var encryptedProfile = await currentPanel.ProxyProfileAsync(
                account,
                starting
                    ? () =>
                    {
                        // The panel client calls back off the UI thread, so the step and the
                        // ticket refresh run on the dispatcher. The ticket refresh is awaited
                        // before ProfileFetched, keeping startup steps in order.
                        ticketCompletion = Dispatcher.InvokeAsync(() =>
                        {
                            CompleteStartupStep(StartupStep.TicketReceived);
                            return supportTickets.RefreshAfterAccountActivityAsync(request.Token);
                        }).Task.Unwrap();
                    }
                    : null,
                plan =>
                {
                    // Records the plan seen with the profile and answers the client's question: a
                    // cached confirmedPlanConversion entry wins, otherwise ConversionReady
                    // decides. A null plan answers false.
                    observedPlan = plan;
                    return plan is not null &&
                           (confirmedPlanConversion.GetValueOrDefault(plan) ?? ConversionReady(plan));
                },
                request.Token);
            request.Token.ThrowIfCancellationRequested();
            // Stores the plan seen in the same response as the profile, if this subscription check
            // is still current.
            if (observedPlan is not null) SetKnownSubscription(subscriptionCheck, observedPlan);
            if (encryptedProfile is null)
            {
                // No profile was returned. Clear it only while disconnected so an
                // active connection can still recover the network.
                if (connection.State == ConnectionState.Disconnected)
                    await connection.SetProfileAsync(null, request.Token);
                // Returns through the finally block, which ends the request.
                return;
            }
            MihomoProfile? profile;
            try
            {
                // Waits for the startup ticket refresh so that ProfileFetched can follow
                // TicketReceived in order.
                await ticketCompletion;
                request.Token.ThrowIfCancellationRequested();
                // CompleteStartupStep accepts only the next step, so this counts only after
                // TicketReceived.
                CompleteStartupStep(StartupStep.ProfileFetched);
                var visibility = currentConfiguration.NodeVisibility;
                // Decryption and transformation run on the thread pool with the request token,
                // keeping the UI responsive.
                profile = await Task.Run(
                    () => MihomoProfileTransformer.CreateProfile(
                        encryptedProfile,
                        visibility,
                        AppInstallation.MihomoStateDirectory),
                    request.Token);
            }
            finally
            {
                // Subscription tokens are long-lived. Minimize time spent
                // holding the full profile in this process's heap.
                CryptographicOperations.ZeroMemory(encryptedProfile);
            }
            request.Token.ThrowIfCancellationRequested();
            // If a connection started during the transform, its profile is left alone.
            if (connection.State != ConnectionState.Disconnected) return;
            await connection.SetProfileAsync(profile, request.Token);
            request.Token.ThrowIfCancellationRequested();
            // Another mutation may have intentionally superseded this node set.
            if (!ReferenceEquals(connection.Nodes, profile.Nodes))
                return;
            // Startup counts nodes as applied only when this profile is still the active node set.
            CompleteStartupStep(StartupStep.NodesApplied);
            if (feedback) ShowFeedback(Localize("线路已更新。", "Nodes refreshed."));
            // Expose the usable connect action now; optional metadata below
            // remains deadline-bounded and independently cancellable.
            nodesLoading = false;
            // Redraws immediately so the connect action shows before tag enrichment finishes.
            QueueConnectionRedraw();
            // From here on, EnrichNodeTagsAsync owns ending the request, so the finally block
            // below skips it.
            enriching = true;
            _ = EnrichNodeTagsAsync(metadata, profile, request);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Errors from a request that was superseded or cancelled are ignored, so they never
            // overwrite a newer notice.
            if (!ReferenceEquals(nodeRequest, request) || request.IsCancellationRequested) return;
            if (observedPlan is not null) SetKnownSubscription(subscriptionCheck, observedPlan);
            nodeNotice = ServiceError(error, Localize("无法读取订阅节点，请刷新线路。", "Couldn't read subscription nodes. Try refreshing."));
            if (connection.State == ConnectionState.Disconnected)
            {
                try { await connection.SetProfileAsync(null, request.Token); }
                catch (OperationCanceledException) when (request.IsCancellationRequested) { return; }
            }
            // During startup the notice is kept in nodeNotice and shown only when feedback was
            // requested.
            if (feedback || !starting) ShowFeedback(nodeNotice, true);
        }
        finally
        {
            // Ends the request here unless enrichment took it over. The loading flag is cleared
            // only if this is still the current request.
            if (!enriching)
            {
                if (ReferenceEquals(nodeRequest, request))
                {
                    nodesLoading = false;
                    QueueConnectionRedraw();
                }
                await CompleteNodeRequestAsync(request);
            }
        }
    }

    // Cosmetic tags must never gate connection readiness. Only an unambiguous
    // match may alter the node; otherwise the connection candidate retains its
    // generated group hierarchy and placeholder label.
    private async Task EnrichNodeTagsAsync(Task<IReadOnlyList<PanelNode>> metadata,
        MihomoProfile profile, CancellationTokenSource request)
    {
        try
        {
            // The metadata task never throws a service error, because ReadNodeMetadataAsync turns
            // failures into an empty list.
            var entries = await metadata;
            if (entries.Count == 0 || request.IsCancellationRequested) return;

            // Exact names are tried first, then normalized names. For example, "HK-01 Premium"
            // normalizes to "hk01premium". A name shared by several entries yields no match.
            var exact = entries.ToLookup(entry => entry.Name, StringComparer.Ordinal);
            var normalized = entries.ToLookup(entry => NormalizeNode(entry.Name), StringComparer.Ordinal);
            var tags = profile.Nodes
                .Select(node => (
                    node.Name,
                    Match: Unambiguous(exact[node.Name]) ??
                           Unambiguous(normalized[NormalizeNode(node.Name)])))
                .Where(match => match.Match is not null)
                .ToDictionary(
                    match => match.Name,
                    match => match.Match!.Tags,
                    StringComparer.Ordinal);

            // Tags are applied against this specific profile, so the call can recognize if the
            // node set has changed since.
            await connection.ApplyNodeTags(tags, profile);
        }
        catch (Exception)
        {
            // Labels are optional. Keep the clear fallback and remain connectable.
        }
        finally
        {
            // Always ends the request, whether tagging succeeded, was skipped or failed.
            await CompleteNodeRequestAsync(request);
        }
    }

    /// <summary>
    /// Clears the shared fields only if they still point at this request, so a newer load keeps its
    /// own. The source is then cancelled and disposed.
    /// </summary>
    private async Task CompleteNodeRequestAsync(CancellationTokenSource request)
    {
        if (ReferenceEquals(nodeRequest, request)) nodeRequest = null;
        if (ReferenceEquals(signInNodeRequest, request)) signInNodeRequest = null;
        using (request) await request.CancelAsync();
    }

    // Two or more entries under one name are ambiguous, so none of them matches.
    private static PanelNode? Unambiguous(IEnumerable<PanelNode> entries) => entries.Count() == 1 ? entries.First() : null;

    /// <summary>
    /// Keeps letters and digits, including non-ASCII ones, and lowercases them. For example, "US
    /// West #2" becomes "uswest2".
    /// </summary>
    private static string NormalizeNode(string name) => new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    private static async Task<IReadOnlyList<PanelNode>> ReadNodeMetadataAsync(PanelClient client,
        AccountSession active, CancellationToken cancellationToken) {
        // Any failure, including cancellation, returns an empty list. EnrichNodeTagsAsync then
        // leaves the nodes unchanged.
        try { return await client.NodesAsync(active, cancellationToken); }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// Uses the localized message of a PanelException or RemoteConfigurationException. Any other
    /// error gets the supplied fallback text.
    /// </summary>
    private string ServiceError(Exception error, string fallback) =>
        error is PanelException panelError ? panelError.LocalizedMessage(English) :
        error is RemoteConfigurationException configurationError ?
            configurationError.LocalizedMessage(English) : fallback;

    /// <summary>
    /// True only while the startup bar exists and has reached NodesApplied, its maximum.
    /// </summary>
    private bool StartupNodesReady => startupProgress is { Value: (int)StartupStep.NodesApplied };

    // Startup progress uses no timer or animation; it advances only as startup
    // steps complete.
    private FrameworkElement BuildStartupView()
    {
        // The 56-pixel logo is clipped to a rounded square with corner radius 15.
        var logo = new Image
        {
            Source = new BitmapImage(LogoUri),
            Width = 56,
            Height = 56,
            HorizontalAlignment = HorizontalAlignment.Center,
            Stretch = Stretch.UniformToFill,
            Clip = new RectangleGeometry(new Rect(0, 0, 56, 56), 15, 15)
        };
        var title = Ui.Text(Localize("启动中...", "Starting up..."), 27, "TextBrush", true);
        title.TextAlignment = TextAlignment.Center;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        var status = Ui.Text(
            Localize("稍后即可操作", "You can continue shortly"),
            14,
            "MutedBrush");
        status.TextAlignment = TextAlignment.Center;
        // The maximum equals the NodesApplied value, so the bar is full exactly when the last step
        // completes.
        startupProgress = new ProgressBar
        {
            Minimum = 0,
            Maximum = (int)StartupStep.NodesApplied,
            Height = 5,
            Width = 304,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        startupProgress.SetResourceReference(StyleProperty, "StartupProgress");
        AutomationProperties.SetName(startupProgress, Localize("加载进度", "Loading progress"));
        var card = Ui.Card(Ui.Stack(
            logo, Ui.Gap(title, 20, 0, 0, 0), Ui.Gap(status, 8, 0, 0, 0),
            Ui.Gap(startupProgress, 20, 0, 0, 0)), 16, "SurfaceBrush");
        card.Width = 416;
        card.Padding = new Thickness(36, 32, 36, 32);
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        // A soft shadow in the text colour at 8 percent opacity. Direction 270 casts it straight
        // down.
        card.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = ((SolidColorBrush)Ui.Brush("TextBrush")).Color,
            Opacity = 0.08,
            BlurRadius = 30,
            ShadowDepth = 10,
            Direction = 270
        };
        // The background is a radial gradient from the soft accent colour at the centre to the
        // window colour.
        return new Grid
        {
            Background = new RadialGradientBrush(
                ((SolidColorBrush)Ui.Brush("AccentSoftBrush")).Color,
                ((SolidColorBrush)Ui.Brush("WindowBrush")).Color)
            {
                RadiusX = 0.52,
                RadiusY = 0.8
            },
            Children = { card }
        };
    }

    private void CompleteStartupStep(StartupStep step)
    {
        // After FinishStartup sets startupProgress to null, this does nothing. If the bar is at n,
        // only step n+1 advances it; a repeated or skipped step leaves it as it is.
        if (lifetime.IsCancellationRequested) return;
        // Advance one step at a time; stale or out-of-order callbacks are ignored.
        if (startupProgress is { } progress && progress.Value + 1 == (int)step)
            progress.Value = (int)step;
    }

    /// <summary>
    /// Clears starting before building the layout, so the shell, page and support ticket scope
    /// updates skipped during startup now run.
    /// </summary>
    private void FinishStartup()
    {
        startupProgress = null;
        starting = false;
        Content = CreateLayout();
        UpdateShell();
        RenderPage();
        SyncSupportTicketScope();
    }

    /// <summary>
    /// Null when no plan is known. Otherwise it is evaluated against the current UTC time on each
    /// read.
    /// </summary>
    private SubscriptionPlanIssue? CurrentPlanIssue =>
        accountSubscription is { } plan
            ? SubscriptionPlans.Issue(plan, DateTimeOffset.UtcNow)
            : null;

    private void ResetSubscription()
    {
        // The new revision makes any in-flight check's SetKnownSubscription ignore its plan. A
        // default nextSubscriptionCheck makes the next home check due at once.
        subscriptionRevision++;
        accountSubscription = null;
        nextSubscriptionCheck = default;
        shownPlanNotice = null;
        storePurchase = null;
    }

    private long BeginSubscriptionCheck()
    {
        // Schedules the next home check one HomeSubscriptionInterval from now, and returns a fresh
        // revision for this check.
        nextSubscriptionCheck = DateTimeOffset.UtcNow + HomeSubscriptionInterval;
        return ++subscriptionRevision;
    }

    private void SetKnownSubscription(long revision, PanelSubscription plan)
    {
        if (revision != subscriptionRevision) return;
        // The plan is stored even when it is null. When the current issue has cleared, the notice
        // memory is reset.
        accountSubscription = plan;
        // A remaining issue keeps its shown notice; a resolved one may notify again.
        if (plan is not null && CurrentPlanIssue is null) shownPlanNotice = null;
    }

    private void CheckHomeSubscription()
    {
        // Runs only with the overview page active and visible, no owned window open, nodes not
        // loading, no check in flight for this revision, and a session that matches the active
        // gateway.
        if (starting || quitting || elevationPending || updateHandoffPending ||
            lifetime.IsCancellationRequested || page != "overview" || !IsVisible ||
            !IsActive || WindowState == WindowState.Minimized || nodesLoading ||
            subscriptionCheckInFlight == subscriptionRevision ||
            session is not { } active || panel is not { } gateway ||
            active.PanelUrl != gateway.GatewayOrigin ||
            OwnedWindows.OfType<Window>().Any(window => window.IsVisible))
        {
            return;
        }

        // When a check is due, it refreshes first. The notice waits for a later call that sees the
        // new plan.
        if (DateTimeOffset.UtcNow >= nextSubscriptionCheck)
        {
            _ = RefreshSubscriptionAsync(gateway, active);
            return;
        }
        if (pendingAutomaticUpdate is not null || accountSubscription is not { } plan ||
            CurrentPlanIssue is not { } issue)
        {
            return;
        }

        var action = SubscriptionPlans.PurchaseAction(plan, issue);
        var key = (issue, action);
        if (shownPlanNotice == key) return;
        // The issue and action pair is remembered before showing, so the same notice appears once.
        // Navigating to the store requires the session, gateway and issue to be unchanged, and
        // uses the action for the current plan.
        shownPlanNotice = key;
        // The queued action is an optional promotional button. If the plan was
        // refreshed while this notice waited, show the surface for current facts.
        if (ShowSubscriptionPlanNotice(issue, action) &&
            session == active &&
            panel?.GatewayOrigin == gateway.GatewayOrigin &&
            CurrentPlanIssue == issue) Navigate("store", accountSubscription is { } current
                ? SubscriptionPlans.PurchaseAction(current, issue)
                : null);
    }
}
