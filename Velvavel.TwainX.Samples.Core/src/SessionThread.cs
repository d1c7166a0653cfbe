/*
 * Runs queued delegates one at a time on a single background thread, which is made STA on Windows.
 * Post enqueues work, and InvokeAsync returns a task that completes with the delegate's result or
 * exception. When no item arrives within 10 ms, the thread pumps pending Win32 messages so windows
 * it owns stay responsive. Dispose stops new work, and the loop drains the remaining items before
 * it exits.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Velvavel.TwainX.Samples.Core;

/// <summary>
/// Dedicated STA queue. All TWAIN calls must pass through one instance.
/// </summary>
public sealed class SessionThread : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private readonly bool _useMessagePump;
    /// <summary>
    /// Volatile because Dispose sets it from another thread while Run reads it on every loop.
    /// </summary>
    private volatile bool _disposed;

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref MSG lpMsg);

    private const uint PM_REMOVE = 0x0001;

    /// <summary>
    /// Field order and sizes follow the Win32 MSG structure for marshalling, with the point split
    /// into two ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    public SessionThread(string name)
    {
        _useMessagePump = PlatformInfo.IsWindows;
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = name
        };
        if (_useMessagePump)
        {
            // Setting the apartment throws PlatformNotSupportedException where apartments are
            // unavailable, and the thread then starts with its default state.
            try
            {
                _thread.SetApartmentState(ApartmentState.STA);
            }
            catch (PlatformNotSupportedException)
            {
            }
        }
        _thread.Start();
    }

    public bool IsCurrentThread => Environment.CurrentManagedThreadId == _thread.ManagedThreadId;

    public void Post(Action action)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(SessionThread));
        _queue.Add(action);
    }

    public async Task<T> InvokeAsync<T>(Func<T> action, CancellationToken cancellationToken = default)
    {
        // The token is only checked before posting; once queued, the delegate runs regardless of
        // cancellation.
        cancellationToken.ThrowIfCancellationRequested();
        // Continuations run asynchronously, so an awaiting caller never resumes inline on the
        // session thread and holds up the queue.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try
            {
                completion.TrySetResult(action());
            }
            catch (OperationCanceledException ex)
            {
                completion.TrySetCanceled(ex.CancellationToken);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        });
        return await completion.Task.ConfigureAwait(false);
    }

    public Task InvokeAsync(Action action, CancellationToken cancellationToken = default) =>
        InvokeAsync(() =>
        {
            action();
            return true;
        }, cancellationToken);

    /// <summary>
    /// Pumps Win32 messages required by TWAIN UI windows. Call only on the session thread.
    /// </summary>
    public void PumpMessages()
    {
        if (!_useMessagePump)
            return;

        // PM_REMOVE takes each message off the queue; the loop empties everything pending and
        // returns without waiting.
        while (PeekMessage(out var message, IntPtr.Zero, 0, 0, PM_REMOVE))
        {
            TranslateMessage(ref message);
            DispatchMessage(ref message);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _queue.CompleteAdding();
        // Joining from the session thread would wait on itself. That case, and a join that times
        // out after 5 s, leave the queue undisposed while Run may still be draining it.
        if (!IsCurrentThread && _thread.Join(TimeSpan.FromSeconds(5)))
            _queue.Dispose();
    }

    private void Run()
    {
        // The loop keeps running after Dispose until the queue is empty, so work that was already
        // posted still completes.
        while (!_disposed || _queue.Count > 0)
        {
            if (_queue.TryTake(out var action, millisecondsTimeout: 10))
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // A faulting UI event must not kill the session thread; it is logged.
                    System.Diagnostics.Trace.TraceError("Velvavel.TwainX: session thread action failed: " + ex);
                }
            }
            else
            {
                PumpMessages();
            }
        }
    }
}
