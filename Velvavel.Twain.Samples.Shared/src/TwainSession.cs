/*
 * Wraps a container-built Twain32 that opens the DSM once in InitializeAsync and caches source
 * product names. ScanSession counts and logs events around a scan. ScanService acquires
 * synchronously through the session. It opens the DSM if needed, reopens the chosen source and
 * tries each capability. It then gathers pages from transfer events into a ScanResult and attaches
 * a capability summary. Transfer handlers stay attached only for the length of one Acquire call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Velvavel.IoC;
using Velvavel.Twain;

namespace Velvavel.Twain.Samples.Shared;

/// <summary>
/// Контейнерный владелец Twain32.
/// </summary>
public sealed class TwainSession : ITwainSession, IAsyncInitializable, IAsyncDisposable {
    private readonly IAppLog _log;
    private readonly List<string> _sources = new ();

    [ServiceRequired]
    public TwainSession(IServiceContainer services, IAppSettings settings, IAppLog log) {
        this._log = log;
        this.Twain = new Twain32 {
            AppProductName = settings.AppName,
            ShowUI = true
        };
        this.Twain.Site = new ServiceSite(this.Twain, services);
    }

    /// <summary>Экземпляр TWAIN; создан и настроен контейнером.</summary>
    public Twain32 Twain { get; }

    public bool IsOpen { get; private set; }

    public IReadOnlyList<string> SourceNames => this._sources;

    public void SetParent(System.Windows.Forms.IWin32Window parent) => this.Twain.Parent = parent;

    /// <summary>
    /// Runs synchronously and returns a finished task. IsOpen is set before sources are read, so if
    /// enumeration throws, DisposeAsync still closes the DSM.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default) {
        if (!this.IsOpen) {
            this.Twain.OpenDSM();
            this.IsOpen = true;
            this.RefreshSources();
            this._log.Info($"DSM opened; sources: {this._sources.Count}");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Position i holds the product name of source i, so SourceNames lines up with the index used
    /// for SourceIndex.
    /// </summary>
    public void RefreshSources() {
        this._sources.Clear();
        for (var i = 0; i < this.Twain.SourcesCount; i++) {
            this._sources.Add(this.Twain.GetSourceProductName(i));
        }
    }

    /// <summary>
    /// Each line is read on its own through Safe, so one failing capability shows "n/a (message)"
    /// and the others still appear.
    /// </summary>
    public string GetCapabilitiesSummary() =>
        string.Join(Environment.NewLine, new[] {
            "XResolution: " + Safe(() => this.Twain.Capabilities.XResolution.GetCurrent().ToString("0.##")),
            "YResolution: " + Safe(() => this.Twain.Capabilities.YResolution.GetCurrent().ToString("0.##")),
            "PixelType: " + Safe(() => this.Twain.Capabilities.PixelType.GetCurrent().ToString()),
            "XferMech: " + Safe(() => this.Twain.Capabilities.XferMech.GetCurrent().ToString()),
            "ImageFileFormat: " + Safe(() => this.Twain.Capabilities.ImageFileFormat.GetCurrent().ToString())
        });

    /// <summary>
    /// A CloseDSM failure is only logged; Twain32 is disposed and IsOpen cleared either way.
    /// </summary>
    public ValueTask DisposeAsync() {
        try {
            if (this.IsOpen) {
                this.Twain.CloseDSM();
            }
        } catch (Exception ex) {
            this._log.Error("Unable to close TWAIN session.", ex);
        } finally {
            this.Twain.Dispose();
            this.IsOpen = false;
        }
        return default;
    }

    private static string Safe(Func<string> read) {
        try {
            return read();
        } catch (Exception ex) {
            return "n/a (" + ex.Message + ")";
        }
    }
}

/// <summary>
/// Новый инстанс внедряется в ScanService при его создании;
/// при Dispose число событий сессии попадает в лог.
/// </summary>
public sealed class ScanSession : IDisposable {
    private readonly List<string> _events = new();
    private readonly IAppLog _log;

    [ServiceRequired]
    public ScanSession(IAppLog log) => this._log = log;

    public void Touch(string message) {
        this._events.Add(message);
        this._log.Info($"[session] {message}");
    }

    public void Dispose() =>
        this._log.Info($"[session] disposed after {this._events.Count} event(s)");
}

/// <summary>
/// Сервис сканирования на Twain32. С [ProxyRequired]: приложение
/// получает прокси вместо настоящего инстанса.
/// </summary>
[ProxyRequired]
public sealed class ScanService : IScanService {
    private readonly ITwainSession _session;
    private readonly ScanSession _scanSession;
    private readonly IAppLog _log;
    private readonly IServiceContainer _services;

    [ServiceRequired]
    public ScanService(ITwainSession session, ScanSession scanSession, IAppLog log, IServiceContainer services) {
        this._session = session;
        this._scanSession = scanSession;
        this._log = log;
        this._services = services;
    }

    /// <summary>
    /// Steps run in order: open the DSM if needed, check for sources, close and reopen the chosen
    /// source, try capabilities, then acquire with handlers attached.
    /// </summary>
    public ScanResult Acquire(ScanOptions options) {
        this._scanSession.Touch("acquire started");
        var twain = this._session.Twain;
        var result = new ScanResult();
        Exception? acquireError = null;

        if (!this._session.IsOpen) {
            ((IAsyncInitializable)this._session).InitializeAsync().GetAwaiter().GetResult();
        }
        if (twain.SourcesCount == 0) {
            throw new InvalidOperationException("No TWAIN source is available.");
        }
        try {
            // Any currently open source is closed first; the error when none is open is ignored.
            twain.CloseDataSource();
        } catch { }
        twain.SourceIndex = options.SourceIndex;
        twain.OpenDataSource();
        twain.ShowUI = options.ShowUI;

        // Caps по выбору пользователя (DPI, цвет, формат, режим передачи).
        this.TrySet(() => twain.Capabilities.XResolution.Set((float)options.Dpi));
        this.TrySet(() => twain.Capabilities.YResolution.Set((float)options.Dpi));
        // A name that matches no enum member makes Enum.Parse throw inside TrySet; the throw is
        // logged and the device keeps its setting.
        this.TrySet(() => twain.Capabilities.PixelType.Set((TwPixelType)Enum.Parse(typeof(TwPixelType), options.PixelType, true)));
        this.TrySet(() => twain.Capabilities.XferMech.Set((TwSX)Enum.Parse(typeof(TwSX), options.TransferMode, true)));
        this.TrySet(() => twain.Capabilities.ImageFileFormat.Set((TwFF)Enum.Parse(typeof(TwFF), options.FileFormat, true)));

        void OnEndXfer(object? _, Twain32.EndXferEventArgs args) {
            if (args.Image is not null) {
                // Pages are added in the order transfer events arrive, each a clone of the event's
                // image.
                result.Pages.Add(ImageSaver.Clone(args.Image));
            }
        }
        void OnFileXfer(object? _, Twain32.FileXferEventArgs args) {
            try {
                result.Pages.Add(ImageSaver.LoadClone(args.ImageFileXfer.FileName));
            } catch (Exception ex) {
                acquireError = ex;
            }
        }
        void OnSetupFileXfer(object? _, Twain32.SetupFileXferEventArgs args) {
            // Files are named by local time down to milliseconds and the folder is created on
            // demand.
            var path = Path.Combine(Path.GetTempPath(), "Velvavel.Twain.Samples", "Di",
                $"scan_{DateTime.Now:yyyyMMddHHmmssfff}.tif");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            args.FileName = path;
        }
        // A later error replaces an earlier one; only the last is reported.
        void OnAcquireError(object? _, Twain32.AcquireErrorEventArgs args) => acquireError = args.Exception;

        twain.EndXfer += OnEndXfer;
        twain.FileXferEvent += OnFileXfer;
        twain.SetupFileXferEvent += OnSetupFileXfer;
        twain.AcquireError += OnAcquireError;
        try {
            // The named "memory" provider is resolved only so its type name can be logged.
            var streams = this._services.ResolveNamed<IStreamProvider>("memory");
            this._log.Info($"Scoped scan service uses '{streams.GetType().Name}' as named IStreamProvider.");
            twain.Acquire();
        } catch {
            // Collected pages are disposed before the exception is rethrown, so the caller
            // receives no partial result.
            result.Dispose();
            throw;
        } finally {
            // Handlers are removed in every case, so the next Acquire does not add pages twice or
            // capture stale errors.
            twain.EndXfer -= OnEndXfer;
            twain.FileXferEvent -= OnFileXfer;
            twain.SetupFileXferEvent -= OnSetupFileXfer;
            twain.AcquireError -= OnAcquireError;
            this._scanSession.Touch("acquire finished");
        }

        // On failure, any pages already collected are disposed and dropped with the exception.
        if (acquireError is not null) {
            result.Dispose();
            throw new InvalidOperationException("TWAIN acquire failed: " + acquireError.Message, acquireError);
        }
        // The summary is read after the transfer, from the source that is still open.
        result.Summary = this._session.GetCapabilitiesSummary();
        return result;
    }

    public string Describe() => this._session.GetCapabilitiesSummary();

    /// <summary>
    /// A capability failure is logged at Info level and never stops the scan.
    /// </summary>
    private void TrySet(Action action) {
        try {
            action();
        } catch (Exception ex) {
            this._log.Info("Capability was not applied: " + ex.Message);
        }
    }
}
