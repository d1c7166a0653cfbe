/*
 * Wraps one TwainX instance so that every TWAIN operation runs on a SessionThread. Each public
 * async method posts a private Core method, which first makes sure the data source manager is
 * open. The source-specific ones then open the chosen source, use it and close it in a finally
 * block. _dsmOpen and _sourceOpen follow what the Core methods opened and closed, even when
 * closing fails. Acquisition attaches temporary event handlers that collect pages into a
 * ScanResult and signal completion, while the session thread pumps messages and watches for
 * cancellation or timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Velvavel.TwainX.Samples.Core;

/// <summary>
/// Owns <see cref="TwainX"/> on a dedicated STA thread. TWAIN UI (TWUI), DSM
/// callbacks and COM interactions must never run on a thread-pool thread.
/// </summary>
public sealed partial class TwainSessionHost : IDisposable
{
    /// <summary>
    /// Bit mask tested against the TWAIN state number. States 4 to 7 all have this bit set, so a
    /// zero result means the session fell below state 4.
    /// </summary>
    private const int DsEnabledState = 4;

    private readonly SessionThread _thread;
    private readonly IServiceProvider? _services;
    private readonly IAppLog _log;
    /// <summary>
    /// Created and disposed only on the session thread, and set to null after disposal.
    /// </summary>
    private TwainX? _twain;
    /// <summary>
    /// Volatile because IsOpen reads it from caller threads while the session thread writes it.
    /// </summary>
    private volatile bool _dsmOpen;
    private bool _sourceOpen;
    /// <summary>
    /// Path of the manager that is currently open; it is reused when a later call passes no path.
    /// </summary>
    private string? _dsmPath;
    private volatile bool _disposed;

    public TwainSessionHost(IServiceProvider? services = null, IAppLog? log = null)
    {
        _services = services;
        _log = log ?? NullAppLog.Instance;
        _thread = new SessionThread("Velvavel.TwainX STA");
        // Blocks the constructing thread until TwainX is created on the session thread, and
        // rethrows any error raised there.
        _thread.InvokeAsync(() =>
        {
            _twain = new TwainX { AppProductName = "Velvavel.TwainX.Samples" };
            // Without a provider no site is set; with one, the component resolves services through
            // ServiceSite.
            if (_services is not null)
                _twain.Site = new ServiceSite(_twain, _services);
            return true;
        }).GetAwaiter().GetResult();
    }

    public bool IsOpen => _dsmOpen;

    /// <summary>
    /// Tokens on these methods are only checked before the work is queued; AcquireAsync also passes
    /// its token into the wait loop.
    /// </summary>
    public Task OpenAsync(string? dsmPath = null, CancellationToken cancellationToken = default) =>
        _thread.InvokeAsync(() => EnsureDsmCore(dsmPath), cancellationToken);

    public Task<IReadOnlyList<SourceInfo>> GetSourcesAsync(CancellationToken cancellationToken = default) =>
        _thread.InvokeAsync(() => GetSourcesCore(), cancellationToken);

    public Task<CapabilityChoices> GetChoicesAsync(int sourceIndex, CancellationToken cancellationToken = default) =>
        _thread.InvokeAsync(() => GetChoicesCore(sourceIndex), cancellationToken);

    public Task<string> GetCapabilitiesSummaryAsync(int sourceIndex, CancellationToken cancellationToken = default) =>
        _thread.InvokeAsync(() => GetCapabilitiesSummaryCore(sourceIndex), cancellationToken);

    public Task<ScanResult> AcquireAsync(
        ScanRequest request,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        _thread.InvokeAsync(() => AcquireCore(request, progress, cancellationToken), cancellationToken);

    /// <summary>
    /// Runs DisposeCore on the session thread and logs a failure instead of throwing it. The thread
    /// is always stopped afterward, and a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try
        {
            // Close can already run on this same STA thread; synchronously
            // waiting for the queue there would deadlock.
            if (_thread.IsCurrentThread)
            {
                DisposeCore();
            }
            else
            {
                _thread.InvokeAsync(() =>
                {
                    DisposeCore();
                    return true;
                }).GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            _log.Error("Unable to dispose TWAIN session.", ex);
        }
        finally
        {
            _thread.Dispose();
        }
    }

    /// <summary>
    /// Disposes TwainX even when closing throws, then clears both flags so no later code assumes an
    /// open manager or source.
    /// </summary>
    private void DisposeCore()
    {
        try
        {
            _twain?.CloseDSM();
        }
        catch (Exception ex)
        {
            _log.Error("Unable to close DSM.", ex);
        }
        finally
        {
            _twain?.Dispose();
            _twain = null;
            _dsmOpen = false;
            _sourceOpen = false;
        }
    }

    /// <summary>
    /// Reopens the manager only when the effective path changes. For example, after opening
    /// "a.dll", a null path reuses "a.dll" and returns early. "A.DLL" matches ignoring case and
    /// also returns, while "b.dll" closes the manager and reopens it.
    /// </summary>
    private void EnsureDsmCore(string? dsmPath)
    {
        ThrowIfDisposed();
        var path = dsmPath ?? _dsmPath;
        if (_dsmOpen && !string.Equals(path, _dsmPath, StringComparison.OrdinalIgnoreCase))
            CloseDsmCore();
        if (_dsmOpen)
            return;
        var twain = _twain!;
        twain.DsmPath = path;
        if (!twain.OpenDSM())
            throw new InvalidOperationException("Unable to open the TWAIN DSM.");
        // The flag and path are recorded only after OpenDSM succeeds, so a failed open leaves the
        // host closed and the next call tries again.
        _dsmOpen = true;
        _dsmPath = path;
    }

    /// <summary>
    /// The finally keeps both flags false even when CloseDSM throws, which then propagates. Closing
    /// the manager also means no source is open.
    /// </summary>
    private void CloseDsmCore()
    {
        if (!_dsmOpen)
            return;
        try
        {
            _twain?.CloseDSM();
        }
        finally
        {
            _dsmOpen = false;
            _sourceOpen = false;
        }
    }

    /// <summary>
    /// Builds one SourceInfo per manager index. When a source's identity cannot be read, a
    /// placeholder holding only the product name takes that index's place and the failure is
    /// logged.
    /// </summary>
    private IReadOnlyList<SourceInfo> GetSourcesCore()
    {
        EnsureDsmCore(null);
        var twain = _twain!;
        var result = new List<SourceInfo>(twain.SourcesCount);
        for (var index = 0; index < twain.SourcesCount; index++)
        {
            try
            {
                var identity = twain.GetSourceIdentity(index);
                result.Add(new SourceInfo(
                    index,
                    identity.Name,
                    identity.Manufacturer,
                    identity.Family,
                    identity.Version,
                    identity.ProtocolVersion,
                    twain.GetIsSourceTwain2Compatible(index)));
            }
            catch (Exception ex)
            {
                result.Add(new SourceInfo(index, twain.GetSourceProductName(index), string.Empty, string.Empty, null, null, false));
                _log.Error($"Unable to read source #{index} identity.", ex);
            }
        }
        return result;
    }

    /// <summary>
    /// Opens the requested source only long enough to read the value lists of four capabilities. A
    /// source left open earlier is closed first, and the finally closes this one. A capability that
    /// cannot be read yields an empty list instead of failing the call.
    /// </summary>
    private CapabilityChoices GetChoicesCore(int sourceIndex)
    {
        EnsureDsmCore(null);
        var twain = _twain!;
        var wasOpen = _sourceOpen;
        if (wasOpen)
            CloseSourceCore();
        try
        {
            twain.SourceIndex = sourceIndex;
            twain.OpenDataSource();
            _sourceOpen = true;

            // Resolutions keep at most two decimals in the current culture, e.g. 300 becomes "300"
            // and 150.456 becomes "150.46".
            var resolutions = ReadEnumeration(() => twain.Capabilities.XResolution.Get(), value => Convert.ToSingle(value).ToString("0.##"));
            var pixelTypes = ReadEnumeration(() => twain.Capabilities.PixelType.Get(), value => value.ToString() ?? string.Empty);
            var transferModes = ReadEnumeration(() => twain.Capabilities.XferMech.Get(), value => value.ToString() ?? string.Empty);
            var fileFormats = ReadEnumeration(() => twain.Capabilities.ImageFileFormat.Get(), value => value.ToString() ?? string.Empty);
            return new CapabilityChoices(resolutions, pixelTypes, transferModes, fileFormats);
        }
        finally
        {
            CloseSourceCore();
        }
    }

    /// <summary>
    /// Uses the same open-read-close pattern as GetChoicesCore, but returns the text of current
    /// values.
    /// </summary>
    private string GetCapabilitiesSummaryCore(int sourceIndex)
    {
        EnsureDsmCore(null);
        var twain = _twain!;
        var wasOpen = _sourceOpen;
        if (wasOpen)
            CloseSourceCore();
        try
        {
            twain.SourceIndex = sourceIndex;
            twain.OpenDataSource();
            _sourceOpen = true;
            return ReadCapabilitiesSummaryCore();
        }
        finally
        {
            CloseSourceCore();
        }
    }

    /// <summary>
    /// Opens the requested source, applies capabilities, attaches the handlers and starts Acquire.
    /// It then loops on the session thread until a handler sets completed, the token is cancelled
    /// or the timeout passes. After detaching the handlers it reads the summary while the source is
    /// still open, then closes the source before deciding the outcome.
    /// </summary>
    private ScanResult AcquireCore(ScanRequest request, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        EnsureDsmCore(request.DsmPath);
        var twain = _twain!;
        // Fails before any source is opened when the manager lists no sources.
        if (twain.SourcesCount == 0)
            throw new InvalidOperationException("No TWAIN data source is available.");

        var stopwatch = Stopwatch.StartNew();
        var result = new ScanResult();
        // Set by any handler that decides the scan is over; the wait loop polls it.
        var completed = new ManualResetEventSlim(false);
        var pageNumber = 0;
        var cancelled = false;
        var timedOut = false;
        Exception? error = null;
        TwainX.ImageInfo? currentImageInfo = null;
        IReadOnlyDictionary<string, string>? currentExtendedInfo = null;
        DibMemoryAssembler? memoryAssembler = null;
        MemoryStream? memoryFileBuffer = null;
        string? requestedFilePath = null;
        // Filled by ApplyCapabilitiesCore with the negotiated transfer mode and file format,
        // before any handler is attached; the handlers use them to choose buffers and extensions.
        TwSX actualMode = default;
        TwFF actualFormat = default;

        // An empty buffer is ignored and uses no page number. Otherwise the page is numbered,
        // added and reported, and reaching MaxImages signals completion: with MaxImages 2, the
        // second saved page sets completed.
        void SavePage(byte[] data, string extension, TwainX.ImageInfo? info, IReadOnlyDictionary<string, string>? extended)
        {
            if (data.Length == 0)
                return;
            var page = new ScanPage(++pageNumber, data, extension, info, extended);
            result.Add(page);
            progress?.Report(new ScanProgress(pageNumber, $"Page {pageNumber}: {data.Length} bytes", info));
            if (request.MaxImages is { } max && pageNumber >= max)
                completed.Set();
        }

        EventHandler<TwainX.XferDoneEventArgs> xferDone = (_, args) =>
        {
            try
            {
                // Image and extended info are kept for whichever save step uses them next. A
                // failure here is recorded, but the flush below still runs.
                currentImageInfo = args.GetImageInfo();
                currentExtendedInfo = ReadExtendedInfo(twain, args);
            }
            catch (Exception ex)
            {
                // error ??= keeps only the first failure across all handlers; later ones are
                // dropped.
                error ??= ex;
            }

            try
            {
                // Memory transfers are flushed here. Buffered strips become a .bmp, and raw
                // memory-file bytes take the extension of the negotiated file format.
                if (memoryAssembler is not null)
                {
                    SavePage(memoryAssembler.ToBmp(), ".bmp", currentImageInfo, currentExtendedInfo);
                    // Clearing the assembler after saving keeps a later XferDone from saving the
                    // same page twice.
                    memoryAssembler = null;
                }
                else if (memoryFileBuffer is not null)
                {
                    SavePage(memoryFileBuffer.ToArray(), ImageSaver.ExtensionFor(actualFormat), currentImageInfo, currentExtendedInfo);
                    memoryFileBuffer.Dispose();
                    memoryFileBuffer = null;
                }
            }
            catch (Exception ex)
            {
                error ??= ex;
                // A failed save ends the wait loop at once.
                completed.Set();
            }
        };
        EventHandler<TwainX.EndXferEventArgs> endXfer = (_, args) =>
        {
            try
            {
                using var stream = new MemoryStream();
                // Copies the transfer stream into bytes; the extension depends on both the
                // negotiated mode and the format.
                args.Stream.CopyTo(stream);
                SavePage(stream.ToArray(), ImageSaver.GetExtension(actualMode, actualFormat), currentImageInfo, currentExtendedInfo);
            }
            catch (Exception ex)
            {
                error ??= ex;
                completed.Set();
            }
        };
        EventHandler<TwainX.SetupMemXferEventArgs> setupMemXfer = (_, args) =>
        {
            currentImageInfo = args.ImageInfo;
            // Memory-file mode collects raw file bytes. Any other memory transfer collects strips
            // for assembly into a bitmap, with a palette when the image uses one.
            if (actualMode == TwSX.TWSX_MEMFILE)
            {
                memoryFileBuffer = new MemoryStream();
                memoryAssembler = null;
            }
            else
            {
                memoryAssembler = new DibMemoryAssembler(args.ImageInfo, TryGetPalette(twain, args.ImageInfo));
                memoryFileBuffer = null;
            }
        };
        EventHandler<TwainX.MemXferEventArgs> memXfer = (_, args) =>
        {
            try
            {
                // Each chunk goes to whichever buffer setup created; if neither exists, the chunk
                // is ignored.
                if (memoryFileBuffer is not null)
                {
                    var data = args.ImageMemXfer.ImageData;
                    memoryFileBuffer.Write(data, 0, data.Length);
                }
                else
                {
                    memoryAssembler?.Add(args.ImageMemXfer);
                }
            }
            catch (Exception ex)
            {
                error ??= ex;
                completed.Set();
            }
        };
        EventHandler<TwainX.SetupFileXferEventArgs> setupFileXfer = (_, args) =>
        {
            var extension = ImageSaver.ExtensionFor(actualFormat);
            var directory = Path.Combine(Path.GetTempPath(), "Velvavel.TwainX.Samples", "FileXfer");
            Directory.CreateDirectory(directory);
            // Names the file by local time and by the page number it will become, e.g. before any
            // page is saved the suffix is _001 followed by the format's extension.
            requestedFilePath = Path.Combine(directory, $"scan_{DateTime.Now:yyyyMMddHHmmssfff}_{pageNumber + 1:000}{extension}");
            args.FileName = requestedFilePath;
        };
        EventHandler<TwainX.FileXferEventArgs> fileXfer = (_, args) =>
        {
            try
            {
                // Reads from the path the transfer reports, while the cleanup below deletes the
                // path requested during setup.
                var bytes = File.ReadAllBytes(args.ImageFileXfer.FileName);
                SavePage(bytes, ImageSaver.ExtensionFor(args.ImageFileXfer.Format), currentImageInfo, currentExtendedInfo);
            }
            catch (Exception ex)
            {
                error ??= ex;
                completed.Set();
            }
            finally
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(requestedFilePath) && File.Exists(requestedFilePath))
                        File.Delete(requestedFilePath);
                }
                catch
                {
                    // Temporary TWAIN file cleanup is best-effort.
                }
            }
        };
        EventHandler? acquireCompleted = (_, _) =>
        {
            // Single-page requests finish on the first completed acquire. Multi-page requests
            // finish here only once MaxImages pages exist; otherwise they end through a state drop
            // or an error.
            if (!request.MultiPage || request.MaxImages is { } max && pageNumber >= max)
                completed.Set();
        };
        EventHandler<TwainX.TwainStateEventArgs> stateChanged = (_, args) =>
        {
            // Once a page was saved, falling below state 4 ends the wait. For example, state 3
            // gives 3 & 4 = 0 and completes, while state 5 gives 4 and does not.
            if (pageNumber > 0 && ((int)args.TwainState & DsEnabledState) == 0)
                completed.Set();
        };
        EventHandler<TwainX.AcquireErrorEventArgs> acquireError = (_, args) =>
        {
            error ??= args.Exception;
            completed.Set();
        };

        // Closes any source left open before reopening one by index.
        if (_sourceOpen)
            CloseSourceCore();
        try
        {
            twain.SourceIndex = request.SourceIndex;
            twain.OpenDataSource();
            _sourceOpen = true;
            twain.ShowUI = request.ShowUI;
            twain.ModalUI = request.ModalUI;
            // DisableAfterAcquire is set only for single-page requests.
            twain.DisableAfterAcquire = !request.MultiPage;
            ApplyCapabilitiesCore(request, out actualMode, out actualFormat);
            result.TransferMode = actualMode.ToString();

            // Handlers are attached after capabilities are applied, so actualMode and actualFormat
            // are final whenever any of them runs.
            twain.XferDone += xferDone;
            twain.EndXfer += endXfer;
            twain.SetupMemXferEvent += setupMemXfer;
            twain.MemXferEvent += memXfer;
            twain.SetupFileXferEvent += setupFileXfer;
            twain.FileXferEvent += fileXfer;
            twain.AcquireCompleted += acquireCompleted;
            twain.TwainStateChanged += stateChanged;
            twain.AcquireError += acquireError;
            try
            {
                twain.Acquire();
                // The deadline starts after Acquire returns, so time spent inside Acquire does not
                // count toward Timeout.
                var deadline = DateTime.UtcNow + request.Timeout;
                while (!completed.IsSet)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        cancelled = true;
                        break;
                    }
                    if (DateTime.UtcNow >= deadline)
                    {
                        timedOut = true;
                        break;
                    }
                    // Pumping dispatches this thread's window messages, including TWAIN UI. The 10
                    // ms wait limits how late cancellation or the deadline is noticed.
                    _thread.PumpMessages();
                    completed.Wait(10);
                }
            }
            catch (Exception ex)
            {
                error ??= ex;
            }
            finally
            {
                // Detaching in every case keeps a later acquire on the same TwainX from invoking
                // these closures.
                twain.XferDone -= xferDone;
                twain.EndXfer -= endXfer;
                twain.SetupMemXferEvent -= setupMemXfer;
                twain.MemXferEvent -= memXfer;
                twain.SetupFileXferEvent -= setupFileXfer;
                twain.FileXferEvent -= fileXfer;
                twain.AcquireCompleted -= acquireCompleted;
                twain.TwainStateChanged -= stateChanged;
                twain.AcquireError -= acquireError;
                // Disposes a memory-file buffer left over from a page that was never flushed.
                memoryFileBuffer?.Dispose();
            }
            // Read while the source is still open, before the outer finally closes it; this is
            // skipped if opening or applying capabilities threw.
            result.Summary = ReadCapabilitiesSummaryCore();
            result.Duration = stopwatch.Elapsed;
        }
        finally
        {
            CloseSourceCore();
            completed.Dispose();
        }

        // Checked only after the source is closed, so every exit releases it first. Cancellation
        // wins over timeout, and both win over a recorded error.
        if (cancelled)
            throw new OperationCanceledException(cancellationToken);
        if (timedOut)
            throw new TimeoutException($"TWAIN acquire did not finish within {request.Timeout}.");
        if (error is not null)
            throw new InvalidOperationException("TWAIN acquire failed: " + error.Message, error);
        return result;
    }

    /// <summary>
    /// Each line reads one current value. A failing read becomes "n/a (message)" instead of
    /// stopping the summary, and TrimEnd removes the last newline.
    /// </summary>
    private string ReadCapabilitiesSummaryCore()
    {
        var twain = _twain!;
        var builder = new StringBuilder();
        Append(builder, "XResolution", () => twain.Capabilities.XResolution.GetCurrent().ToString("0.##"));
        Append(builder, "YResolution", () => twain.Capabilities.YResolution.GetCurrent().ToString("0.##"));
        Append(builder, "PixelType", () => twain.Capabilities.PixelType.GetCurrent().ToString());
        Append(builder, "XferMech", () => twain.Capabilities.XferMech.GetCurrent().ToString());
        Append(builder, "ImageFileFormat", () => twain.Capabilities.ImageFileFormat.GetCurrent().ToString());
        Append(builder, "ExtImageInfo", () => twain.Capabilities.ExtImageInfo.IsSupported().ToString());
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns an empty map when the source reports no ExtImageInfo support. Otherwise each of
    /// three items maps to its value, "not supported" or "not available". An exception adds an
    /// "ExtImageInfo" entry with its message, next to any items already read.
    /// </summary>
    private IReadOnlyDictionary<string, string> ReadExtendedInfo(TwainX twain, TwainX.XferDoneEventArgs args)
    {
        var result = new Dictionary<string, string>();
        try
        {
            if (twain.Capabilities.ExtImageInfo.IsSupported() == 0)
                return result;
            var items = new[] { TwEI.TWEI_PAGENUMBER, TwEI.TWEI_PAPERCOUNT, TwEI.TWEI_DOCUMENTNUMBER };
            TwainX.ExtImageInfo info = args.GetExtImageInfo(items);
            foreach (var item in items)
            {
                var value = info[item];
                result[item.ToString()] = value.IsSuccess
                    ? Convert.ToString(value.Value) ?? string.Empty
                    : value.IsNotSupported ? "not supported" : "not available";
            }
        }
        catch (Exception ex)
        {
            result["ExtImageInfo"] = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Only palette images get a palette; other pixel types, or a failed read, give null.
    /// </summary>
    private Color[]? TryGetPalette(TwainX twain, TwainX.ImageInfo info)
    {
        if (info.PixelType != TwPixelType.TWPT_PALETTE)
            return null;
        try
        {
            return twain.Palette.Get().Colors;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// If CloseDataSource reports failure or throws, the whole manager is closed too, so the next
    /// EnsureDsmCore opens it again. The source flag is cleared in every case.
    /// </summary>
    private void CloseSourceCore()
    {
        if (!_sourceOpen)
            return;
        try
        {
            if (_twain is not null && !_twain.CloseDataSource())
                CloseDsmCore();
        }
        catch (Exception ex)
        {
            _log.Error("Unable to close data source.", ex);
            CloseDsmCore();
        }
        finally
        {
            _sourceOpen = false;
        }
    }

    /// <summary>
    /// Calls set only when supported returns true. An unsupported capability, and any exception
    /// from either delegate, is logged at info level and swallowed, so one capability cannot stop
    /// the others.
    /// </summary>
    private void TrySet(Func<bool> supported, Action set, string name)
    {
        try
        {
            if (supported())
                set();
            else
                _log.Info($"Capability '{name}' does not support Set; skipped.");
        }
        catch (Exception ex)
        {
            _log.Info($"Capability '{name}' was not applied: {ex.Message}");
        }
    }

    /// <summary>
    /// Formats every entry of the enumeration. Any failure, including one inside format, yields an
    /// empty list rather than a partial one.
    /// </summary>
    private static IReadOnlyList<string> ReadEnumeration(Func<TwainX.Enumeration> read, Func<object, string> format)
    {
        try
        {
            var enumeration = read();
            var result = new List<string>(enumeration.Count);
            for (var index = 0; index < enumeration.Count; index++)
                result.Add(format(enumeration[index]!));
            return result;
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static void Append(StringBuilder builder, string name, Func<string> read)
    {
        try
        {
            builder.AppendLine(name + ": " + read());
        }
        catch (Exception ex)
        {
            builder.AppendLine(name + ": n/a (" + ex.Message + ")");
        }
    }

    /// <summary>
    /// Checked in EnsureDsmCore, which every operation's Core method calls first.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(TwainSessionHost));
    }
}
