/*
 * Waits on a set of wait handles while keeping the thread's Windows message queue serviced, using
 * user32 calls. The constructor rejects any platform other than Win32NT. Wait turns the handles
 * into raw handles and fixes a deadline. It then loops on MsgWaitForMultipleObjectsEx: it returns
 * the index of a signalled handle, returns -1 on timeout, and otherwise drains the queue through
 * PumpPending and waits again for the time still left.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Velvavel.ThreadingModel.Core
{
    /// <summary>
    /// Pumps the thread's window messages while it waits. Only Windows has a message queue; elsewhere
    /// the constructor throws and the dispatcher waits with WaitHandle.WaitAny instead.
    /// </summary>
    internal sealed class StaMessagePump
    {
        /// <summary>
        /// Flag and result values handed to PeekMessage and MsgWaitForMultipleObjectsEx.
        /// </summary>
        private const uint PmRemove = 0x0001, QsAllInput = 0x04FF, MwmoInputAvailable = 0x0004, WaitTimeout = 0x102;

        public StaMessagePump()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                throw new PlatformNotSupportedException("Очередь оконных сообщений есть только в Windows.");
            }
        }

        public void PumpPending()
        {
            // A null window and a 0..0 filter take every message queued for this thread.
            // PeekMessage never blocks, so the loop ends as soon as the queue is empty.
            while (PeekMessage(out Msg message, IntPtr.Zero, 0, 0, PmRemove))
            {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
        }

        /// <summary>Returns the index of the signalled handle, or -1 when the timeout ran out.</summary>
        public int Wait(WaitHandle[] handles, TimeSpan timeout)
        {
            var raw = new IntPtr[handles.Length];
            for (int i = 0; i < handles.Length; i++)
            {
                // Raw handles are taken once, before waiting, so the WaitHandle objects must stay
                // undisposed until Wait returns.
                raw[i] = handles[i].SafeWaitHandle.DangerousGetHandle();
            }

            // long.MaxValue marks an infinite wait. Otherwise the deadline is in TickCount
            // milliseconds: a TickCount of 1000 with a 250 ms timeout gives a deadline of 1250.
            long deadline = timeout == Timeout.InfiniteTimeSpan ? long.MaxValue : Environment.TickCount + (long)timeout.TotalMilliseconds;
            while (true)
            {
                // Recomputing the remaining time on each pass keeps pumping from stretching the
                // total wait. A deadline already passed clamps to 0; with a deadline of 1250 and a
                // TickCount of 1300, the wait is 0.
                uint remaining = deadline == long.MaxValue ? uint.MaxValue : (uint)Math.Max(0, deadline - Environment.TickCount);
                uint result = MsgWaitForMultipleObjectsEx((uint)raw.Length, raw, remaining, QsAllInput, MwmoInputAvailable);
                // Results below the handle count are the index of the signalled handle.
                if (result < raw.Length)
                {
                    return (int)result;
                }

                if (result == WaitTimeout)
                {
                    return -1;
                }

                // Any other result drains the message queue and restarts the wait with the time
                // that remains.
                PumpPending();
            }
        }

        /// <summary>
        /// Sequential layout keeps the fields in the native message structure's order, which
        /// PeekMessage and DispatchMessage marshal by.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Msg
        {
            public IntPtr Hwnd;
            public uint Message;
            public IntPtr WParam;
            public IntPtr LParam;
            public uint Time;
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool PeekMessage(out Msg message, IntPtr hwnd, uint filterMin, uint filterMax, uint remove);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref Msg message);

        [DllImport("user32.dll")]
        private static extern IntPtr DispatchMessage(ref Msg message);

        [DllImport("user32.dll")]
        private static extern uint MsgWaitForMultipleObjectsEx(uint count, IntPtr[] handles, uint milliseconds, uint wakeMask, uint flags);
    }
}
