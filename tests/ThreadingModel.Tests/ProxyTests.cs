/*
 * Checks SingleThreadedProxy, which is built from an interface and an implementation type. Each
 * interface call must run on the dispatcher thread, and out parameters must come back to the
 * caller. Events from the implementation must reach handlers through the SynchronizationContext
 * that was current when they subscribed.
 */
using System;
using System.Threading;
using Velvavel.ThreadingModel;
using Xunit;

public class ProxyTests
{
    public interface IWorker
    {
        event EventHandler Pinged;
        int Thread();
        void Ping();
        int Divide(int dividend, int divisor, out int remainder);
    }

    public sealed class Worker : IWorker
    {
        public event EventHandler Pinged;
        public int Thread() => System.Threading.Thread.CurrentThread.ManagedThreadId;
        public void Ping() => Pinged?.Invoke(this, EventArgs.Empty);
        public int Divide(int dividend, int divisor, out int remainder) { remainder = dividend % divisor; return dividend / divisor; }
    }

    private sealed class RecordingContext : SynchronizationContext
    {
        public int Posts;
        public override void Post(SendOrPostCallback d, object state)
        {
            // Counting posts and running the callback inline shows that the event went through the
            // context and still ran on the raising thread.
            Interlocked.Increment(ref Posts);
            d(state);
        }
    }

    [Fact]
    public void Calls_and_events_run_on_the_dispatcher_and_come_back_on_the_subscriber_context()
    {
        using var dispatcher = new SingleThreadedDispatcher();
        using var proxy = new SingleThreadedProxy(typeof(IWorker), typeof(Worker), dispatcher);
        var worker = proxy.GetTransparentProxy<IWorker>();
        Assert.Equal(dispatcher.ThreadId, worker.Thread());
        // 30 / 7 gives 4 with remainder 2, so the out value has crossed the proxy.
        Assert.Equal(4, worker.Divide(30, 7, out int remainder));
        Assert.Equal(2, remainder);

        var context = new RecordingContext();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        int raisedOn = 0;
        try
        {
            worker.Pinged += (_, _) => raisedOn = Thread.CurrentThread.ManagedThreadId;
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
        worker.Ping();
        Assert.Equal(1, context.Posts);
        Assert.Equal(dispatcher.ThreadId, raisedOn);
    }
}
