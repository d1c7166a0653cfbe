/*
 * Receives the host's callback calls over the RPC connection and turns each into a .NET event. For
 * transfer callbacks it builds one args object, lets the coordinator act on it first, then raises
 * the public event with the same object. Cancel and any reply fields are sent back to the host as
 * they stand after both. The state, acquire-completion, error, device and log callbacks only raise
 * their events and complete at once.
 */
using Velvavel.Twain.Aux.Contracts;
using Velvavel.Twain.Aux;

namespace Velvavel.Twain.Aux.Client;

public sealed class TwainClientCallbacks : ITwainClientCallbacks
{
    /// <summary>
    /// Set by TwainAuxClientSession after the hello; while it is null, every transfer callback
    /// skips coordination.
    /// </summary>
    internal IClientTransferCoordinator? Coordinator { get; set; }

    public event System.EventHandler<XferDoneEventArgs>? XferDone;
    public event System.EventHandler<EndXferEventArgs>? EndXfer;
    public event System.EventHandler<SetupMemXferEventArgs>? SetupMemXfer;
    public event System.EventHandler<MemXferEventArgs>? MemXfer;
    public event System.EventHandler<MemTiffCompletedDto>? MemTiffCompleted;
    public event System.EventHandler<SetupFileXferEventArgs>? SetupFileXfer;
    public event System.EventHandler<FileXferEventArgs>? FileXfer;
    public event System.EventHandler<TwainStateDto>? TwainStateChanged;
    public event System.EventHandler<AcquireCompletedDto>? AcquireCompleted;
    public event System.EventHandler<AcquireErrorDto>? AcquireError;
    public event System.EventHandler<DeviceEventDto>? DeviceEvent;
    public event System.EventHandler<LogDto>? Log;

    /// <summary>
    /// Example: if the coordinator sets NativeSink and a handler then sets Cancel, the reply
    /// carries both. A handler can also overwrite the coordinator's value, because the event runs
    /// second.
    /// </summary>
    public async System.Threading.Tasks.Task<XferDoneReply> OnXferDoneAsync(XferDoneDto dto)
    {
        XferDoneEventArgs args = new(dto);
        if (Coordinator != null) await Coordinator.OnXferDoneAsync(args).ConfigureAwait(false);
        XferDone?.Invoke(this, args);
        return new XferDoneReply { Cancel = args.Cancel, NativeSink = args.NativeSink };
    }

    public async System.Threading.Tasks.Task<EventReply> OnEndXferAsync(EndXferDto dto)
    {
        EndXferEventArgs args = new(dto);
        if (Coordinator != null) await Coordinator.OnEndXferAsync(args).ConfigureAwait(false);
        EndXfer?.Invoke(this, args);
        return new EventReply { Cancel = args.Cancel };
    }

    public async System.Threading.Tasks.Task<SetupMemXferReply> OnSetupMemXferAsync(SetupMemXferDto dto)
    {
        SetupMemXferEventArgs args = new(dto);
        if (Coordinator != null) await Coordinator.OnSetupMemXferAsync(args).ConfigureAwait(false);
        SetupMemXfer?.Invoke(this, args);
        // BufferSize stays null in the reply unless the coordinator or a handler sets it.
        return new SetupMemXferReply { Cancel = args.Cancel, BufferSize = args.BufferSize, NativeSink = args.NativeSink };
    }

    public async System.Threading.Tasks.Task<EventReply> OnMemXferAsync(MemChunkDto dto)
    {
        MemXferEventArgs args = new(dto);
        if (Coordinator != null) await Coordinator.OnMemXferAsync(args).ConfigureAwait(false);
        MemXfer?.Invoke(this, args);
        return new EventReply { Cancel = args.Cancel };
    }

    /// <summary>
    /// Sends no reply; the coordinator is awaited before handlers see the DTO.
    /// </summary>
    public async System.Threading.Tasks.Task OnMemTiffCompletedAsync(MemTiffCompletedDto dto)
    {
        if (Coordinator != null) await Coordinator.OnMemTiffCompletedAsync(dto).ConfigureAwait(false);
        MemTiffCompleted?.Invoke(this, dto);
    }

    /// <summary>
    /// No public event is raised for this callback; it reaches only the coordinator and does
    /// nothing until one is attached.
    /// </summary>
    public async System.Threading.Tasks.Task OnMemMultipageTiffReadyAsync(MemTiffReadyDto dto)
    {
        if (Coordinator != null) await Coordinator.OnMemMultipageTiffReadyAsync(dto).ConfigureAwait(false);
    }

    /// <summary>
    /// FileName goes back as the coordinator or a handler set it, or null if neither did.
    /// </summary>
    public async System.Threading.Tasks.Task<SetupFileXferReply> OnSetupFileXferAsync(SetupFileXferDto dto)
    {
        SetupFileXferEventArgs args = new(dto);
        if (Coordinator != null) await Coordinator.OnSetupFileXferAsync(args).ConfigureAwait(false);
        SetupFileXfer?.Invoke(this, args);
        return new SetupFileXferReply { Cancel = args.Cancel, FileName = args.FileName };
    }

    public async System.Threading.Tasks.Task<EventReply> OnFileXferAsync(FileXferDto dto)
    {
        FileXferEventArgs args = new(dto);
        if (Coordinator != null) await Coordinator.OnFileXferAsync(args).ConfigureAwait(false);
        FileXfer?.Invoke(this, args);
        return new EventReply { Cancel = args.Cancel };
    }

    /// <summary>
    /// Handlers run synchronously on the callback path, and an exception from any of them
    /// propagates to the caller of this method.
    /// </summary>
    public System.Threading.Tasks.Task OnTwainStateChangedAsync(TwainStateDto dto)
    {
        TwainStateChanged?.Invoke(this, dto);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public System.Threading.Tasks.Task OnAcquireCompletedAsync(AcquireCompletedDto dto)
    {
        AcquireCompleted?.Invoke(this, dto);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public System.Threading.Tasks.Task OnAcquireErrorAsync(AcquireErrorDto dto)
    {
        AcquireError?.Invoke(this, dto);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public System.Threading.Tasks.Task OnDeviceEventAsync(DeviceEventDto dto)
    {
        DeviceEvent?.Invoke(this, dto);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public System.Threading.Tasks.Task OnLogAsync(LogDto dto)
    {
        Log?.Invoke(this, dto);
        return System.Threading.Tasks.Task.CompletedTask;
    }
}
