using System;
using System.Threading;
using System.Threading.Tasks;

namespace Velvavel.Twain.Samples.Shared {
	/// <summary>The samples' log.</summary>
	public interface IAppLog {
		void Info(string message);
		void Error(string message, Exception exception);
	}

	/// <summary>Writes to the console: information to standard output, errors to standard error.</summary>
	public sealed class ConsoleAppLog:IAppLog {
		public void Info(string message) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
		public void Error(string message, Exception exception) => Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message} {exception?.Message}");
	}

	/// <summary>Hands each line to a window's log method, which marshals it to the UI thread itself.</summary>
	public sealed class UiAppLog:IAppLog {
		private readonly Action<string> _write;

		public UiAppLog(Action<string> write) {
			_write=write;
		}

		public void Info(string message) => _write(message);
		public void Error(string message, Exception exception) => _write(exception is null ? message : $"{message} {exception.Message}");
	}

	/// <summary>What the DI demo reads of its settings.</summary>
	public interface IAppSettings {
		string AppName { get; }
		string TransferDirectory { get; }
	}

	public interface IAsyncInitializable {
		Task InitializeAsync(CancellationToken cancellationToken=default);
	}

	/// <summary>The DI demo's scan service.</summary>
	public interface IScanService {
		ScanResult Acquire(ScanOptions options);
		string Describe();
	}
}
