using System.Windows;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window
{
    // Bumped by InvalidateUpdateScope, so update work begun before a gateway or account change
    // finds its scope stale.
    private long updateScopeRevision;
    // The scope and route the background check last ran for; each connection is checked once.
    private (UpdateScope Scope, UpdateRoute Route)? checkedUpdate;
    private CancellationTokenSource? automaticUpdateCheck;

    /// <summary>
    /// Signed out, the scope holds no client or account. A manual check still works then, since
    /// the release comes from the service configuration and not from the panel.
    /// </summary>
    private UpdateScope CurrentUpdateScope => new(panel!, session!, updateScopeRevision);

    /// <summary>
    /// The route of the current connection; an update downloads through its local proxy port.
    /// Null while not connected, so a download then takes the system's own proxy settings.
    /// </summary>
    private UpdateRoute? CurrentUpdateRoute =>
        connection.State == ConnectionState.Connected && connection.ConnectedAt is { } since
            ? new UpdateRoute(since, connection.SelectedNode?.Id, connection.ActivePort)
            : null;

    private bool IsCurrentUpdateScope(UpdateScope scope) => scope == CurrentUpdateScope;

    private bool IsCurrentAutomaticUpdate(UpdateScope scope, UpdateRoute route) =>
        IsCurrentUpdateScope(scope) && route == CurrentUpdateRoute;

    /// <summary>Settings' "Check for Updates" opens the dialog for a manual check.</summary>
    private async void ShowUpdateDialog()
    {
        await ShowUpdateDialogAsync(null, null);
    }

    /// <summary>
    /// Runs when the gateway or the account changes and when the app quits: update work begun
    /// before then discards its results, the automatic check stops and an open dialog closes.
    /// </summary>
    private void InvalidateUpdateScope()
    {
        updateScopeRevision++;
        CancelAutomaticUpdate();
        updateDialog?.Close();
    }

    private void CancelAutomaticUpdate()
    {
        pendingAutomaticUpdate = null;
        automaticUpdateCheck?.Cancel();
        automaticUpdateCheck = null;
    }

    /// <summary>
    /// Called whenever the connection, the configuration or the start-up state changes. A
    /// signed-in account's connection is checked once for a newer release, in the background;
    /// a release found is then offered on the overview page. A check or prompt whose scope or
    /// route has ended is dropped.
    /// </summary>
    private void RefreshConnectedUpdateCheck()
    {
        var route = CurrentUpdateRoute;
        if (checkedUpdate is { } last && (!IsCurrentUpdateScope(last.Scope) || last.Route != route))
        {
            CancelAutomaticUpdate();
            checkedUpdate = null;
        }
        if (starting || quitting || updateHandoffPending || lifetime.IsCancellationRequested ||
            panel is null || session is null || route is not { } connected) return;
        if (checkedUpdate is not null)
        {
            QueueAutomaticUpdatePrompt();
            return;
        }
        var scope = CurrentUpdateScope;
        checkedUpdate = (scope, connected);
        _ = CheckForAutomaticUpdateAsync(scope, connected);
    }

    private async Task CheckForAutomaticUpdateAsync(UpdateScope scope, UpdateRoute route)
    {
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        automaticUpdateCheck = request;
        try
        {
            var (release, isCached) = await ResolveWindowsReleaseAsync(scope, request.Token, route);
            // Only a live release newer than the installed version, and not yet shown to this
            // account, is offered.
            if (!isCached && ReleaseVersion.Parse(release?.Version) is { } version &&
                ReleaseVersion.Parse(brand.Version) is { } installed && installed.CompareTo(version) < 0 &&
                !shownUpdateVersions.Contains(version))
            {
                pendingAutomaticUpdate = new AutomaticUpdate(scope, route, version, release!);
                QueueAutomaticUpdatePrompt();
            }
        }
        catch (Exception)
        {
            // A background check fails silently; the next connection checks again.
        }
        finally
        {
            if (ReferenceEquals(automaticUpdateCheck, request)) automaticUpdateCheck = null;
        }
    }

    /// <summary>
    /// The release that the service configuration lists, and whether it came from the cached
    /// copy because no server answered. A check whose scope, or given route, is no longer
    /// current ends with OperationCanceledException.
    /// </summary>
    private async Task<(WindowsRelease? Release, bool IsCached)> ResolveWindowsReleaseAsync(
        UpdateScope scope, CancellationToken token, UpdateRoute? route)
    {
        var state = new ReleaseResolutionState { Owner = this, cancellationToken = token, scope = scope, route = route };
        state.ThrowIfSuperseded();
        var result = await state.LoadRemoteConfig();
        state.ThrowIfSuperseded();
        return (result.Configuration.WindowsUpdate, result.IsCached);
    }
}
