/*
 * Runs an auxiliary TWAIN host over a stdio transport until the endpoint loop ends. Both overloads
 * start an STA dispatcher, register the options and the dispatcher in a service container, let the
 * caller add registrations, then hand the transport, dispatcher and an engine factory to
 * AuxHostEndpoint. The overload without a factory builds the engine itself from a shared
 * TransferSession, codec plugins and a Twain32 created and sited on the dispatcher thread. Cleanup
 * disposes the dispatcher, then the container, and the transport last.
 */
using Velvavel.Twain.Aux.Composition;
using Velvavel.Twain.Aux.Contracts;
using Velvavel.Twain.Aux.Threading;
using Velvavel.Twain.Aux.Transfers;
using Velvavel.Twain.Aux.Transport;
using Velvavel.IoC;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Velvavel.Twain.Aux.Host {
    public static class TwainAuxHost {
        public static async Task RunAsync(
            HostOptions options,
            Func<ITwainClientCallbacks, ITwainEngine> engineFactory,
            Action<ServiceContainer> configure = null,
            CancellationToken cancellationToken = default) {
            if(options == null) {
                throw new ArgumentNullException(nameof(options));
            }

            // Declared with await using outside the try, so the transport is disposed only after
            // the finally block has finished.
            await using var transport = StdioTransport.Create();
            var dispatcher = new StaDispatcher();
            dispatcher.Start();

            var container = new ServiceContainer();
            try {
                // Setup is inside the try, so a failing configure still disposes the started
                // dispatcher and the container.
                container.RegisterInstance(options);
                container.RegisterInstance(dispatcher);
                configure?.Invoke(container);

                await AuxHostEndpoint
                    .RunAsync(transport, engineFactory, dispatcher, options, cancellationToken)
                    .ConfigureAwait(false);
            } finally {
                await dispatcher.DisposeAsync().ConfigureAwait(false);
                await container.DisposeAsync().ConfigureAwait(false);
            }
        }

        public static async Task RunAsync(
            HostOptions options,
            Action<ServiceContainer>? configure = null,
            CancellationToken cancellationToken = default) {
            if(options == null) {
                throw new ArgumentNullException(nameof(options));
            }

            await using var transport = StdioTransport.Create();
            var dispatcher = new StaDispatcher();
            dispatcher.Start();

            var container = new ServiceContainer();
            // Stays null until the dispatcher has created it, so the finally block disposes only
            // an instance that exists.
            Twain32? twain = null;
            try {
                // Setup is inside the try, so a failing configure or plugin load still disposes
                // the started dispatcher and the container.
                var transfer=new TransferSession() { Format=options.NativeFormat };
                container.RegisterInstance(options);
                container.RegisterInstance(dispatcher);
                container.RegisterInstance(transfer);
                container.Register<IStreamProvider>(_ => new NamedPipeStreamProvider(transfer), ServiceLifetime.Singleton);
                container.Register<IImageHandler>(_ => ImageHandlerFactory.Create(transfer.Format), ServiceLifetime.Singleton);
                configure?.Invoke(container);
                // The plugin loader fills the compression service before it is registered, and the
                // same instance is also passed straight to the engine.
                var compressionService=new TiffCompressionService();
                CodecPluginLoader.Load(container, compressionService, options);
                container.RegisterInstance<ITiffCompressionService>(compressionService);

                // Twain32 is built on the dispatcher thread, and its site uses the container both
                // as service provider and as IContainer.
                twain = await dispatcher.InvokeAsync(() => {
                    var value = new Twain32();
                    if(!string.IsNullOrWhiteSpace(options.DsmPath)) {
                        value.DsmPath = options.DsmPath;
                    }
                    value.Site = new AuxServiceSite(value, container, container);
                    return value;
                }).ConfigureAwait(false);

                // The engine factory blocks its caller with GetResult until the dispatcher thread
                // has constructed the Twain32Engine around the shared twain, transfer and
                // compression instances.
                await AuxHostEndpoint
                    .RunAsync(
                        transport,
                        callbacks => dispatcher.InvokeAsync(
                            () => new Twain32Engine(twain, options, transfer, callbacks, dispatcher, compressionService)).GetAwaiter().GetResult(),
                        dispatcher,
                        options,
                        cancellationToken)
                    .ConfigureAwait(false);
            } finally {
                if(twain != null) {
                    // Twain32 is disposed through the dispatcher while the dispatcher is still
                    // alive, before the dispatcher itself is disposed.
                    await dispatcher.InvokeAsync(twain.Dispose).ConfigureAwait(false);
                }
                await dispatcher.DisposeAsync().ConfigureAwait(false);
                await container.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
