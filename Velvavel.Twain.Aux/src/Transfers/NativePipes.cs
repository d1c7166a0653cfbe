using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

using Velvavel.Twain.Aux.Client;
using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Transfers {
    /// <summary>
    /// Client side of a native transfer: a named pipe that the host connects to and writes one
    /// image's bytes into.
    /// </summary>
    public sealed class NativePipeServer : IAsyncDisposable {
        private readonly NamedPipeServerStream _server;
        private readonly long _maxBytes;
        private readonly int _connectTimeoutMs;
        private readonly bool _materializeImage;

        private NativePipeServer(NamedPipeServerStream server, NativeSinkDto sink, bool materializeImage) {
            _server=server;
            Sink=sink;
            _maxBytes=sink.MaxBytes;
            _connectTimeoutMs=sink.ConnectTimeoutMs;
            _materializeImage=materializeImage;
        }

        /// <summary>What the client hands the host so that it can connect.</summary>
        public NativeSinkDto Sink { get; }

        /// <summary>
        /// A host that runs as another account (hostSid, when it is not the current user) is also
        /// granted read and write on the pipe; otherwise the pipe keeps its default access.
        /// </summary>
        public static NativePipeServer Create(string pipeName, string hostSid, NativeImageFormat format, long maxBytes, int connectTimeoutMs, bool materializeImage) {
            PipeSecurity security=TryCreateSecurity(hostSid);
            var server=security==null
                ? new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous)
#if NETFRAMEWORK
                : new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
#else
                : NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
#endif
            return new NativePipeServer(server, new NativeSinkDto {
                PipeName=pipeName,
                Format=format,
                MaxBytes=maxBytes,
                ConnectTimeoutMs=connectTimeoutMs
            }, materializeImage);
        }

        /// <summary>
        /// Full control for the current user and read and write for the host account, as
        /// TransferDirectoryFactory grants on the transfer folder. Null when hostSid is missing or
        /// is the current user, or where Windows security is not available.
        /// </summary>
        private static PipeSecurity TryCreateSecurity(string hostSid) {
            if(string.IsNullOrWhiteSpace(hostSid)) {
                return null;
            }
            try {
                SecurityIdentifier current=WindowsIdentity.GetCurrent().User;
                if(current==null||string.Equals(hostSid, current.Value, StringComparison.OrdinalIgnoreCase)) {
                    return null;
                }
                var security=new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(current, PipeAccessRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(hostSid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                return security;
            } catch {
                return null;
            }
        }

        /// <summary>Waits for the host within the connect timeout, then reads to the end within the byte limit.</summary>
        public Task<TransferResult> StartRead() => Task.Run(async () => {
            using(var timeout=new CancellationTokenSource(_connectTimeoutMs)) {
                try {
                    await _server.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);
                } catch(OperationCanceledException) {
                    throw new TimeoutException("The host did not connect to the pipe within "+_connectTimeoutMs+" ms.");
                }
            }
            var buffer=new MemoryStream();
            var chunk=new byte[81920];
            int read;
            while((read=await _server.ReadAsync(chunk, 0, chunk.Length).ConfigureAwait(false))>0) {
                if(buffer.Length+read>_maxBytes) {
                    throw new InvalidDataException("The image exceeds the configured size limit of "+_maxBytes+" bytes.");
                }
                buffer.Write(chunk, 0, read);
            }
            byte[] data=buffer.ToArray();
            return new TransferResult {
                Format=Sink.Format,
                Data=data,
                Image=_materializeImage ? ImageDataMaterializer.TryCreateImage(data) : null
            };
        });

        public ValueTask DisposeAsync() {
            _server.Dispose();
            return default;
        }
    }

    /// <summary>Host side: connects to the client's pipe and writes one buffer.</summary>
    public static class NativePipeClientWriter {
        public static void Write(NativeSinkDto sink, byte[] bytes) {
            if(sink==null) {
                throw new ArgumentNullException(nameof(sink));
            }
            if(sink.MaxBytes>0&&bytes.Length>sink.MaxBytes) {
                throw new InvalidDataException("The image exceeds the client's limit of "+sink.MaxBytes+" bytes.");
            }
            using(NamedPipeClientStream client=Connect(sink)) {
                client.Write(bytes, 0, bytes.Length);
                client.Flush();
            }
        }

        internal static NamedPipeClientStream Connect(NativeSinkDto sink) {
            var client=new NamedPipeClientStream(".", sink.PipeName, PipeDirection.Out);
            client.Connect(sink.ConnectTimeoutMs>0 ? sink.ConnectTimeoutMs : 30000);
            return client;
        }
    }
}
