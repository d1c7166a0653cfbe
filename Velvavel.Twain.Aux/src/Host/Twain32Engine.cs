/*
 * Exposes one TWAIN session to a client through callbacks. Its public methods pass DSM, source,
 * capability and palette calls to a Twain32 instance, while Acquire runs a scan whose Twain32
 * events become DTOs for the client callbacks, and the replies decide whether each transfer goes
 * on. Every callback is awaited synchronously through RunCallback, and a failing callback sets the
 * abort flag, which cancels every later step of that acquisition. Acquire resets the per-scan
 * counters, TIFF state and file policy before the scan starts. In the two memory TIFF modes,
 * chunks are collected here, assembled into TIFF bytes and written to a pipe sink from the client
 * instead of being forwarded one by one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velvavel.Tiff.Core;
using Velvavel.Twain.Aux.Contracts;
using Velvavel.Twain.Aux.Threading;
using Velvavel.Twain.Aux.Transfers;
using System.Globalization;
using System.Collections.Generic;

namespace Velvavel.Twain.Aux.Host {
    /// <summary>
    /// Subscribes to the Twain32 events in the constructor and removes them in Dispose, so one
    /// engine serves one Twain32 instance for its whole life.
    /// </summary>
    public sealed class Twain32Engine : ITwainEngine, IDisposable {
        private readonly Twain32 _twain;
        private readonly HostOptions _options;
        private readonly TransferSession _transfer;
        private readonly ITwainClientCallbacks _callbacks;
        private readonly StaDispatcher _dispatcher;
        private readonly ITiffCompressionService _compressionService;
        private bool _dsmOpen;
        private bool _sourceOpen;
        /// <summary>
        /// Set by CancelAcquire and read by every transfer handler. It is volatile, so a write from
        /// another thread is seen by the handler that runs next. It is cleared only when Acquire
        /// starts.
        /// </summary>
        private volatile bool _cancelRequested;
        /// <summary>
        /// Set by either InvokeCallback overload when a client callback throws, and cleared only in
        /// Acquire. While it is set, every handler cancels its step.
        /// </summary>
        private bool _abort;
        /// <summary>
        /// Counts accepted images. OnXferDone increments it, so handlers that fire after XferDone
        /// report it minus one, clamped at 0.
        /// </summary>
        private int _imageIndex;
        /// <summary>
        /// Numbers memory chunks across the whole acquisition. It is reset in Acquire, not per
        /// image.
        /// </summary>
        private int _chunkIndex;
        private ImageInfoDto? _lastImageInfo;
        private ExtImageInfoDto[] _lastExtImageInfo = Array.Empty<ExtImageInfoDto>();
        private NativeWindow? _parentWindow;
        private Form? _hostForm;
        private FileTransferPolicy? _filePolicy;
        private TransferMode _currentMode = TransferMode.Native;
        private MemoryTiffAccumulator? _memoryTiff;
        private NativeSinkDto? _memoryTiffSink;
        /// <summary>
        /// Byte limit taken from the request, or from MaxNativeImageBytes in the options when the
        /// request has none. It is passed to both TIFF accumulators and, in multipage mode,
        /// compared with each page's raw chunk total.
        /// </summary>
        private long _maxTiffBytes;
        /// <summary>
        /// Keeps NotifyMemoryTiffError to at most one report per Acquire.
        /// </summary>
        private bool _memoryTiffErrorNotified;
        private TiffCompression _tiffCompression = TiffCompression.None;
        /// <summary>
        /// Compression name sent in every MemTiffCompletedDto. Resolve sets it through its out
        /// parameter in the TIFF modes, and Acquire resets it to the None name in all other modes.
        /// </summary>
        private string _tiffCompressionName = TiffCompression.None.ToString();
        /// <summary>
        /// The multipage accumulator lives across all pages of a scan. It is created on the first
        /// OnSetupMemXfer and disposed by CleanupMultipageTiff.
        /// </summary>
        private MemoryMultipageTiffAccumulator? _multipageTiff;
        private NativeSinkDto? _multipageTiffSink;
        /// <summary>
        /// Chunks of the page in progress. OnSetupMemXfer creates the list, OnXferDone hands it to
        /// AddPage and then clears it, so null means no page is open.
        /// </summary>
        private List<MemChunkDto>? _multipagePageChunks;
        private ImageInfoDto? _multipagePageInfo;
        private ColorPaletteDto? _multipagePagePalette;
        /// <summary>
        /// Raw byte total of the current page. For example, with a limit of 10,000,000 and chunks
        /// of 4,000,000 bytes, the third chunk brings it to 12,000,000, which exceeds the limit, so
        /// that chunk is not added and the transfer is cancelled.
        /// </summary>
        private long _multipagePageBytes;
        private int _multipagePageCount;
        /// <summary>
        /// Failure message for the multipage path. When it is set, FinalizeMultipageTiff reports it
        /// instead of building and writing the file.
        /// </summary>
        private string? _multipageError;
        /// <summary>
        /// An int rather than a bool, so Interlocked can make Dispose run its body once.
        /// </summary>
        private int _disposed;

        /// <summary>
        /// All dependencies are required. A DsmPath from the options is applied before the event
        /// subscriptions, and Dispose removes the same ten handlers.
        /// </summary>
        public Twain32Engine(Twain32 twain, HostOptions options, TransferSession transfer, ITwainClientCallbacks callbacks, StaDispatcher dispatcher, ITiffCompressionService compressionService) {
            _twain = twain ?? throw new ArgumentNullException(nameof(twain));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _transfer = transfer ?? throw new ArgumentNullException(nameof(transfer));
            _callbacks = callbacks ?? throw new ArgumentNullException(nameof(callbacks));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _compressionService = compressionService ?? throw new ArgumentNullException(nameof(compressionService));

            // A blank or whitespace path keeps the DsmPath already set on Twain32.
            if (!string.IsNullOrWhiteSpace(options.DsmPath)) {
                _twain.DsmPath = options.DsmPath;
            }

            _twain.TwainStateChanged += OnTwainStateChanged;
            _twain.XferDone += OnXferDone;
            _twain.EndXfer += OnEndXfer;
            _twain.SetupMemXferEvent += OnSetupMemXfer;
            _twain.MemXferEvent += OnMemXfer;
            _twain.SetupFileXferEvent += OnSetupFileXfer;
            _twain.FileXferEvent += OnFileXfer;
            _twain.AcquireCompleted += OnAcquireCompleted;
            _twain.AcquireError += OnAcquireError;
            _twain.DeviceEvent += OnDeviceEvent;
        }

        public string? DsmPath {
            get => _twain.DsmPath;
            set => _twain.DsmPath = value;
        }

        /// <summary>
        /// Collects version, bitness and user details for the client. Bitness comes from the
        /// pointer size: 8 bytes gives "x64", anything else "x86".
        /// </summary>
        public HostInfo GetHostInfo() {
            string? sid = null;
            // A failed identity lookup is swallowed, so the report is still returned with UserSid
            // left null.
            try {
                sid = WindowsIdentity.GetCurrent().User?.Value;
            } catch {
            }

            return new HostInfo {
                ProtocolVersion = AuxProtocol.Version,
                AuxVersion = typeof(Twain32Engine).Assembly.GetName().Version?.ToString() ?? "2.0.0",
                TwainPackageVersion = _options.TwainPackageVersion,
#pragma warning disable CS0618
                TwainAssemblyVersion = typeof(Twain32).Assembly.GetName().Version?.ToString() ?? string.Empty,
#pragma warning restore CS0618
                Bitness = IntPtr.Size == 8 ? "x64" : "x86",
                UserSid = sid,
                DsmPath = _twain.DsmPath,
                Features = (HostFeatures)511,
                TiffCompressions = _compressionService.GetSupported().ToArray()
            };
        }

        /// <summary>
        /// The open flag copies the result of OpenDSM. Together with the source flag, it feeds only
        /// GetState.
        /// </summary>
        public void OpenDsm() {
            _dsmOpen = _twain.OpenDSM();
        }

        /// <summary>
        /// Both flags are cleared whatever CloseDSM does, so GetState reports the source as closed
        /// too.
        /// </summary>
        public void CloseDsm() {
            _twain.CloseDSM();
            _dsmOpen = false;
            _sourceOpen = false;
        }

        /// <summary>
        /// Each index is queried separately for name, TWAIN 2 support and identity. A count of 0
        /// gives an empty array.
        /// </summary>
        public SourceInfo[] GetSources() {
            var count = _twain.SourcesCount;
            var sources = new SourceInfo[count];
            for(var i = 0; i < count; i++) {
                sources[i] = new SourceInfo {
                    Index = i,
                    ProductName = GetSourceProductName(i),
                    IsTwain2Compatible = GetIsSourceTwain2Compatible(i),
                    Identity = GetSourceIdentity(i)
                };
            }
            return sources;
        }

        public int GetDefaultSource() {
            return _twain.GetDefaultSource();
        }

        public void SetDefaultSource(int index) {
            _twain.SetDefaultSource(index);
        }

        public bool SelectSource() {
            return _twain.SelectSource();
        }

        public bool OpenDataSource() {
            _sourceOpen = _twain.OpenDataSource();
            return _sourceOpen;
        }

        public bool CloseDataSource() {
            var result = _twain.CloseDataSource();
            _sourceOpen = false;
            return result;
        }

        /// <summary>
        /// Serves the read operations and also the two reset operations; the resets return a value
        /// of kind None. Any other operation, such as a set, throws NotSupportedException.
        /// </summary>
        public CapabilityValue GetCapability(CapabilityRequest request) {
            var cap = CapabilityValueMapper.ParseName(request.Name);
            switch(request.Operation) {
                case CapabilityOperation.GetCapability:
                    return CapabilityValueMapper.ToDto(_twain.GetCap(cap));
                case CapabilityOperation.GetCapabilityCurrent:
                    return CapabilityValueMapper.ToDto(_twain.GetCurrentCap(cap));
                case CapabilityOperation.GetCapabilityDefault:
                    return CapabilityValueMapper.ToDto(_twain.GetDefaultCap(cap));
                // The support result is returned as a plain integer value.
                case CapabilityOperation.IsCapabilitySupported:
                    return new CapabilityValue {
                        Kind = CapabilityValueKind.Integer,
                        IntValue = (int)_twain.IsCapSupported(cap)
                    };
                case CapabilityOperation.ResetCapability:
                    _twain.ResetCap(cap);
                    return new CapabilityValue { Kind = CapabilityValueKind.None };
                case CapabilityOperation.ResetAllCapabilities:
                    _twain.ResetAllCap();
                    return new CapabilityValue { Kind = CapabilityValueKind.None };
                default:
                    throw new NotSupportedException($"Operation {request.Operation} is not a get operation.");
            }
        }

        /// <summary>
        /// Converts the client value to the type the source's capability list expects, then picks
        /// the call by shape. A range is tested first, then an array, and only then a single value,
        /// so a null value fails only after both checks.
        /// </summary>
        public void SetCapability(SetCapabilityRequest request) {
            var cap = CapabilityValueMapper.ParseName(request.Name);
            var expectedType = CapabilityValueMapper.GetExpectedType(_twain.Capabilities, request.Name);
            var value = CapabilityValueMapper.FromDto(request.Value, expectedType);
            if(value is Twain32.Range range) {
                if(request.Operation == CapabilityOperation.SetConstraintCapability) {
                    _twain.SetConstraintCap(cap, range);
                } else {
                    _twain.SetCap(cap, range);
                }
                return;
            }
            // Array.GetValue boxes each element, so an int[] becomes an object[] of boxed ints
            // before it is passed to the set call.
            if(value is Array array) {
                var values = new object[array.Length];
                for(var i = 0; i < array.Length; i++) {
                    values[i] = array.GetValue(i)!;
                }
                if(request.Operation == CapabilityOperation.SetConstraintCapability) {
                    _twain.SetConstraintCap(cap, values);
                } else {
                    _twain.SetCap(cap, values);
                }
                return;
            }
            if(value == null) {
                throw new ArgumentException("Capability value is required.", nameof(request));
            }
            if(request.Operation == CapabilityOperation.SetConstraintCapability) {
                _twain.SetConstraintCap(cap, value);
            } else {
                _twain.SetCap(cap, value);
            }
        }

        public void ResetCapability(string name) {
            _twain.ResetCap(CapabilityValueMapper.ParseName(name));
        }

        public void ResetAllCapabilities() {
            _twain.ResetAllCap();
        }

        public int IsCapabilitySupported(string name) {
            return (int)_twain.IsCapSupported(CapabilityValueMapper.ParseName(name));
        }

        /// <summary>
        /// Resets all per-scan state before the scan starts. Compression, size limit, TIFF state,
        /// transfer format, cancel and abort flags, counters and image info are all reset before
        /// the parent window, file policy and transfer mechanism are applied.
        /// </summary>
        public void Acquire(AcquireRequest request) {
            _currentMode = request.Mode;
            // Compression is resolved only for the two memory TIFF modes; every other mode uses
            // None.
            _tiffCompression = (request.Mode == TransferMode.MemoryTiff || request.Mode == TransferMode.MemoryMultipageTiff)
                ? _compressionService.Resolve(request.Transfer?.TiffCompression, out _tiffCompressionName)
                : TiffCompression.None;
            if (request.Mode != TransferMode.MemoryTiff && request.Mode != TransferMode.MemoryMultipageTiff) {
                _tiffCompressionName = TiffCompression.None.ToString();
            }
            // A request without transfer options, or without MaxTiffBytes, falls back to
            // MaxNativeImageBytes from the options.
            _maxTiffBytes = request.Transfer?.MaxTiffBytes ?? _options.MaxNativeImageBytes;
            _memoryTiff = null;
            _memoryTiffSink = null;
            _memoryTiffErrorNotified = false;
            // Disposes any multipage accumulator left from an earlier scan and clears its page
            // state and error.
            CleanupMultipageTiff();
            _transfer.Format = request.Transfer?.NativeFormat ?? _options.NativeFormat;
            _transfer.Reset();
            _cancelRequested = false;
            _abort = false;
            _imageIndex = 0;
            _chunkIndex = 0;
            _lastImageInfo = null;
            _lastExtImageInfo = Array.Empty<ExtImageInfoDto>();
            _twain.DisableAfterAcquire = request.DisableAfterAcquire;
            _twain.ShowUI = request.ShowUI;
            ApplyParentWindow(request.ParentWindow);
            // The previous scan's policy is cleaned up before a new one is built from the request
            // directory, the default directory in the options and the client SID.
            _filePolicy?.Cleanup();
            _filePolicy = new FileTransferPolicy(request.Transfer?.TransferDirectory, _options.TransferDirectory, request.Transfer?.ClientUserSid);

            // For Native, XferMech is not set, so the source keeps its current mechanism.
            if(request.Mode != TransferMode.Native) {
                // All three memory modes map to the same Memory mechanism; File and MemoryFile get
                // their own.
                _twain.SetCap(TwCap.IXferMech, ToTwSx(request.Mode));
            }

            try {
                _twain.Acquire();
            } catch(Exception ex) {
                InvokeCallback(_callbacks.OnAcquireErrorAsync(new AcquireErrorDto {
                    Error = new TwainErrorDto {
                        Type = ex.GetType().FullName ?? "Exception",
                        Message = ex.Message
                    }
                }), Task.CompletedTask);
                throw;
            } finally {
                // This runs whether Acquire returns or throws. It completes the transfer session
                // and drops any single-page TIFF state; multipage state is left for the handlers
                // to finish.
                _transfer.Complete();
                CleanupMemoryTiff();
            }
        }

        /// <summary>
        /// Only raises the flag. The current step is not interrupted; the next handler sees the
        /// flag and cancels.
        /// </summary>
        public void CancelAcquire() {
            _cancelRequested = true;
        }

        /// <summary>
        /// Before the first XferDone of a session this returns an empty DTO, never null.
        /// </summary>
        public ImageInfoDto GetImageInfo() {
            return _lastImageInfo ?? new ImageInfoDto();
        }

        public ExtImageInfoDto[] GetExtImageInfo() {
            return _lastExtImageInfo;
        }

        public string GetSourceProductName(int index) {
            return _twain.GetSourceProductName(index);
        }

        /// <summary>
        /// A missing version or protocol version maps to 0 rather than throwing.
        /// </summary>
        public SourceIdentityDto GetSourceIdentity(int index) {
            var identity = _twain.GetSourceIdentity(index);
            return new SourceIdentityDto {
                Version = identity.Version?.Major ?? 0,
                ProtocolMajor = identity.ProtocolVersion?.Major ?? 0,
                ProtocolMinor = identity.ProtocolVersion?.Minor ?? 0,
                Manufacturer = identity.Manufacturer,
                Family = identity.Family,
                ProductFamily = identity.Family,
                ProductName = identity.Name
            };
        }

        public bool GetIsSourceTwain2Compatible(int index) {
            return _twain.GetIsSourceTwain2Compatible(index);
        }

        /// <summary>
        /// Native bytes kept from the last transfer are returned first. If none were kept, a pipe
        /// transfer or an index at or past ImageCount gives an empty array; for example, with
        /// ImageCount 2, index 2 is empty. Otherwise the image is re-encoded in its own raw format,
        /// and a failure is logged and gives an empty array.
        /// </summary>
        public byte[] GetImageBytes(int index) {
            if(_transfer.LastNativeBytes != null) {
                return _transfer.LastNativeBytes;
            }
            if(_transfer.LastTransferUsedPipe || _twain.ImageCount <= index) {
                return Array.Empty<byte>();
            }
            try {
                using var image = _twain.GetImage(index);
                using var ms = new MemoryStream();
                image.Save(ms, image.RawFormat);
                return ms.ToArray();
            } catch(Exception ex) {
                Trace.TraceError("Velvavel.Twain.Aux: GetImageBytes failed: " + ex);
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Returns the file recorded by the last OnFileXfer, or throws when no file transfer has
        /// happened.
        /// </summary>
        public FileInfoDto GetImageFile(int index) {
            return _transfer.LastFile ?? throw new NotSupportedException("The current transfer did not produce a file.");
        }

        /// <summary>
        /// Uses the current palette and falls back to the default one. It throws only when both are
        /// missing.
        /// </summary>
        public ColorPaletteDto GetPalette() {
            var palette = _twain.Palette.Get() ?? _twain.Palette.GetDefault();
            if(palette == null) {
                throw new InvalidOperationException("The data source does not provide a palette.");
            }
            return new ColorPaletteDto {
                Entries = palette.Colors.Select(color => color.ToArgb()).ToArray()
            };
        }

        public ColorPaletteDto GetDefaultPalette() {
            var palette = _twain.Palette.GetDefault();
            if(palette == null) {
                throw new InvalidOperationException("The data source does not provide a default palette.");
            }
            return new ColorPaletteDto {
                Entries = palette.Colors.Select(color => color.ToArgb()).ToArray()
            };
        }

        /// <summary>
        /// Copies only as many entries as both palettes share. With a 256-entry source palette and
        /// 16 client entries, entries 0 to 15 are replaced and 16 to 255 keep their colors; extra
        /// client entries are ignored.
        /// </summary>
        public void SetPalette(ColorPaletteDto palette) {
            var colorPalette = _twain.Palette.Get() ?? _twain.Palette.GetDefault();
            if(colorPalette == null) {
                throw new InvalidOperationException("The data source does not provide a palette.");
            }
            var colors = colorPalette.Colors;
            var count = Math.Min(colors.Length, palette.Entries.Length);
            for(var i = 0; i < count; i++) {
                colors[i] = System.Drawing.Color.FromArgb(palette.Entries[i]);
            }
            _twain.Palette.Set(colorPalette);
        }

        /// <summary>
        /// Resets using the current palette object, or the default one when there is no current
        /// palette, and throws if neither exists.
        /// </summary>
        public void ResetPalette(ColorPaletteDto palette) {
            var colorPalette = _twain.Palette.Get() ?? _twain.Palette.GetDefault();
            if(colorPalette == null) {
                throw new InvalidOperationException("The data source does not provide a palette.");
            }
            _twain.Palette.Reset(colorPalette);
        }

        /// <summary>
        /// The open flags reflect only the open and close calls made through this engine.
        /// </summary>
        public HostState GetState() {
            return new HostState {
                IsDsmOpen = _dsmOpen,
                IsSourceOpen = _sourceOpen,
                IsAcquiring = false,
                ImageCount = _twain.ImageCount,
                DsmPath = _twain.DsmPath
            };
        }

        /// <summary>
        /// Interlocked.Increment lets only the first call, even among concurrent ones, do the work.
        /// Handlers are unsubscribed before any state is cleared, so no Twain32 event reaches a
        /// half-cleaned engine.
        /// </summary>
        public void Dispose() {
            if(Interlocked.Increment(ref _disposed) != 1) {
                return;
            }
            _twain.TwainStateChanged -= OnTwainStateChanged;
            _twain.XferDone -= OnXferDone;
            _twain.EndXfer -= OnEndXfer;
            _twain.SetupMemXferEvent -= OnSetupMemXfer;
            _twain.MemXferEvent -= OnMemXfer;
            _twain.SetupFileXferEvent -= OnSetupFileXfer;
            _twain.FileXferEvent -= OnFileXfer;
            _twain.AcquireCompleted -= OnAcquireCompleted;
            _twain.AcquireError -= OnAcquireError;
            _twain.DeviceEvent -= OnDeviceEvent;
            CleanupMemoryTiff();
            CleanupMultipageTiff();
            _filePolicy?.Cleanup();
            _filePolicy = null;
            // ReleaseHandle detaches the wrapper without destroying the window, which belongs to
            // the client.
            _parentWindow?.ReleaseHandle();
            _parentWindow = null;
            if(_hostForm != null) {
                try {
                    // The form is closed on its own thread. Errors while closing are ignored, so
                    // disposal always finishes. The queued close keeps its own reference, because
                    // the field is cleared below.
                    var hostForm = _hostForm;
                    if(_hostForm.InvokeRequired) {
                        _hostForm.BeginInvoke((Action)(() => hostForm.Close()));
                    } else {
                        _hostForm.Close();
                    }
                } catch {
                }
                _hostForm = null;
            }
        }

        /// <summary>
        /// Chooses the parent for the source UI. A null request or Hidden mode uses an owned form,
        /// None clears the parent, and NativeHandle wraps the client handle. A mode not matched
        /// here leaves the parent unchanged.
        /// </summary>
        private void ApplyParentWindow(ParentWindowDto? parentWindow) {
            if(parentWindow == null || parentWindow.Mode == ParentWindowMode.Hidden) {
                // The form is made once and reused across acquisitions. It is borderless, 1x1, off
                // the taskbar and placed at -32000,-32000, so it is a shown window that stays off
                // screen.
                if(_hostForm == null) {
                    _hostForm = new Form {
                        ShowInTaskbar = false,
                        FormBorderStyle = FormBorderStyle.None,
                        StartPosition = FormStartPosition.Manual,
                        Location = new System.Drawing.Point(-32000, -32000),
                        Size = new System.Drawing.Size(1, 1),
                        Text = "Velvavel.Twain.Aux host"
                    };
                    _hostForm.Show();
                }
                _twain.Parent = _hostForm;
                return;
            }
            if(parentWindow.Mode == ParentWindowMode.None) {
                _twain.Parent = null;
                return;
            }
            // A zero handle leaves the current parent unchanged. Any earlier wrapper is released
            // before a new handle is wrapped; the client's window belongs to another process, so
            // a new wrapper is assigned its handle.
            if(parentWindow.Mode == ParentWindowMode.NativeHandle && parentWindow.Handle != 0) {
                _parentWindow?.ReleaseHandle();
                _parentWindow = new NativeWindow();
                _parentWindow.AssignHandle(new IntPtr(parentWindow.Handle));
                _twain.Parent = _parentWindow;
            }
        }

        /// <summary>
        /// Any unlisted mode maps to Native. Acquire never calls this for Native, so that case
        /// matters only to other callers.
        /// </summary>
        private static TwSX ToTwSx(TransferMode mode) {
            switch(mode) {
                case TransferMode.Native: return TwSX.Native;
                case TransferMode.Memory:
                case TransferMode.MemoryTiff:
                case TransferMode.MemoryMultipageTiff:
                    return TwSX.Memory;
                case TransferMode.MemoryFile: return TwSX.MemFile;
                case TransferMode.File: return TwSX.File;
                default: return TwSX.Native;
            }
        }

        /// <summary>
        /// Runs once per finished image. The index is captured first, so the DTO carries this
        /// image's number even after the counter advances.
        /// </summary>
        private void OnXferDone(object? sender, Twain32.XferDoneEventArgs e) {
            var imageIndex = _imageIndex;
            _lastImageInfo = MapImageInfo(e.GetImageInfo());
            try {
                // Missing extended info is not fatal: it is logged and replaced by an empty array.
                _lastExtImageInfo = MapExtImageInfo(e.GetExtImageInfo(Array.Empty<TwEI>()));
            } catch(Exception ex) {
                Trace.TraceWarning("Velvavel.Twain.Aux: extended image info is not available: " + ex.Message);
                _lastExtImageInfo = Array.Empty<ExtImageInfoDto>();
            }
            var dto = new XferDoneDto {
                ImageIndex = imageIndex,
                ImageInfo = _lastImageInfo,
                ExtImageInfo = _lastExtImageInfo
            };
            var task = _callbacks.OnXferDoneAsync(dto);
            // When the callback fails or returns null, the reply says cancel, and InvokeCallback
            // has also set the abort flag, so a failing client stops the scan.
            var reply = InvokeCallback(task, new XferDoneReply { Cancel = true }) ?? new XferDoneReply { Cancel = true };

            // In multipage mode the collected page is added to the accumulator. On success the
            // page state is cleared and the counter advances. Any failure is stored in the error
            // field for FinalizeMultipageTiff to report and cancels further pages.
            if(_currentMode == TransferMode.MemoryMultipageTiff) {
                if(reply.Cancel || _abort || _cancelRequested) {
                    _multipageError = "MemXfer multi-page TIFF was cancelled.";
                    e.Cancel = true;
                    return;
                }
                if(_multipageTiff == null || _multipagePageChunks == null || _multipagePageInfo == null) {
                    _multipageError = "MemXfer multi-page TIFF page state is incomplete.";
                    e.Cancel = true;
                    return;
                }
                try {
                    _multipageTiff.AddPage(_multipagePageInfo, _multipagePagePalette, _multipagePageChunks);
                    _multipagePageCount++;
                    _multipagePageChunks = null;
                    _multipagePageInfo = null;
                    _multipagePagePalette = null;
                    _multipagePageBytes = 0;
                    e.Cancel = false;
                    _imageIndex++;
                } catch(Exception ex) {
                    _multipageError = ex.Message;
                    NotifyMemoryTiffError(ex.Message);
                    e.Cancel = true;
                }
                return;
            }

            // In single TIFF mode the image is assembled, written to the client's sink and
            // reported with its byte length. Each failure path reports, cancels and drops the TIFF
            // state, and the counter advances only on success.
            if(_currentMode == TransferMode.MemoryTiff) {
                if(reply.Cancel || _abort || _cancelRequested) {
                    e.Cancel = true;
                    CleanupMemoryTiff();
                    return;
                }
                var tiff = _memoryTiff;
                var sink = _memoryTiffSink;
                if(tiff == null || sink == null) {
                    NotifyMemoryTiffError("MemXfer TIFF state is incomplete.");
                    e.Cancel = true;
                    CleanupMemoryTiff();
                    return;
                }
                var bytes = tiff.BuildTiff(out var error);
                if(bytes == null) {
                    NotifyMemoryTiffCompleted(imageIndex, null, error ?? "MemXfer TIFF assembly failed.");
                    e.Cancel = true;
                    CleanupMemoryTiff();
                    return;
                }
                try {
                    NativePipeClientWriter.Write(sink, bytes);
                } catch(Exception ex) {
                    NotifyMemoryTiffCompleted(imageIndex, null, "MemXfer TIFF pipe write failed: " + ex.Message);
                    e.Cancel = true;
                    CleanupMemoryTiff();
                    return;
                }
                NotifyMemoryTiffCompleted(imageIndex, bytes.Length, null);
                e.Cancel = false;
                CleanupMemoryTiff();
                _imageIndex++;
                return;
            }

            // The pending sink is set only when the transfer goes on. Otherwise it is cleared, so
            // a sink from an earlier image is never reused. In these modes the counter always
            // advances.
            if(!reply.Cancel && !_abort && !_cancelRequested && reply.NativeSink != null) {
                _transfer.PendingSink = reply.NativeSink;
            } else {
                _transfer.PendingSink = null;
            }
            e.Cancel = reply.Cancel || _abort || _cancelRequested;
            _imageIndex++;
        }

        /// <summary>
        /// The session is completed before BytesWritten is read. After the first image, XferDone
        /// has raised the counter to 1, so the reported index is 0.
        /// </summary>
        private void OnEndXfer(object? sender, Twain32.EndXferEventArgs e) {
            _transfer.Complete();
            var dto = new EndXferDto {
                ImageIndex = Math.Max(0, _imageIndex - 1),
                Format = _transfer.Format,
                ByteCount = _transfer.BytesWritten
            };
            var reply = InvokeCallback(_callbacks.OnEndXferAsync(dto), new EventReply()) ?? new EventReply();
            e.Cancel = reply.Cancel || _abort || _cancelRequested;
        }

        /// <summary>
        /// Runs before each memory transfer. If the callback fails, the fallback reply's Cancel
        /// depends only on the cancel request, but the abort flag is set by then, so every branch
        /// below still cancels.
        /// </summary>
        private void OnSetupMemXfer(object? sender, Twain32.SetupMemXferEventArgs e) {
            var imageInfo = MapImageInfo(e.ImageInfo);
            var palette = TryGetPalette();
            var dto = new SetupMemXferDto {
                ImageIndex = _imageIndex,
                ImageInfo = imageInfo,
                BufferSize = e.BufferSize,
                Palette = palette
            };
            var reply = InvokeCallback(_callbacks.OnSetupMemXferAsync(dto), new SetupMemXferReply { Cancel = _cancelRequested }) ?? new SetupMemXferReply { Cancel = _cancelRequested };

            if(_currentMode == TransferMode.MemoryMultipageTiff) {
                if(reply.Cancel || _abort || _cancelRequested) {
                    e.Cancel = true;
                    CleanupMultipageTiff();
                    return;
                }
                // The accumulator is created on the first page, which needs a sink from the
                // client. A later page may replace the sink, and every page opens fresh chunk,
                // info and palette state.
                if(_multipageTiff == null) {
                    if(reply.NativeSink == null) {
                        NotifyMemoryTiffError("MemXfer multi-page TIFF sink was not provided by the client.");
                        e.Cancel = true;
                        CleanupMultipageTiff();
                        return;
                    }
                    try {
                        _multipageTiff = new MemoryMultipageTiffAccumulator(_maxTiffBytes, _tiffCompression, _compressionService);
                        _multipageTiffSink = reply.NativeSink;
                    } catch(Exception ex) {
                        NotifyMemoryTiffError(ex.Message);
                        e.Cancel = true;
                        CleanupMultipageTiff();
                        return;
                    }
                } else if(reply.NativeSink != null) {
                    _multipageTiffSink = reply.NativeSink;
                }
                _multipagePageInfo = imageInfo;
                _multipagePagePalette = palette;
                _multipagePageChunks = new List<MemChunkDto>();
                _multipagePageBytes = 0;
                e.Cancel = false;
                return;
            }

            // A new accumulator is created for every image, sized with that image's info and
            // palette. A missing sink or a constructor failure reports an error and cancels.
            if(_currentMode == TransferMode.MemoryTiff) {
                if(reply.Cancel || _abort || _cancelRequested) {
                    e.Cancel = true;
                    CleanupMemoryTiff();
                    return;
                }
                if(reply.NativeSink == null) {
                    NotifyMemoryTiffError("MemXfer TIFF sink was not provided by the client.");
                    e.Cancel = true;
                    CleanupMemoryTiff();
                    return;
                }
                try {
                    _memoryTiff = new MemoryTiffAccumulator(imageInfo, palette, _maxTiffBytes, _tiffCompression, _compressionService);
                    _memoryTiffSink = reply.NativeSink;
                    e.Cancel = false;
                } catch(Exception ex) {
                    NotifyMemoryTiffError(ex.Message);
                    e.Cancel = true;
                    CleanupMemoryTiff();
                }
                return;
            }

            // The plain Memory and MemoryFile modes just pass the client's decision on.
            e.Cancel = reply.Cancel || _abort || _cancelRequested;
        }

        /// <summary>
        /// The chunk index advances for every chunk, including those that are then cancelled. Only
        /// the non-TIFF modes forward chunks to the client.
        /// </summary>
        private void OnMemXfer(object? sender, Twain32.MemXferEventArgs e) {
            var chunk = e.ImageMemXfer;
            var dto = new MemChunkDto {
                ImageIndex = _imageIndex,
                ChunkIndex = _chunkIndex++,
                XOffset = chunk.XOffset,
                YOffset = chunk.YOffset,
                Columns = chunk.Columns,
                Rows = chunk.Rows,
                BytesPerRow = chunk.BytesPerRow,
                Compression = (int)chunk.Compression,
                Data = chunk.ImageData
            };
            if(_currentMode == TransferMode.MemoryMultipageTiff) {
                // No open page, or an abort or cancel request, stops the transfer without an error
                // report.
                if(_multipageTiff == null || _multipagePageChunks == null || _abort || _cancelRequested) {
                    e.Cancel = true;
                    return;
                }
                // Bytes are counted before the chunk is added, so the chunk that crosses the limit
                // is never stored.
                _multipagePageBytes += dto.Data.Length;
                if(_multipagePageBytes > _maxTiffBytes) {
                    NotifyMemoryTiffError("MemXfer multi-page TIFF exceeds the configured size limit.");
                    _multipageError = "MemXfer multi-page TIFF exceeds the configured size limit.";
                    e.Cancel = true;
                    return;
                }
                _multipagePageChunks.Add(dto);
                e.Cancel = false;
                return;
            }
            if(_currentMode == TransferMode.MemoryTiff) {
                if(_memoryTiff == null || _abort || _cancelRequested) {
                    e.Cancel = true;
                    return;
                }
                // Add returns false when the accumulator's size limit would be passed.
                if(!_memoryTiff.Add(dto)) {
                    NotifyMemoryTiffError("MemXfer TIFF exceeds the configured size limit.");
                    e.Cancel = true;
                    CleanupMemoryTiff();
                    return;
                }
                e.Cancel = false;
                return;
            }
            var reply = InvokeCallback(_callbacks.OnMemXferAsync(dto), new EventReply { Cancel = _cancelRequested }) ?? new EventReply { Cancel = _cancelRequested };
            e.Cancel = reply.Cancel || _abort || _cancelRequested;
        }

        /// <summary>
        /// Picks the target file name. A non-blank name from the client replaces the default, then
        /// the file policy turns it into the final path for this image index. When the transfer is
        /// cancelled, both steps are skipped.
        /// </summary>
        private void OnSetupFileXfer(object? sender, Twain32.SetupFileXferEventArgs e) {
            var task = _callbacks.OnSetupFileXferAsync(new SetupFileXferDto {
                ImageIndex = _imageIndex
            });
            var reply = InvokeCallback(task, new SetupFileXferReply { Cancel = _cancelRequested }) ?? new SetupFileXferReply { Cancel = _cancelRequested };
            e.Cancel = reply.Cancel || _abort || _cancelRequested;
            if(!e.Cancel && !string.IsNullOrWhiteSpace(reply.FileName)) {
                e.FileName = reply.FileName;
            }
            if(!e.Cancel && _filePolicy != null) {
                e.FileName = _filePolicy.GetFilePath(_imageIndex, e.FileName, null);
            }
        }

        /// <summary>
        /// Records the file for GetImageFile. Size is 0 when the name is null or the file does not
        /// exist.
        /// </summary>
        private void OnFileXfer(object? sender, Twain32.FileXferEventArgs e) {
            var info = e.ImageFileXfer;
            _transfer.LastFile = new FileInfoDto {
                FileName = info.FileName ?? string.Empty,
                Format = info.Format.ToString(),
                Size = info.FileName != null && File.Exists(info.FileName) ? new FileInfo(info.FileName).Length : 0
            };
            var dto = new FileXferDto {
                ImageIndex = Math.Max(0, _imageIndex - 1),
                FileName = _transfer.LastFile.FileName,
                Format = _transfer.LastFile.Format,
                Size = _transfer.LastFile.Size
            };
            var reply = InvokeCallback(_callbacks.OnFileXferAsync(dto), new EventReply()) ?? new EventReply();
            e.Cancel = reply.Cancel || _abort || _cancelRequested;
        }

        /// <summary>
        /// Multipage output is produced only here, after every page. A single-page accumulator
        /// still present means XferDone never used it, so it is reported as incomplete before the
        /// client hears that acquisition finished.
        /// </summary>
        private void OnAcquireCompleted(object? sender, EventArgs e) {
            if (_currentMode == TransferMode.MemoryMultipageTiff) {
                FinalizeMultipageTiff();
            }
            if(_memoryTiff != null) {
                NotifyMemoryTiffCompleted(Math.Max(0, _imageIndex - 1), null, "MemXfer TIFF did not complete before AcquireCompleted.");
                CleanupMemoryTiff();
            }
            InvokeCallback(_callbacks.OnAcquireCompletedAsync(new AcquireCompletedDto {
                ImageCount = _twain.ImageCount
            }), Task.CompletedTask);
        }

        /// <summary>
        /// The error is reported before either TIFF state is dropped. The multipage accumulator is
        /// disposed as well.
        /// </summary>
        private void OnAcquireError(object? sender, Twain32.AcquireErrorEventArgs e) {
            var error = e.Exception;
            InvokeCallback(_callbacks.OnAcquireErrorAsync(new AcquireErrorDto {
                Error = new TwainErrorDto {
                    Type = error.GetType().FullName ?? "TwainException",
                    Message = error.Message
                }
            }), Task.CompletedTask);
            CleanupMemoryTiff();
            CleanupMultipageTiff();
        }

        /// <summary>
        /// After the first report, later calls in the same acquisition return silently. The report
        /// goes through the acquire-error callback with type "MemoryTiff".
        /// </summary>
        private void NotifyMemoryTiffError(string message) {
            if(_memoryTiffErrorNotified) {
                return;
            }
            _memoryTiffErrorNotified = true;
            Trace.TraceError("Velvavel.Twain.Aux: MemXfer TIFF error: " + message);
            InvokeCallback(_callbacks.OnAcquireErrorAsync(new AcquireErrorDto {
                Error = new TwainErrorDto {
                    Type = "MemoryTiff",
                    Message = message
                }
            }), Task.CompletedTask);
        }

        /// <summary>
        /// A null byte count with a message marks failure. PageCount is at least 1, so single-image
        /// reports and failures all say 1 page.
        /// </summary>
        private void NotifyMemoryTiffCompleted(int imageIndex, int? byteCount, string? error, int pageCount = 1) {
            InvokeCallback(_callbacks.OnMemTiffCompletedAsync(new MemTiffCompletedDto {
                ImageIndex = imageIndex,
                Format = NativeImageFormat.Tiff,
                ByteCount = byteCount,
                PageCount = Math.Max(1, pageCount),
                TiffCompression = _tiffCompressionName,
                Error = error
            }), Task.CompletedTask);
        }

        /// <summary>
        /// Drops only the references; no accumulator is disposed here.
        /// </summary>
        private void CleanupMemoryTiff() {
            _memoryTiff = null;
            _memoryTiffSink = null;
        }

        /// <summary>
        /// Disposes the accumulator and resets every page field, the page count and the stored
        /// error, ready for the next scan.
        /// </summary>
        private void CleanupMultipageTiff() {
            _multipageTiff?.Dispose();
            _multipageTiff = null;
            _multipageTiffSink = null;
            _multipagePageChunks = null;
            _multipagePageInfo = null;
            _multipagePagePalette = null;
            _multipagePageBytes = 0;
            _multipagePageCount = 0;
            _multipageError = null;
        }

        /// <summary>
        /// Checks run in order: accumulator and sink present, no stored error, at least one page.
        /// Only then is the ready callback run and the file built and written. With 3 pages the
        /// counter is 3, so results report index 2.
        /// </summary>
        private void FinalizeMultipageTiff() {
            var tiff = _multipageTiff;
            var sink = _multipageTiffSink;
            if (tiff == null || sink == null) {
                NotifyMemoryTiffCompleted(Math.Max(0, _imageIndex - 1), null, _multipageError ?? "MemXfer multi-page TIFF was not initialized.");
                CleanupMultipageTiff();
                return;
            }
            if (!string.IsNullOrWhiteSpace(_multipageError)) {
                NotifyMemoryTiffCompleted(Math.Max(0, _imageIndex - 1), null, _multipageError);
                CleanupMultipageTiff();
                return;
            }
            if (tiff.PageCount == 0) {
                NotifyMemoryTiffCompleted(Math.Max(0, _imageIndex - 1), null, "MemXfer multi-page TIFF contains no pages.");
                CleanupMultipageTiff();
                return;
            }
            try {
                InvokeCallback(_callbacks.OnMemMultipageTiffReadyAsync(new MemTiffReadyDto {
                    PageCount = tiff.PageCount
                }), Task.CompletedTask);
                // A failing ready callback sets the abort flag, so this check after the callback
                // stops the write.
                if (_abort) {
                    NotifyMemoryTiffCompleted(Math.Max(0, _imageIndex - 1), null, "MemXfer multi-page TIFF was aborted before transfer.");
                    CleanupMultipageTiff();
                    return;
                }
                var bytes = tiff.Finish(out var error);
                if (bytes == null) {
                    NotifyMemoryTiffCompleted(Math.Max(0, _imageIndex - 1), null, error ?? "MemXfer multi-page TIFF assembly failed.");
                    CleanupMultipageTiff();
                    return;
                }
                // A write failure is caught below and reported. The finally block cleans up on
                // every path.
                NativePipeClientWriter.Write(sink, bytes);
                NotifyMemoryTiffCompleted(Math.Max(0, _imageIndex - 1), bytes.Length, null, tiff.PageCount);
            } catch (Exception ex) {
                NotifyMemoryTiffCompleted(Math.Max(0, _imageIndex - 1), null, "MemXfer multi-page TIFF pipe write failed: " + ex.Message);
            } finally {
                CleanupMultipageTiff();
            }
        }

        /// <summary>
        /// The state flags are sent to the client as a plain integer.
        /// </summary>
        private void OnTwainStateChanged(object? sender, Twain32.TwainStateEventArgs e) {
            InvokeCallback(_callbacks.OnTwainStateChangedAsync(new TwainStateDto {
                Flags = (int)e.TwainState
            }), Task.CompletedTask);
        }

        /// <summary>
        /// Each device value is cast to the integer type the DTO uses.
        /// </summary>
        private void OnDeviceEvent(object? sender, Twain32.DeviceEventEventArgs e) {
            InvokeCallback(_callbacks.OnDeviceEventAsync(new DeviceEventDto {
                Event = (int)e.Event,
                DeviceName = e.DeviceName,
                BatteryMinutes = (long)e.BatteryMinutes,
                BatteryPercentAge = (int)e.BatteryPercentAge,
                PowerSupply = e.PowerSupply,
                XResolution = (long)e.XResolution,
                YResolution = (long)e.YResolution,
                FlashUsed2 = (int)e.FlashUsed2,
                AutomaticCapture = (int)e.AutomaticCapture,
                TimeBeforeFirstCapture = (int)e.TimeBeforeFirstCapture,
                TimeBetweenCaptures = (int)e.TimeBetweenCaptures
            }), Task.CompletedTask);
        }

        /// <summary>
        /// Waits for the client's task and returns its result. Any exception from the callback, the
        /// wait or the result sets the abort flag, is logged and yields the fallback instead of
        /// reaching Twain32.
        /// </summary>
        private T InvokeCallback<T>(Task<T> task, T fallback) {
            try {
                RunCallback(task);
                return task.Result;
            } catch(Exception ex) {
                _abort = true;
                Trace.TraceError("Velvavel.Twain.Aux: client callback failed: " + ex);
                return fallback;
            }
        }

        /// <summary>
        /// Same handling as the generic overload, for callbacks without a result.
        /// </summary>
        private void InvokeCallback(Task task, Task completed) {
            try {
                RunCallback(task);
            } catch(Exception ex) {
                _abort = true;
                Trace.TraceError("Velvavel.Twain.Aux: client callback failed: " + ex);
            }
        }

        /// <summary>
        /// On the dispatcher's own thread it calls RunNestedUntil instead of blocking, so that
        /// thread is not stalled in a wait. Elsewhere GetAwaiter().GetResult() blocks and rethrows
        /// the task's own exception rather than an AggregateException.
        /// </summary>
        private void RunCallback(Task task) {
            if(_dispatcher.IsCurrent) {
                _dispatcher.RunNestedUntil(task);
            } else {
                task.GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// A palette failure is logged and gives null, so setup goes on without a palette.
        /// </summary>
        private ColorPaletteDto? TryGetPalette() {
            try {
                var palette = _twain.Palette.Get() ?? _twain.Palette.GetDefault();
                return palette == null ? null : new ColorPaletteDto {
                    Entries = palette.Colors.Select(color => color.ToArgb()).ToArray()
                };
            } catch(Exception ex) {
                Trace.TraceWarning("Velvavel.Twain.Aux: palette is not available: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Null items are skipped, so the result can be shorter than the count. Failed items keep a
        /// null value, byte arrays become Base64, and other values use the invariant culture, so
        /// 300.5 stays "300.5" in every locale.
        /// </summary>
        private static ExtImageInfoDto[] MapExtImageInfo(Twain32.ExtImageInfo? info) {
            if(info == null || info.Count == 0) {
                return Array.Empty<ExtImageInfoDto>();
            }
            var result = new List<ExtImageInfoDto>(info.Count);
            for(var i = 0; i < info.Count; i++) {
                var item = info[i];
                if(item == null) {
                    continue;
                }
                string? value = null;
                if(item.IsSuccess) {
                    value = item.Value switch {
                        null => null,
                        byte[] bytes => Convert.ToBase64String(bytes),
                        _ => Convert.ToString(item.Value, CultureInfo.InvariantCulture)
                    };
                }
                result.Add(new ExtImageInfoDto {
                    InfoId = (int)item.InfoId,
                    Value = value
                });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Width and length fill both name pairs. SamplesPerPixel is the length of the
        /// BitsPerSample array, so {8,8,8} gives 3 and a null array gives 0. Planar false maps to
        /// 0, any other value to 1.
        /// </summary>
        private static ImageInfoDto MapImageInfo(Twain32.ImageInfo info) {
            return new ImageInfoDto {
                Width = info.ImageWidth,
                Length = info.ImageLength,
                ImageWidth = info.ImageWidth,
                ImageLength = info.ImageLength,
                BitsPerPixel = (int)info.BitsPerPixel,
                SamplesPerPixel = info.BitsPerSample?.Length ?? 0,
                Compression = (int)info.Compression,
                PixelType = (int)info.PixelType,
                PlanarChunky = info.Planar == false ? 0 : 1,
                XResolution = info.XResolution,
                YResolution = info.YResolution
            };
        }
    }
}
