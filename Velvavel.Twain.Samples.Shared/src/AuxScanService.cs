/*
 * Drives one TWAIN host client against one chosen source. It connects lazily, opens the DSM on
 * first use, and runs every operation except cancel one at a time under a semaphore. Options
 * passed in are used as given; otherwise defaults locate the hosts folder and request TIFF
 * PackBits as the native format. SelectSourceAsync and AcquireAsync close any open source, make
 * the chosen index the default and reopen it. AcquireAsync then applies resolution and pixel type
 * and starts the transfer. Capability reads use whatever source is open at the time.
 */
using Velvavel.Twain.Aux.Client;
using Velvavel.Twain.Aux.Contracts;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Velvavel.Twain.Samples.Shared;

public sealed class AuxScanService : IAsyncDisposable {
    private readonly TwainAuxClientOptions _options;
    private readonly IAppLog _log;
    private TwainAuxClient? _client;
    private bool _dsmOpen;
    /// <summary>
    /// Guards DSM, source and transfer calls; _connectGate is kept separate because EnsureDsmAsync
    /// calls ConnectAsync while this gate is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _connectGate = new(1, 1);

    public AuxScanService(IAppLog log, TwainAuxClientOptions? options = null) {
        this._log = log;
        // The default options leave TransferDirectory at the options type's own default, which
        // AcquireAsync then passes to the host.
        this._options = options ?? new TwainAuxClientOptions {
            HostPath = TwainHostLocator.FindHostsDirectory(),
            HostExecutableName = TwainHostLocator.HostExecutableName,
            LaunchMode = HostLaunchMode.CurrentUser,
            NativeFormat = NativeImageFormat.TiffPackBits
        };
    }

    /// <summary>
    /// Throws until ConnectAsync has succeeded; the public operations reach it only through
    /// EnsureDsmAsync, which connects first.
    /// </summary>
    public TwainAuxClient Client => this._client ?? throw new InvalidOperationException("Aux client is not connected.");

    public HostInfo Info => this.Client.Info;

