/*
 * Service contracts for the auxiliary TWAIN host, plus a TIFF compression service. ITwainHost is
 * the RPC surface: each method takes exactly one request object and a cancellation token.
 * ITwainEngine exposes nearly the same operations synchronously with the arguments already
 * unwrapped, and it is always called on the dispatcher thread. ITwainClientCallbacks runs the
 * other way, as the host calls the client during a transfer. Several replies carry a Cancel flag
 * that lets the client answer with a stop.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Velvavel.Tiff.Core;

namespace Velvavel.Twain.Aux.Contracts {
    /// <summary>What the host answers over JSON-RPC; each method takes one request object.</summary>
    public interface ITwainHost {
        /// <summary>
        /// The only call that sends data about the client; the engine's GetHostInfo takes no
        /// arguments.
        /// </summary>
        Task<HostInfo> HelloAsync(HelloRequest request, CancellationToken cancellationToken);
        /// <summary>
        /// EmptyRequest keeps the one-request-object shape for methods that have no input.
        /// </summary>
        Task OpenDsmAsync(EmptyRequest request, CancellationToken cancellationToken);
        Task CloseDsmAsync(EmptyRequest request, CancellationToken cancellationToken);
        Task<SourceInfo[]> GetSourcesAsync(EmptyRequest request, CancellationToken cancellationToken);
        Task<int> GetDefaultSourceAsync(EmptyRequest request, CancellationToken cancellationToken);
        Task SetDefaultSourceAsync(SetSourceRequest request, CancellationToken cancellationToken);
        Task<bool> SelectSourceAsync(EmptyRequest request, CancellationToken cancellationToken);
        Task<bool> OpenDataSourceAsync(EmptyRequest request, CancellationToken cancellationToken);
        Task<bool> CloseDataSourceAsync(EmptyRequest request, CancellationToken cancellationToken);
        Task<CapabilityValue> GetCapabilityAsync(CapabilityRequest request, CancellationToken cancellationToken);
        Task SetCapabilityAsync(SetCapabilityRequest request, CancellationToken cancellationToken);
        /// <summary>
        /// Takes a full CapabilityRequest, but the engine's ResetCapability receives only a name.
        /// </summary>
        Task ResetCapabilityAsync(CapabilityRequest request, CancellationToken cancellationToken);
        Task ResetAllCapabilitiesAsync(EmptyRequest request, CancellationToken cancellationToken);
        /// <summary>
        /// Answers with an int, as the engine method does, not a bool.
        /// </summary>
        Task<int> IsCapabilitySupportedAsync(CapabilityRequest request, CancellationToken cancellationToken);
        /// <summary>
        /// Passes the whole AcquireRequest, transfer options included, straight to the engine's
        /// Acquire.
        /// </summary>
        Task AcquireAsync(AcquireRequest request, CancellationToken cancellationToken);
        Task CancelAcquireAsync(EmptyRequest request, CancellationToken cancellationToken);
        Task<ImageInfoDto> GetImageInfoAsync(EmptyRequest request, CancellationToken cancellationToken);
        Task<ExtImageInfoDto[]> GetExtImageInfoAsync(EmptyRequest request, CancellationToken cancellationToken);
        Task<string> GetSourceProductNameAsync(SourceIndexRequest request, CancellationToken cancellationToken);
        Task<SourceIdentityDto> GetSourceIdentityAsync(SourceIndexRequest request, CancellationToken cancellationToken);
        Task<bool> GetIsSourceTwain2CompatibleAsync(SourceIndexRequest request, CancellationToken cancellationToken);
        /// <summary>
        /// Image bytes come back inside the RPC reply, so they travel as one Base64 string.
        /// </summary>
        Task<byte[]> GetImageBytesAsync(ImageIndexRequest request, CancellationToken cancellationToken);
        Task<FileInfoDto> GetImageFileAsync(ImageIndexRequest request, CancellationToken cancellationToken);
        Task<ColorPaletteDto> GetPaletteAsync(EmptyRequest request, CancellationToken cancellationToken);
        Task<ColorPaletteDto> GetDefaultPaletteAsync(EmptyRequest request, CancellationToken cancellationToken);
        Task SetPaletteAsync(SetPaletteRequest request, CancellationToken cancellationToken);
        /// <summary>
        /// Takes a SetPaletteRequest and hands the engine a palette, exactly as SetPaletteAsync
        /// does.
        /// </summary>
        Task ResetPaletteAsync(SetPaletteRequest request, CancellationToken cancellationToken);
        Task<HostState> GetStateAsync(EmptyRequest request, CancellationToken cancellationToken);
        /// <summary>
        /// Has no ITwainEngine counterpart.
        /// </summary>
        Task ShutdownAsync(EmptyRequest request, CancellationToken cancellationToken);
    }

    /// <summary>What the client answers when the host calls back during a transfer.</summary>
    public interface ITwainClientCallbacks {
        /// <summary>
        /// Unlike the host methods, the callbacks take no cancellation token; a Cancel flag in the
        /// reply is how the client asks the transfer to stop.
        /// </summary>
        Task<XferDoneReply> OnXferDoneAsync(XferDoneDto dto);
        Task<EventReply> OnEndXferAsync(EndXferDto dto);
        /// <summary>
        /// The reply can change the buffer size or name a pipe sink for the image.
        /// </summary>
        Task<SetupMemXferReply> OnSetupMemXferAsync(SetupMemXferDto dto);
        Task<EventReply> OnMemXferAsync(MemChunkDto dto);
        /// <summary>
        /// Reports success or failure through the DTO's Error string rather than a separate call.
        /// </summary>
        Task OnMemTiffCompletedAsync(MemTiffCompletedDto dto);
        Task OnMemMultipageTiffReadyAsync(MemTiffReadyDto dto);
        Task<SetupFileXferReply> OnSetupFileXferAsync(SetupFileXferDto dto);
        Task<EventReply> OnFileXferAsync(FileXferDto dto);
        Task OnTwainStateChangedAsync(TwainStateDto dto);
        Task OnAcquireCompletedAsync(AcquireCompletedDto dto);
        Task OnAcquireErrorAsync(AcquireErrorDto dto);
        Task OnDeviceEventAsync(DeviceEventDto dto);
        Task OnLogAsync(LogDto dto);
    }

    /// <summary>What TwainHostTarget calls on the host's TWAIN engine, always on the dispatcher thread.</summary>
    public interface ITwainEngine {
        /// <summary>
        /// Synchronous counterpart of HelloAsync; the engine gets none of the HelloRequest fields
        /// through this call.
        /// </summary>
        HostInfo GetHostInfo();
        void OpenDsm();
        void CloseDsm();
        SourceInfo[] GetSources();
        int GetDefaultSource();
        void SetDefaultSource(int index);
        bool SelectSource();
        bool OpenDataSource();
        bool CloseDataSource();
        CapabilityValue GetCapability(CapabilityRequest request);
        void SetCapability(SetCapabilityRequest request);
        /// <summary>
        /// Takes only a name; the request's Operation does not reach this method.
        /// </summary>
        void ResetCapability(string name);
        void ResetAllCapabilities();
        int IsCapabilitySupported(string name);
        void Acquire(AcquireRequest request);
        void CancelAcquire();
        ImageInfoDto GetImageInfo();
        ExtImageInfoDto[] GetExtImageInfo();
        string GetSourceProductName(int index);
        SourceIdentityDto GetSourceIdentity(int index);
        bool GetIsSourceTwain2Compatible(int index);
        byte[] GetImageBytes(int index);
        FileInfoDto GetImageFile(int index);
        ColorPaletteDto GetPalette();
        ColorPaletteDto GetDefaultPalette();
        void SetPalette(ColorPaletteDto palette);
        void ResetPalette(ColorPaletteDto palette);
        /// <summary>
        /// Answers the same HostState that GetStateAsync returns.
        /// </summary>
        HostState GetState();
    }

    public interface ITiffCompressionService {
        /// <summary>
        /// Items have the same TiffCompressionInfo type that HostInfo.TiffCompressions carries.
        /// </summary>
        IReadOnlyList<TiffCompressionInfo> GetSupported();
        /// <summary>
        /// A single string accepts either a name or an id, and the canonical name comes back
        /// through the out parameter.
        /// </summary>
        TiffCompression Resolve(string nameOrId, out string canonicalName);
        byte[] Compress(TiffCompression compression, byte[] pixels, TiffCodecContext context);
        void Register(ITiffCompressionCodec codec, bool allowOverride);
    }
}
