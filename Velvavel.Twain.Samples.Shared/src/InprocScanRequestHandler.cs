/*
 * Defines the queued request, a per-request session and the handler that runs a scan synchronously
 * on the scanner thread. The handler attaches page and error handlers, opens the DSM, reopens the
 * chosen source, applies the options, reads a capability summary and acquires. Pages raised while
 * the handlers are attached are collected into a ScanResult that completes the request. On failure
 * it disposes those pages, faults the request and rethrows; the handlers are detached in finally.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velvavel.IoC;
using Velvavel.ThreadingModel;
using Velvavel.ThreadingModel.DependencyInjection;

namespace Velvavel.Twain.Samples.Shared {
	// Queue messages crossing STA contexts are semantic requests/responses only.
	// No scanner object, image stream/resource, UI state, or session object is constructed on the caller.
	public sealed class InprocScanRequest {
		public InprocScanRequest(ScanOptions options) {
			Options=options;
		}

		public ScanOptions Options { get; }
		/// <summary>
		/// RunContinuationsAsynchronously keeps the caller's continuation off the scanner thread
		/// when the handler completes the task.
		/// </summary>
		public TaskCompletionSource<ScanResult> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
	}

	/// <summary>
	/// Request-scoped state created/disposed inside the scanner message handler.
	/// </summary>
	public sealed class InprocScanSession:IDisposable {
		private readonly IAppLog _log;

		[ServiceRequired]
		public InprocScanSession(IAppLog log) {
			_log=log;
		}

		public System.Collections.Generic.List<Image> Pages { get; } = new();
		public string Summary { get; set; }=string.Empty;

		public void Touch(string message) => _log.Info($"[inproc session] {message}");
		public void Dispose() => _log.Info($"[inproc session] disposed; pages={Pages.Count}");
	}

	/// <summary>
	/// Runs on the scanner thread; all TWAIN object access is synchronous inside this method.
	/// </summary>
	public sealed class InprocScanRequestHandler:IQueueMessageHandler<InprocScanRequest> {
		private readonly ITwainScanner _scanner;
		private readonly InprocScanSession _session;
		private readonly IAppLog _log;

		[ServiceRequired]
		public InprocScanRequestHandler(ITwainScanner scanner, InprocScanSession session, IAppLog log) {
			_scanner=scanner;
			_session=session;
			_log=log;
		}

		public Task HandleAsync(InprocScanRequest message, CancellationToken cancellationToken) {
			var result=new ScanResult();
			// Page images go into the result, which the caller owns after success.
			EventHandler<ScanPageEventArgs> pageHandler=(_,page)=>result.Pages.Add(page.Image);
			EventHandler<ScanErrorEventArgs> errorHandler=(_,error)=>_log.Error("Inproc scan error.", error.Exception);
			_scanner.PageTransferred+=pageHandler;
			_scanner.ScanError+=errorHandler;

			try {
				_session.Touch("opening source");
				_scanner.OpenDsm();
				// Any source left open by an earlier request is closed before a new index is
				// selected.
				_scanner.CloseDataSource();
				_scanner.SourceIndex=message.Options.SourceIndex;
				_scanner.OpenDataSource();
				_scanner.SetShowUI(message.Options.ShowUI);
				// Each capability setter is wrapped in Try, so a failure is logged and the scan
				// continues. SetShowUI is not wrapped, so a failure there ends the request.
				Try(()=>_scanner.SetResolution(message.Options.Dpi));
				Try(()=>_scanner.SetPixelType(message.Options.PixelType));
				Try(()=>_scanner.SetTransferMode(message.Options.TransferMode));
				Try(()=>_scanner.SetFileFormat(message.Options.FileFormat));
				_session.Summary=_scanner.GetCapabilitiesSummary();
				_scanner.Acquire();
				result.Summary=_session.Summary;
				message.Completion.TrySetResult(result);
				return Task.CompletedTask;
			} catch(Exception ex) {
				// On failure the collected pages are disposed here, because the caller never
				// receives them.
				foreach(var image in result.Pages) {
					image.Dispose();
				}
				_log.Error("Inproc scan failed.", ex);
				message.Completion.TrySetException(ex);
				// The rethrow reaches the queue's error handler. Its TrySetException has no
				// effect, because the request is already faulted.
				throw;
			} finally {
				_scanner.PageTransferred-=pageHandler;
				_scanner.ScanError-=errorHandler;
			}
		}

		private void Try(Action action) {
			try {
				action();
			} catch(Exception ex) {
				// A skipped capability is logged at Info level, not as an error.
				_log.Info($"Inproc capability was not applied: {ex.Message}");
			}
		}
	}
}
