/*
 * Hosts a TwainScanner behind a SingleThreadedProxy without a container and exposes the proxy as
 * Scanner. InvokeAsync runs the given delegate against the proxy on a thread-pool thread. Dispose
 * disposes the scanner through the proxy, ignoring any failure, and then disposes the proxy.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velvavel.ThreadingModel;

namespace Velvavel.Twain.Samples.Shared {
	/// <summary>
	/// Hosts a proxied <see cref="TwainScanner"/> on an application-owned STA.
	/// </summary>
	public sealed class InprocScannerHost:IDisposable {
		private readonly SingleThreadedProxy _proxy;

		public InprocScannerHost(IWin32Window parent) {
			_proxy=new(typeof(ITwainScanner), typeof(TwainScanner), null, parent);

			Scanner=_proxy.GetTransparentProxy<ITwainScanner>();
		}

		public ITwainScanner Scanner { get; }

		public Task InvokeAsync(Action<ITwainScanner> action) =>
			Task.Run(()=>action(Scanner));

		public Task<T> InvokeAsync<T>(Func<ITwainScanner, T> action) =>
			Task.Run(()=>action(Scanner));

		public void Dispose() {
			try {
				Scanner.Dispose();
			} catch {
			}
			_proxy.Dispose();
		}
	}
}
