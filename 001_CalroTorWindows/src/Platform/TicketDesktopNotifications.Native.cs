/*
 * Shows one queued notification through the shell's IUserNotification2 COM object on the calling
 * worker thread. It sets the icon, text and a 12-second display time, then blocks inside Show,
 * which polls the Callback's QueryContinue every 250 ms. A Clear, a Dispose or a click therefore
 * ends the wait, and a click is passed to the owner's Activate. COM and interop failures are
 * logged as warnings, and the COM object is released in every case.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace CalroTor.Windows.Platform;

internal sealed partial class TicketDesktopNotifications : IDisposable
{
    /// <summary>
    /// Blocks until the balloon closes, times out or QueryContinue asks it to stop, so Drain shows
    /// one item at a time.
    /// </summary>
    private void ShowNative(Notification item)
    {
        object? instance = null;
        try
        {
            // CLSID_UserNotification.
            instance = new UserNotificationComObject();
            var notification = (IUserNotification2)instance;
            // Without an icon the flags are 0x80 | 1 = 0x81; with one they are 0x80 | 4 = 0x84.
            var flags = QuietTime | (icon == null ? InformationIcon : CustomIcon);
            Marshal.ThrowExceptionForHR(notification.SetIconInfo(
                (icon ?? SystemIcons.Application).Handle,
                item.Title));
            Marshal.ThrowExceptionForHR(notification.SetBalloonInfo(item.Title, item.Text, flags));
            // Show the balloon for 12 seconds without retrying.
            Marshal.ThrowExceptionForHR(notification.SetBalloonRetry(KeepVisibleMilliseconds, 0, 0));
            // Checked again after setup, so a Clear or Dispose that happens meanwhile skips
            // showing.
            if (!IsCurrent(item))
            {
                return;
            }

            // Keep a strong reference to the callback through the Show call
            // below; its interlocked guard lets one notification activate
            // only once.
            var callback = new Callback(this, item);
            var result = notification.Show(callback, CancellationPollMilliseconds, callback);
            // Show returns NotificationCancelled when QueryContinue stops it, and that counts as a
            // normal end; any other failing HRESULT is thrown and logged.
            if (result != NotificationCancelled)
            {
                Marshal.ThrowExceptionForHR(result);
            }
            GC.KeepAlive(callback);
        }
        catch (Exception ex) when (ex is ExternalException or InvalidCastException or TypeLoadException)
        {
            // Logs the HRESULT as eight hex digits and drops the item; Drain then moves on to the
            // next one.
            Trace.TraceWarning("Windows could not show a support ticket notification (0x{0:X8}).", ex.HResult);
        }
        finally
        {
            if (instance != null)
            {
                // Drops the runtime callable wrapper's references now instead of at finalization,
                // so no shell object outlives this call.
                Marshal.FinalReleaseComObject(instance);
            }
        }
    }

    private const uint InformationIcon = 1; // NIIF_INFO
    // NIIF_USER: use the application's icon, as this helper's documentation
    // requires for a custom HICON.
    private const uint CustomIcon = 4;
    private const uint QuietTime = 0x80; // NIIF_RESPECT_QUIET_TIME
    private const uint KeepVisibleMilliseconds = 12000;
    private const uint CancellationPollMilliseconds = 250;
    /// <summary>
    /// unchecked is needed because this HRESULT has its high bit set and does not fit a positive
    /// int.
    /// </summary>
    private const int NotificationCancelled = unchecked((int)0x800704C7);

    // CLSID_UserNotification: the shell's balloon notification object. Creating it with new asks
    // COM for an instance, which is then used through IUserNotification2.
    [ComImport]
    [Guid("0010890E-8789-413C-ADBC-48F5B511B3AF")]
    private sealed class UserNotificationComObject
    {
    }

    // 215913CC-57EB-4FAB-AB5A-E5FA7BEA2A6C
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("215913CC-57EB-4FAB-AB5A-E5FA7BEA2A6C")]
    private interface IUserNotification2
    {
        /// <summary>
        /// PreserveSig hands back raw HRESULTs for the caller to check. For an IUnknown interface
        /// the declaration order is the vtable order, so members must not be reordered.
        /// </summary>
        [PreserveSig]
        int SetBalloonInfo([MarshalAs(UnmanagedType.LPWStr)] string title, [MarshalAs(UnmanagedType.LPWStr)] string text, uint flags);
        [PreserveSig]
        int SetBalloonRetry(uint showTime, uint retryInterval, uint retryCount);
        [PreserveSig]
        int SetIconInfo(nint handle, [MarshalAs(UnmanagedType.LPWStr)] string toolTip);
        [PreserveSig]
        int Show(ITicketNotificationContinuation continuation, uint pollInterval, ITicketNotificationClick callback);
        [PreserveSig]
        int PlaySound([MarshalAs(UnmanagedType.LPWStr)] string sound);
    }

    /// <summary>
    /// With no class interface, COM sees this object only through the two callback interfaces it
    /// implements.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class Callback(TicketDesktopNotifications owner, Notification item) :
        ITicketNotificationContinuation,
        ITicketNotificationClick
    {
        /// <summary>
        /// 0 until the first balloon click, then 1; it is read by QueryContinue polls and set by
        /// click calls.
        /// </summary>
        private int clicked;

        public int QueryContinue()
        {
            // Returns 0 to keep waiting and 1 to end Show once the item is stale, disposed or
            // already clicked.
            return owner.IsCurrent(item) && Volatile.Read(ref clicked) == 0 ? 0 : 1;
        }

        public int OnBalloonUserClick(nint point)
        {
            // Exchange lets only the first click activate, even if clicks repeat or race a poll.
            if (Interlocked.Exchange(ref clicked, 1) == 0)
            {
                owner.Activate(item);
            }
            return 0;
        }

        /// <summary>
        /// Icon clicks are acknowledged and otherwise ignored.
        /// </summary>
        public int OnLeftClick(nint point) => 0;
        public int OnContextMenu(nint point) => 0;
    }
}
