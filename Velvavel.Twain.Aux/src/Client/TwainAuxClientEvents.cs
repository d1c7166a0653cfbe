/*
 * Event argument types that each wrap one host transfer message: the received DTO is read-only,
 * and the reply fields can be set. The coordinator and then the public event handlers write to the
 * same instance, and TwainClientCallbacks copies Cancel and the other settable fields into the
 * reply sent back to the host.
 */
using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Client;

public sealed class XferDoneEventArgs : System.EventArgs
{
    public XferDoneEventArgs(XferDoneDto dto) => Dto = dto;
    public XferDoneDto Dto { get; }
    public bool Cancel { get; set; }
    public NativeSinkDto? NativeSink { get; set; }
}

public sealed class EndXferEventArgs : System.EventArgs
{
    public EndXferEventArgs(EndXferDto dto) => Dto = dto;
    public EndXferDto Dto { get; }
    public bool Cancel { get; set; }
}

public sealed class SetupMemXferEventArgs : System.EventArgs
{
    public SetupMemXferEventArgs(SetupMemXferDto dto) => Dto = dto;
    public SetupMemXferDto Dto { get; }
    public bool Cancel { get; set; }
    /// <summary>
    /// Left null unless the coordinator or a handler sets it; a null passes through to the reply
    /// unchanged.
    /// </summary>
    public uint? BufferSize { get; set; }
    public NativeSinkDto? NativeSink { get; set; }
}

public sealed class MemXferEventArgs : System.EventArgs
{
    public MemXferEventArgs(MemChunkDto dto) => Dto = dto;
    public MemChunkDto Dto { get; }
    public bool Cancel { get; set; }
}

public sealed class SetupFileXferEventArgs : System.EventArgs
{
    public SetupFileXferEventArgs(SetupFileXferDto dto) => Dto = dto;
    public SetupFileXferDto Dto { get; }
    public bool Cancel { get; set; }
    public string? FileName { get; set; }
}

public sealed class FileXferEventArgs : System.EventArgs
{
    public FileXferEventArgs(FileXferDto dto) => Dto = dto;
    public FileXferDto Dto { get; }
    public bool Cancel { get; set; }
}
