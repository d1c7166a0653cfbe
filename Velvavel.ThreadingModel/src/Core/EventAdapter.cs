/*
 * Turns a raised event into one call per subscriber, each made on the thread context that
 * subscriber was added from. The constructor compiles a lambda of the event's own delegate type
 * that boxes its arguments into an object array and passes them to Raise. Raise copies the
 * subscriber list under the lock, then invokes each handler inline or posts it to its captured
 * context. Subscribers are handler and context pairs in one list guarded by _sync. Create
 * registers the first subscriber with the context it is given, and AddHandler adds others with the
 * caller's current context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Velvavel.ThreadingModel.Core
{
    /// <summary>
    /// Stands between a proxied event and its subscribers: the target subscribes ProxyHandler, a
    /// delegate of the event's own type, and each raise reaches every subscriber on the context it
    /// subscribed from, or inline where that was null or is the current one.
    /// </summary>
    internal sealed class EventAdapter
    {
        private readonly object _sync = new object();
        /// <summary>
        /// Duplicates are allowed: a handler added twice is called twice per raise, and
        /// RemoveHandler takes out one entry at a time.
        /// </summary>
        private readonly List<KeyValuePair<Delegate, SynchronizationContext>> _handlers = new List<KeyValuePair<Delegate, SynchronizationContext>>();

        private EventAdapter(Type handlerType)
        {
            // One parameter per parameter of the delegate's Invoke. For EventHandler that gives
            // sender of type object and e of type EventArgs.
            ParameterExpression[] parameters = handlerType.GetMethod("Invoke").GetParameters()
                .Select(parameter => Expression.Parameter(parameter.ParameterType, parameter.Name)).ToArray();
            // Raise is private, hence the NonPublic instance lookup. The constant binds the lambda
            // to this adapter, and Convert boxes value-type arguments into the object array.
            MethodCallExpression body = Expression.Call(Expression.Constant(this), typeof(EventAdapter).GetMethod(nameof(Raise), BindingFlags.NonPublic | BindingFlags.Instance),
                Expression.NewArrayInit(typeof(object), parameters.Select(parameter => Expression.Convert(parameter, typeof(object)))));
            // Compiled once per adapter, and of handlerType, so it can be passed straight to the
            // event's add or remove accessor.
            ProxyHandler = Expression.Lambda(handlerType, body, parameters).Compile();
        }

        public Delegate ProxyHandler { get; }

        public bool HasHandlers
        {
            get
            {
                lock (_sync)
                {
                    return _handlers.Count > 0;
                }
            }
        }

        public static EventAdapter Create(Delegate handler, SingleThreadedDispatcher dispatcher, SynchronizationContext subscriberContext)
        {
            var adapter = new EventAdapter(handler.GetType());
            adapter.Add(handler, subscriberContext);
            return adapter;
        }

        /// <summary>Captures the calling thread's context for this subscriber.</summary>
        public void AddHandler(Delegate handler)
        {
            Add(handler, SynchronizationContext.Current);
        }

        public void RemoveHandler(Delegate handler)
        {
            lock (_sync)
            {
                // Delegate equality compares target and method. Searching from the end removes the
                // most recently added match, as delegate removal from an invocation list does.
                int index = _handlers.FindLastIndex(entry => Equals(entry.Key, handler));
                if (index >= 0)
                {
                    _handlers.RemoveAt(index);
                }
            }
        }

        public void Clear()
        {
            lock (_sync)
            {
                _handlers.Clear();
            }
        }

        private void Add(Delegate handler, SynchronizationContext context)
        {
            lock (_sync)
            {
                _handlers.Add(new KeyValuePair<Delegate, SynchronizationContext>(handler, context));
            }
        }

        private void Raise(object[] args)
        {
            KeyValuePair<Delegate, SynchronizationContext>[] handlers;
            lock (_sync)
            {
                // The copy lets handlers add or remove subscribers during a raise without changing
                // the list being enumerated. It also keeps the lock from being held while handlers
                // run or are posted.
                handlers = _handlers.ToArray();
            }

            foreach (KeyValuePair<Delegate, SynchronizationContext> entry in handlers)
            {
                Delegate handler = entry.Key;
                // Already on the subscriber's context (the dispatcher's own thread, for example), the
                // handler runs inline, so it has run before the raising call returns.
                if (entry.Value == null || entry.Value == SynchronizationContext.Current)
                {
                    Invoke(handler, args);
                }
                else
                {
                    // Post does not wait, so the raise may return before this handler runs. The
                    // same args array is shared by every posted call.
                    entry.Value.Post(_ => Invoke(handler, args), null);
                }
            }
        }

        private static void Invoke(Delegate handler, object[] args)
        {
            try
            {
                handler.DynamicInvoke(args);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                // Rethrows the handler's own exception with its original stack trace instead of
                // the reflection wrapper. Inline, it propagates out of Raise to whoever raised the
                // event.
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
        }
    }
}
