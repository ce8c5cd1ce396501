using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CalroTor.Core.Services;
using CalroTor.Windows.Platform;
using webview = Microsoft.Web.WebView2.Wpf;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews : IDisposable
{
/// <summary>
/// Watches one order for up to fifteen minutes. The method owns request and always disposes it.
/// Cancelling request ends the watch without changing the phase.
/// </summary>
private async Task Poll(PanelClient activeClient, AccountSession activeSession, string number, OrderCheck check, CancellationTokenSource request)
    {
        // Track the panel's 15-minute deadline locally.
        var stopwatch = Stopwatch.StartNew();
        var limit = TimeSpan.FromMinutes(15);
        var wait = TimeSpan.FromSeconds(3);
        try
        {
            while (stopwatch.Elapsed < limit)
            {
                ConfirmScope(activeClient, activeSession, request.Token);
                try
                {
                    // Prefers the client clientProvider returns now, falling back to the one
                    // captured when the watch began.
                    var status = await (clientProvider() ?? activeClient).OrderStatusAsync(number, activeSession, request.Token);
                    // Checked again after the await because the scope may have changed while the
                    // status request was running.
                    ConfirmScope(activeClient, activeSession, request.Token);
                    await RecordStatus(check, status, notifyCompletion: true);
                    if (check.Phase == CheckPhase.Finished)
                    {
                        return;
                    }
                }
                catch (PanelException ex) when (ex.Kind == PanelErrorKind.SignInRequired)
                {
                    Expire(check);
                    return;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !request.IsCancellationRequested)
                {
                    // After an error the next wait is 60 seconds for a PanelException, otherwise
                    // 10. The growth step below then drops it to 10. Example: an error gives 60 s,
                    // then 10 s, 10 s.
                    wait = TimeSpan.FromSeconds(ex is PanelException ? 60 : 10);
                }

                // Wait the current interval, capped by the time left in the
                // 15-minute watch.
                var remaining = limit - stopwatch.Elapsed;
                if (remaining <= TimeSpan.Zero)
                {
                    break;
                }

                await Task.Delay(wait < remaining ? wait : remaining, request.Token);
                // Lengthen the interval by two seconds, up to ten.
                wait = TimeSpan.FromSeconds(Math.Min(wait.TotalSeconds + 2, 10));
            }

            // Running out of local time pauses the check. Only an expired session (the panel's
            // SignInRequired error) marks it Expired.
            check.Phase = CheckPhase.Paused;
            if (check.Payment?.Kind != PanelCheckoutKind.Wallet)
            {
                // The checkout can be far in the past by now, so keeping its
                // URL would show a stale invoice ID and would let an unintended
                // click open a long-expired page.  Only the payment method is
                // worth remembering after the watch window closes.
                check.Payment = null;
            }

            check.Update();
        }
        catch (OperationCanceledException)
        {
            // The watch was cancelled.
        }
        finally
        {
            // Only clears the slot if it still holds this request, so a newer watch's source stays
            // in place.
            if (ReferenceEquals(check.Cancellation, request))
            {
                check.Cancellation = null;
            }

            request.Dispose();
        }
    }

    private enum AccountMode { SignIn, Register, Reset }
    private enum AuthenticationAction { Submit, SendCode }

    private enum CancelOutcome { Declined, Unavailable, Cancelled }

    private enum CheckPhase { Ready, Checking, Paused, Expired, Finished }}
