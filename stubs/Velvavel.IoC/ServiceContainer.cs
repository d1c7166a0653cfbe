// Stand-in for the maker's Velvavel.IoC container, which no registry serves: registrations by type,
// factory, instance and name, three lifetimes, scopes, listener proxies and disposal of what it built.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Velvavel.IoC
{
    public enum ServiceLifetime { Transient, Scoped, Singleton }

    /// <summary>Marks the constructor that the container uses.</summary>
    [AttributeUsage(AttributeTargets.Constructor)]
    public sealed class ServiceRequiredAttribute : Attribute { }

    /// <summary>Resolving an interface of this class returns a proxy that calls the configured listener.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProxyRequiredAttribute : Attribute { }

    public sealed class InvocationResult
    {
        public static readonly InvocationResult NotHandled = new InvocationResult();
        private InvocationResult() { }
    }

    public interface IListener
    {
        InvocationResult OnInvoking(MethodBase method, object instance, object[] parameters);
        InvocationResult OnInvoked(MethodBase method, object instance, object result);
        InvocationResult OnCatch(MethodBase method, object instance, Exception ex);
    }

    public sealed class ServiceContainerConfiguration
    {
        public Type ListenerType { get; set; }
    }

    public interface IServiceContainer : IServiceProvider
    {
        T Resolve<T>();
        T ResolveNamed<T>(string name);
        object ResolveNamed(Type serviceType, string name);
        IServiceScope CreateScope();
    }

    public interface IServiceScope : IServiceContainer, IDisposable, IAsyncDisposable { }

    public class ServiceContainer : System.ComponentModel.Container, IServiceContainer, IAsyncDisposable
    {
        private sealed class Registration
        {
            public ServiceLifetime Lifetime;
            public Func<IServiceContainer, object> Factory;
            public Type ImplementationType;
            public bool HasInstance;
            public object Instance;
        }

        private readonly Dictionary<(Type, string), Registration> _registrations = new Dictionary<(Type, string), Registration>();
        private readonly Scope _root;

        public ServiceContainer() : this(new ServiceContainerConfiguration()) { }

        public ServiceContainer(ServiceContainerConfiguration configuration)
        {
            Configuration = configuration ?? new ServiceContainerConfiguration();
            _root = new Scope(this, null);
        }

        public ServiceContainerConfiguration Configuration { get; }

        public void RegisterInstance<T>(T instance) => Add(typeof(T), null, new Registration { Lifetime = ServiceLifetime.Singleton, HasInstance = true, Instance = instance });

        public void Register<TService>(Func<IServiceContainer, TService> factory, ServiceLifetime lifetime = ServiceLifetime.Transient, string name = null)
        {
            if (factory == null) throw new ArgumentNullException(nameof(factory));
            Add(typeof(TService), name, new Registration { Lifetime = lifetime, Factory = scope => factory(scope) });
        }

        public void Register<TService, TImplementation>(ServiceLifetime lifetime = ServiceLifetime.Transient, string name = null) where TImplementation : TService
            => Register(typeof(TService), typeof(TImplementation), lifetime, name);

        public void Register(Type serviceType, Type implementationType, ServiceLifetime lifetime = ServiceLifetime.Transient, string name = null)
        {
            if (serviceType == null) throw new ArgumentNullException(nameof(serviceType));
            if (implementationType == null || !serviceType.IsAssignableFrom(implementationType) || implementationType.IsAbstract)
                throw new ArgumentException("Implementation type " + implementationType + " cannot serve " + serviceType + ".", nameof(implementationType));
            Add(serviceType, name, new Registration { Lifetime = lifetime, ImplementationType = implementationType });
        }

        public bool IsRegistered(Type serviceType, string name = null)
        {
            lock (_registrations) return _registrations.ContainsKey((serviceType, name));
        }

        public T Resolve<T>() => _root.Resolve<T>();
        public T ResolveNamed<T>(string name) => _root.ResolveNamed<T>(name);
        public object ResolveNamed(Type serviceType, string name) => _root.ResolveNamed(serviceType, name);
        object IServiceProvider.GetService(Type serviceType) => _root.GetService(serviceType);
        protected override object GetService(Type service) => _root.GetService(service);
        public IServiceScope CreateScope() => new Scope(this, _root);

        public ValueTask DisposeAsync() => _root.DisposeAsync();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _root.DisposeAsync().AsTask().GetAwaiter().GetResult();
            base.Dispose(disposing);
        }

        private void Add(Type serviceType, string name, Registration registration)
        {
            lock (_registrations) _registrations[(serviceType, name)] = registration;
        }

        private Registration Find(Type serviceType, string name)
        {
            lock (_registrations) return _registrations.TryGetValue((serviceType, name), out Registration registration) ? registration : null;
        }

        private sealed class Scope : IServiceScope
        {
            private readonly ServiceContainer _owner;
            private readonly Scope _root;
            private readonly Dictionary<Registration, object> _scoped = new Dictionary<Registration, object>();
            private readonly List<object> _created = new List<object>();
            private bool _disposed;

            public Scope(ServiceContainer owner, Scope root)
            {
                _owner = owner;
                _root = root ?? this;
            }

            public T Resolve<T>() => (T)ResolveNamed(typeof(T), null);
            public T ResolveNamed<T>(string name) => (T)ResolveNamed(typeof(T), name);
            public IServiceScope CreateScope() => new Scope(_owner, _root);

            public object ResolveNamed(Type serviceType, string name)
            {
                object service = Resolve(serviceType, name);
                if (service == null && _owner.Find(serviceType, name) == null)
                    throw new InvalidOperationException("No service is registered for " + serviceType + (name == null ? "" : " named '" + name + "'") + ".");
                return service;
            }

            public object GetService(Type serviceType) => Resolve(serviceType, null);

            private object Resolve(Type serviceType, string name)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(ServiceContainer));
                Registration registration = _owner.Find(serviceType, name);
                if (registration == null)
                {
                    if (name == null && (serviceType == typeof(IServiceProvider) || serviceType == typeof(IServiceContainer) || serviceType == typeof(IServiceScope))) return this;
                    return null;
                }
                if (registration.HasInstance) return registration.Instance;
                switch (registration.Lifetime)
                {
                    case ServiceLifetime.Singleton:
                        return _root.GetOrCreate(registration, serviceType);
                    case ServiceLifetime.Scoped:
                        return GetOrCreate(registration, serviceType);
                    default:
                        return Create(registration, serviceType);
                }
            }

            private object GetOrCreate(Registration registration, Type serviceType)
            {
                lock (registration)
                {
                    object instance;
                    lock (_scoped)
                    {
                        if (_scoped.TryGetValue(registration, out instance)) return instance;
                    }
                    instance = Create(registration, serviceType);
                    lock (_scoped) _scoped[registration] = instance;
                    return instance;
                }
            }

            private object Create(Registration registration, Type serviceType)
            {
                object instance = registration.Factory != null ? registration.Factory(this) : Construct(registration.ImplementationType);
                if (instance is IDisposable || instance is IAsyncDisposable)
                {
                    lock (_created) _created.Add(instance);
                }
                Type listenerType = _owner.Configuration.ListenerType;
                if (listenerType != null && serviceType.IsInterface && instance != null &&
                    instance.GetType().IsDefined(typeof(ProxyRequiredAttribute), false))
                {
                    var listener = (IListener)ResolveNamed(listenerType, null);
                    instance = ListenerProxy.Create(serviceType, instance, listener);
                }
                return instance;
            }

            private object Construct(Type type)
            {
                ConstructorInfo[] constructors = type.GetConstructors();
                ConstructorInfo marked = constructors.FirstOrDefault(c => c.IsDefined(typeof(ServiceRequiredAttribute), false));
                IEnumerable<ConstructorInfo> candidates = marked != null ? new[] { marked } : constructors.OrderByDescending(c => c.GetParameters().Length);
                Exception failure = null;
                foreach (ConstructorInfo constructor in candidates)
                {
                    ParameterInfo[] parameters = constructor.GetParameters();
                    var arguments = new object[parameters.Length];
                    bool resolved = true;
                    for (int i = 0; i < parameters.Length && resolved; i++)
                    {
                        arguments[i] = Resolve(parameters[i].ParameterType, null);
                        if (arguments[i] == null)
                        {
                            if (parameters[i].HasDefaultValue) arguments[i] = parameters[i].DefaultValue;
                            else
                            {
                                resolved = false;
                                failure = new InvalidOperationException("Cannot resolve " + parameters[i].ParameterType + " for " + type + ".");
                            }
                        }
                    }
                    if (!resolved) continue;
                    try
                    {
                        return constructor.Invoke(arguments);
                    }
                    catch (TargetInvocationException exception) when (exception.InnerException != null)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                    }
                }
                throw failure ?? new InvalidOperationException("No public constructor for " + type + ".");
            }

            public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

            public async ValueTask DisposeAsync()
            {
                object[] created;
                lock (_created)
                {
                    if (_disposed) return;
                    _disposed = true;
                    created = _created.ToArray();
                    _created.Clear();
                }
                // Reverse creation order, so a service goes before what it was built from.
                for (int i = created.Length - 1; i >= 0; i--)
                {
                    if (created[i] is IAsyncDisposable asyncDisposable) await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                    else ((IDisposable)created[i]).Dispose();
                }
            }
        }
    }

    /// <summary>Interface proxy that reports each call to the listener around the real call.</summary>
    public class ListenerProxy : DispatchProxy
    {
        private object _target;
        private IListener _listener;

        internal static object Create(Type serviceType, object target, IListener listener)
        {
            MethodInfo create = typeof(DispatchProxy).GetMethod(nameof(DispatchProxy.Create)).MakeGenericMethod(serviceType, typeof(ListenerProxy));
            var proxy = (ListenerProxy)create.Invoke(null, null);
            proxy._target = target;
            proxy._listener = listener;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            _listener.OnInvoking(targetMethod, _target, args);
            object result;
            try
            {
                result = targetMethod.Invoke(_target, args);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                _listener.OnCatch(targetMethod, _target, exception.InnerException);
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
            _listener.OnInvoked(targetMethod, _target, result);
            return result;
        }
    }
}
