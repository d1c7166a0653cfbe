/*
 * Carries one scan from start to end: the request to run, a progress record for each step, and a
 * result that gathers pages in the order they are added. Memory transfers arrive as strips. The
 * assembler copies them into one unpadded, top-down pixel buffer, and once every strip is in,
 * ToBmp turns that buffer into a complete BMP file. The extension helper chooses a saved page's
 * suffix from the transfer mechanism and file format. The log interface, with its do-nothing
 * instance, lets callers run without a log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace Velvavel.TwainX.Samples.Core;

public interface IAppLog
{
    void Info(string message);
    void Error(string message, Exception exception);
}

/// <summary>Drops every line; the default when no log is given.</summary>
public sealed class NullAppLog : IAppLog
{
    /// <summary>
    /// The constructor is private, so this field is the only instance there is.
    /// </summary>
    public static readonly NullAppLog Instance = new();

    private NullAppLog() { }

    public void Info(string message) { }
    public void Error(string message, Exception exception) { }
}

public static class PlatformInfo
{
    public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
}

public sealed record SourceInfo(int Index, string Name, string Manufacturer, string Family, Version? Version, Version? ProtocolVersion, bool IsTwain2Compatible);

/// <summary>What a source offers, as text: resolutions, pixel types, transfer mechanisms and file formats.</summary>
public sealed record CapabilityChoices(IReadOnlyList<string> Resolutions, IReadOnlyList<string> PixelTypes, IReadOnlyList<string> TransferModes, IReadOnlyList<string> FileFormats);

/// <summary>
/// One scan: where, how it is shown, how many pages and how long to wait; null settings keep what
/// the source holds.
/// </summary>
public sealed class ScanRequest
{
    public int SourceIndex { get; set; }
    public string? DsmPath { get; set; }
    public bool ShowUI { get; set; }
    public bool ModalUI { get; set; }
    public bool MultiPage { get; set; }
    public int? MaxImages { get; set; }
    /// <summary>
    /// Two minutes unless the caller sets another value.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(2);
    public float? Resolution { get; set; }
    public TwPixelType? PixelType { get; set; }
    public TwSX? TransferMode { get; set; }
    public TwFF? FileFormat { get; set; }
}

public sealed record ScanProgress(int Page, string Message, TwainX.ImageInfo? Info);

public sealed record ScanPage(int Number, byte[] Data, string Extension, TwainX.ImageInfo? Info, IReadOnlyDictionary<string, string>? Extended);

public sealed class ScanResult
{
    /// <summary>
    /// Pages hands out this same list as read-only, so pages added later show through to anyone
    /// already holding it.
    /// </summary>
    private readonly List<ScanPage> _pages = new();

    public IReadOnlyList<ScanPage> Pages => _pages;
    public string TransferMode { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }

    public void Add(ScanPage page) => _pages.Add(page);
}

/// <summary>
/// Builds a BMP from the strips of a memory transfer: rows top-down in TWAIN order (RGB as R, G, B),
/// written bottom-up with BGR order and 4-byte row padding.
/// </summary>
public sealed class DibMemoryAssembler
{
    private readonly TwainX.ImageInfo _info;
    private readonly Color[]? _palette;
    private readonly int _stride;
    private readonly byte[] _pixels;

    public DibMemoryAssembler(TwainX.ImageInfo info, Color[]? palette)
    {
        _info = info;
        _palette = palette;
        // Bytes in one unpadded row, with bits rounded up to whole bytes: a 1001-pixel row at 1
        // bit gives (1001 + 7) / 8 = 126, and 100 pixels at 24 bits give 300.
        _stride = (info.ImageWidth * info.BitsPerPixel + 7) / 8;
        _pixels = new byte[_stride * info.ImageLength];
    }

    public void Add(TwainX.ImageMemXfer strip)
    {
        // At most one stride is copied per row, so wider strip rows lose their trailing bytes and
        // narrower ones leave the rest of the row zero; rows at or past ImageLength are skipped.
        int length = Math.Min(_stride, strip.BytesPerRow);
        for (int row = 0; row < strip.Rows && strip.YOffset + row < _info.ImageLength; row++)
            Buffer.BlockCopy(strip.ImageData, row * strip.BytesPerRow, _pixels, (strip.YOffset + row) * _stride, length);
    }

    public byte[] ToBmp()
    {
        int bits = _info.BitsPerPixel;
        // BMP rows must be multiples of 4 bytes: 126 becomes 128, while 300 stays 300.
        int padded = (_stride + 3) & ~3;
        // Only depths of 8 bits or fewer get a colour table; a given palette is written as is,
        // else a grey ramp of 1 << bits entries.
        Color[] colors = bits > 8 ? Array.Empty<Color>() : _palette ?? DefaultColors(bits);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // 14-byte file header plus 40-byte info header plus 4 bytes per colour; an 8-bit default
        // ramp gives 54 + 1024 = 1078.
        int offset = 14 + 40 + colors.Length * 4;
        writer.Write((byte)'B');
        writer.Write((byte)'M');
        writer.Write(offset + padded * _info.ImageLength);
        writer.Write(0);
        writer.Write(offset);
        writer.Write(40);
        writer.Write(_info.ImageWidth);
        // A positive height marks the rows as bottom-up, which is why the loop below writes the
        // last row first.
        writer.Write(_info.ImageLength);
        writer.Write((short)1);
        writer.Write((short)bits);
        // No compression, followed by the padded size of the pixel data.
        writer.Write(0);
        writer.Write(padded * _info.ImageLength);
        // The resolution is treated as per inch and turned into pixels per metre: 300 / 0.0254 =
        // 11811.02, stored as 11811.
        writer.Write((int)Math.Round(_info.XResolution / 0.0254));
        writer.Write((int)Math.Round(_info.YResolution / 0.0254));
        writer.Write(colors.Length);
        writer.Write(0);
        foreach (Color color in colors)
        {
            // Each colour entry goes out as blue, green, red and a zero byte.
            writer.Write(color.B);
            writer.Write(color.G);
            writer.Write(color.R);
            writer.Write((byte)0);
        }
        // One buffer serves every row; only its first stride bytes are overwritten, so the padding
        // bytes stay zero.
        var row = new byte[padded];
        for (int y = _info.ImageLength - 1; y >= 0; y--)
        {
            Buffer.BlockCopy(_pixels, y * _stride, row, 0, _stride);
            if (bits == 24)
            {
                // Swaps the first and third byte of each 3-byte pixel to turn R, G, B into B, G,
                // R; other depths are written unchanged.
                for (int x = 0; x + 2 < _stride; x += 3)
                    (row[x], row[x + 2]) = (row[x + 2], row[x]);
            }
            writer.Write(row);
        }
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>BW is black then white; Gray is a ramp.</summary>
    private static Color[] DefaultColors(int bits)
    {
        // With 1 bit, the two levels are 0 and 255; with 4 bits, the 16 levels step by 255 / 15 =
        // 17.
        var colors = new Color[1 << bits];
        for (int i = 0; i < colors.Length; i++)
        {
            int level = i * 255 / (colors.Length - 1);
            colors[i] = Color.FromArgb(level, level, level);
        }
        return colors;
    }
}

public static class ImageSaver
{
    /// <summary>Native transfers are BMP; file transfers follow the file format.</summary>
    public static string GetExtension(TwSX mode, TwFF format) =>
        mode == TwSX.TWSX_FILE || mode == TwSX.TWSX_MEMFILE ? ExtensionFor(format) : ".bmp";

    /// <summary>
    /// Any format other than these three, for example BMP itself, falls back to .bmp.
    /// </summary>
    public static string ExtensionFor(TwFF format) => format switch
    {
        TwFF.TWFF_TIFF => ".tif",
        TwFF.TWFF_JFIF => ".jpg",
        TwFF.TWFF_PNG => ".png",
        _ => ".bmp"
    };
}
