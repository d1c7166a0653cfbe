/*
 * Runs all queued work on one dedicated background thread. The constructor starts the thread and
 * blocks until Run has recorded its id, installed the synchronization context and created the
 * optional message pump. Send and Invoke block the caller; Post, InvokeAsync, Post<TMessage> and
 * PostAsync only queue work, and message posts need an IServiceProvider. Each pass of the loop
 * drains the work queue, then the continuation queue, then pumps pending messages, and waits only
 * if the pass did nothing. AwaitWithPump lets the dispatcher thread wait on a task while still
 * draining continuations. Dispose raises the stop flags, wakes every wait and lets the loop finish
 * both queues before aborting what remains.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Velvavel.ThreadingModel.Core;

namespace Velvavel.ThreadingModel
{
    public sealed class SingleThreadedDispatcher : IDisposable
    {
        /// <summary>
        /// Set only by Run on the dispatcher's own thread, so Current is non-null only when read
        /// from a running dispatcher thread; cleared when the loop ends.
        /// </summary>
        [ThreadStatic]
        private static SingleThreadedDispatcher _current;

        private readonly SingleThreadedDispatcherOptions _options;
        private readonly StaSynchronizationContext _synchronizationContext;
        /// <summary>
        /// Work items are bounded by MaxQueueLength and rejected with an exception after stop;
        /// continuations are unbounded and dropped silently after stop.
        /// </summary>
        private readonly ConcurrentQueue<WorkItem> _queue = new ConcurrentQueue<WorkItem>();
        private readonly ConcurrentQueue<ContinuationWorkItem> _continuations = new ConcurrentQueue<ContinuationWorkItem>();
        private readonly QueueMessageDispatcher _messages;
        /// <summary>
        /// Auto-reset: several Set calls before a wait collapse into one wake-up, which loses
        /// nothing because each wake-up drains its queue completely.
        /// </summary>
        private readonly AutoResetEvent _queueEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _continuationEvent = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so once Dispose sets it, every later wait returns at once.
        /// </summary>
        private readonly ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        private readonly ManualResetEventSlim _startedEvent = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim _stoppedEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Its token goes to fire-and-forget messages from Post&lt;TMessage&gt; and into the
        /// OperationCanceledException thrown by AwaitWithPump on shutdown.
        /// </summary>
        private readonly CancellationTokenSource _shutdownSource = new CancellationTokenSource();
        /// <summary>
        /// Shared by Enqueue and Dispose: after Dispose flips the flags under this lock, no further
        /// work item can reach _queue.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Thread _thread;
        private StaMessagePump _pump;
        /// <summary>
        /// Zero until Run stores the thread id; the constructor's startup wait makes it valid
        /// before any caller sees the instance.
        /// </summary>
        private int _threadId;
        /// <summary>
        /// Volatile because the fast-path checks read these flags without taking _sync.
        /// </summary>
        private volatile bool _stopping;
        private volatile bool _disposed;

        public SingleThreadedDispatcher(SingleThreadedDispatcherOptions options = null,
            IServiceProvider services = null)
        {
            _options = options ?? new SingleThreadedDispatcherOptions();
            if (_options.MaxQueueLength < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(options), "MaxQueueLength не может быть отрицательным.");
            }

            _synchronizationContext = new StaSynchronizationContext(this);
            // Null when no service provider is given; Post<TMessage> and PostAsync then throw
            // InvalidOperationException.
            _messages = services == null ? null : new QueueMessageDispatcher(this, services);
            // Background thread, so it does not keep the process alive if Dispose is never called.
            _thread = new Thread(Run)
            {
                IsBackground = true,
                Name = _options.ThreadName ?? "Velvavel.ThreadingModel dispatcher"
            };
            // SetApartmentState must come before Start; Unknown leaves the runtime's default
            // apartment.
            if (_options.ApartmentState != ApartmentState.Unknown)
            {
                _thread.SetApartmentState(_options.ApartmentState);
            }

            _thread.Start();

            // Run sets _startedEvent only after the thread id, Current, the synchronization
            // context and the pump are ready, so IsDispatcherThread works once the constructor
            // returns.
            if (!_startedEvent.Wait(_options.StartupTimeout))
            {
                throw new TimeoutException("Служебный поток диспетчера не запустился за " + _options.StartupTimeout + ".");
            }
        }

        public SynchronizationContext SynchronizationContext
        {
            get { return _synchronizationContext; }
        }

        public int ThreadId
        {
            get { return _threadId; }
        }

        public bool IsDispatcherThread
        {
            get { return Thread.CurrentThread.ManagedThreadId == _threadId; }
        }

        public static SingleThreadedDispatcher Current
        {
            get { return _current; }
        }

        /// <summary>
        /// Raised by ReportUnhandled on whichever thread reports; exceptions thrown by subscribers
        /// are swallowed.
        /// </summary>
        public event Action<Exception> UnhandledException;

        public void Send(Action action, TimeSpan? timeout = null)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            ThrowIfDisposed();
            // On the dispatcher thread the action runs inline; queuing it and then blocking would
            // deadlock, because the loop cannot run the item while its own thread waits. No
            // timeout applies in this case.
            if (IsDispatcherThread)
            {
                action();
                return;
            }

            // RunContinuationsAsynchronously keeps continuations of the completion from running
            // inline on the dispatcher thread when the item completes it.
            var completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            Enqueue(new ActionWorkItem(action, completion, ReportUnhandled));
            // The explicit timeout wins over options.InvokeTimeout; when both are null the wait is
            // unbounded. A fault from the action is rethrown here.
            WaitCompletion(completion.Task, timeout ?? _options.InvokeTimeout);
        }

        public T Invoke<T>(Func<T> func, TimeSpan? timeout = null)
        {
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            ThrowIfDisposed();
            if (IsDispatcherThread)
            {
                return func();
            }

            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Enqueue(new FuncWorkItem<T>(func, completion, CancellationToken.None));
            WaitCompletion(completion.Task, timeout ?? _options.InvokeTimeout);
            // WaitCompletion has already rethrown any fault, so at this point this only reads the
            // value.
            return completion.Task.GetAwaiter().GetResult();
        }

        public void Post(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            ThrowIfDisposed();
            // No completion source is passed, so the caller cannot observe the outcome; the item
            // is given ReportUnhandled instead.
            Enqueue(new ActionWorkItem(action, null, ReportUnhandled));
        }

        public Task<T> InvokeAsync<T>(Func<T> func, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            ThrowIfDisposed();
            // Called from the dispatcher thread, func runs synchronously before the task is
            // returned, so it never waits on its own queue.
            if (IsDispatcherThread)
            {
                try
                {
                    return Task.FromResult(func());
                }
                catch (OperationCanceledException exception) when (exception.CancellationToken == cancellationToken)
                {
                    return Task.FromCanceled<T>(cancellationToken);
                }
                catch (Exception exception)
                {
                    // Other exceptions come back as a faulted task instead of being thrown.
                    return Task.FromException<T>(exception);
                }
            }

            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A stop that races past ThrowIfDisposed, or a full queue, surfaces as a faulted task
            // instead of as a synchronous throw.
            try
            {
                Enqueue(new FuncWorkItem<T>(func, completion, cancellationToken));
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }

            return completion.Task;
        }

        public void Post<TMessage>(TMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            ThrowIfDisposed();
            QueueMessageDispatcher messages = _messages ?? throw new InvalidOperationException("Диспетчер создан без IServiceProvider: очередь сообщений недоступна.");
            // The dispatcher's shutdown token is passed so a fire-and-forget handler sees
            // cancellation when Dispose runs; no completion is attached.
            Enqueue(new MessageWorkItem(messages, message, _shutdownSource.Token, null, ReportUnhandled));
        }

        public Task PostAsync<TMessage>(TMessage message, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            ThrowIfDisposed();
            QueueMessageDispatcher messages = _messages ?? throw new InvalidOperationException("Диспетчер создан без IServiceProvider: очередь сообщений недоступна.");
            var completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                // Unlike Post<TMessage>, this passes the caller's token and a completion the
                // returned task reflects.
                Enqueue(new MessageWorkItem(messages, message, cancellationToken, completion, ReportUnhandled));
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }

            return completion.Task;
        }

        public void Dispose()
        {
            // The lock makes Dispose idempotent and orders the flag change against Enqueue, so an
            // item enqueued before this point still runs before the loop exits.
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _stopping = true;
            }

            try
            {
                // Cancel runs callbacks registered on the token synchronously on this thread.
                _shutdownSource.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            // All three are set so that Run's wait and an AwaitWithPump wait both return,
            // whichever handles they are blocked on.
            _shutdownEvent.Set();
            _queueEvent.Set();
            _continuationEvent.Set();

            // Waiting on the dispatcher thread would block the loop that sets _stoppedEvent. Other
            // threads wait at most DisposeTimeout and then return even if the thread is still
            // running. Once the thread has stopped, nothing waits on the events any more, so they
            // and the shutdown source are released.
            if (!IsDispatcherThread && _stoppedEvent.Wait(_options.DisposeTimeout))
            {
                _queueEvent.Dispose();
                _continuationEvent.Dispose();
                _shutdownEvent.Dispose();
                _startedEvent.Dispose();
                _stoppedEvent.Dispose();
                _shutdownSource.Dispose();
            }
        }

        internal SingleThreadedDispatcherOptions Options
        {
            get { return _options; }
        }

        /// <summary>
        /// Feeds the second queue; after stop the callback is dropped without an error, and the
        /// event wakes either the main loop or an AwaitWithPump wait.
        /// </summary>
        internal void PostContinuation(SendOrPostCallback callback, object state)
        {
            if (_disposed || _stopping)
            {
                return;
            }

            _continuations.Enqueue(new ContinuationWorkItem(callback, state, ReportUnhandled));
            _continuationEvent.Set();
        }

        /// <summary>
        /// Off the dispatcher thread this is a plain blocking wait. On it, the loop runs queued
        /// continuations while the task is pending, so work that must resume on this thread can
        /// finish the task; ordinary work items stay queued until the main loop.
        /// </summary>
        internal void AwaitWithPump(Task task, TimeSpan? timeout)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            // A task that has already completed rethrows its fault or cancellation immediately.
            if (task.IsCompleted)
            {
                task.GetAwaiter().GetResult();
                return;
            }

            if (!IsDispatcherThread)
            {
                WaitCompletion(task, timeout);
                return;
            }

            // Order matters for WaitAny only in which index it reports; the loop ignores the index
            // and rechecks its state.
            WaitHandle completedHandle = ((IAsyncResult)task).AsyncWaitHandle;
            WaitHandle[] waitHandles = { _continuationEvent, completedHandle, _shutdownEvent };
            // Created only when a timeout is given. With 2 s allowed and 1.5 s elapsed, the next
            // wait is capped at 0.5 s; at 2 s or more a TimeoutException is thrown.
            Stopwatch stopwatch = timeout.HasValue ? Stopwatch.StartNew() : null;

            while (!task.IsCompleted)
            {
                ContinuationWorkItem continuation;
                while (_continuations.TryDequeue(out continuation))
                {
                    continuation.Execute();
                }

                // Rechecked after the continuations ran, since one of them may have completed the
                // task.
                if (task.IsCompleted || _stopping)
                {
                    break;
                }

                TimeSpan? remainingTimeout = null;
                if (timeout.HasValue && stopwatch != null)
                {
                    remainingTimeout = timeout.Value - stopwatch.Elapsed;
                    if (remainingTimeout.Value <= TimeSpan.Zero)
                    {
                        throw new TimeoutException("Обработчик сообщения не завершился за " + timeout.Value + ".");
                    }
                }

                if (_pump != null)
                {
                    _pump.Wait(waitHandles, remainingTimeout ?? Timeout.InfiniteTimeSpan);
                }
                else
                {
                    WaitHandle.WaitAny(waitHandles, remainingTimeout ?? Timeout.InfiniteTimeSpan);
                }
            }

            // The loop broke because of stop, so the unfinished wait ends as a cancellation
            // carrying the shutdown token.
            if (_stopping && !task.IsCompleted)
            {
                throw new OperationCanceledException(_shutdownSource.Token);
            }

            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Reads the delegate into a local so an unsubscribe between the null check and the call
        /// cannot lead to a null call; swallowing keeps reporting from throwing into the loop.
        /// </summary>
        internal void ReportUnhandled(Exception error)
        {
            Action<Exception> handler = UnhandledException;
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(error);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Waits on the task's wait handle, then GetResult rethrows the original exception instead
        /// of an AggregateException.
        /// </summary>
        private static void WaitCompletion(Task task, TimeSpan? timeout)
        {
            if (timeout.HasValue)
            {
                if (!((IAsyncResult)task).AsyncWaitHandle.WaitOne(timeout.Value))
                {
                    throw new TimeoutException("Операция не завершилась за " + timeout.Value + ".");
                }
            }
            else
            {
                ((IAsyncResult)task).AsyncWaitHandle.WaitOne();
            }

            task.GetAwaiter().GetResult();
        }

        private void Enqueue(WorkItem item)
        {
            lock (_sync)
            {
                if (_disposed || _stopping)
                {
                    throw new ObjectDisposedException(nameof(SingleThreadedDispatcher));
                }

                // Zero means no limit, and only the work queue counts. With a limit of 2 and two
                // items still waiting, a third call throws InvalidOperationException.
                if (_options.MaxQueueLength > 0 && _queue.Count >= _options.MaxQueueLength)
                {
                    throw new InvalidOperationException("Очередь диспетчера переполнена (лимит " + _options.MaxQueueLength + ").");
                }

                _queue.Enqueue(item);
            }

            // Set after the lock is released; the item is already visible to the loop.
            _queueEvent.Set();
        }

        private void ThrowIfDisposed()
        {
            if (_disposed || _stopping)
            {
                throw new ObjectDisposedException(nameof(SingleThreadedDispatcher));
            }
        }

        /// <summary>
        /// The thread-local and context setup comes first so code run by work items sees Current
        /// and this SynchronizationContext.
        /// </summary>
        private void Run()
        {
            _threadId = Thread.CurrentThread.ManagedThreadId;
            _current = this;
            SynchronizationContext.SetSynchronizationContext(_synchronizationContext);

            try
            {
                // If the pump cannot be created, the failure is reported and the loop falls back
                // to WaitHandle.WaitAny.
                if (_options.UseMessagePump)
                {
                    _pump = new StaMessagePump();
                }
            }
            catch (Exception exception)
            {
                _pump = null;
                ReportUnhandled(exception);
            }

            _startedEvent.Set();
            WaitHandle[] waitHandles = { _queueEvent, _continuationEvent, _shutdownEvent };

            try
            {
                while (true)
                {
                    // Only a pass that ran nothing waits, so items that arrive during a pass are
                    // picked up without a wake-up.
                    bool processed = false;

                    WorkItem item;
                    while (_queue.TryDequeue(out item))
                    {
                        Execute(item);
                        processed = true;
                    }

                    ContinuationWorkItem continuation;
                    while (_continuations.TryDequeue(out continuation))
                    {
                        continuation.Execute();
                        processed = true;
                    }

                    PumpMessages();

                    // The loop exits only once stopping and with both queues empty, so work
                    // accepted before Dispose still runs.
                    if (_stopping && _queue.IsEmpty && _continuations.IsEmpty)
                    {
                        return;
                    }

                    if (!processed)
                    {
                        try
                        {
                            if (_pump != null)
                            {
                                _pump.Wait(waitHandles, Timeout.InfiniteTimeSpan);
                            }
                            else
                            {
                                WaitHandle.WaitAny(waitHandles);
                            }
                        }
                        catch (ObjectDisposedException)
                        {
                            return;
                        }
                    }
                }
            }
            finally
            {
                // Drain aborts whatever arrived after the last pass; _stoppedEvent is set last, so
                // Dispose's wait ends only after this cleanup.
                Drain();
                SynchronizationContext.SetSynchronizationContext(null);
                _current = null;
                _stoppedEvent.Set();
            }
        }

        /// <summary>
        /// Failures are reported and the loop continues with the next item.
        /// </summary>
        private void Execute(WorkItem item)
        {
            try
            {
                item.Execute();
            }
            catch (Exception exception)
            {
                ReportUnhandled(exception);
            }
        }

        private void PumpMessages()
        {
            // Local copy so the null check and the call use the same reference.
            StaMessagePump pump = _pump;
            if (pump != null)
            {
                pump.PumpPending();
            }
        }

        /// <summary>
        /// Aborts the remaining work items and continuations with an ObjectDisposedException.
        /// </summary>
        private void Drain()
        {
            var error = new ObjectDisposedException(nameof(SingleThreadedDispatcher));
            WorkItem item;
            while (_queue.TryDequeue(out item))
            {
                item.Abort(error);
            }

            ContinuationWorkItem continuation;
            while (_continuations.TryDequeue(out continuation))
            {
                continuation.Abort(error);
            }
        }
    }
}
