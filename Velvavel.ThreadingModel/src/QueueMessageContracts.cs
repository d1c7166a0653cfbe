/*
 * Public contracts for queue message handlers and error handlers, plus the registry of error
 * handler types. Dispatch finds a handler's matching IQueueMessageHandler<T> by reflection, and it
 * calls every registered error handler when a handler fails.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Velvavel.ThreadingModel
{
    /// <summary>Handles one message type on the dispatcher thread.</summary>
    public interface IQueueMessageHandler<TMessage>
    {
        Task HandleAsync(TMessage message, CancellationToken cancellationToken);
    }

    /// <summary>Called when a message handler fails.</summary>
    public interface IQueueMessageErrorHandler
    {
        Task HandleAsync(object message, Exception error, CancellationToken cancellationToken);
    }
}

namespace Velvavel.ThreadingModel.Messaging
{
    /// <summary>The error handler types, in registration order.</summary>
    internal sealed class QueueErrorHandlerRegistry
    {
        private readonly List<Type> _types = new List<Type>();

        public IReadOnlyList<Type> HandlerTypes
        {
            get
            {
                lock (_types)
                {
                    // Returns a copy, so a caller can enumerate it while other threads register
                    // more types.
                    return _types.ToArray();
                }
            }
        }

        public void Register(Type handlerType)
        {
            lock (_types)
            {
                // Duplicates are ignored, so a type registered twice still runs only once per
                // failure.
                if (!_types.Contains(handlerType))
                {
                    _types.Add(handlerType);
                }
            }
        }
    }
}
