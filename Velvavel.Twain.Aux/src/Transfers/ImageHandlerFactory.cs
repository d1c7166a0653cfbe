/*
 * Turns a packed DIB from a native transfer into file bytes, written to the provider's stream or
 * to a new memory stream. Bmp keeps the DIB bytes as they are and only puts a file header in
 * front. Tiff and TiffPackBits first decode the DIB with RasterBuffer.FromDib, then encode it as
 * one page with TiffWriter.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Velvavel.Tiff.Core;
using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Transfers {
    /// <summary>Makes the IImageHandler that turns a native DIB into Bmp, Tiff or TiffPackBits bytes.</summary>
    public static class ImageHandlerFactory {
        public static IImageHandler Create(NativeImageFormat format) => new NativeImageHandler(format);

        private sealed class NativeImageHandler : IImageHandler {
            private readonly NativeImageFormat _format;
            private readonly TiffCompressionService _compression=new TiffCompressionService();

            public NativeImageHandler(NativeImageFormat format) => _format=format;

            /// <summary>Bmp copies the DIB behind a file header; the TIFF formats decode its pixels first.</summary>
            public Stream PtrToStream(IntPtr dib, IStreamProvider provider) {
                Stream output=provider?.GetStream()??new MemoryStream();
                byte[] bytes;
                if(_format==NativeImageFormat.Bmp) {
                    // dibLength covers the header, the colour table and the padded rows;
                    // pixelsOffset is the header plus the colour table, measured from the DIB
                    // start.
                    int dibLength=RasterBuffer.DibLength(dib, out int pixelsOffset);
                    bytes=new byte[14+dibLength];
                    bytes[0]=(byte)'B';
                    bytes[1]=(byte)'M';
                    BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 2);
                    // The pixel-data offset counts the 14-byte file header too: a 40-byte header
                    // with 256 colours gives 40+1024+14=1078.
                    BitConverter.GetBytes(14+pixelsOffset).CopyTo(bytes, 10);
                    Marshal.Copy(dib, bytes, 14, dibLength);
                } else {
                    TiffCompression compression=_format==NativeImageFormat.TiffPackBits ? TiffCompression.PackBits : TiffCompression.None;
                    bytes=TiffWriter.Write(new[] { RasterBuffer.FromDib(dib) }, compression, _compression);
                }
                output.Write(bytes, 0, bytes.Length);
                // Rewound so the caller reads from the first byte; a stream that can't seek is
                // returned where the write left it.
                if(output.CanSeek) {
                    output.Position=0;
                }
                return output;
            }
        }
    }
}
