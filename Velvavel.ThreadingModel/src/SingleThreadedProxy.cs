/*
 * Presents an object through a RealProxy transparent proxy so that every member call runs on one
 * SingleThreadedDispatcher thread. The target is either supplied or created lazily on that thread
 * from the implementation type and constructor arguments. Invoke receives each call message, and
 * InvokeCore sends event add_ and remove_ accessors to ChangeSubscription and all other calls
 * through dispatcher.Invoke. Results and ref or out values are packed into a ReturnMessage, and
 * exceptions are packed into one too. Each event name gets one EventAdapter, and only the first
 * add and the last remove reach the target. The dispatcher is disposed with the proxy only when
 * the proxy created it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.CompilerServices;
using System.Threading;
using Velvavel.ThreadingModel.Core;

namespace Velvavel.ThreadingModel
{
    public sealed class SingleThreadedProxy : RealProxy, IDisposable
    {
        private SingleThreadedDispatcher _dispatcher;
        private bool _ownsDispatcher;
        /// <summary>
        /// Null until the first call when the proxy was built from a type; EnsureInstance then
        /// creates it.
        /// </summary>
        private object _instance;
        private bool _disposed;
        private Type _implementationType = typeof(object);
        private object[] _activationArgs = Array.Empty<object>();
        private readonly object _eventsSync = new object();
        /// <summary>
        /// One adapter per event name, guarded by _eventsSync, which also guards _disposed.
        /// </summary>
        private readonly Dictionary<string, EventAdapter> _events =
            new Dictionary<string, EventAdapter>();

        /// <summary>
        /// The base receives the instance's runtime type, and the given instance is used as the
        /// target.
        /// </summary>
        public SingleThreadedProxy(object instance)
            : base(GetRemoteInstanceType(instance))
        {
            Type implementationType = GetRemoteInstanceType(instance);
            Initialize(ResolveServiceType(implementationType), implementationType, instance, null, null);
        }

        /// <summary>
        /// The target is created on the dispatcher thread at the first call, not here.
        /// </summary>
        public SingleThreadedProxy(Type type)
            : base(GetRemoteType(type))
        {
            EnsureActivatable(type);
            Initialize(ResolveServiceType(type), type, null, null, null);
        }

        public SingleThreadedProxy(Type type, params object[] args)
            : base(GetRemoteType(type))
        {
            EnsureActivatable(type);
            Initialize(ResolveServiceType(type), type, null, args, null);
        }

        public SingleThreadedProxy(object instance, SingleThreadedDispatcher dispatcher)
            : base(GetRemoteInstanceType(instance))
        {
            Type implementationType = GetRemoteInstanceType(instance);
            Initialize(ResolveServiceType(implementationType), implementationType, instance, null, dispatcher);
        }

        public SingleThreadedProxy(Type type, SingleThreadedDispatcher dispatcher)
            : base(GetRemoteType(type))
        {
            EnsureActivatable(type);
            Initialize(ResolveServiceType(type), type, null, null, dispatcher);
        }

        public SingleThreadedProxy(Type type, SingleThreadedDispatcher dispatcher, params object[] args)
            : base(GetRemoteType(type))
        {
            EnsureActivatable(type);
            Initialize(ResolveServiceType(type), type, null, args, dispatcher);
        }

        /// <summary>
        /// serviceType becomes the proxy's type while implementationType is what gets instantiated.
        /// </summary>
        public SingleThreadedProxy(Type serviceType, Type implementationType,
            SingleThreadedDispatcher dispatcher = null, params object[] args)
            : base(GetRemoteType(serviceType))
        {
            Initialize(serviceType, implementationType, null, args, dispatcher);
        }

        /// <summary>
        /// Passed to each dispatcher.Invoke; null falls back to the dispatcher options'
        /// InvokeTimeout.
        /// </summary>
        public TimeSpan? InvokeTimeout { get; set; }

        public T GetTransparentProxy<T>() where T : class
        {
            return (T)GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = msg as IMethodCallMessage;
            if (call == null)
            {
                // A non-call message yields an exception result instead of a throw.
                return new ReturnMessage(new ArgumentException("Ожидалось сообщение IMethodCallMessage.", nameof(msg)), msg as IMethodCallMessage);
            }

            try
            {
                object[] args = call.Args;
                object result = InvokeCore(call.MethodBase, args);
                ParameterInfo[] parameters = call.MethodBase.GetParameters();
                var outputs = new object[parameters.Length];
                // MethodBase.Invoke writes ref and out values back into args, so outputs are
                // taken from there, each at its parameter's position.
                for (int index = 0; index < parameters.Length; index++)
                {
                    if (parameters[index].ParameterType.IsByRef)
                    {
                        outputs[index] = args[index];
                    }
                }

                // outputs has one slot per parameter, left null for parameters that are not
                // by-ref.
                return new ReturnMessage(result, outputs, outputs.Length, call.LogicalCallContext, call);
            }
            catch (Exception exception)
            {
                // Any failure, including a dispatcher timeout or disposal, travels in the message,
                // and the transparent proxy rethrows it to the caller.
                return new ReturnMessage(exception, call);
            }
        }

        public void Dispose()
        {
            lock (_eventsSync)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                foreach (EventAdapter adapter in _events.Values)
                {
                    adapter.Clear();
                }

                _events.Clear();
            }

            // Only a dispatcher created by Initialize is disposed; a supplied one stays with its
            // owner.
            if (_ownsDispatcher)
            {
                _dispatcher.Dispose();
            }
        }

        private void Initialize(Type serviceType, Type implementationType, object instance,
            object[] activationArgs, SingleThreadedDispatcher dispatcher)
        {
            if (serviceType == null)
            {
                throw new ArgumentNullException(nameof(serviceType));
            }

            if (implementationType == null)
            {
                throw new ArgumentNullException(nameof(implementationType));
            }

            _implementationType = implementationType;
            _instance = instance;
            _activationArgs = activationArgs ?? Array.Empty<object>();

            if (dispatcher != null)
            {
                _dispatcher = dispatcher;
                _ownsDispatcher = false;
            }
            else
            {
                // A default dispatcher has default options and no service provider, so its thread
                // is STA and it cannot post messages.
                _dispatcher = new SingleThreadedDispatcher();
                _ownsDispatcher = true;
            }
        }

        private object InvokeCore(MethodBase method, object[] args)
        {
            ThrowIfDisposed();
            // Accessor methods carry IsSpecialName. The prefix is stripped to get the event name,
            // so add_Changed maps to Changed. Property accessors also have special names but do
            // not match either prefix, so they fall through to InvokeOnTarget.
            if (method.IsSpecialName)
            {
                if (method.Name.StartsWith("add_", StringComparison.Ordinal))
                {
                    return ChangeSubscription(true, method.Name.Substring(4), method, args);
                }

                if (method.Name.StartsWith("remove_", StringComparison.Ordinal))
                {
                    return ChangeSubscription(false, method.Name.Substring(7), method, args);
                }
            }

            return InvokeOnTarget(method, args);
        }

        private object ChangeSubscription(bool add, string eventName, MethodBase method, object[] args)
        {
            Delegate handler = args.Length == 0 ? null : args[0] as Delegate;
            if (add && handler == null)
            {
                throw new ArgumentException("Делегат обработчика события не может быть null.");
            }

            if (add)
            {
                // Fast path: an event that already has an adapter just gains the handler, without
                // a dispatcher hop or a call to the target.
                lock (_eventsSync)
                {
                    EventAdapter existing;
                    if (_events.TryGetValue(eventName, out existing))
                    {
                        existing.AddHandler(handler);
                        return null;
                    }
                }

                // Captured on the calling thread, before the hop; inside the lambda
                // SynchronizationContext.Current would be the dispatcher's context.
                SynchronizationContext context = SynchronizationContext.Current;
                _dispatcher.Invoke(() =>
                {
                    lock (_eventsSync)
                    {
                        EventAdapter current;
                        // Rechecked under the lock because another thread may have created the
                        // adapter after the fast-path lock was released.
                        if (_events.TryGetValue(eventName, out current))
                        {
                            current.AddHandler(handler);
                            return true;
                        }

                        EventAdapter adapter = EventAdapter.Create(handler, _dispatcher, context);
                        // The target subscribes the adapter's ProxyHandler, not the caller's
                        // delegate. The entry is added only after the accessor succeeds, so an add
                        // that throws leaves no adapter.
                        args[0] = adapter.ProxyHandler;
                        InvokeOnTargetInline(method, args);
                        _events.Add(eventName, adapter);
                    }

                    return true;
                }, InvokeTimeout);
                return null;
            }

            EventAdapter entry;
            // Removing one handler leaves the target untouched while the adapter still has other
            // handlers.
            lock (_eventsSync)
            {
                if (!_events.TryGetValue(eventName, out entry))
                {
                    entry = null;
                }
                else
                {
                    entry.RemoveHandler(handler);
                    if (entry.HasHandlers)
                    {
                        return null;
                    }
                }
            }

            // No adapter exists for this name, so the remove call goes to the target unchanged
            // with the caller's delegate.
            if (entry == null)
            {
                return InvokeOnTarget(method, args);
            }

            _dispatcher.Invoke(() =>
            {
                lock (_eventsSync)
                {
                    EventAdapter current;
                    // Rechecked on the dispatcher thread: a concurrent add may have given the
                    // adapter handlers again, or another remove may already have detached it.
                    if (!_events.TryGetValue(eventName, out current) || current.HasHandlers)
                    {
                        return true;
                    }

                    // Detaches the same ProxyHandler that the first add passed to the target.
                    args[0] = current.ProxyHandler;
                    InvokeOnTargetInline(method, args);
                    _events.Remove(eventName);
                }

                return true;
            }, InvokeTimeout);
            return null;
        }

        private object InvokeOnTarget(MethodBase method, object[] args)
        {
            return _dispatcher.Invoke(() => InvokeOnTargetInline(method, args), InvokeTimeout);
        }

        /// <summary>
        /// Runs on the dispatcher thread. The reflection wrapper is unwrapped and the inner
        /// exception rethrown with its original stack; the return after Throw is never reached.
        /// </summary>
        private object InvokeOnTargetInline(MethodBase method, object[] args)
        {
            object target = EnsureInstance();
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                return null;
            }
        }

        /// <summary>
        /// Reached only from dispatcher lambdas, so the constructor runs on the dispatcher thread
        /// and the unsynchronized null check sees a single thread. With arguments, Activator
        /// chooses the constructor that matches them.
        /// </summary>
        private object EnsureInstance()
        {
            if (_instance == null)
            {
                try
                {
                    _instance = _activationArgs.Length == 0
                        ? Activator.CreateInstance(_implementationType)
                        : Activator.CreateInstance(_implementationType, _activationArgs);
                }
                catch (TargetInvocationException exception) when (exception.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                }
            }

            return _instance;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(SingleThreadedProxy));
            }
        }

        /// <summary>
        /// Identity: the service type is the implementation type itself.
        /// </summary>
        private static Type ResolveServiceType(Type implementationType)
        {
            return implementationType;
        }

        /// <summary>
        /// Only checks for null.
        /// </summary>
        private static Type EnsureActivatable(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            return type;
        }

        /// <summary>
        /// Runs in the base-constructor call, so a null instance fails with ArgumentNullException
        /// before RealProxy is constructed.
        /// </summary>
        private static Type GetRemoteInstanceType(object instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException(nameof(instance));
            }

            return instance.GetType();
        }

        private static Type GetRemoteType(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            return type;
        }
    }
}
