/*
 * Implements ITwainHost on the client side by turning each call into a JSON-RPC invocation through
 * the StreamJsonRpc connection held by RpcProxyBase. Every member passes its own name, via nameof,
 * as the remote method name along with its single request object and the cancellation token, so
 * the remote side must expose methods with identical names. Members with a result use the generic
 * InvokeAsync and receive the reply as that type; members without one only complete.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Velvavel.Twain.Aux.Contracts;
using Velvavel.Twain.Aux.Rpc;

namespace Velvavel.Twain.Aux.Client {
    /// <summary>
    /// Holds no fields of its own; every member goes through the base's InvokeAsync.
    /// </summary>
    internal sealed class JsonRpcHostProxy : RpcProxyBase,ITwainHost {
        /// <summary>
        /// The JsonRpc instance is handed to RpcProxyBase unchanged.
        /// </summary>
        public JsonRpcHostProxy(StreamJsonRpc.JsonRpc rpc) : base(rpc) {
        }

        /// <summary>
        /// Renaming any member here changes the method name sent over the wire, because nameof
        /// yields the C# name, here "HelloAsync".
        /// </summary>
        public Task<HostInfo> HelloAsync(HelloRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<HostInfo>(nameof(HelloAsync),request,cancellationToken);

        public Task OpenDsmAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync(nameof(OpenDsmAsync),request,cancellationToken);

        public Task CloseDsmAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync(nameof(CloseDsmAsync),request,cancellationToken);

        public Task<SourceInfo[]> GetSourcesAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<SourceInfo[]>(nameof(GetSourcesAsync),request,cancellationToken);

        public Task<Int32> GetDefaultSourceAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<Int32>(nameof(GetDefaultSourceAsync),request,cancellationToken);

        public Task SetDefaultSourceAsync(SetSourceRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync(nameof(SetDefaultSourceAsync),request,cancellationToken);

        public Task<Boolean> SelectSourceAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<Boolean>(nameof(SelectSourceAsync),request,cancellationToken);

        public Task<Boolean> OpenDataSourceAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<Boolean>(nameof(OpenDataSourceAsync),request,cancellationToken);

        public Task<Boolean> CloseDataSourceAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<Boolean>(nameof(CloseDataSourceAsync),request,cancellationToken);

        public Task<CapabilityValue> GetCapabilityAsync(CapabilityRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<CapabilityValue>(nameof(GetCapabilityAsync),request,cancellationToken);

        public Task SetCapabilityAsync(SetCapabilityRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync(nameof(SetCapabilityAsync),request,cancellationToken);

        public Task ResetCapabilityAsync(CapabilityRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync(nameof(ResetCapabilityAsync),request,cancellationToken);

        public Task ResetAllCapabilitiesAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync(nameof(ResetAllCapabilitiesAsync),request,cancellationToken);

        /// <summary>
        /// Returns an Int32 rather than a Boolean, passed through as the host sends it.
        /// </summary>
        public Task<Int32> IsCapabilitySupportedAsync(CapabilityRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<Int32>(nameof(IsCapabilitySupportedAsync),request,cancellationToken);

        /// <summary>
        /// Sends the TransferOptions the request holds at call time, including the defaults
        /// AutomaticTransferCoordinator.BeginAcquire fills into that object.
        /// </summary>
        public Task AcquireAsync(AcquireRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync(nameof(AcquireAsync),request,cancellationToken);

        public Task CancelAcquireAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync(nameof(CancelAcquireAsync),request,cancellationToken);

        public Task<ImageInfoDto> GetImageInfoAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<ImageInfoDto>(nameof(GetImageInfoAsync),request,cancellationToken);

        public Task<ExtImageInfoDto[]> GetExtImageInfoAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<ExtImageInfoDto[]>(nameof(GetExtImageInfoAsync),request,cancellationToken);

        public Task<String> GetSourceProductNameAsync(SourceIndexRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<String>(nameof(GetSourceProductNameAsync),request,cancellationToken);

        public Task<SourceIdentityDto> GetSourceIdentityAsync(SourceIndexRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<SourceIdentityDto>(nameof(GetSourceIdentityAsync),request,cancellationToken);

        public Task<Boolean> GetIsSourceTwain2CompatibleAsync(SourceIndexRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<Boolean>(nameof(GetIsSourceTwain2CompatibleAsync),request,cancellationToken);

        /// <summary>
        /// AutomaticTransferCoordinator calls this to fetch an image when the native pipe could not
        /// be set up; the whole image comes back as one array.
        /// </summary>
        public Task<Byte[]> GetImageBytesAsync(ImageIndexRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<Byte[]>(nameof(GetImageBytesAsync),request,cancellationToken);

        public Task<FileInfoDto> GetImageFileAsync(ImageIndexRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<FileInfoDto>(nameof(GetImageFileAsync),request,cancellationToken);

        public Task<ColorPaletteDto> GetPaletteAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<ColorPaletteDto>(nameof(GetPaletteAsync),request,cancellationToken);

        public Task<ColorPaletteDto> GetDefaultPaletteAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<ColorPaletteDto>(nameof(GetDefaultPaletteAsync),request,cancellationToken);

        public Task SetPaletteAsync(SetPaletteRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync(nameof(SetPaletteAsync),request,cancellationToken);

        /// <summary>
        /// Takes a SetPaletteRequest, the same request type as SetPaletteAsync.
        /// </summary>
        public Task ResetPaletteAsync(SetPaletteRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync(nameof(ResetPaletteAsync),request,cancellationToken);

        public Task<HostState> GetStateAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync<HostState>(nameof(GetStateAsync),request,cancellationToken);

        public Task ShutdownAsync(EmptyRequest request,CancellationToken cancellationToken)
            => this.InvokeAsync(nameof(ShutdownAsync),request,cancellationToken);
    }
}
