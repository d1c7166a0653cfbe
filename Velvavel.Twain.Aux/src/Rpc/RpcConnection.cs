using System;
using System.Threading;
using System.Threading.Tasks;

using StreamJsonRpc;

using Velvavel.Twain.Aux.Contracts;
using Velvavel.Twain.Aux.Transport;

namespace Velvavel.Twain.Aux.Rpc {

    /// <summary>
    /// Wraps a <see cref="JsonRpc"/> instance and connects it to an
    /// <see cref="IAuxTransport"/>.
    /// </summary>
    public sealed class RpcConnection : IAsyncDisposable {

        private readonly IAuxTransport _transport;
        private readonly LengthHeaderMessageHandler _handler;
        private readonly SystemTextJsonFormatter _formatter;
        private readonly JsonRpc _rpc;
        private int _started;

        /// <summary>
        /// Private. Use Create so targets are added before listening starts.
        /// </summary>
        private RpcConnection(IAuxTransport transport) {
            _transport=transport;
            _formatter=new SystemTextJsonFormatter {
                JsonSerializerOptions=JsonDefaults.Options
            };
            // StreamJsonRpc takes the sending stream first, so Output carries outgoing frames and
            // Input carries incoming ones.
            _handler=new LengthHeaderMessageHandler(transport.Output, transport.Input, _formatter);
            // With no synchronization context, incoming calls run on the thread pool. TWAIN work
            // has to be sent to the STA dispatcher explicitly.
            _rpc=new JsonRpc(_handler) {
                SynchronizationContext=null
            };
        }

        /// <summary>
        /// The underlying JsonRpc instance.
        /// </summary>
        public JsonRpc Rpc {
            get { return _rpc; }
        }

        /// <summary>
        /// Task that completes when the JsonRpc connection is closed.
        /// </summary>
        public Task Completion {
            get { return _rpc.Completion; }
        }

        /// <summary>
        /// Creates a connection and registers the given local targets.
        /// </summary>
        public static RpcConnection Create(IAuxTransport transport, params object[] localTargets) {
            var connection=new RpcConnection(transport);
            foreach(object target in localTargets) {
                connection.AddLocalTarget(target);
            }
            return connection;
        }

        /// <summary>
        /// Registers an RPC target. Must be called before <see cref="StartAsync"/>.
        /// </summary>
        public void AddLocalTarget(object target) {
            if(target==null) {
                throw new ArgumentNullException(nameof(target));
            }

            // StreamJsonRpc rejects targets once listening has begun. This check fails earlier
            // with a clearer message.
            if(Volatile.Read(ref _started)!=0) {
                throw new InvalidOperationException(
                    "Local RPC targets must be registered before the connection is started.");
            }

            _rpc.AddLocalRpcTarget(target);
        }

        /// <summary>
        /// Starts listening for incoming messages.
        /// </summary>
        public Task StartAsync() {
            // Only the first call starts listening. Later calls return at once.
            if(Interlocked.Exchange(ref _started, 1)==0) {
                _rpc.StartListening();
            }
            return Task.CompletedTask;
        }

        public async ValueTask DisposeAsync() {
            // A failing JsonRpc dispose is ignored so that the transport is still disposed.
            try {
                _rpc.Dispose();
            }
            catch {
            }
            await _transport.DisposeAsync().ConfigureAwait(false);
        }
    }
}
