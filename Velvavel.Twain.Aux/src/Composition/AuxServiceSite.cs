/*
 * Gives a component a site whose service lookups answer ISite with the site itself and IContainer
 * with the optional container, and pass every other type to the supplied provider.
 */
using Velvavel.Twain.Aux.Threading;
using Velvavel.Twain.Aux.Transfers;
using Velvavel.IoC;
using System;
using System.ComponentModel;

namespace Velvavel.Twain.Aux.Composition {
    public sealed class AuxServiceSite : ISite {
        private readonly IServiceProvider _services;
        private readonly IContainer _container;

        /// <summary>
        /// Component and services must be non-null; container may be null, and then both the
        /// Container property and an IContainer lookup yield null.
        /// </summary>
        public AuxServiceSite(IComponent component, IServiceProvider services, IContainer container = null) {
            Component = component ?? throw new ArgumentNullException(nameof(component));
            _services = services ?? throw new ArgumentNullException(nameof(services));
            _container = container;
            DesignMode = false;
            Name = string.Empty;
        }

        public IComponent Component { get; }

        public IContainer Container => _container;

        public bool DesignMode { get; set; }

        public string Name { get; set; }

        public object GetService(Type serviceType) {
            if(serviceType == typeof(ISite)) {
                return this;
            }

            if(serviceType == typeof(IContainer)) {
                return _container;
            }

            return _services.GetService(serviceType);
        }
    }
}
