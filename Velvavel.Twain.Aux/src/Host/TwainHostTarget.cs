/*
 * Serves each ITwainHost request by queuing the matching ITwainEngine call on the STA dispatcher
 * and returning the dispatcher's task, so every engine call runs on that thread. Each handler
 * checks the cancellation token once, before queuing; the token is not given to the dispatcher, so
 * cancelling after that point does not stop a queued or running engine call. Request DTOs are
 * unpacked into engine arguments, usually an index or a name. HelloAsync also checks the client
 * protocol version, and ShutdownAsync does no engine work.
 */
using System.Threading;
using System.Threading.Tasks;
using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Host {
    internal sealed class TwainHostTarget : ITwainHost {
        private readonly ITwainEngine _engine;
        private readonly Velvavel.Twain.Aux.Threading.StaDispatcher _dispatcher;
        private readonly HostOptions _options;

        public TwainHostTarget(ITwainEngine engine, Velvavel.Twain.Aux.Threading.StaDispatcher dispatcher, HostOptions options) {
            _engine = engine;
            _dispatcher = dispatcher;
            _options = options;
        }

        public Task<HostInfo> HelloAsync(HelloRequest request, CancellationToken cancellationToken) {
            // Version.TryParse needs at least a major and a minor part, so strings like "2.0" or
            // "2.3.1" pass, while "2", "3.0", an unparsable string or null all throw.
            if(!System.Version.TryParse(request.ProtocolVersion, out var clientVersion) ||
                clientVersion.Major != 2) {
                // The method is not async, so this exception reaches the caller directly rather
                // than as a faulted task, and before any dispatcher work.
                throw new System.InvalidOperationException(
                    $"Protocol mismatch: client '{request.ProtocolVersion}', host '{AuxProtocol.Version}'.");
            }

            // Checked after the version test, so a mismatch is reported even for an already
            // cancelled request.
            cancellationToken.ThrowIfCancellationRequested();
            // The method group is bound to the engine now, and GetHostInfo runs later on the
            // dispatcher thread.
            return _dispatcher.InvokeAsync(_engine.GetHostInfo);
        }

        public Task OpenDsmAsync(EmptyRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(_engine.OpenDsm);
        }

        public Task CloseDsmAsync(EmptyRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(_engine.CloseDsm);
        }

        public Task<SourceInfo[]> GetSourcesAsync(EmptyRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(_engine.GetSources);
        }

        public Task<int> GetDefaultSourceAsync(EmptyRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(_engine.GetDefaultSource);
        }

        public Task SetDefaultSourceAsync(SetSourceRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            // request.Index is read inside the lambda, when the dispatcher runs it, not when the
            // call is queued.
            return _dispatcher.InvokeAsync(() => _engine.SetDefaultSource(request.Index));
        }

        public Task<bool> SelectSourceAsync(EmptyRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(_engine.SelectSource);
        }

        public Task<bool> OpenDataSourceAsync(EmptyRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(_engine.OpenDataSource);
        }

        public Task<bool> CloseDataSourceAsync(EmptyRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(_engine.CloseDataSource);
        }

        public Task<CapabilityValue> GetCapabilityAsync(CapabilityRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            // The whole request goes to the engine here, while the reset and support queries pass
            // only request.Name.
            return _dispatcher.InvokeAsync(() => _engine.GetCapability(request));
        }

        public Task SetCapabilityAsync(SetCapabilityRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(() => _engine.SetCapability(request));
        }

        public Task ResetCapabilityAsync(CapabilityRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(() => _engine.ResetCapability(request.Name));
        }

        public Task ResetAllCapabilitiesAsync(EmptyRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(_engine.ResetAllCapabilities);
        }

        /// <summary>
        /// Support comes back as the engine's int value, not mapped to a bool.
        /// </summary>
        public Task<int> IsCapabilitySupportedAsync(CapabilityRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(() => _engine.IsCapabilitySupported(request.Name));
        }

        /// <summary>
        /// The returned task completes when the engine's Acquire call returns on the dispatcher;
        /// the token cannot stop it once queued, so stopping a scan needs the separate
        /// CancelAcquireAsync request.
        /// </summary>
        public Task AcquireAsync(AcquireRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(() => _engine.Acquire(request));
        }

        /// <summary>
        /// This token only prevents queuing; the engine's CancelAcquire then runs on the same
        /// dispatcher as Acquire.
        /// </summary>
        public Task CancelAcquireAsync(EmptyRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(_engine.CancelAcquire);
        }

        public Task<ImageInfoDto> GetImageInfoAsync(EmptyRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(_engine.GetImageInfo);
        }

        public Task<ExtImageInfoDto[]> GetExtImageInfoAsync(EmptyRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(_engine.GetExtImageInfo);
        }

        /// <summary>
        /// The three SourceIndexRequest handlers pass request.Index to the engine unchanged, with
        /// no range check here.
        /// </summary>
        public Task<string> GetSourceProductNameAsync(SourceIndexRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(() => _engine.GetSourceProductName(request.Index));
        }

        public Task<SourceIdentityDto> GetSourceIdentityAsync(SourceIndexRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(() => _engine.GetSourceIdentity(request.Index));
        }

        public Task<bool> GetIsSourceTwain2CompatibleAsync(SourceIndexRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(() => _engine.GetIsSourceTwain2Compatible(request.Index));
        }

        public Task<byte[]> GetImageBytesAsync(ImageIndexRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(() => _engine.GetImageBytes(request.Index));
        }

        /// <summary>
        /// Uses the same index as GetImageBytesAsync, but the engine returns file details in a
        /// FileInfoDto instead of the image bytes.
        /// </summary>
        public Task<FileInfoDto> GetImageFileAsync(ImageIndexRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(() => _engine.GetImageFile(request.Index));
        }

        public Task<ColorPaletteDto> GetPaletteAsync(EmptyRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(_engine.GetPalette);
        }

        public Task<ColorPaletteDto> GetDefaultPaletteAsync(EmptyRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(_engine.GetDefaultPalette);
        }

        public Task SetPaletteAsync(SetPaletteRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(() => _engine.SetPalette(request.Palette));
        }

        /// <summary>
        /// Takes a SetPaletteRequest like SetPaletteAsync and passes its Palette to ResetPalette.
        /// </summary>
        public Task ResetPaletteAsync(SetPaletteRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(() => _engine.ResetPalette(request.Palette));
        }

        public Task<HostState> GetStateAsync(EmptyRequest request, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            return _dispatcher.InvokeAsync(_engine.GetState);
        }

        /// <summary>
        /// Completes at once without checking the token or touching the dispatcher or the engine.
        /// </summary>
        public Task ShutdownAsync(EmptyRequest request, CancellationToken cancellationToken) =>
            Task.CompletedTask;
    }
}
