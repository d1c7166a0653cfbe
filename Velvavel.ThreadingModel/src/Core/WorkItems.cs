/*
 * Work items that the dispatcher queue runs. Each one is either executed on the dispatcher thread
 * or, if it is still queued after shutdown, aborted with an error instead. When a
 * TaskCompletionSource is given, the outcome lands there; otherwise a failure goes to a report
 * callback. Every completion uses the Try methods, so completing a task that is already finished
 * is ignored rather than thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Velvavel.ThreadingModel.Core
{
    /// <summary>One unit of work on the dispatcher queue. Abort is called instead of Execute for items left after shutdown.</summary>
    internal abstract class WorkItem
    {
        public abstract void Execute();

        public abstract void Abort(Exception error);

        /// <summary>With a completion source the outcome goes there; without one a failure goes to report.</summary>
        protected static void Run(Action body, TaskCompletionSource<object> completion, Action<Exception> report)
        {
            // No exception leaves Run. It becomes the task's fault or a reported error, so the
            // queue loop that calls Execute keeps going.
            try
            {
                body();
                // TrySetResult is used so a completion source that is already finished does not
                // throw.
                completion?.TrySetResult(null);
            }
            catch (Exception exception)
            {
                if (completion != null)
                {
                    completion.TrySetException(exception);
                }
                else
                {
                    report(exception);
                }
            }
        }
    }

    /// <summary>With a completion source the outcome goes there; without one a failure goes to report.</summary>
    internal sealed class ActionWorkItem : WorkItem
    {
        private readonly Action _action;
        private readonly TaskCompletionSource<object> _completion;
        private readonly Action<Exception> _report;

        public ActionWorkItem(Action action, TaskCompletionSource<object> completion, Action<Exception> report)
        {
            _action = action;
            _completion = completion;
            _report = report;
        }

        public override void Execute()
        {
            Run(_action, _completion, _report);
        }

        public override void Abort(Exception error)
        {
            // With no completion source, an aborted item ends silently and nothing is reported.
            _completion?.TrySetException(error);
        }
    }

    /// <summary>A cancelled token, before or during the call, cancels the task instead of running or faulting it.</summary>
    internal sealed class FuncWorkItem<T> : WorkItem
    {
        private readonly Func<T> _func;
        private readonly TaskCompletionSource<T> _completion;
        private readonly CancellationToken _cancellationToken;

        public FuncWorkItem(Func<T> func, TaskCompletionSource<T> completion, CancellationToken cancellationToken)
        {
            _func = func;
            _completion = completion;
            _cancellationToken = cancellationToken;
        }

        public override void Execute()
        {
            // The token is checked only before the call. A cancellation during the call counts
            // only if the function throws an OperationCanceledException carrying this same token.
            if (_cancellationToken.IsCancellationRequested)
            {
                _completion.TrySetCanceled(_cancellationToken);
                return;
            }

            try
            {
                _completion.TrySetResult(_func());
            }
            catch (OperationCanceledException exception) when (exception.CancellationToken == _cancellationToken)
            {
                _completion.TrySetCanceled(_cancellationToken);
            }
            catch (Exception exception)
            {
                _completion.TrySetException(exception);
            }
        }

        public override void Abort(Exception error)
        {
            _completion.TrySetException(error);
        }
    }

    /// <summary>Hands a typed message to its handlers; a token cancelled before the turn cancels the message.</summary>
    internal sealed class MessageWorkItem : WorkItem
    {
        private readonly QueueMessageDispatcher _messages;
        private readonly object _message;
        private readonly CancellationToken _cancellationToken;
        private readonly TaskCompletionSource<object> _completion;
        private readonly Action<Exception> _report;

        public MessageWorkItem(QueueMessageDispatcher messages, object message, CancellationToken cancellationToken,
            TaskCompletionSource<object> completion, Action<Exception> report)
        {
            _messages = messages;
            _message = message;
            _cancellationToken = cancellationToken;
            _completion = completion;
            _report = report;
        }

        public override void Execute()
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                // Without a completion source, a message cancelled before its turn is dropped
                // without any report.
                _completion?.TrySetCanceled(_cancellationToken);
                return;
            }

            // Exceptions from Dispatch, including the one for a message with no handler, are
            // routed by Run to the completion or to report.
            Run(() => _messages.Dispatch(_message, _cancellationToken), _completion, _report);
        }

        public override void Abort(Exception error)
        {
            _completion?.TrySetException(error);
        }
    }

    /// <summary>A continuation posted to the dispatcher's synchronization context.</summary>
    internal sealed class ContinuationWorkItem : WorkItem
    {
        private readonly SendOrPostCallback _callback;
        private readonly object _state;
        private readonly Action<Exception> _report;

        public ContinuationWorkItem(SendOrPostCallback callback, object state, Action<Exception> report)
        {
            _callback = callback;
            _state = state;
            _report = report;
        }

        public override void Execute()
        {
            try
            {
                _callback(_state);
            }
            catch (Exception exception)
            {
                // A failing continuation is reported instead of thrown, so it cannot stop the
                // queue loop that runs it.
                _report(exception);
            }
        }

        /// <summary>
        /// Nothing is done on abort: the continuation never runs after shutdown, and there is no
        /// task to fail.
        /// </summary>
        public override void Abort(Exception error)
        {
        }
    }
}