    /// <summary>
    /// Checks twice, like the pool: a caller that waited on the gate finds _client set and ??=
    /// skips the second connect.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default) {
        if (this._client is not null) {
            return;
        }
        await this._connectGate.WaitAsync(cancellationToken);
        try {
            this._client ??= await TwainAuxClient.ConnectAsync(this._options, cancellationToken);
            this._log.Info($"Aux host connected: {this.Info.Bitness}, features={this.Info.Features}");
        } finally {
            this._connectGate.Release();
        }
    }

    public async Task<SourceInfo[]> GetSourcesAsync(CancellationToken cancellationToken = default) {
        await this._gate.WaitAsync(cancellationToken);
        try {
            await this.EnsureDsmAsync(cancellationToken);
            return await this.Client.GetSourcesAsync(cancellationToken);
        } finally {
            this._gate.Release();
        }
    }

    /// <summary>
    /// Leaves the chosen source open, so later capability reads apply to it.
    /// </summary>
    public async Task SelectSourceAsync(int index, CancellationToken cancellationToken = default) {
        await this._gate.WaitAsync(cancellationToken);
        try {
            await this.EnsureDsmAsync(cancellationToken);
            var state = await this.Client.GetStateAsync(cancellationToken);
            if (state?.IsSourceOpen == true) {
                await this.Client.CloseDataSourceAsync(cancellationToken);
            }
            await this.Client.Host.SetDefaultSourceAsync(new() { Index = index }, cancellationToken);
            await this.Client.OpenDataSourceAsync(cancellationToken);
        } finally {
            this._gate.Release();
        }
    }

    /// <summary>
    /// Reads the current value from whatever source the host has open; it does not select or open
    /// one itself.
    /// </summary>
    public async Task<CapabilityValue> GetCapabilityAsync(string name, CancellationToken cancellationToken = default) {
        await this._gate.WaitAsync(cancellationToken);
        try {
            await this.EnsureDsmAsync(cancellationToken);
            return await this.Client.Host.GetCapabilityAsync(new() {
                Name = name,
                Operation = CapabilityOperation.GetCapabilityCurrent
            }, cancellationToken);
        } finally {
            this._gate.Release();
        }
    }

    public async Task<string> GetCapabilitiesSummaryAsync(CancellationToken cancellationToken = default) {
        await this._gate.WaitAsync(cancellationToken);
        try {
            await this.EnsureDsmAsync(cancellationToken);
            StringBuilder builder = new();
            foreach (var name in new[] { "XResolution", "YResolution", "IPixelType", "IXferMech", "ImageFileFormat" }) {
                // Each capability is read on its own. A failure adds an "n/a" line instead of
                // dropping the rest; a cancellation ends the summary.
                try {
                    var value = await this.Client.Host.GetCapabilityAsync(new() {
                        Name = name,
                        Operation = CapabilityOperation.GetCapabilityCurrent
                    }, cancellationToken);
                    builder.AppendLine($"{name}: {Format(value)}");
                } catch (Exception ex) when (ex is not OperationCanceledException) {
                    builder.AppendLine($"{name}: n/a ({ex.Message})");
                }
            }
            return builder.ToString();
        } finally {
            this._gate.Release();
        }
    }

    /// <summary>
    /// Closes any open source, selects options.SourceIndex and reopens it before setting
    /// capabilities, so the settings land on the chosen device.
    /// </summary>
    public async Task<TransferResult> AcquireAsync(ScanOptions options, CancellationToken cancellationToken = default) {
        await this._gate.WaitAsync(cancellationToken);
        try {
            await this.EnsureDsmAsync(cancellationToken);
            var state = await this.Client.GetStateAsync(cancellationToken);
            if (state?.IsSourceOpen == true) {
                await this.Client.CloseDataSourceAsync(cancellationToken);
            }
            await this.Client.Host.SetDefaultSourceAsync(new() { Index = options.SourceIndex }, cancellationToken);
            await this.Client.OpenDataSourceAsync(cancellationToken);
            // Unlike the pool, a rejected capability here throws and ends the acquire before any
            // transfer starts.
            await this.ApplyCapabilitiesAsync(options, cancellationToken);
            var request = new AcquireRequest {
                Mode = ParseTransferMode(options.TransferMode),
                ShowUI = options.ShowUI,
                DisableAfterAcquire = true,
                Transfer = new() {
                    NativeFormat = this._options.NativeFormat,
                    TransferDirectory = this._options.TransferDirectory,
                    TiffCompression = options.TiffCompression,
                    DeleteAfterTransfer = false
                }
            };
            await this.Client.AcquireAsync(request, cancellationToken);
            // The fallback result still records the requested mode and native format alongside the
            // error.
            return this.Client.LastTransfer ?? new TransferResult {
                Mode = request.Mode,
                Format = request.Transfer.NativeFormat,
                Error = "The host did not return a transfer result."
            };
        } finally {
            this._gate.Release();
        }
    }

    /// <summary>
    /// Takes no gate, so it can reach the host while AcquireAsync is waiting; before a connection
    /// it does nothing.
    /// </summary>
    public async Task CancelAsync(CancellationToken cancellationToken = default) {
        if (this._client is not null) {
            await this._client.CancelAcquireAsync(cancellationToken);
        }
    }

    /// <summary>
    /// A failing CloseDsmAsync is ignored so the client is still disposed and cleared.
    /// </summary>
    public async ValueTask DisposeAsync() {
        if (this._client is not null) {
            try {
                if (this._dsmOpen) {
                    await this._client.CloseDsmAsync();
                }
            } catch { }
            await this._client.DisposeAsync();
            this._client = null;
        }
        this._gate.Dispose();
    }

    /// <summary>
    /// Connects before opening the DSM. ConnectAsync uses _connectGate, not _gate, because
    /// SemaphoreSlim is not reentrant and the caller already holds _gate.
    /// </summary>
    private async Task EnsureDsmAsync(CancellationToken cancellationToken) {
        await this.ConnectAsync(cancellationToken);
        if (this._dsmOpen) {
            return;
        }
        await this.Client.OpenDsmAsync(cancellationToken);
        this._dsmOpen = true;
    }

    /// <summary>
    /// Sends both resolutions as the rounded DPI, e.g. 299.6 becomes 300, then the pixel type as
    /// its name string.
    /// </summary>
    private async Task ApplyCapabilitiesAsync(ScanOptions options, CancellationToken cancellationToken) {
        await this.SetCapabilityAsync("XResolution", new CapabilityValue {
            Kind = CapabilityValueKind.Integer,
            IntValue = (long)Math.Round(options.Dpi)
        }, cancellationToken);
        await this.SetCapabilityAsync("YResolution", new CapabilityValue {
            Kind = CapabilityValueKind.Integer,
            IntValue = (long)Math.Round(options.Dpi)
        }, cancellationToken);
        await this.SetCapabilityAsync("IPixelType", new CapabilityValue {
            Kind = CapabilityValueKind.Enum,
            StringValue = options.PixelType
        }, cancellationToken);
    }

    private Task SetCapabilityAsync(string name, CapabilityValue value, CancellationToken cancellationToken) =>
        this.Client.Host.SetCapabilityAsync(new() {
            Name = name,
            Operation = CapabilityOperation.SetCapability,
            Value = value
        }, cancellationToken);

    /// <summary>
    /// Case-insensitive; a name that matches no member gives Memory.
    /// </summary>
    private static TransferMode ParseTransferMode(string mode) =>
        Enum.TryParse(mode, true, out TransferMode parsed) ? parsed : TransferMode.Memory;

    /// <summary>
    /// For example, a range of 75 to 600, step 1, current 72.5 prints "range 75..600 step 1 current
    /// 72.5". Range or IntArray with no payload falls to the last arm and prints the kind name.
    /// Enum prefers the string, then the integer.
    /// </summary>
    private static string Format(CapabilityValue value) => value.Kind switch {
        CapabilityValueKind.Range when value.Range is not null => $"range {value.Range.Minimum:0.##}..{value.Range.Maximum:0.##} step {value.Range.Step:0.##} current {value.Range.Current:0.##}",
        CapabilityValueKind.IntArray when value.ArrayValues is not null => string.Join(", ", value.ArrayValues),
        CapabilityValueKind.Float => value.FloatValue?.ToString("0.##") ?? string.Empty,
        CapabilityValueKind.Integer => value.IntValue?.ToString() ?? string.Empty,
        CapabilityValueKind.Enum => value.StringValue ?? value.IntValue?.ToString() ?? string.Empty,
        CapabilityValueKind.Text => value.StringValue ?? string.Empty,
        CapabilityValueKind.Bool => value.BoolValue?.ToString() ?? string.Empty,
        _ => value.Kind.ToString()
    };
}
