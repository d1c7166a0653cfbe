/*
 * Blocking wrapper over TwainAuxClient that runs each async call with the default token and waits
 * on it with GetAwaiter().GetResult(), so exceptions surface directly rather than wrapped in
 * AggregateException. It exposes only part of the client's events; the memory, file and device
 * events must be subscribed on the client itself.
 */
using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Client;

[System.Obsolete("Use the async TwainAuxClient API instead.")]
public sealed class TwainAuxClientSync
{
    private readonly TwainAuxClient _client;

    /// <summary>
    /// Obtained through TwainAuxClient.Sync, which returns a fresh wrapper each time; all wrappers
    /// share the same client state.
    /// </summary>
    internal TwainAuxClientSync(TwainAuxClient client) => _client = client;

    public HostInfo Info => _client.Info;
    public TransferResult LastTransfer => _client.LastTransfer;
    public event System.EventHandler<XferDoneEventArgs> XferDone { add => _client.XferDone += value; remove => _client.XferDone -= value; }
    public event System.EventHandler<EndXferEventArgs> EndXfer { add => _client.EndXfer += value; remove => _client.EndXfer -= value; }
    public event System.EventHandler<AcquireCompletedDto> AcquireCompleted { add => _client.AcquireCompleted += value; remove => _client.AcquireCompleted -= value; }
    public event System.EventHandler<AcquireErrorDto> AcquireError { add => _client.AcquireError += value; remove => _client.AcquireError -= value; }
    public event System.EventHandler<TransferResult> TransferCompleted { add => _client.TransferCompleted += value; remove => _client.TransferCompleted -= value; }

    /// <summary>
    /// Each call blocks the calling thread until the host replies, and none of these methods
    /// accepts a cancellation token.
    /// </summary>
    public void OpenDsm() => _client.OpenDsmAsync().GetAwaiter().GetResult();
    public void CloseDsm() => _client.CloseDsmAsync().GetAwaiter().GetResult();
    public SourceInfo[] GetSources() => _client.GetSourcesAsync().GetAwaiter().GetResult();
    public bool OpenDataSource() => _client.OpenDataSourceAsync().GetAwaiter().GetResult();
    public bool CloseDataSource() => _client.CloseDataSourceAsync().GetAwaiter().GetResult();
    public void Acquire(AcquireRequest request) => _client.AcquireAsync(request).GetAwaiter().GetResult();
    public void CancelAcquire() => _client.CancelAcquireAsync().GetAwaiter().GetResult();
    public HostState GetState() => _client.GetStateAsync().GetAwaiter().GetResult();
    public void Shutdown() => _client.ShutdownAsync().GetAwaiter().GetResult();
}
