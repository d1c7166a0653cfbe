/*
 * Converts images between three layouts: packed DIBs from native transfers, memory-transfer strips
 * and System.Drawing bitmaps. All three meet in RasterBuffer's packed, top-down rows. FromDib,
 * FromChunks and FromImage fill a buffer and set PixelType from the bit depth and the palette;
 * ToBitmap goes back to a bitmap. TiffWriter writes each page's strip, sample sizes, resolution
 * and colour map before that page's IFD. It then patches the previous next-IFD pointer to this
 * IFD, so the pages form a chain.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

using Velvavel.Tiff.Core;
using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Transfers {
    /// <summary>
    /// One image in TWAIN memory layout: rows top-down without padding, RGB in R, G, B order, BW with
    /// 1 for white, Gray and Palette as 8-bit values. PixelType uses TWAIN's numbers: 0 BW, 1 Gray,
    /// 2 RGB, 3 Palette.
    /// </summary>
    internal sealed class RasterBuffer {
        public int Width;
        public int Height;
        public int BitsPerPixel;
        public int PixelType;
        /// <summary>
        /// Bytes per row with no padding, (Width*BitsPerPixel+7)/8: 10 pixels take 2 bytes at 1 bit
        /// and 30 bytes at 24 bits.
        /// </summary>
        public int Stride;
        public byte[] Pixels;
        public int[] Palette;
        public double XResolution;
        public double YResolution;

        /// <summary>Places each strip at its row offset; a chunk's padded rows are cut to the image's own row length.</summary>
        public static RasterBuffer FromChunks(ImageInfoDto info, ColorPaletteDto palette, IEnumerable<MemChunkDto> chunks) {
            // ImageWidth and ImageLength are used when positive; otherwise Width and Length are
            // used.
            int width=info.ImageWidth>0 ? info.ImageWidth : info.Width;
            int height=info.ImageLength>0 ? info.ImageLength : info.Length;
            var raster=new RasterBuffer {
                Width=width,
                Height=height,
                BitsPerPixel=info.BitsPerPixel,
                PixelType=info.PixelType,
                Stride=(width*info.BitsPerPixel+7)/8,
                Palette=palette?.Entries,
                XResolution=info.XResolution,
                YResolution=info.YResolution
            };
            raster.Pixels=new byte[raster.Stride*height];
            foreach(MemChunkDto chunk in chunks) {
                // Copies the shorter of the two row lengths, so padding at the end of a chunk row
                // is not copied into the next image row.
                int rowBytes=Math.Min(raster.Stride, chunk.BytesPerRow);
                // Rows that would land at or below Height are dropped, so a chunk that runs past
                // the last row stays inside Pixels.
                for(int row=0; row<chunk.Rows && chunk.YOffset+row<height; row++) {
                    Buffer.BlockCopy(chunk.Data, row*chunk.BytesPerRow, raster.Pixels, (chunk.YOffset+row)*raster.Stride, rowBytes);
                }
            }
            return raster;
        }

        /// <summary>The byte length of a packed DIB and the offset of its pixels (header plus colour table).</summary>
        public static int DibLength(IntPtr dib, out int pixelsOffset) {
            // BITMAPINFOHEADER fields: width at offset 4, height at 8, bit count at 14, colours
            // used at 32.
            int width=Marshal.ReadInt32(dib, 4);
            int bits=Marshal.ReadInt16(dib, 14);
            int colors=Marshal.ReadInt32(dib, 32);
            // A colour count of zero means a full table for indexed depths (2 entries at 1 bit,
            // 256 at 8 bits) and no table above 8 bits.
            if(colors==0&&bits<=8) {
                colors=1<<bits;
            }
            pixelsOffset=Marshal.ReadInt32(dib, 0)+colors*4;
            // DIB rows are padded to 4 bytes, so 10 pixels at 24 bits take 30 bytes padded to 32.
            // The height's sign only sets the row order, so its magnitude is used.
            return pixelsOffset+(width*bits+31)/32*4*Math.Abs(Marshal.ReadInt32(dib, 8));
        }

        /// <summary>Reads a packed DIB (header, colour table, padded rows, bottom-up unless the height is negative).</summary>
        public static RasterBuffer FromDib(IntPtr dib) {
            int headerSize=Marshal.ReadInt32(dib, 0);
            int width=Marshal.ReadInt32(dib, 4);
            int height=Marshal.ReadInt32(dib, 8);
            int bits=Marshal.ReadInt16(dib, 14);
            DibLength(dib, out int pixelsOffset);
            int colors=(pixelsOffset-headerSize)/4;
            int rows=Math.Abs(height);
            int padded=(width*bits+31)/32*4;
            var raster=new RasterBuffer {
                Width=width,
                Height=rows,
                BitsPerPixel=bits,
                Stride=(width*bits+7)/8,
                XResolution=Marshal.ReadInt32(dib, 24)*0.0254,
                YResolution=Marshal.ReadInt32(dib, 28)*0.0254
            };
            raster.Pixels=new byte[raster.Stride*rows];
            for(int y=0; y<rows; y++) {
                // A positive height means the bottom row is stored first, so output row y reads
                // source row rows-1-y; a negative height is already top-down.
                int source=pixelsOffset+(height>0 ? rows-1-y : y)*padded;
                Marshal.Copy(dib+source, raster.Pixels, y*raster.Stride, raster.Stride);
            }
            if(bits==24) {
                // DIBs store 24-bit pixels as B, G, R; the swap gives the buffer's R, G, B order.
                SwapRedBlue(raster.Pixels);
                raster.PixelType=2;
            } else {
                raster.Palette=new int[colors];
                for(int i=0; i<colors; i++) {
                    // A DIB colour entry is B, G, R, reserved. Read as a little-endian int it is
                    // already 0xRRGGBB, and the reserved byte is replaced by full alpha.
                    raster.Palette[i]=unchecked((int)0xFF000000)|(Marshal.ReadInt32(dib, headerSize+i*4)&0xFFFFFF);
                }
                raster.SetIndexedPixelType();
            }
            return raster;
        }

        /// <summary>Any System.Drawing image: a 1- or 8-bit indexed bitmap keeps its bits and palette, anything else becomes 24-bit RGB.</summary>
        public static RasterBuffer FromImage(Image image) {
            bool indexed=image.PixelFormat==PixelFormat.Format1bppIndexed||image.PixelFormat==PixelFormat.Format8bppIndexed;
            int bits=image.PixelFormat==PixelFormat.Format1bppIndexed ? 1 : indexed ? 8 : 24;
            var raster=new RasterBuffer { Width=image.Width, Height=image.Height, BitsPerPixel=bits, PixelType=2, Stride=(image.Width*bits+7)/8, XResolution=image.HorizontalResolution, YResolution=image.VerticalResolution };
            raster.Pixels=new byte[raster.Stride*raster.Height];
            // Images that are not indexed are drawn onto a new 24-bit bitmap, so every other pixel
            // format arrives in one row layout; indexed images are read as they are.
            using(Bitmap rgb=indexed ? null : new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb)) {
                if(rgb!=null) {
                    using(Graphics graphics=Graphics.FromImage(rgb)) {
                        graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
                    }
                }
                Bitmap bitmap=rgb??(Bitmap)image;
                BitmapData data=bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
                for(int y=0; y<raster.Height; y++) {
                    // Bitmap rows are padded out to data.Stride; copying Stride bytes per row
                    // keeps only the pixels.
                    Marshal.Copy(data.Scan0+y*data.Stride, raster.Pixels, y*raster.Stride, raster.Stride);
                }
                bitmap.UnlockBits(data);
            }
            if(indexed) {
                raster.Palette=Array.ConvertAll(image.Palette.Entries, color => color.ToArgb());
                raster.SetIndexedPixelType();
            } else {
                SwapRedBlue(raster.Pixels);
            }
            return raster;
        }

        public Bitmap ToBitmap() {
            PixelFormat format=BitsPerPixel==24 ? PixelFormat.Format24bppRgb : BitsPerPixel==1 ? PixelFormat.Format1bppIndexed : PixelFormat.Format8bppIndexed;
            var bitmap=new Bitmap(Width, Height, format);
            if(XResolution>0&&YResolution>0) {
                bitmap.SetResolution((float)XResolution, (float)YResolution);
            }
            if(format!=PixelFormat.Format24bppRgb) {
                ColorPalette palette=bitmap.Palette;
                for(int i=0; i<palette.Entries.Length; i++) {
                    palette.Entries[i]=PaletteColor(i);
                }
                bitmap.Palette=palette;
            }
            BitmapData data=bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, format);
            try {
                // Each row goes through a scratch copy, so the red-blue swap for the bitmap's B,
                // G, R order leaves Pixels unchanged.
                var row=new byte[Stride];
                for(int y=0; y<Height; y++) {
                    Buffer.BlockCopy(Pixels, y*Stride, row, 0, Stride);
                    if(BitsPerPixel==24) {
                        SwapRedBlue(row);
                    }
                    Marshal.Copy(row, 0, data.Scan0+y*data.Stride, Stride);
                }
            } finally {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        /// <summary>1 bit is BW; 8 bits are Gray when the palette is the gray ramp, Palette otherwise.</summary>
        private void SetIndexedPixelType() {
            bool gray=true;
            for(int i=0; i<Palette.Length; i++) {
                Color color=Color.FromArgb(Palette[i]);
                // Every entry must be gray, and at 8 bits entry i must also have level i. So the
                // ramp 0..255 counts as Gray, and an inverted ramp counts as Palette.
                gray&=color.R==color.G&&color.G==color.B&&(BitsPerPixel!=8||color.R==i);
            }
            PixelType=BitsPerPixel==1 ? 0 : gray ? 1 : 3;
        }

        /// <summary>BW is black and white, Gray a ramp, Palette the source's colours.</summary>
        private Color PaletteColor(int index) {
            if(PixelType==0) {
                return index==0 ? Color.Black : Color.White;
            }
            if(PixelType==3&&Palette!=null&&index<Palette.Length) {
                return Color.FromArgb(Palette[index]);
            }
            // Gray, and any Palette index past the end of its entries, get the level equal to the
            // index: index 128 gives 128,128,128.
            return Color.FromArgb(255, index, index, index);
        }

        private static void SwapRedBlue(byte[] row) {
            // The x+2<row.Length test stops before an incomplete last triple, so trailing bytes
            // are left alone.
            for(int x=0; x+2<row.Length; x+=3) {
                byte red=row[x];
                row[x]=row[x+2];
                row[x+2]=red;
            }
        }
    }

    /// <summary>
    /// Writes baseline TIFF: one IFD and one strip per page, each strip through
    /// ITiffCompressionService.Compress, so plugin codecs take part.
    /// </summary>
    internal static class TiffWriter {
        public static byte[] Write(IReadOnlyList<RasterBuffer> pages, TiffCompression compression, ITiffCompressionService service) {
            var stream=new MemoryStream();
            var writer=new BinaryWriter(stream);
            writer.Write((byte)'I');
            writer.Write((byte)'I');
            // The header is little-endian 'II' and 42, then a four-byte first-IFD pointer written
            // as 0 and patched once that IFD's offset is known.
            writer.Write((ushort)42);
            long nextIfdPointer=stream.Position;
            writer.Write(0);
            foreach(RasterBuffer page in pages) {
                byte[] strip=service.Compress(compression, page.Pixels, new TiffCodecContext {
                    Width=page.Width,
                    Rows=page.Height,
                    BitsPerPixel=page.BitsPerPixel,
                    BytesPerRow=page.Stride
                });
                // Each block starts on an even offset, as TIFF requires for values stored by
                // offset; Align adds one zero byte when needed.
                long stripOffset=Align(writer);
                writer.Write(strip);
                int samples=page.BitsPerPixel==24 ? 3 : 1;
                long bitsOffset=Align(writer);
                for(int i=0; i<samples; i++) {
                    // Per-sample bit counts, used through an offset only when there are three
                    // samples; a single sample's count sits inline in its IFD entry.
                    writer.Write((ushort)(page.BitsPerPixel/samples));
                }
                long resolutionOffset=Align(writer);
                foreach(double resolution in new[] { page.XResolution, page.YResolution }) {
                    // Each resolution is a rational over 100, so 299.99 dpi becomes 29999/100; a
                    // value of 0 or less falls back to 72.
                    writer.Write((uint)Math.Round((resolution>0 ? resolution : 72)*100));
                    writer.Write(100u);
                }
                long colorMapOffset=0;
                if(page.PixelType==3) {
                    colorMapOffset=Align(writer);
                    // The colour map holds 256 red levels, then 256 green, then 256 blue. Shifts
                    // of 16, 8 and 0 take R, G and B out of the ARGB value. Multiplying by 257
                    // widens 0..255 to 0..65535, so 255 becomes 65535. Entries past the palette,
                    // or all entries when it is null, are black.
                    for(int shift=16; shift>=0; shift-=8) {
                        for(int i=0; i<256; i++) {
                            int entry=page.Palette!=null&&i<page.Palette.Length ? (page.Palette[i]>>shift)&0xFF : 0;
                            writer.Write((ushort)(entry*257));
                        }
                    }
                }
                // Each entry is tag, field type (3 SHORT, 4 LONG, 5 RATIONAL), count, then the
                // value or an offset. Tags are kept in ascending order, as TIFF requires, and the
                // colour map tag 320 goes last.
                var entries=new List<uint[]> {
                    new uint[] { 256, 4, 1, (uint)page.Width },
                    new uint[] { 257, 4, 1, (uint)page.Height },
                    new uint[] { 258, 3, (uint)samples, samples==1 ? (uint)page.BitsPerPixel : (uint)bitsOffset },
                    new uint[] { 259, 3, 1, (uint)compression },
                    new uint[] { 262, 3, 1, page.PixelType==2 ? 2u : page.PixelType==3 ? 3u : 1u },
                    new uint[] { 273, 4, 1, (uint)stripOffset },
                    new uint[] { 277, 3, 1, (uint)samples },
                    new uint[] { 278, 4, 1, (uint)page.Height },
                    new uint[] { 279, 4, 1, (uint)strip.Length },
                    new uint[] { 282, 5, 1, (uint)resolutionOffset },
                    new uint[] { 283, 5, 1, (uint)resolutionOffset+8 },
                    new uint[] { 296, 3, 1, 2 }
                };
                if(page.PixelType==3) {
                    entries.Add(new uint[] { 320, 3, 768, (uint)colorMapOffset });
                }
                long ifdOffset=Align(writer);
                // The previous next-IFD pointer is patched to this IFD first; for the first page
                // that pointer is the header's. Then the IFD is written at the end of the stream.
                stream.Position=nextIfdPointer;
                writer.Write((uint)ifdOffset);
                stream.Position=ifdOffset;
                writer.Write((ushort)entries.Count);
                foreach(uint[] entry in entries) {
                    writer.Write((ushort)entry[0]);
                    writer.Write((ushort)entry[1]);
                    writer.Write(entry[2]);
                    // A single SHORT is left-justified in the four-byte value field and padded
                    // with a zero SHORT; every other entry writes a four-byte value or offset.
                    if(entry[1]==3&&entry[2]==1) {
                        writer.Write((ushort)entry[3]);
                        writer.Write((ushort)0);
                    } else {
                        writer.Write(entry[3]);
                    }
                }
                // This IFD's next pointer stays 0, which ends the chain, unless another page
                // follows and patches it.
                nextIfdPointer=stream.Position;
                writer.Write(0);
            }
            writer.Flush();
            return stream.ToArray();
        }

        private static long Align(BinaryWriter writer) {
            if(writer.BaseStream.Position%2!=0) {
                writer.Write((byte)0);
            }
            return writer.BaseStream.Position;
        }
    }
}
