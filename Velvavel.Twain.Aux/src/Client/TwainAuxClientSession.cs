/*
 * Holds one client connection's state: the RPC connection over the transport, the callbacks
 * object, the host proxy and the transfer coordinator. InitializeAsync creates all of these, and
 * their properties throw until it has. InitializeAsync sends a time-limited hello, keeps the
 * returned host info, prepares the transfer directory and only then attaches the coordinator to
 * the callbacks. DisposeAsync undoes this and deletes the transfer directory when no
 * TransferDirectory option was given.
 */
using Velvavel.Twain.Aux.Rpc;
using Velvavel.Twain.Aux.Transport;
using Velvavel.Twain.Aux;
using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Client;

public sealed class TwainAuxClientSession : System.IAsyncDisposable
{
    private readonly IAuxTransport _transport;
    private readonly TwainAuxClientOptions _options;
    private RpcConnection? _connection;
    private TwainClientCallbacks? _callbacks;
    private JsonRpcHostProxy? _host;
    private AutomaticTransferCoordinator? _coordinator;
    /// <summary>
    /// True when the options gave no TransferDirectory; only then does DisposeAsync delete the
    /// directory recursively.
    /// </summary>
    private bool _ownsTransferDirectory;
    private int _disposed;

    public HostInfo Info { get; private set; } = new HostInfo();
    public string TransferDirectory { get; private set; } = string.Empty;

    internal TwainAuxClientSession(IAuxTransport transport, TwainAuxClientOptions options)
    {
        _transport = transport;
        _options = options;
    }

    public ITwainHost Host => _host ?? throw new System.InvalidOperationException("The client session is not initialized.");
    public TwainClientCallbacks Callbacks => _callbacks ?? throw new System.InvalidOperationException("The client session is not initialized.");
    internal AutomaticTransferCoordinator Coordinator => _coordinator ?? throw new System.InvalidOperationException("The client session is not initialized.");

    public async System.Threading.Tasks.Task InitializeAsync(System.Threading.CancellationToken cancellationToken)
    {
        _callbacks = new TwainClientCallbacks();
        _connection = RpcConnection.Create(_transport, _callbacks);
        await _connection.StartAsync().ConfigureAwait(false);
        _host = new JsonRpcHostProxy(_connection.Rpc);

        using (System.Threading.CancellationTokenSource timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // The linked source ends the hello at ConnectTimeout (10 seconds by default) or at the
            // caller's cancellation, whichever comes first.
            timeout.CancelAfter(_options.ConnectTimeout);
            Info = await _host.HelloAsync(new HelloRequest
            {
                ProtocolVersion = _options.ProtocolVersion,
                ClientVersion = typeof(TwainAuxClient).Assembly.GetName().Version?.ToString(),
                ClientUserSid = GetCurrentUserSid(),
                TransferDirectory = _options.TransferDirectory
            }, timeout.Token).ConfigureAwait(false);
        }

        _ownsTransferDirectory = string.IsNullOrWhiteSpace(_options.TransferDirectory);
        TransferDirectory = TransferDirectoryFactory.Create(_options.TransferDirectory, Info.UserSid);
        _coordinator = new AutomaticTransferCoordinator(_options, _host, TransferDirectory, Info.UserSid, GetCurrentUserSid());
        // Attached last, so callbacks arriving before this point see a null Coordinator and only
        // raise their events.
        _callbacks.Coordinator = _coordinator;
    }

    /// <summary>
    /// Returns null when the Windows identity can't be read; the hello then sends null as
    /// ClientUserSid.
    /// </summary>
    private static string? GetCurrentUserSid()
    {
        try { return System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value; }
        catch { return null; }
    }

    public async System.Threading.Tasks.ValueTask DisposeAsync()
    {
        if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_host != null)
        {
            // Shutdown gets at most two seconds and any failure is swallowed, so disposal still
            // reaches the coordinator and the connection.
            try { using System.Threading.CancellationTokenSource timeout = new(System.TimeSpan.FromSeconds(2)); await _host.ShutdownAsync(EmptyRequest.Instance, timeout.Token).ConfigureAwait(false); }
            catch { }
        }
        if (_coordinator != null) await _coordinator.DisposeAsync().ConfigureAwait(false);
        // When InitializeAsync never created a connection, the transport is disposed directly
        // instead.
        if (_connection != null) await _connection.DisposeAsync().ConfigureAwait(false);
        else await _transport.DisposeAsync().ConfigureAwait(false);
        if (_ownsTransferDirectory && !string.IsNullOrWhiteSpace(TransferDirectory))
        {
            try { System.IO.Directory.Delete(TransferDirectory, recursive: true); } catch { }
        }
    }
}
