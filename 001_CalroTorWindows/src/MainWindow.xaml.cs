/*
 * Drives the window's startup, shutdown and update handoff around restoring the connection's
 * network settings. Startup recovers the connection off the UI thread and loads configuration only
 * if the connection is not left needing restoration. An update is downloaded and verified, and
 * then the connection is disconnected. Only a full Disconnected state records the installer and
 * closes the dialog; otherwise a retry button runs the install step again. Quitting disconnects
 * first, refuses or asks the user when settings stay unrestored, and commits or aborts an update
 * handoff depending on whether shutdown completes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CalroTor.Core;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;
using CalroTor.Windows.Platform;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window
{
    private enum StartupStep
    {
        ConfigurationLoaded = 1,
        SessionChecked = 2,
        TicketReceived = 3,
        ProfileFetched = 4,
        NodesApplied = 5
    }

    private sealed partial class UpdateCoordinator
    {
        private async Task DownloadAndInstallAsync(WindowsRelease release, string executable)
        {
            // The route is read once before downloading, so the proxy choice stays fixed for this
            // attempt.
            UpdateRoute? route = Owner.CurrentUpdateRoute;
            ShowBusy(Owner.Localize("正在下载并校验更新…", "Downloading and Verifying Update…"), true);
            downloading = true;
            string version;
            try
            {
                // Reports are dropped once downloading ends or this coordinator is no longer
                // current. A null or zero total leaves the bar indeterminate. For example, 512 of
                // 2048 bytes shows 25, and the value is capped at 100.
                var reporter = new Progress<WindowsUpdateDownloadProgress>(value =>
                {
                    if (!downloading || !IsStillCurrent() || !(value.TotalBytes > 0)) return;
                    progress.IsIndeterminate = false;
                    progress.Value = Math.Min(100d,
                        (double)value.BytesReceived / value.TotalBytes.Value * 100d);
                });
                // Passes the route's local proxy port. The flag is true only when a route exists
                // but has no local port, and false when there is no route.
                download = await WindowsUpdateDownloader.DownloadAsync(release, reporter, token,
                    route?.LocalProxyPort, route.HasValue && route.Value.LocalProxyPort is null,
                    Owner.brand.InstallationId);
                if (!IsStillCurrent()) return;
                // A null verified version is treated as an invalid package, so it takes the
                // general failure path below, which disposes the download and offers the download
                // action again.
                version = Owner.GetVerifiedInstallerVersion(download, release) ??
                    throw new WindowsUpdateDownloadException(WindowsUpdateDownloadError.InvalidPackage);
            }
            catch (OperationCanceledException) when (!IsStillCurrent())
            {
                // Cancellation is silent only for a stale coordinator. A cancellation while still
                // current is reported like any other failure.
                return;
            }
            catch (Exception exception)
            {
                download?.Dispose();
                download = null;
                if (IsStillCurrent())
                {
                    ShowIdle();
                    SetSettingsStatus(headline, Owner.Localize("无法准备更新", "Couldn't Prepare Update"), false);
                    SetSettingsStatus(notice, Owner.DownloadErrorMessage(exception), false);
                    ShowDownloadAction(release, executable);
                }
                return;
            }
            finally
            {
                // This is cleared on every exit, so late progress callbacks stop touching the bar.
                downloading = false;
            }
            // Install runs outside the try, so its failures are not turned into download errors
            // here.
            await InstallAsync(version, executable);
        }

        private async Task InstallAsync(string version, string executable)
        {
            // The handoff hold is set before disconnecting, so QuitAsync refuses any quit that
            // carries no handoff while the update is pending.
            holdingHandoff = Owner.updateHandoffPending = true;
            Owner.pendingAutomaticUpdate = null;
            Owner.CancelAutomaticUpdate();
            restoring = true;
            ShowBusy(Owner.Localize("正在恢复网络设置…", "Restoring Network Settings…"), false);
            bool restored = false;
            try
            {
                await Owner.connection.DisconnectAsync();
                // Only a full Disconnected state counts as restored. A throwing disconnect leaves
                // restored false.
                restored = Owner.connection.State == ConnectionState.Disconnected;
            }
            catch (Exception)
            {
            }
            finally
            {
                restoring = false;
            }
            if (restored && IsStillCurrent())
            {
                // On success the hold stays set, and the installer and executable are kept for
                // whoever acts after the dialog closes.
                install = (version, executable);
                dialog.Close();
                return;
            }
            // On failure the hold is released before the retry UI appears, so a plain quit is
            // possible again.
            ReleaseHandoffHold();
            if (IsStillCurrent())
            {
                ShowIdle();
                SetSettingsStatus(headline, Owner.Localize("无法恢复网络设置", "Couldn't Restore Network Settings"), false);
                SetSettingsStatus(notice, Owner.Localize("安装包已校验。请重试恢复网络设置，以继续更新。",
                    "The installer is verified. Restore your network settings to continue updating."), false);
                SetActionButton(Ui.Button(Owner.Localize("重试恢复网络", "Retry Network Restore"), () =>
                {
                    // A retry starts only once the previous attempt has completed, so repeated
                    // clicks never overlap installs.
                    if (pending.IsCompleted && IsStillCurrent()) pending = InstallAsync(version, executable);
                }, "PrimaryButton", null));
            }
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            try
            {
                // Recovery runs on a thread-pool thread, and an already cancelled lifetime skips
                // it.
                if (!lifetime.IsCancellationRequested)
                    await Task.Run(() => connection.RecoverAsync(), lifetime.Token);
            }
            finally
            {
                // Cleared even when recovery throws or is cancelled.
                recoveringProxy = false;
            }
            // Configuration is not loaded while the network settings need restoring.
            if (lifetime.IsCancellationRequested || connection.State == ConnectionState.RestorationRequired) return;
            await RefreshConfigurationAsync(true);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (!lifetime.IsCancellationRequested)
        {
            // Errors are shown only while the window lives. A cancellation caused by shutdown is
            // swallowed above.
            ShowFeedback(ServiceError(exception, Localize("无法完成启动。", "Couldn't complete startup.")), true);
            UpdateConfigurationUi();
        }
    }

    /// <summary>Returns true once shutdown has completed and the window is closing.</summary>
    private async Task<bool> QuitAsync(bool forElevation = false,
        WindowsUpdateInstaller.Handoff? update = null)
    {
        // A call is refused while already quitting. A plain quit is also refused while elevation
        // is pending. While an update handoff is pending, only a call carrying a handoff may
        // proceed.
        if (quitting || (elevationPending && !forElevation) ||
            (updateHandoffPending && update is null)) return false;
        quitting = true;
        bool shutdownComplete = false;
        try
        {
            CancelOfficialWebsiteOpen();
            InvalidateUpdateScope();
            nodeRequest?.Cancel();
            // Disconnect runs first so that the state checks below see its result.
            await connection.DisconnectAsync();
            // An update needs a full Disconnected state; RestorationRequired is not enough.
            if (update is not null && connection.State != ConnectionState.Disconnected)
            {
                ShowFeedback(Localize("网络设置尚未恢复，更新已停止。",
                    "Update stopped because the network settings haven't been restored."), true);
                return false;
            }
            if (connection.State == ConnectionState.RestorationRequired)
            {
                if (forElevation)
                {
                    ShowFeedback(Localize("请先恢复网络设置，再以管理员身份重新打开。",
                        "Restore the network settings before reopening as administrator."), true);
                    return false;
                }
                // The window is shown and activated so the user can see the warning's owner.
                if (!IsVisible) Show();
                Activate();
                if (MessageBox.Show(this, Localize("网络设置尚未恢复。仍要退出吗？",
                        "Your network settings haven't been restored. Quit anyway?"),
                        Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) !=
                        MessageBoxResult.Yes)
                {
                    return false;
                }
            }
            // The handoff is committed only after the network checks pass and before teardown
            // begins.
            update?.Commit();
            lifetime.Cancel();
            supportTickets.Changed -= UpdateSupportNavigationUnread;
            supportTickets.NewReply -= OnNewSupportReply;
            ClearTicketNotifications();
            ticketNotifications?.Dispose();
            supportTickets.Dispose();
            commerce.Dispose();
            connection.Changed -= ConnectionChanged;
            await supportTickets.FlushAsync();
            await connection.DisposeAsync();
            clock.Stop();
            redraw.Stop();
            feedbackTimer.Stop();
            // The context menu is read through the tray, so it is captured before the tray is
            // disposed.
            var trayMenu = tray?.ContextMenuStrip;
            tray?.Dispose();
            trayMenu?.Dispose();
            trayIcon?.Dispose();
            canClose = true;
            Close();
            shutdownComplete = true;
            return true;
        }
        catch (Exception)
        {
            ShowFeedback(Localize("无法完成退出，请重试。", "Couldn't complete shutdown. Try again."), true);
            return false;
        }
        finally
        {
            // Any early return or exception resets canClose and aborts the handoff, so a later
            // quit can try again.
            if (!shutdownComplete)
            {
                canClose = false;
                update?.Abort();
            }
            quitting = false;
            UpdateOfficialWebsiteButtons();
        }
    }

    /// <summary>
    /// Fallback is true only when the panel refuses the request. Any other error gives (null, false).
    /// </summary>
    private static async Task<(T? Value, bool Fallback)> ReadWithFallbackAsync<T>(Func<Task<T>> read)
        where T : class
    {
        try
        {
            return (await read(), false);
        }
        catch (PanelException exception) when (exception.Kind == PanelErrorKind.Rejected)
        {
            return (null, true);
        }
        catch (Exception)
        {
            return (null, false);
        }
    }
}
