/*
 * Connects a TwainAuxClient for each host architecture the locator reports and keeps the ones that
 * connect. It then sends source listing, acquisition and capability reads to the host that listed
 * each source. ConnectAsync must run first; until it does, the host list is empty and
 * GetSourcesAsync returns an empty array. Each AuxSourceItem links a source to its
 * AuxHostPoolEntry. That entry runs its client calls one at a time under its own semaphore and
 * opens the DSM on first use. A failing host is logged and skipped, so the other hosts stay
 * usable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Velvavel.Twain.Aux.Client;
using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Samples.Shared;

public sealed class AuxHostPool : IAsyncDisposable {
    private readonly IAppLog _log;
    /// <summary>
    /// Becomes true only once at least one host has connected; until then ConnectAsync retries
    /// every architecture.
    /// </summary>
    private bool _connected;
    private readonly List<AuxHostPoolEntry> _hosts = new();
    private readonly SemaphoreSlim _connectGate = new(1, 1);

    public AuxHostPool(IAppLog log) => this._log = log;

    public IReadOnlyList<AuxHostPoolEntry> Hosts => this._hosts;

    /// <summary>
    /// Checks twice: the first check skips the gate once connected, and the second, under the gate,
    /// stops a caller that waited while another connected from connecting again.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default) {
        if (this._connected) {
            return;
        }
        await this._connectGate.WaitAsync(cancellationToken);
        try {
            if (this._connected) {
                return;
            }
            // Each architecture gets its own transfer folder, for example
            // Temp/Velvavel.Twain.Samples/Aux/<architecture>. This keeps the files of different
            // hosts apart.
            foreach (var architecture in TwainHostLocator.GetAvailableArchitectures()) {
                try {
                    var client = await TwainAuxClient.ConnectAsync(new() {
                        HostPath = TwainHostLocator.GetHostPath(architecture),
                        HostExecutableName = TwainHostLocator.HostExecutableName,
                        LaunchMode = HostLaunchMode.CurrentUser,
                        NativeFormat = NativeImageFormat.TiffPackBits,
                        TransferDirectory = Path.Combine(Path.GetTempPath(), "Velvavel.Twain.Samples", "Aux", architecture)
                    }, cancellationToken);
                    this._hosts.Add(new(architecture, client));
                    this._log.Info($"Aux {architecture} host connected: {client.Info.Bitness}");
                } catch (Exception ex) {
                    this._log.Error($"Aux {architecture} host is unavailable.", ex);
                }
            }
            // Reaching here with no hosts leaves _connected false, so the exception is thrown and
            // a later call starts over.
            if (this._hosts.Count == 0) {
                throw new InvalidOperationException("No Aux host could be connected. Run build\\build-hosts.ps1.");
            }
            this._connected = true;
        } finally {
            this._connectGate.Release();
        }
    }

    /// <summary>
    /// Sources come in host connection order. Any exception from a host, cancellation included, is
    /// logged and that host's sources are left out, so the array can be partial or empty.
    /// </summary>
    public async Task<AuxSourceItem[]> GetSourcesAsync(CancellationToken cancellationToken = default) {
        List<AuxSourceItem> result = new();
        foreach (var host in this._hosts) {
            try {
                foreach (var source in await host.GetSourcesAsync(cancellationToken)) {
                    result.Add(new(host, source));
                }
            } catch (Exception ex) {
                this._log.Error($"Unable to enumerate sources on {host.Architecture} host.", ex);
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Runs on whichever host the item was listed on, taken from the item itself.
    /// </summary>
    public Task<TransferResult> AcquireAsync(AuxSourceItem item, ScanOptions options, CancellationToken cancellationToken = default) =>
        item.Host.AcquireAsync(item, options, cancellationToken);

    public Task<string> GetCapabilitiesSummaryAsync(AuxSourceItem item, CancellationToken cancellationToken = default) =>
        item.Host.GetCapabilitiesSummaryAsync(item, cancellationToken);

    /// <summary>
    /// Sends a cancel to every host, because the pool does not record which one is acquiring. It
    /// does not take an entry's gate, so it can reach a host while an acquire there holds that
    /// gate.
    /// </summary>
    public async Task CancelAsync(CancellationToken cancellationToken = default) {
        foreach (var host in this._hosts) {
            try {
                await host.Client.CancelAcquireAsync(cancellationToken);
            } catch { }
        }
    }

    /// <summary>
    /// Each entry closes its own DSM and client; the list is then emptied.
    /// </summary>
    public async ValueTask DisposeAsync() {
        foreach (var host in this._hosts) {
            await host.DisposeAsync();
        }
        this._hosts.Clear();
    }
}

public sealed class AuxSourceItem(AuxHostPoolEntry host, SourceInfo source) {
    public AuxHostPoolEntry Host { get; } = host;
    public SourceInfo Source { get; } = source;
    /// <summary>
    /// Product name followed by the architecture in brackets, e.g. "Name [arch]", so the same
    /// device seen through two hosts shows up twice, told apart.
    /// </summary>
    public string DisplayName => $"{this.Source.ProductName} [{this.Host.Architecture}]";
}

/// <summary>
/// Owns one client. _gate puts the list, acquire and summary calls in a queue, so only one request
/// is in flight on this host at a time.
/// </summary>
public sealed class AuxHostPoolEntry(string architecture, TwainAuxClient client) : IAsyncDisposable {
    public string Architecture { get; } = architecture;
    public TwainAuxClient Client { get; } = client;
    public HostInfo Info => this.Client.Info;
    /// <summary>
    /// Set only after OpenDsmAsync succeeds; read and written under _gate, apart from DisposeAsync.
    /// </summary>
    private bool _dsmOpen;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<SourceInfo[]> GetSourcesAsync(CancellationToken cancellationToken) {
        await this._gate.WaitAsync(cancellationToken);
        try {
            await this.EnsureDsmAsync(cancellationToken);
            return await this.Client.GetSourcesAsync(cancellationToken);
        } finally {
            this._gate.Release();
        }
    }

    /// <summary>
    /// Order matters: the DSM must be open, any open source is closed, the item's index becomes the
    /// default source and is opened. Only then are resolution and pixel type tried and the acquire
    /// started.
    /// </summary>
    public async Task<TransferResult> AcquireAsync(AuxSourceItem item, ScanOptions options, CancellationToken cancellationToken) {
        await this._gate.WaitAsync(cancellationToken);
        try {
            await this.EnsureDsmAsync(cancellationToken);
            var state = await this.Client.GetStateAsync(cancellationToken);
            if (state?.IsSourceOpen == true) {
                await this.Client.CloseDataSourceAsync(cancellationToken);
            }
            await this.Client.Host.SetDefaultSourceAsync(new() { Index = item.Source.Index }, cancellationToken);
            await this.Client.OpenDataSourceAsync(cancellationToken);
            // The same DPI goes to both axes; a rejected value is ignored and the acquire goes
            // ahead.
            await TrySetResolutionAsync("XResolution", options.Dpi, cancellationToken);
            await TrySetResolutionAsync("YResolution", options.Dpi, cancellationToken);
            await TrySetPixelTypeAsync(options.PixelType, cancellationToken);
            await this.Client.AcquireAsync(new() {
                Mode = Enum.TryParse(options.TransferMode, true, out TransferMode mode) ? mode : TransferMode.Memory,
                ShowUI = options.ShowUI,
                DisableAfterAcquire = true,
                Transfer = new() {
                    NativeFormat = NativeImageFormat.TiffPackBits,
                    TransferDirectory = Path.Combine(Path.GetTempPath(), "Velvavel.Twain.Samples", "Aux", this.Architecture),
                    TiffCompression = options.TiffCompression,
                    DeleteAfterTransfer = false
                }
            }, cancellationToken);
            // When the client recorded no transfer, a result carrying only an error message is
            // returned instead of null.
            return this.Client.LastTransfer ?? new TransferResult { Error = "No transfer result." };
        } finally {
            this._gate.Release();
        }
    }

    public async Task<string> GetCapabilitiesSummaryAsync(AuxSourceItem item, CancellationToken cancellationToken) {
        await this._gate.WaitAsync(cancellationToken);
        try {
            await this.EnsureDsmAsync(cancellationToken);
            var state = await this.Client.GetStateAsync(cancellationToken);
            // Any open source is closed so that the item's source is the one read.
            if (state?.IsSourceOpen == true) {
                await this.Client.CloseDataSourceAsync(cancellationToken);
            }
            await this.Client.Host.SetDefaultSourceAsync(new() { Index = item.Source.Index }, cancellationToken);
            await this.Client.OpenDataSourceAsync(cancellationToken);
            StringBuilder builder = new();
            // Only the kind of each value is written, e.g. "XResolution: <Kind>", not the value
            // itself.
            foreach (var name in new[] { "XResolution", "YResolution", "IPixelType", "IXferMech", "ImageFileFormat" }) {
                try {
                    var value = await this.Client.Host.GetCapabilityAsync(new() { Name = name }, cancellationToken);
                    builder.AppendLine($"{name}: {value.Kind}");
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
    /// Rounds with Math.Round's default to-even rule: 299.6 gives 300, 150.5 gives 150. Every
    /// exception is swallowed, cancellation included.
    /// </summary>
    private async Task TrySetResolutionAsync(string name, double dpi, CancellationToken cancellationToken) {
        try {
            await this.Client.Host.SetCapabilityAsync(new() {
                Name = name,
                Operation = CapabilityOperation.SetCapability,
                Value = new() { Kind = CapabilityValueKind.Integer, IntValue = (long)Math.Round(dpi) }
            }, cancellationToken);
        } catch { }
    }

    /// <summary>
    /// Like the resolution, a pixel type the device rejects leaves it at its current setting.
    /// </summary>
    private async Task TrySetPixelTypeAsync(string pixelType, CancellationToken cancellationToken) {
        try {
            await this.Client.Host.SetCapabilityAsync(new() {
                Name = "IPixelType",
                Operation = CapabilityOperation.SetCapability,
                Value = new() { Kind = CapabilityValueKind.Enum, StringValue = pixelType }
            }, cancellationToken);
        } catch { }
    }

    /// <summary>
    /// A failing CloseDsmAsync is ignored so the client is still disposed; the gate is disposed
    /// last, so later calls fail at WaitAsync.
    /// </summary>
    public async ValueTask DisposeAsync() {
        try {
            if (this._dsmOpen) {
                await this.Client.CloseDsmAsync();
            }
        } catch { }
        await this.Client.DisposeAsync();
        this._gate.Dispose();
    }

    /// <summary>
    /// Called only while _gate is held, so the flag needs no other locking; a failed open leaves it
    /// false and the next call tries again.
    /// </summary>
    private async Task EnsureDsmAsync(CancellationToken cancellationToken) {
        if (this._dsmOpen) {
            return;
        }
        await this.Client.OpenDsmAsync(cancellationToken);
        this._dsmOpen = true;
    }
}
