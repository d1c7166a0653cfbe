namespace Velvavel.TwainX.Samples.Core;

public sealed partial class TwainSessionHost
{
    /// <summary>
    /// Applies the request's settings that the source supports, then reports the transfer
    /// mechanism and file format that the source holds. The transfer count is one page, or up to
    /// MaxImages (all pages when unset) for a multi-page request.
    /// </summary>
    private void ApplyCapabilitiesCore(ScanRequest request, out TwSX actualMode, out TwFF actualFormat)
    {
        var caps = _twain!.Capabilities;
        if (request.Resolution is { } dpi)
        {
            TrySet(() => (caps.XResolution.IsSupported() & TwQC.TWQC_SET) != 0, () => caps.XResolution.Set(dpi), "XResolution");
            TrySet(() => (caps.YResolution.IsSupported() & TwQC.TWQC_SET) != 0, () => caps.YResolution.Set(dpi), "YResolution");
        }
        if (request.PixelType is { } pixelType)
            TrySet(() => (caps.PixelType.IsSupported() & TwQC.TWQC_SET) != 0, () => caps.PixelType.Set(pixelType), "PixelType");
        if (request.TransferMode is { } mode)
            TrySet(() => (caps.XferMech.IsSupported() & TwQC.TWQC_SET) != 0, () => caps.XferMech.Set(mode), "XferMech");
        if (request.FileFormat is { } format)
            TrySet(() => (caps.ImageFileFormat.IsSupported() & TwQC.TWQC_SET) != 0, () => caps.ImageFileFormat.Set(format), "ImageFileFormat");
        int count = request.MultiPage ? request.MaxImages ?? -1 : 1;
        TrySet(() => (caps.XferCount.IsSupported() & TwQC.TWQC_SET) != 0, () => caps.XferCount.Set(count), "XferCount");
        actualMode = caps.XferMech.GetCurrent();
        actualFormat = caps.ImageFileFormat.GetCurrent();
    }
}
