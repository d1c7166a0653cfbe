/*
 * Runs one helper-side RPC session. It starts the STA dispatcher and opens a JSON-RPC connection
 * over the transport. It then builds an engine whose client callbacks use that same connection,
 * and serves the engine through a host target. The method waits until the connection closes or the
 * caller's token is cancelled. On every exit path it disposes the connection, which also disposes
 * the transport.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Velvavel.Twain.Aux.Contracts;
using Velvavel.Twain.Aux.Rpc;
using Velvavel.Twain.Aux.Threading;
using Velvavel.Twain.Aux.Transport;

namespace Velvavel.Twain.Aux.Host {
    /// <summary>
    /// Hosts an STA dispatcher, client callbacks, an engine, and an RPC connection.
    /// </summary>
    public static class AuxHostEndpoint {

        public static async Task RunAsync(
            IAuxTransport transport,
            Func<ITwainClientCallbacks, ITwainEngine> engineFactory,
            StaDispatcher dispatcher,
            HostOptions options,
            CancellationToken cancellationToken=default(CancellationToken)) {

            if(transport==null) {
                throw new ArgumentNullException(nameof(transport));
            }
            if(engineFactory==null) {
                throw new ArgumentNullException(nameof(engineFactory));
            }

            // Post refuses work until Start has run, so the dispatcher is started before the
            // connection can begin listening.
            dispatcher.Start();

            RpcConnection connection=RpcConnection.Create(transport);
            try {
                // The callbacks use the same JsonRpc instance that serves the target, so one
                // connection carries requests in both directions.
                var callbacks=new JsonRpcClientCallbacks(connection.Rpc);
                TwainHostTarget target=new TwainHostTarget(
                    engineFactory(callbacks),
                    dispatcher,
                    options);

                // AddLocalTarget throws once the connection has started, so the target must be
                // registered before StartAsync.
                connection.AddLocalTarget(target);
                await connection.StartAsync().ConfigureAwait(false);

                // RunContinuationsAsynchronously keeps the awaiting code from running inline on
                // whichever thread cancels the token.
                var stop=new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // Cancellation only ends the wait and throws nothing, so a cancelled run returns
                // normally after disposal.
                using(cancellationToken.Register(()=>stop.TrySetResult(true))) {
                    // WhenAny does not rethrow, so a faulted connection also ends the wait without
                    // an exception here.
                    await Task.WhenAny(connection.Completion, stop.Task)
                        .ConfigureAwait(false);
                }
            }
            finally {
                if(connection!=null) {
                    await connection.DisposeAsync();
                }
            }
        }
    }
}
