/*
 * Registration helpers that wire dispatchers, proxies and queue message handlers into a
 * ServiceContainer. EnsureRegistries gives each container one handler registry and one error
 * handler registry as registered instances. The handler methods add the handler type to a registry
 * and also register the type itself, so that Dispatch can resolve it later by type.
 */
using System;
using Velvavel.IoC;
using Velvavel.ThreadingModel.Messaging;

namespace Velvavel.ThreadingModel.DependencyInjection
{
    public static class ServiceContainerExtensions
    {
        /// <summary>A named singleton dispatcher whose typed message queue resolves from this container.</summary>
        public static void RegisterSingleThreadedDispatcher(this ServiceContainer container, string name, Action<SingleThreadedDispatcherOptions> configure = null)
        {
            EnsureRegistries(container);
            // The factory runs at first resolution, so configure is called then and not at
            // registration. The dispatcher receives this container as its services, and its
            // message handlers are looked up there.
            container.Register(_ =>
            {
                var options = new SingleThreadedDispatcherOptions();
                configure?.Invoke(options);
                return new SingleThreadedDispatcher(options, container);
            }, ServiceLifetime.Singleton, name);
        }

        /// <summary>Resolving TService gives the transparent proxy of a TImplementation that lives on the named dispatcher.</summary>
        public static void RegisterSingleThreadedProxy<TService, TImplementation>(this ServiceContainer container, string dispatcherName, ServiceLifetime lifetime, params object[] args)
            where TService : class
            where TImplementation : TService
        {
            // The named dispatcher is resolved each time the factory runs, and args are passed
            // unchanged to SingleThreadedProxy. Under a lifetime that creates new instances, every
            // proxy still lands on the same named singleton dispatcher.
            container.Register(_ => new SingleThreadedProxy(typeof(TService), typeof(TImplementation),
                container.ResolveNamed<SingleThreadedDispatcher>(dispatcherName), args).GetTransparentProxy<TService>(), lifetime);
        }

        public static void RegisterQueueMessageHandler<TMessage, THandler>(this ServiceContainer container, ServiceLifetime lifetime)
            where THandler : IQueueMessageHandler<TMessage>
        {
            EnsureRegistries(container);
            // A null name makes Dispatch resolve the handler by its type.
            container.Resolve<QueueMessageHandlerRegistry>().Register(typeof(TMessage), typeof(THandler), null);
            container.Register<THandler, THandler>(lifetime);
        }

        public static void RegisterQueueErrorHandler<THandler>(this ServiceContainer container, ServiceLifetime lifetime)
            where THandler : IQueueMessageErrorHandler
        {
            EnsureRegistries(container);
            container.Resolve<QueueErrorHandlerRegistry>().Register(typeof(THandler));
            container.Register<THandler, THandler>(lifetime);
        }

        private static void EnsureRegistries(ServiceContainer container)
        {
            // Locking the container makes concurrent first calls create a single pair. Only the
            // message registry's presence is checked, because the two registries are always added
            // together.
            lock (container)
            {
                if (!container.IsRegistered(typeof(QueueMessageHandlerRegistry)))
                {
                    container.RegisterInstance(new QueueMessageHandlerRegistry());
                    container.RegisterInstance(new QueueErrorHandlerRegistry());
                }
            }
        }
    }
}
