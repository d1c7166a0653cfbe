/*
 * Compresses TIFF strips for Adobe Deflate by wrapping .NET's raw DeflateStream output in the
 * two-byte zlib header and an Adler-32 trailer computed here.
 */
using System.IO;
using System.IO.Compression;
using Velvavel.Tiff.Core;

/// <summary>TIFF Adobe Deflate: a zlib stream (header, deflate data, Adler-32).</summary>
public sealed class ZlibCodec : ITiffCompressionCodec
{
    public TiffCompression Compression => TiffCompression.AdobeDeflate;

    public byte[] Compress(byte[] pixels, TiffCodecContext context)
    {
        var output = new MemoryStream();
        output.WriteByte(0x78);
        output.WriteByte(0x9C);
        // The deflate stream is disposed before the trailer is written so its last block is
        // flushed, and leaveOpen keeps output usable afterwards.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true)) deflate.Write(pixels, 0, pixels.Length);
        // Adler-32 runs over the uncompressed pixels and is appended big-endian, so empty input
        // gives 1.
        uint a = 1, b = 0;
        foreach (byte value in pixels)
        {
            a = (a + value) % 65521;
            b = (b + a) % 65521;
        }
        uint adler = (b << 16) | a;
        output.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
        return output.ToArray();
    }
}
