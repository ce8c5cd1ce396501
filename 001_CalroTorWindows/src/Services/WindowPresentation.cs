/*
 * Brings a window to the front and flashes its caption and taskbar button through the Win32
 * FlashWindowEx call, whose settings are passed in a struct laid out to match the native one.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace CalroTor.Windows.Services;

internal static class WindowPresentation
{
    private const uint FlashCaptionAndTray = 3;

    /// <summary>
    /// Brings a dialog that refused to close to the front and flashes its caption and taskbar
    /// button three times.
    /// </summary>
    public static void Attention(Window window)
    {
        window.Activate();
        var handle = new WindowInteropHelper(window).Handle;
        // A window with no native handle yet has nothing to flash, so it is only activated.
        if (handle == IntPtr.Zero) return;
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Window = handle,
            Flags = FlashCaptionAndTray,
            Count = 3,
        };
        FlashWindowEx(ref info);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        /// <summary>
        /// Left at zero, so the flashes use the system's default cursor blink rate.
        /// </summary>
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FlashInfo info);
}
