/*
 * Delivers one queued message, on the dispatcher thread, to every handler registered for its type.
 * Dispatch reads the handler registry from the root services and then takes each registration in
 * turn. For each one it opens a fresh scope, resolves the handler, calls its HandleAsync through
 * reflection and blocks on the task with the dispatcher's pumping wait. A failure goes to every
 * registered error handler, resolved from the same scope. It is then rethrown unless the options
 * allow the remaining handlers to continue. The scope is disposed only after both the handler and
 * the error reporting are done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Velvavel.IoC;
using Velvavel.ThreadingModel.Messaging;

namespace Velvavel.ThreadingModel.Core
{
    /// <summary>
    /// Runs on the dispatcher thread: hands a message to every handler registered for its type, each
    /// resolved from a new scope of the services and awaited with the message pump.
    /// </summary>
    internal sealed class QueueMessageDispatcher
    {
        private readonly SingleThreadedDispatcher _dispatcher;
        private readonly IServiceProvider _services;

        public QueueMessageDispatcher(SingleThreadedDispatcher dispatcher, IServiceProvider services)
        {
            _dispatcher = dispatcher;
            _services = services;
        }

        /// <summary>
        /// Handlers run one after another in the registry's order. The caller's token is passed to
        /// each handler and error handler but is not checked here between handlers.
        /// </summary>
        public void Dispatch(object message, CancellationToken cancellationToken)
        {
            var registry = _services.GetService(typeof(QueueMessageHandlerRegistry)) as QueueMessageHandlerRegistry;
            // A missing registry and a type with no registrations both end up as an empty list, so
            // both take the unhandled path below.
            IReadOnlyList<QueueMessageHandlerRegistration> registrations = registry?.GetRegistrations(message.GetType()) ?? new QueueMessageHandlerRegistration[0];
            if (registrations.Count == 0)
            {
                // When unhandled messages are not ignored, the exception reaches the work item
                // that called Dispatch.
                if (_dispatcher.Options.IgnoreUnhandledMessages)
                {
                    return;
                }

                throw new InvalidOperationException("Нет обработчика для сообщения " + message.GetType().FullName + ".");
            }

            foreach (QueueMessageHandlerRegistration registration in registrations)
            {
                // A new scope per handler keeps two handlers of the same message from sharing
                // scoped services. The scope is null when the services are not an
                // IServiceContainer, and the root provider is used instead.
                IServiceScope scope = (_services as IServiceContainer)?.CreateScope();
                try
                {
                    IServiceProvider provider = (IServiceProvider)scope ?? _services;
                    try
                    {
                        // A registration with a name is resolved through ResolveNamed; one without
                        // a name is resolved by its service type.
                        object handler = registration.Name == null
                            ? provider.GetService(registration.ServiceType)
                            : ((IServiceContainer)provider).ResolveNamed(registration.ServiceType, registration.Name);
                        // Blocks this thread until the handler's task ends, pumping meanwhile, and
                        // limits the wait with the configured handler timeout.
                        _dispatcher.AwaitWithPump(Handle(handler, message, cancellationToken), _dispatcher.Options.HandlerTimeout);
                    }
                    catch (Exception exception)
                    {
                        // Error handlers run before the finally block disposes the scope, so they
                        // can still use its services.
                        ReportToErrorHandlers(provider, message, exception, cancellationToken);
                        if (!_dispatcher.Options.ContinueOnHandlerError)
                        {
                            // Rethrowing through ExceptionDispatchInfo keeps the handler's
                            // original stack trace, and it skips every registration after this
                            // one.
                            ExceptionDispatchInfo.Capture(exception).Throw();
                        }
                    }
                }
                finally
                {
                    scope?.Dispose();
                }
            }
        }

        /// <summary>
        /// Picks the first IQueueMessageHandler&lt;T&gt; the handler implements whose T accepts the
        /// message's runtime type. For example, a handler of IQueueMessageHandler&lt;object&gt;
        /// matches a string message. If nothing matches, First throws, and Dispatch treats that
        /// like a handler failure.
        /// </summary>
        private static Task Handle(object handler, object message, CancellationToken cancellationToken)
        {
            Type contract = handler.GetType().GetInterfaces().First(type => type.IsGenericType &&
                type.GetGenericTypeDefinition() == typeof(IQueueMessageHandler<>) &&
                type.GetGenericArguments()[0].IsInstanceOfType(message));
            try
            {
                return (Task)contract.GetMethod("HandleAsync").Invoke(handler, new[] { message, cancellationToken });
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                // An exception thrown synchronously inside HandleAsync is unwrapped and returned
                // as a faulted task. That way the caller sees the handler's own exception, just as
                // it would for an asynchronous failure.
                return Task.FromException(exception.InnerException);
            }
        }

        private void ReportToErrorHandlers(IServiceProvider provider, object message, Exception error, CancellationToken cancellationToken)
        {
            // The error handler types come from the root registry, but each handler is resolved
            // from the provider passed in, which is the failing handler's scope.
            var errors = _services.GetService(typeof(QueueErrorHandlerRegistry)) as QueueErrorHandlerRegistry;
            foreach (Type type in errors?.HandlerTypes ?? new Type[0])
            {
                try
                {
                    var handler = (IQueueMessageErrorHandler)provider.GetService(type);
                    _dispatcher.AwaitWithPump(handler.HandleAsync(message, error, cancellationToken), _dispatcher.Options.HandlerTimeout);
                }
                catch (Exception exception)
                {
                    // A failing error handler is reported rather than thrown. The remaining error
                    // handlers still run, and the original handler exception stays the one
                    // Dispatch may rethrow.
                    _dispatcher.ReportUnhandled(exception);
                }
            }
        }
    }
}
