/*
 * Public entry point that starts or receives a transport to the auxiliary TWAIN host, builds a
 * ServiceContainer around a TwainAuxClientSession, runs the session handshake, and then exposes
 * host commands and callback events. ConnectAsync takes the transport from a caller factory, or
 * else launches the host process as the current user or as an impersonated interactive user.
 * Client members forward to the session's host proxy, callbacks and transfer coordinator, which
 * exist only once InitializeAsync has succeeded. AcquireAsync checks a request against the host's
 * advertised features and registers it with the coordinator before sending it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Velvavel.IoC;
using Velvavel.Twain.Aux.Rpc;
using Velvavel.Twain.Aux.Transport;
using Velvavel.Twain.Aux;
using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Client;

/// <summary>
/// Settings read by ConnectAsync and registered in the container for the session. HostPath may name
/// the host executable or a directory holding x64 and x86 subfolders, and it is ignored when
/// TransportFactory is set.
/// </summary>
public sealed class TwainAuxClientOptions
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1056:URI-like properties should not be strings", Justification = "The public contract uses process paths; Uri is intentionally not a suitable representation.")]
    public string? HostPath { get; set; }
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1056:URI-like properties should not be strings", Justification = "The public contract uses process paths; Uri is intentionally not a suitable representation.")]
    public string? WorkingDirectory { get; set; }
    public string? Arguments { get; set; }
    /// <summary>
    /// Used only when HostPath is a directory: the candidate path is HostPath, then the x64 or x86
    /// folder, then this name.
    /// </summary>
    public string HostExecutableName { get; set; } = "Velvavel.Twain.Aux.Sample.Host.exe";
    public string ProtocolVersion { get; set; } = AuxProtocol.Version;
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public Func<IAuxTransport>? TransportFactory { get; set; }
    public Action<ServiceContainer>? ConfigureServices { get; set; }
    public NativeImageFormat NativeFormat { get; set; }
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1056:URI-like properties should not be strings", Justification = "The public contract uses a directory path string.")]
    public string? TransferDirectory { get; set; }
    /// <summary>
    /// Default is 512 MiB, i.e. 512 × 1024 × 1024 = 536,870,912 bytes; the memory limit below
    /// defaults to 268,435,456 bytes.
    /// </summary>
    public long MaxNativeImageBytes { get; set; } = 512L * 1024L * 1024L;
    public long MaxMemoryImageBytes { get; set; } = 256L * 1024L * 1024L;
    public int PipeConnectTimeoutMs { get; set; } = 30000;
    public bool DeleteTransferredFiles { get; set; } = true;
    /// <summary>
    /// Only consulted when ConnectAsync launches the host itself; FallbackToCurrentUser turns a
    /// failed impersonated start into a plain ProcessTransport start.
    /// </summary>
    public HostLaunchMode LaunchMode { get; set; } = HostLaunchMode.Auto;
    public bool FallbackToCurrentUser { get; set; }
}

/// <summary>
/// Auto decides by IsInteractiveSession, CurrentUser always uses ProcessTransport, and
/// InteractiveUser always tries ImpersonatedProcessTransport first.
/// </summary>
public enum HostLaunchMode { Auto, CurrentUser, InteractiveUser }

/// <summary>
/// Owns both the container and the session it was built from; ConnectAsync creates it only after
/// the handshake has completed.
/// </summary>
public sealed class TwainAuxClient : System.IAsyncDisposable
{
    private readonly ServiceContainer _container;
    private readonly TwainAuxClientSession _session;
    /// <summary>
    /// Switched to 1 by the first DisposeAsync through Interlocked.Exchange, so later or concurrent
    /// calls return at once.
    /// </summary>
    private int _disposed;

    internal TwainAuxClient(ServiceContainer container, TwainAuxClientSession session)
    {
        _container = container;
        _session = session;
    }

    public ServiceContainer Services => _container;
    public ITwainHost Host => _session.Host;
    public TwainClientCallbacks Callbacks => _session.Callbacks;
    public HostInfo Info => _session.Info;
    public TransferResult LastTransfer => _session.Coordinator.LastTransfer;
    /// <summary>
    /// Returns a new wrapper on each access; the wrapper keeps no state beyond a reference to this
    /// client.
    /// </summary>
    public TwainAuxClientSync Sync => new(this);

    /// <summary>
    /// These accessors subscribe directly on the session's callbacks object, so for transfer events
    /// the handlers run after the coordinator has processed the same args.
    /// </summary>
    public event System.EventHandler<XferDoneEventArgs> XferDone { add => _session.Callbacks.XferDone += value; remove => _session.Callbacks.XferDone -= value; }
    public event System.EventHandler<EndXferEventArgs> EndXfer { add => _session.Callbacks.EndXfer += value; remove => _session.Callbacks.EndXfer -= value; }
    public event System.EventHandler<SetupMemXferEventArgs> SetupMemXfer { add => _session.Callbacks.SetupMemXfer += value; remove => _session.Callbacks.SetupMemXfer -= value; }
    public event System.EventHandler<MemXferEventArgs> MemXfer { add => _session.Callbacks.MemXfer += value; remove => _session.Callbacks.MemXfer -= value; }
    public event System.EventHandler<MemTiffCompletedDto> MemTiffCompleted { add => _session.Callbacks.MemTiffCompleted += value; remove => _session.Callbacks.MemTiffCompleted -= value; }
    public event System.EventHandler<SetupFileXferEventArgs> SetupFileXfer { add => _session.Callbacks.SetupFileXfer += value; remove => _session.Callbacks.SetupFileXfer -= value; }
    public event System.EventHandler<FileXferEventArgs> FileXfer { add => _session.Callbacks.FileXfer += value; remove => _session.Callbacks.FileXfer -= value; }
    public event System.EventHandler<AcquireCompletedDto> AcquireCompleted { add => _session.Callbacks.AcquireCompleted += value; remove => _session.Callbacks.AcquireCompleted -= value; }
    public event System.EventHandler<AcquireErrorDto> AcquireError { add => _session.Callbacks.AcquireError += value; remove => _session.Callbacks.AcquireError -= value; }
    public event System.EventHandler<DeviceEventDto> DeviceEvent { add => _session.Callbacks.DeviceEvent += value; remove => _session.Callbacks.DeviceEvent -= value; }
    /// <summary>
    /// Raised by the coordinator rather than by the host callbacks.
    /// </summary>
    public event System.EventHandler<TransferResult> TransferCompleted { add => _session.Coordinator.TransferCompleted += value; remove => _session.Coordinator.TransferCompleted -= value; }

    /// <summary>
    /// Ownership passes in stages. If registration, ConfigureServices or resolution throws, the
    /// transport and container are disposed here. Once a session exists, a failed handshake
    /// disposes the session, which tears down the connection or transport, and then the container.
    /// </summary>
    public static async System.Threading.Tasks.Task<TwainAuxClient> ConnectAsync(TwainAuxClientOptions options, System.Threading.CancellationToken cancellationToken = default)
    {
        if (options == null) throw new System.ArgumentNullException(nameof(options));
        IAuxTransport transport;
        if (options.TransportFactory != null)
        {
            transport = options.TransportFactory();
        }
        else
        {
            // Blank HostPath is rejected here, before ResolveHostPath, so it fails with
            // ArgumentException rather than as a missing file.
            if (string.IsNullOrWhiteSpace(options.HostPath)) throw new System.ArgumentException("HostPath is required when TransportFactory is not set.", nameof(options));
            string hostPath = ResolveHostPath(options);
            // Example: Auto in a service running in session 0 counts as non-interactive and takes
            // the impersonated branch; Auto in a desktop session goes straight to
            // ProcessTransport.
            if (options.LaunchMode == HostLaunchMode.InteractiveUser || (options.LaunchMode == HostLaunchMode.Auto && !IsInteractiveSession()))
            {
                // The exception filter lets the impersonation failure propagate unchanged when
                // FallbackToCurrentUser is false; when it is true, any exception from the
                // impersonated start leads to a current-user launch.
                try { transport = ImpersonatedProcessTransport.Start(hostPath, options.WorkingDirectory, options.Arguments, null); }
                catch when (options.FallbackToCurrentUser) { transport = ProcessTransport.Start(hostPath, options.WorkingDirectory, options.Arguments); }
            }
            else transport = ProcessTransport.Start(hostPath, options.WorkingDirectory, options.Arguments);
        }

        ServiceContainer container = new();
        TwainAuxClientSession session;
        try
        {
            container.RegisterInstance(options);
            container.RegisterInstance(transport);
            container.Register(_ => new TwainAuxClientSession(transport, options), ServiceLifetime.Singleton);
            // Runs after the built-in registrations and before the session is resolved, so the
            // caller's container setup is in place when resolution happens.
            options.ConfigureServices?.Invoke(container);

            session = container.Resolve<TwainAuxClientSession>();
        }
        catch
        {
            // Without a session the started transport (and its host process) is disposed here.
            await transport.DisposeAsync().ConfigureAwait(false);
            await container.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        try
        {
            // The caller's token can cancel the handshake; the session additionally limits the
            // hello call to ConnectTimeout.
            await session.InitializeAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Disposing the session here also disposes the connection or the transport, so the
            // transport is not disposed again separately.
            await session.DisposeAsync().ConfigureAwait(false);
            await container.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return new(container, session);
    }

    /// <summary>
    /// Counts as interactive only when UserInteractive is true and the process is not in session 0.
    /// Any failure while reading the session id counts as non-interactive, and in Auto mode that
    /// selects the impersonated launch.
    /// </summary>
    private static bool IsInteractiveSession()
    {
        try { return System.Environment.UserInteractive && System.Diagnostics.Process.GetCurrentProcess().SessionId != 0; }
        catch { return false; }
    }

    /// <summary>
    /// A HostPath that is not an existing directory is returned as is, even if no file exists
    /// there. For a directory, the subfolder matching the process bitness is tried first. For
    /// example, a 64-bit process with only the x86 subfolder present gets the x86 executable; if
    /// neither exists, FileNotFoundException is thrown.
    /// </summary>
    private static string ResolveHostPath(TwainAuxClientOptions options)
    {
        string path = options.HostPath!;
        if (!System.IO.Directory.Exists(path)) return path;
        string preferred = System.Environment.Is64BitProcess ? "x64" : "x86";
        string fallback = preferred == "x64" ? "x86" : "x64";
        string[] candidates = [preferred, fallback];
        foreach (string architecture in candidates)
        {
            string candidate = System.IO.Path.Combine(path, architecture, options.HostExecutableName);
            if (System.IO.File.Exists(candidate)) return candidate;
        }

        throw new System.IO.FileNotFoundException("Host executable not found under the architecture directories: " + path, options.HostExecutableName);
    }

    /// <summary>
    /// Each of these forwards to the host proxy with the shared EmptyRequest.Instance and the
    /// caller's token.
    /// </summary>
    public System.Threading.Tasks.Task OpenDsmAsync(System.Threading.CancellationToken cancellationToken = default) => Host.OpenDsmAsync(EmptyRequest.Instance, cancellationToken);
    public System.Threading.Tasks.Task CloseDsmAsync(System.Threading.CancellationToken cancellationToken = default) => Host.CloseDsmAsync(EmptyRequest.Instance, cancellationToken);
    public System.Threading.Tasks.Task<SourceInfo[]> GetSourcesAsync(System.Threading.CancellationToken cancellationToken = default) => Host.GetSourcesAsync(EmptyRequest.Instance, cancellationToken);
    public System.Threading.Tasks.Task<bool> OpenDataSourceAsync(System.Threading.CancellationToken cancellationToken = default) => Host.OpenDataSourceAsync(EmptyRequest.Instance, cancellationToken);
    public System.Threading.Tasks.Task<bool> CloseDataSourceAsync(System.Threading.CancellationToken cancellationToken = default) => Host.CloseDataSourceAsync(EmptyRequest.Instance, cancellationToken);
    /// <summary>
    /// Checks run before anything is sent: null, then the feature bit from the hello reply for the
    /// two memory TIFF modes, then the TIFF compression. BeginAcquire runs only after every check
    /// passes and before the host call is issued, so the coordinator already holds this request
    /// when transfer callbacks for it can arrive.
    /// </summary>
    public System.Threading.Tasks.Task AcquireAsync(AcquireRequest request, System.Threading.CancellationToken cancellationToken = default)
    {
        if (request == null) throw new System.ArgumentNullException(nameof(request));
        // Example: a MemoryTiff request to a host whose Features lack the MemoryTiffTransfer bit
        // makes the masked value 0 and throws NotSupportedException.
        if (request.Mode == TransferMode.MemoryTiff && (Info.Features & HostFeatures.MemoryTiffTransfer) == 0) throw new System.NotSupportedException("The host does not support TransferMode.MemoryTiff.");
        if (request.Mode == TransferMode.MemoryMultipageTiff && (Info.Features & HostFeatures.MemoryMultipageTiffTransfer) == 0) throw new System.NotSupportedException("The host does not support TransferMode.MemoryMultipageTiff.");
        ValidateTiffCompression(request);
        _session.Coordinator.BeginAcquire(request);
        return Host.AcquireAsync(request, cancellationToken);
    }
    /// <summary>
    /// Applies only to the two memory TIFF modes and to a non-blank requested value. A host entry
    /// matches by case-insensitive name or, when the text parses as an int, by equal Id. For
    /// example, "abc" matches an entry named ABC, and "7" matches one whose Id is 7. The error
    /// message lists every supported name.
    /// </summary>
    private void ValidateTiffCompression(AcquireRequest request)
    {
        if (request.Mode != TransferMode.MemoryTiff && request.Mode != TransferMode.MemoryMultipageTiff) return;
        string? requested = request.Transfer?.TiffCompression;
        if (string.IsNullOrWhiteSpace(requested)) return;
        if (!Info.TiffCompressions.Any(info => string.Equals(info.Name, requested, System.StringComparison.OrdinalIgnoreCase) || (int.TryParse(requested, out int id) && info.Id == id))) throw new System.NotSupportedException("TIFF compression is not supported by the host: " + requested + ". Supported: " + string.Join(", ", Info.TiffCompressions.Select(info => info.Name)) + ".");
    }
    public System.Threading.Tasks.Task CancelAcquireAsync(System.Threading.CancellationToken cancellationToken = default) => Host.CancelAcquireAsync(EmptyRequest.Instance, cancellationToken);
    public System.Threading.Tasks.Task<HostState> GetStateAsync(System.Threading.CancellationToken cancellationToken = default) => Host.GetStateAsync(EmptyRequest.Instance, cancellationToken);
    public System.Threading.Tasks.Task ShutdownAsync(System.Threading.CancellationToken cancellationToken = default) => Host.ShutdownAsync(EmptyRequest.Instance, cancellationToken);

    /// <summary>
    /// The session is disposed first, so its shutdown request and connection teardown run before
    /// the container goes away.
    /// </summary>
    public async System.Threading.Tasks.ValueTask DisposeAsync()
    {
        if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await _session.DisposeAsync().ConfigureAwait(false);
        await _container.DisposeAsync().ConfigureAwait(false);
    }
}
