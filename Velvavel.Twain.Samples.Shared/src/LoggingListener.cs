/*
 * Logs the start, end and exception of each intercepted call as an "[ioc]" line with the runtime
 * type and method name. All three hooks return NotHandled.
 */
using System;
using System.Reflection;
using Velvavel.IoC;

namespace Velvavel.Twain.Samples.Shared;

/// <summary>Перехватчик для DI-демо.</summary>
public sealed class LoggingListener : IListener {
    private readonly IAppLog _log;

    [ServiceRequired]
    public LoggingListener(IAppLog log) => this._log = log;

    public InvocationResult OnInvoking(MethodBase method, object instance, object[] parameters) {
        // instance.GetType() is the runtime type, so the log names the concrete class rather than
        // the interface the call went through.
        this._log.Info($"[ioc] -> {instance.GetType().Name}.{method.Name}");
        return InvocationResult.NotHandled;
    }

    public InvocationResult OnInvoked(MethodBase method, object instance, object result) {
        this._log.Info($"[ioc] <- {instance.GetType().Name}.{method.Name}");
        return InvocationResult.NotHandled;
    }

    public InvocationResult OnCatch(MethodBase method, object instance, Exception ex) {
        this._log.Error($"[ioc] !! {instance.GetType().Name}.{method.Name}", ex);
        return InvocationResult.NotHandled;
    }
}
