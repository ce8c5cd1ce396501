/*
 * Queues desktop notifications from the dispatcher thread and shows them one at a time on a
 * background STA thread that starts only when needed. A generation counter marks queued and
 * showing items stale when Clear runs. IsCurrent is checked before showing, while polling and
 * before activation, so stale or disposed items are dropped. While the worker runs it owns the
 * icon, so whichever of Dispose and Drain finishes last disposes it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace CalroTor.Windows.Platform;

internal sealed partial class TicketDesktopNotifications(Icon? icon = null) : IDisposable
{
    /// <summary>
    /// A clone, so the caller may dispose its own icon; only this clone is disposed here.
    /// </summary>
    private readonly Icon? icon = icon == null ? null : (Icon)icon.Clone();
    /// <summary>
    /// Public methods must be called on this thread, and activation is marshalled back to it.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly object gate = new();
    private readonly Queue<Notification> queue = [];
    /// <summary>
    /// Raised by Clear; items carrying an older value count as stale.
    /// </summary>
    private long generation;
    /// <summary>
    /// True while a worker exists, so Show never starts a second one.
    /// </summary>
    private bool running;
    private bool disposed;

    public void Show(string title, string text, Action activate)
    {
        dispatcher.VerifyAccess();
        lock (gate)
        {
            // Blank text is dropped silently; the title is not checked.
            if (disposed || string.IsNullOrWhiteSpace(text)) return;
            queue.Enqueue(new Notification(Shorten(title, 63), Shorten(text, 255), activate, generation));
            if (running) return;
            var thread = new Thread(Drain)
            {
                IsBackground = true,
                Name = "Support ticket desktop notifications",
            };
            // The COM calls in ShowNative run in this single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            running = true;
            thread.Start();
        }
    }

    public void Clear()
    {
        dispatcher.VerifyAccess();
        lock (gate)
        {
            // A balloon already showing sees the new generation at its next QueryContinue poll and
            // closes.
            generation++;
            queue.Clear();
        }
    }

    public void Dispose()
    {
        dispatcher.VerifyAccess();
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            queue.Clear();
            // The worker may be inside a native call.  It disposes the icon
            // after draining; mutating or disposing it from this thread would
            // race that call and can corrupt unrelated process state.
            if (!running) icon?.Dispose();
        }
    }

    private void Drain()
    {
        while (true)
        {
            Notification item;
            lock (gate)
            {
                // Clearing running under the same lock as the empty check means Show either finds
                // a worker that will dequeue its item or starts a new one.
                if (!queue.TryDequeue(out var next))
                {
                    running = false;
                    if (disposed) icon?.Dispose();
                    return;
                }
                item = next;
            }
            if (IsCurrent(item)) ShowNative(item);
        }
    }

    private bool IsCurrent(Notification item)
    {
        lock (gate) return !disposed && item.Generation == generation;
    }

    private void Activate(Notification item)
    {
        // Checked here and again on the dispatcher, since Clear or Dispose may run in between.
        if (!IsCurrent(item) || dispatcher.HasShutdownStarted) return;
        _ = dispatcher.InvokeAsync(() =>
        {
            if (IsCurrent(item)) item.Activate();
        });
    }

    private static string Shorten(string value, int length)
    {
        var normalized = value.Replace('\0', ' ').Trim();
        if (normalized.Length <= length) return normalized;
        var end = length - 1;
        // Example with length 63: end is 62, and if normalized[61] is a high surrogate, end
        // becomes 61 so the pair is not split; the result stays within length, counting the
        // ellipsis.
        if (char.IsHighSurrogate(normalized[end - 1])) end--;
        return normalized[..end] + "…";
    }

    /// <summary>
    /// Generation is captured at enqueue and compared with the current one by IsCurrent.
    /// </summary>
    private sealed record Notification(string Title, string Text, Action Activate, long Generation);
}
