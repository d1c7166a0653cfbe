/*
 * Implements ITwainClientCallbacks by forwarding each call over a StreamJsonRpc connection through
 * RpcProxyBase.InvokeAsync. Each C# method name doubles as the remote method name string.
 * Callbacks that expect an answer use the generic overload typed to their reply DTO, and the rest
 * use the non-generic overload.
 */
using System.Threading.Tasks;
using Velvavel.Twain.Aux.Contracts;
using Velvavel.Twain.Aux.Rpc;
using StreamJsonRpc;

namespace Velvavel.Twain.Aux.Host {
    internal sealed class JsonRpcClientCallbacks: RpcProxyBase, ITwainClientCallbacks {
        public JsonRpcClientCallbacks(JsonRpc rpc): base(rpc) {
        }
        /// <summary>
        /// The quoted name, not the C# method name, is what goes on the wire, so renaming a method
        /// here without changing its string keeps the old remote name.
        /// </summary>
        public Task<XferDoneReply> OnXferDoneAsync(XferDoneDto dto)=>InvokeAsync<XferDoneReply>("OnXferDoneAsync",dto);
        public Task<EventReply> OnEndXferAsync(EndXferDto dto)=>InvokeAsync<EventReply>("OnEndXferAsync",dto);
        public Task<SetupMemXferReply> OnSetupMemXferAsync(SetupMemXferDto dto)=>InvokeAsync<SetupMemXferReply>("OnSetupMemXferAsync",dto);
        public Task<EventReply> OnMemXferAsync(MemChunkDto dto)=>InvokeAsync<EventReply>("OnMemXferAsync",dto);
        public Task OnMemTiffCompletedAsync(MemTiffCompletedDto dto)=>InvokeAsync("OnMemTiffCompletedAsync",dto);
        public Task OnMemMultipageTiffReadyAsync(MemTiffReadyDto dto)=>InvokeAsync("OnMemMultipageTiffReadyAsync",dto);
        public Task<SetupFileXferReply> OnSetupFileXferAsync(SetupFileXferDto dto)=>InvokeAsync<SetupFileXferReply>("OnSetupFileXferAsync",dto);
        public Task<EventReply> OnFileXferAsync(FileXferDto dto)=>InvokeAsync<EventReply>("OnFileXferAsync",dto);
        public Task OnTwainStateChangedAsync(TwainStateDto dto)=>InvokeAsync("OnTwainStateChangedAsync",dto);
        public Task OnAcquireCompletedAsync(AcquireCompletedDto dto)=>InvokeAsync("OnAcquireCompletedAsync",dto);
        public Task OnAcquireErrorAsync(AcquireErrorDto dto)=>InvokeAsync("OnAcquireErrorAsync",dto);
        public Task OnDeviceEventAsync(DeviceEventDto dto)=>InvokeAsync("OnDeviceEventAsync",dto);
        public Task OnLogAsync(LogDto dto)=>InvokeAsync("OnLogAsync",dto);
    }
}
