/*
 * Tests SingleThreadedDispatcher. Each test builds its own dispatcher and checks one part of its
 * contract: where work runs, how failures are reported, the queue limit and invoke timeout, and
 * draining on Dispose. One test checks that the Aux StaDispatcher cancels queued work at
 * DisposeAsync. The last test wires a named dispatcher into ServiceContainer and follows posted
 * messages to their scoped handler and to the error handler.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Velvavel.IoC;
using Velvavel.ThreadingModel;
using Velvavel.ThreadingModel.DependencyInjection;
using Xunit;

public class DispatcherTests
{
    [Fact]
    public async Task Work_runs_on_the_dispatcher_thread_and_inline_there()
    {
        using var dispatcher = new SingleThreadedDispatcher();
        int sent = 0, nested = 0;
        // The nested Invoke is made from the dispatcher thread itself, so it has to run inline;
        // queued behind the running Send, it would wait on itself.
        dispatcher.Send(() => { sent = Thread.CurrentThread.ManagedThreadId; nested = dispatcher.Invoke(() => Thread.CurrentThread.ManagedThreadId); });
        Assert.Equal(dispatcher.ThreadId, sent);
        Assert.Equal(dispatcher.ThreadId, nested);
        Assert.Equal(dispatcher.ThreadId, dispatcher.Invoke(() => Thread.CurrentThread.ManagedThreadId));
        Assert.Equal(dispatcher.ThreadId, await dispatcher.InvokeAsync(() => Thread.CurrentThread.ManagedThreadId));
    }

    [Fact]
    public void A_failing_post_reaches_UnhandledException()
    {
        using var dispatcher = new SingleThreadedDispatcher();
        var reported = new TaskCompletionSource<Exception>();
        dispatcher.UnhandledException += error => reported.TrySetResult(error);
        dispatcher.Post(() => throw new InvalidTimeZoneException("boom"));
        // Post returns before the item runs, so the test waits up to five seconds for the report;
        // false means nothing was reported.
        Assert.True(reported.Task.Wait(5000));
        Assert.IsType<InvalidTimeZoneException>(reported.Task.Result);
    }

    [Fact]
    public void The_queue_limit_refuses_the_item_past_it_and_timeouts_end_a_wait()
    {
        using var gate = new ManualResetEventSlim();
        using var dispatcher = new SingleThreadedDispatcher(new SingleThreadedDispatcherOptions { MaxQueueLength = 1, InvokeTimeout = TimeSpan.FromMilliseconds(200) });
        var started = new ManualResetEventSlim();
        dispatcher.Post(() => { started.Set(); gate.Wait(); });
        // Waiting on started makes sure the first item has left the queue and is holding the
        // thread, so the queue is empty before the Invoke below.
        started.Wait();
        // The timed-out call stays queued and fills the one place.
        Assert.Throws<TimeoutException>(() => dispatcher.Invoke(() => 1));
        // The abandoned Invoke already takes the single place allowed by MaxQueueLength 1, so this
        // Post is refused at once rather than queued.
        Assert.Throws<InvalidOperationException>(() => dispatcher.Post(() => { }));
        gate.Set();
    }

    [Fact]
    public async Task Dispose_lets_queued_items_run_and_refuses_new_ones()
    {
        var dispatcher = new SingleThreadedDispatcher();
        var gate = new ManualResetEventSlim();
        dispatcher.Post(() => gate.Wait());
        Task<int> queued = dispatcher.InvokeAsync(() => 42);
        // Dispose waits for the queue to drain while the first item is still blocked on gate, so
        // it runs on another thread; called here it would block before gate.Set.
        var disposing = Task.Run(() => dispatcher.Dispose());
        gate.Set();
        await disposing;
        Assert.Equal(42, await queued);
        Assert.Throws<ObjectDisposedException>(() => dispatcher.Post(() => { }));
    }

    [Fact]
    public async Task Aux_StaDispatcher_takes_work_right_after_Start_and_cancels_what_never_ran_at_dispose()
    {
        var dispatcher = new Velvavel.Twain.Aux.Threading.StaDispatcher();
        dispatcher.Start();
        using var started = new ManualResetEventSlim();
        using var gate = new ManualResetEventSlim();
        Task running = dispatcher.InvokeAsync(() => { started.Set(); gate.Wait(); });
        started.Wait();
        Task<int> queued = dispatcher.InvokeAsync(() => 2);
        Task disposing = dispatcher.DisposeAsync().AsTask();
        gate.Set();
        await disposing;
        await running;
        // Unlike the drain shown above, the item that never started is cancelled. The five-second
        // delay turns a task left pending into a failed assertion instead of a hung test.
        Assert.Same(queued, await Task.WhenAny(queued, Task.Delay(5000)));
        Assert.True(queued.IsCanceled);
    }

    public sealed class Ping { public string Text; }
    public sealed class Scoped : IDisposable { public bool Disposed; public void Dispose() => Disposed = true; }

    public sealed class PingHandler : IQueueMessageHandler<Ping>
    {
        public static readonly List<(int thread, Scoped scope)> Seen = new List<(int, Scoped)>();
        private readonly Scoped _scope;
        public PingHandler(Scoped scope) => _scope = scope;

        public Task HandleAsync(Ping message, CancellationToken cancellationToken)
        {
            lock (Seen) Seen.Add((Thread.CurrentThread.ManagedThreadId, _scope));
            if (message.Text == "fail") throw new FormatException("fail");
            // The "hang" task never completes, so only the 300 ms HandlerTimeout set at
            // registration can end it.
            return message.Text == "hang" ? new TaskCompletionSource<bool>().Task : Task.CompletedTask;
        }
    }

    public sealed class Errors : IQueueMessageErrorHandler
    {
        public static readonly List<Exception> Seen = new List<Exception>();
        public Task HandleAsync(object message, Exception error, CancellationToken cancellationToken)
        {
            lock (Seen) Seen.Add(error);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Messages_reach_their_handler_in_a_scope_and_failures_reach_the_error_handler()
    {
        var container = new ServiceContainer();
        container.RegisterSingleThreadedDispatcher("q", options => options.HandlerTimeout = TimeSpan.FromMilliseconds(300));
        container.Register<Scoped, Scoped>(ServiceLifetime.Scoped);
        container.RegisterQueueMessageHandler<Ping, PingHandler>(ServiceLifetime.Transient);
        container.RegisterQueueErrorHandler<Errors>(ServiceLifetime.Singleton);
        var dispatcher = container.ResolveNamed<SingleThreadedDispatcher>("q");

        // The assertions read Seen straight after each await, so they rely on PostAsync completing
        // only after the handler has run.
        await dispatcher.PostAsync(new Ping { Text = "a" });
        await dispatcher.PostAsync(new Ping { Text = "b" });
        Assert.All(PingHandler.Seen, seen => Assert.Equal(dispatcher.ThreadId, seen.thread));
        // Different scope objects for the two messages, with the first one disposed, show that
        // each message gets its own scope and that the scope is closed afterwards.
        Assert.NotSame(PingHandler.Seen[0].scope, PingHandler.Seen[1].scope);
        Assert.True(PingHandler.Seen[0].scope.Disposed);

        await dispatcher.PostAsync(new Ping { Text = "fail" });
        await dispatcher.PostAsync(new Ping { Text = "hang" });
        Assert.IsType<FormatException>(Errors.Seen[0]);
        Assert.IsType<TimeoutException>(Errors.Seen[1]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.PostAsync("no handler"));
        await container.DisposeAsync();
    }
}
