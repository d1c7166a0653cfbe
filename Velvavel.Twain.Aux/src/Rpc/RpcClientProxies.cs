/*
 * Base for client proxies that call methods on the other end of a JsonRpc connection. Each call
 * sends its request object as the only positional argument. A RemoteInvocationException from the
 * remote side is rethrown as TwainRemoteException, which carries the remote message and keeps the
 * original as its inner exception. Other exceptions, such as cancellation or a lost connection,
 * pass through unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using StreamJsonRpc;

using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Rpc {

    /// <summary>
    /// Shared infrastructure for remote RPC proxies.
    /// </summary>
    internal abstract class RpcProxyBase {

        private readonly JsonRpc _rpc;

        protected RpcProxyBase(JsonRpc rpc) {
            _rpc=rpc;
        }

        protected async Task<T> InvokeAsync<T>(string method, object request, CancellationToken cancellationToken) {
            try {
                // Wrapping the request in a one-element array makes it the remote method's single
                // parameter instead of being spread across several parameters.
                return await _rpc.InvokeWithCancellationAsync<T>(
                    method,
                    new[] { request },
                    cancellationToken).ConfigureAwait(false);
            }
            catch(RemoteInvocationException ex) {
                throw RpcErrorMapper.Map(ex);
            }
        }

        protected async Task InvokeAsync(string method, object request, CancellationToken cancellationToken) {
            try {
                await _rpc.InvokeWithCancellationAsync(
                    method,
                    new[] { request },
                    cancellationToken).ConfigureAwait(false);
            }
            catch(RemoteInvocationException ex) {
                throw RpcErrorMapper.Map(ex);
            }
        }

        /// <summary>
        /// The overloads without a token pass CancellationToken.None, so the call can only end
        /// through a response or the connection closing.
        /// </summary>
        protected async Task InvokeAsync(string method, object request) {
            try {
                await _rpc.InvokeWithCancellationAsync(
                    method,
                    new[] { request },
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch(RemoteInvocationException ex) {
                throw RpcErrorMapper.Map(ex);
            }
        }

        protected async Task<T> InvokeAsync<T>(string method, object request) {
            try {
                return await _rpc.InvokeWithCancellationAsync<T>(
                    method,
                    new[] { request },
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch(RemoteInvocationException ex) {
                throw RpcErrorMapper.Map(ex);
            }
        }
    }

    /// <summary>
    /// Raised when the helper process returns an RPC error.
    /// </summary>
    public sealed class TwainRemoteException : Exception {

        /// <summary>
        /// The remote exception type name, if provided.
        /// </summary>
        public string RemoteTypeName { get; set; }

        public TwainRemoteException(string message, Exception innerException=null)
            : base(message, innerException) {
        }
    }

    /// <summary>
    /// Maps JsonRpc errors to strongly-typed exceptions.
    /// </summary>
    internal static class RpcErrorMapper {

        /// <summary>
        /// Map returns the exception rather than throwing it, so callers write throw Map(ex). The
        /// new exception's stack starts at the catch site, while the remote detail stays on the
        /// inner exception.
        /// </summary>
        public static TwainRemoteException Map(RemoteInvocationException exception) {
            return new TwainRemoteException(exception.Message, exception);
        }
    }
}
