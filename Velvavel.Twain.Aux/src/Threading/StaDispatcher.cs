using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Velvavel.Twain.Aux.Threading {

    /// <summary>
    /// Dedicated STA thread message loop for the helper process.
    /// All TWAIN Source calls MUST be marshalled here.
    /// </summary>
    public sealed class StaDispatcher : IAsyncDisposable {

        /// <summary>
        /// Unbounded queue. Only Post adds to it, and every item returns an already completed task.
        /// </summary>
        private readonly BlockingCollection<Func<Task>> _queue=new BlockingCollection<Func<Task>>();
        private Thread _thread;
        private volatile bool _running;
        private readonly object _sync=new object();
        private readonly CancellationTokenSource _stopped=new CancellationTokenSource();
        private int _disposed;

        /// <summary>
        /// Gets a value indicating whether the current thread is the STA thread.
        /// </summary>
        public bool IsCurrent {
            get { return Thread.CurrentThread==_thread; }
        }

        /// <summary>
        /// Starts the STA thread and its message pump.
        /// </summary>
        public void Start() {
            lock(_sync) {
                if(_thread!=null) {
                    return;
                }

                // A background thread does not keep the process alive on exit.
                _thread=new Thread(Run) {
                    IsBackground=true,
                    Name="Velvavel.Twain.Aux STA"
                };
                // Apartment state can only be set before the thread starts.
                _thread.SetApartmentState(ApartmentState.STA);
                // Running from here on, so work posted before the thread reaches Run waits in the
                // queue instead of being refused.
                _running=true;
                _thread.Start();
            }
        }

        /// <summary>
        /// Invokes a function on the STA thread.
        /// </summary>
        public Task<T> InvokeAsync<T>(Func<T> func) {
            if(func==null) {
                throw new ArgumentNullException(nameof(func));
            }

            // On the STA thread the function runs inline, because posting and then waiting here
            // would block the only thread that drains the queue. An exception then throws from
            // this call instead of faulting the task.
            if(IsCurrent) {
                return Task.FromResult(func());
            }

            // Keeps awaiters' continuations from running inline on the STA thread when the result
            // is set.
            var completion=new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Disposal cancels the task of an item that never ran, so its caller does not wait
            // forever.
            var registration=_stopped.Token.Register(()=>completion.TrySetCanceled());
            Post(()=> {
                try {
                    completion.TrySetResult(func());
                }
                catch(Exception ex) {
                    completion.TrySetException(ex);
                }
                finally {
                    registration.Dispose();
                }
            });
            return completion.Task;
        }

        /// <summary>
        /// Invokes an action on the STA thread.
        /// </summary>
        public Task InvokeAsync(Action action) {
            if(action==null) {
                throw new ArgumentNullException(nameof(action));
            }

            return InvokeAsync(()=> {
                action();
                return (object)null;
            });
        }

        /// <summary>
        /// Posts an action to the STA thread and returns immediately.
        /// </summary>
        public void Post(Action action) {
            if(action==null) {
                throw new ArgumentNullException(nameof(action));
            }

            // False until Start, and again after disposal. Both cases throw here.
            if(!_running) {
                throw new InvalidOperationException("The STA dispatcher is not running.");
            }

            _queue.Add(()=> {
                action();
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Runs a nested wait loop that keeps pumping STA work until the task completes.
        /// Must be called on the STA thread.
        /// </summary>
        public void RunNestedUntil(Task task) {
            if(task==null) {
                throw new ArgumentNullException(nameof(task));
            }

            if(!IsCurrent) {
                throw new InvalidOperationException("RunNestedUntil must be called on the STA thread.");
            }

            // Unlike Run, a work item's exception here is not caught and ends the wait. Windows
            // messages are pumped between items.
            while(!task.IsCompleted) {
                Application.DoEvents();
                Func<Task> item;
                if(_queue.TryTake(out item, 10)) {
                    item().GetAwaiter().GetResult();
                }
                else {
                    Thread.Sleep(1);
                }
            }

            task.GetAwaiter().GetResult();
        }

        public async ValueTask DisposeAsync() {
            if(Interlocked.Exchange(ref _disposed, 1)!=0) {
                return;
            }

            // The loop stops on its next pass, and items still queued are never run: their tasks
            // are cancelled once the thread has stopped.
            _running=false;
            _queue.CompleteAdding();
            Thread thread=_thread;
            // Joining from the STA thread itself would never return. The join gives up after 5
            // seconds.
            if(thread!=null && thread.IsAlive && thread!=Thread.CurrentThread) {
                await Task.Run(()=>thread.Join(TimeSpan.FromSeconds(5)))
                    .ConfigureAwait(false);
            }
            _stopped.Cancel();
        }

        private void Run() {
            while(_running) {
                Application.DoEvents();
                Func<Task> item;
                if(_queue.TryTake(out item, 10)) {
                    try {
                        item().GetAwaiter().GetResult();
                    }
                    catch(Exception ex) {
                        System.Diagnostics.Trace.TraceError("Velvavel.Twain.Aux STA work item failed: "+ex);
                    }
                }
                else {
                    Thread.Sleep(1);
                }
            }
        }
    }
}
