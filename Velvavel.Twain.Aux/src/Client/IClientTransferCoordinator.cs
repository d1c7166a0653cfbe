/*
 * Declares the hooks through which TwainClientCallbacks passes host transfer messages to a
 * coordinator before raising its public events. Implementations may set Cancel, buffer sizes,
 * sinks or file names on the args, and those values then go back in the reply.
 */
namespace Velvavel.Twain.Aux.Client;

internal interface IClientTransferCoordinator
{
    System.Threading.Tasks.Task OnXferDoneAsync(XferDoneEventArgs args);
    System.Threading.Tasks.Task OnEndXferAsync(EndXferEventArgs args);
    System.Threading.Tasks.Task OnSetupMemXferAsync(SetupMemXferEventArgs args);
    System.Threading.Tasks.Task OnMemXferAsync(MemXferEventArgs args);
    System.Threading.Tasks.Task OnMemTiffCompletedAsync(Contracts.MemTiffCompletedDto dto);
    System.Threading.Tasks.Task OnMemMultipageTiffReadyAsync(Contracts.MemTiffReadyDto dto);
    System.Threading.Tasks.Task OnAcquireCompletedAsync(Contracts.AcquireCompletedDto dto);
    System.Threading.Tasks.Task OnSetupFileXferAsync(SetupFileXferEventArgs args);
    System.Threading.Tasks.Task OnFileXferAsync(FileXferEventArgs args);
}
