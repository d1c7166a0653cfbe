/*
 * Builds the main service container. It registers settings, the log and the container itself as
 * instances, the DIB-to-BMP conversion parts, a singleton TWAIN session, a scoped scan session and
 * scan service, and a singleton logging listener. The unnamed IStreamProvider is the temp-file
 * provider; the memory provider is registered only under the name "memory".
 */
using Velvavel.IoC;

namespace Velvavel.Twain.Samples.Shared {
	public static class ServiceRegistration {
		public static ServiceContainer CreateContainer(IAppLog log, IAppSettings settings) {
			var configuration = new ServiceContainerConfiguration() {
				ListenerType = typeof(IListener),
			};
			var container = new ServiceContainer(configuration);

			container.RegisterInstance(settings);
			container.RegisterInstance(log);
			container.RegisterInstance<IServiceContainer>(container);
			// Registrations without a lifetime use the container's default lifetime.
			container.Register<IImageHandler, DibImageHandler>();
			container.Register<IStreamProvider, TempFileStreamProvider>();
			container.Register<IStreamProvider, MemoryStreamProvider>(ServiceLifetime.Transient, "memory");
			container.Register<IImageFactory<System.Drawing.Bitmap>, BmpImageFactory>();

			container.Register<ITwainSession, TwainSession>(ServiceLifetime.Singleton);
			container.Register<ScanSession, ScanSession>(ServiceLifetime.Scoped);
			container.Register<IScanService, ScanService>(ServiceLifetime.Scoped);
			container.Register<IListener, LoggingListener>(ServiceLifetime.Singleton);

			return container;
		}
	}
}
