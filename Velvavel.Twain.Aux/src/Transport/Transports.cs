using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Velvavel.Twain.Aux.Transport {
    /// <summary>
    /// The two byte streams of a JSON-RPC connection: Input carries incoming frames, Output
    /// outgoing ones.
    /// </summary>
    public interface IAuxTransport : IAsyncDisposable {
        Stream Input { get; }
        Stream Output { get; }
    }

    /// <summary>The host's side: its own standard input and output.</summary>
    public sealed class StdioTransport : IAuxTransport {
        private StdioTransport() {
            Input=Console.OpenStandardInput();
            Output=Console.OpenStandardOutput();
        }

        public Stream Input { get; }
        public Stream Output { get; }

        public static StdioTransport Create() => new StdioTransport();

        public ValueTask DisposeAsync() {
            Input.Dispose();
            Output.Dispose();
            return default;
        }
    }

    /// <summary>
    /// The client's side: the host runs as a child process with redirected standard streams. Where
    /// the platform is not Windows, a .exe host runs under mono. Disposing ends the process.
    /// </summary>
    public sealed class ProcessTransport : IAuxTransport {
        private readonly Process _process;

        private ProcessTransport(Process process) {
            _process=process;
            Input=process.StandardOutput.BaseStream;
            Output=process.StandardInput.BaseStream;
        }

        public Stream Input { get; }
        public Stream Output { get; }

        public static ProcessTransport Start(string path, string workingDirectory, string arguments) {
            if(string.IsNullOrWhiteSpace(path)) {
                throw new ArgumentException("The host path is required.", nameof(path));
            }
            string fullPath=Path.GetFullPath(path);
            if(!File.Exists(fullPath)) {
                throw new FileNotFoundException("Aux host executable was not found.", fullPath);
            }
            bool viaMono=!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)&&fullPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            var info=new ProcessStartInfo {
                FileName=viaMono ? "mono" : fullPath,
                Arguments=viaMono ? "\""+fullPath+"\" "+arguments : arguments??string.Empty,
                WorkingDirectory=string.IsNullOrWhiteSpace(workingDirectory) ? Path.GetDirectoryName(fullPath) : workingDirectory,
                UseShellExecute=false,
                RedirectStandardInput=true,
                RedirectStandardOutput=true,
                CreateNoWindow=true
            };
            return new ProcessTransport(Process.Start(info));
        }

        public async ValueTask DisposeAsync() {
            // Closing standard input ends the host's connection; a host that does not exit in time
            // is killed.
            try { Output.Dispose(); } catch { }
            try {
                if(!await Task.Run(()=>_process.WaitForExit(5000)).ConfigureAwait(false)) {
                    _process.Kill();
                }
            } catch { }
            try { Input.Dispose(); } catch { }
            _process.Dispose();
        }
    }

    /// <summary>
    /// Starts the host in the interactive user's session from a service (session 0). That needs the
    /// Windows session and token APIs, so on any other platform it throws
    /// PlatformNotSupportedException.
    /// </summary>
    public static class ImpersonatedProcessTransport {
        public static IAuxTransport Start(string path, string workingDirectory, string arguments, int? sessionId) {
            if(!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                throw new PlatformNotSupportedException("Starting the host in the interactive user's session needs Windows.");
            }
            return InteractiveSessionLauncher.Start(path, workingDirectory, arguments, sessionId);
        }
    }
}
