/*
 * Adapts an IServiceProvider into an ISite for one component: asking for ISite returns the site
 * itself, every other type goes to the wrapped provider, and there is no container or design mode.
 */
using System;
using System.ComponentModel;

namespace Velvavel.TwainX.Samples.Core;

/// <summary>
/// Minimal service provider for component-style TWAIN hosts.
/// </summary>
public sealed class ServiceSite : ISite
{
    private readonly IServiceProvider _services;

    public ServiceSite(IComponent component, IServiceProvider services)
    {
        Component = component;
        _services = services;
        Name = string.Empty;
    }

    public IComponent Component { get; }

    public IContainer? Container => null;

    public bool DesignMode => false;

    public string Name { get; set; }

    public object? GetService(Type serviceType) =>
        serviceType == typeof(ISite) ? this : _services.GetService(serviceType);
}
