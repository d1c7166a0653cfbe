/*
 * Runs scan requests on one named single-threaded dispatcher that owns the TWAIN scanner proxy.
 * The constructor registers the log, the "twain" dispatcher, a TwainScanner proxy bound to it, a
 * scoped session, a transient request handler and the error handler. PostAsync queues an
 * InprocScanRequest and awaits its completion source, which the request handler or the error
 * handler completes. The caller's token only stops the wait; the queued scan is not cancelled.
 * DisposeAsync disposes the container.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velvavel.IoC;
using Velvavel.ThreadingModel;
using Velvavel.ThreadingModel.DependencyInjection;

namespace Velvavel.Twain.Samples.Shared {
	/// <summary>
	/// Reports scanner-queue failures without exposing STA scanner objects to the application context.
	/// </summary>
	public sealed class InprocQueueErrorHandler:IQueueMessageErrorHandler {
		private readonly IAppLog _log;

		[ServiceRequired]
		public InprocQueueErrorHandler(IAppLog log) {
			_log=log;
		}

		public Task HandleAsync(object message, Exception error, CancellationToken cancellationToken) {
			_log.Error($"Inproc queue error: {message.GetType().Name}", error);
			if(message is InprocScanRequest request) {
				// Faulting the request keeps a PostAsync caller from waiting forever.
				// TrySetException does nothing if the handler has already completed the task.
				request.Completion.TrySetException(error);
			}
			return Task.CompletedTask;
		}
	}

	/// <summary>
	/// Scanner component container. Its singleton dispatcher is the dedicated TWAIN STA.
	/// </summary>
	public sealed class InprocScanQueue:IAsyncDisposable {
		private readonly ServiceContainer _container;
		private readonly SingleThreadedDispatcher _dispatcher;

		public InprocScanQueue(IWin32Window parent, IAppLog log) {
			_container=new(new ServiceContainerConfiguration() {
				ListenerType=typeof(Velvavel.IoC.IListener)
			});
			_container.RegisterInstance(log);
			_container.RegisterSingleThreadedDispatcher("twain", options => {
				options.ThreadName="VELVAVEL TWAIN STA";
				options.HandlerTimeout=TimeSpan.FromMinutes(5);
				options.DisposeTimeout=TimeSpan.FromSeconds(10);
			});
			// The scanner is a singleton proxy on the "twain" dispatcher, and parent is passed as
			// a constructor argument.
			_container.RegisterSingleThreadedProxy<ITwainScanner, TwainScanner>("twain", ServiceLifetime.Singleton, parent);
			_container.Register<InprocScanSession, InprocScanSession>(ServiceLifetime.Scoped);
			_container.RegisterQueueMessageHandler<InprocScanRequest, InprocScanRequestHandler>(ServiceLifetime.Transient);
			_container.RegisterQueueErrorHandler<InprocQueueErrorHandler>(ServiceLifetime.Singleton);
			// The dispatcher is resolved once so that PostAsync can post to it directly.
			_dispatcher=_container.ResolveNamed<SingleThreadedDispatcher>("twain");
		}

		public Task<ScanResult> PostAsync(ScanOptions options, CancellationToken cancellationToken=default) {
			var request=new InprocScanRequest(options);
			_dispatcher.Post(request);
			return WaitWithCancellationAsync(request.Completion.Task, cancellationToken);
		}

		public Task<string[]> GetSourcesAsync() {
			// These calls go to the singleton proxy from a thread-pool thread, not through the
			// request queue.
			var scanner=_container.Resolve<ITwainScanner>();
			return Task.Run(()=>{
				scanner.OpenDsm();
				var sources=new string[scanner.SourcesCount];
				for(int i=0; i<sources.Length; i++) {
					sources[i]=scanner.GetSourceProductName(i);
				}
				return sources;
			});
		}

		private static async Task<T> WaitWithCancellationAsync<T>(Task<T> task, CancellationToken cancellationToken) {
			// A token that can never fire needs no registration, so the task is awaited plainly.
			if(!cancellationToken.CanBeCanceled) {
				return await task;
			}
			// RunContinuationsAsynchronously keeps the token's callback from running the awaiting
			// code inline.
			var cancellation=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			using var registration=cancellationToken.Register(()=>cancellation.TrySetResult(true));
			// If the token fires first, the request stays queued and its task is abandoned.
			if(await Task.WhenAny(task, cancellation.Task)!=task) {
				throw new OperationCanceledException(cancellationToken);
			}
			// Awaiting the finished task again unwraps its result or rethrows its exception.
			return await task;
		}

		public async ValueTask DisposeAsync() {
			await _container.DisposeAsync();
		}
	}
}
