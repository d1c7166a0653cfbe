/*
 * Gives a component a site that has no container, no design mode and an empty name. GetService
 * answers ISite with the site itself and passes any other type to the supplied provider.
 */
using System;
using System.ComponentModel;

namespace Velvavel.Twain.Samples.Shared {
	/// <summary>
	/// Small component site that resolves services from a supplied <see cref="IServiceProvider"/>.
	/// </summary>
	public sealed class ServiceSite:ISite, IServiceProvider {
		private readonly IServiceProvider _services;

		public ServiceSite(IComponent component, IServiceProvider services) {
			Component=component;
			_services=services;
			Name=string.Empty;
		}

		public IComponent Component { get; }
		public IContainer? Container => null;
		public bool DesignMode => false;
		public string? Name { get; set; }

		public object? GetService(Type serviceType) {
			if(serviceType==typeof(ISite)) {
				return this;
			}
			return _services.GetService(serviceType);
		}
	}
}
