// Stand-in code shared by the Velvavel.Twain and Velvavel.TwainX stand-ins: converts a feeder page
// to the pixel type asked for and writes it as memory strips, a DIB or a file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Velvavel.VirtualScanner
{
    /// <summary>
    /// One scanned page in TWAIN memory layout: rows top-down, no row padding, RGB in R, G, B order,
    /// BW with 1 for white, Gray and Palette as 8-bit values.
    /// </summary>
    internal sealed class RasterPage
    {
        public int Number;
        public int Width;
        public int Height;
        public int PixelType;
        public int BitsPerPixel;
        public int Stride;
        public byte[] Data;
        public Color[] Palette;
        public float XResolution;
        public float YResolution;

        public int SamplesPerPixel => BitsPerPixel == 24 ? 3 : 1;

        /// <summary>A System.Drawing bitmap of the page in its own pixel format.</summary>
        public Bitmap ToBitmap()
        {
            PixelFormat format = BitsPerPixel == 24 ? PixelFormat.Format24bppRgb : BitsPerPixel == 8 ? PixelFormat.Format8bppIndexed : PixelFormat.Format1bppIndexed;
            var bitmap = new Bitmap(Width, Height, format);
            bitmap.SetResolution(XResolution, YResolution);
            if (Palette != null)
            {
                ColorPalette palette = bitmap.Palette;
                for (int i = 0; i < palette.Entries.Length && i < Palette.Length; i++) palette.Entries[i] = Palette[i];
                bitmap.Palette = palette;
            }
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, format);
            try
            {
                byte[] row = new byte[Stride];
                for (int y = 0; y < Height; y++)
                {
                    Buffer.BlockCopy(Data, y * Stride, row, 0, Stride);
                    if (BitsPerPixel == 24) SwapRedBlue(row);
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, Stride);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        /// <summary>A packed DIB: BITMAPINFOHEADER, colour table, then bottom-up rows padded to 4 bytes, BGR.</summary>
        public byte[] ToDib()
        {
            int padded = (Stride + 3) & ~3;
            int colors = Palette?.Length ?? 0;
            var dib = new byte[40 + colors * 4 + padded * Height];
            using (var writer = new BinaryWriter(new MemoryStream(dib)))
            {
                writer.Write(40);
                writer.Write(Width);
                writer.Write(Height);
                writer.Write((short)1);
                writer.Write((short)BitsPerPixel);
                writer.Write(0);
                writer.Write(padded * Height);
                writer.Write((int)Math.Round(XResolution / 0.0254));
                writer.Write((int)Math.Round(YResolution / 0.0254));
                writer.Write(colors);
                writer.Write(0);
                for (int i = 0; i < colors; i++)
                {
                    writer.Write(Palette[i].B);
                    writer.Write(Palette[i].G);
                    writer.Write(Palette[i].R);
                    writer.Write((byte)0);
                }
            }
            int pixels = 40 + colors * 4;
            byte[] row = new byte[Stride];
            for (int y = 0; y < Height; y++)
            {
                Buffer.BlockCopy(Data, y * Stride, row, 0, Stride);
                if (BitsPerPixel == 24) SwapRedBlue(row);
                Buffer.BlockCopy(row, 0, dib, pixels + (Height - 1 - y) * padded, Stride);
            }
            return dib;
        }

        /// <summary>A BMP file: the 14-byte file header, then the DIB.</summary>
        public byte[] ToBmp()
        {
            byte[] dib = ToDib();
            var bmp = new byte[14 + dib.Length];
            bmp[0] = (byte)'B';
            bmp[1] = (byte)'M';
            BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
            BitConverter.GetBytes(14 + 40 + (Palette?.Length ?? 0) * 4).CopyTo(bmp, 10);
            dib.CopyTo(bmp, 14);
            return bmp;
        }

        /// <summary>The page as a file in the TWAIN file format given (TIFF, BMP, JFIF, PNG).</summary>
        public byte[] Encode(int fileFormat)
        {
            using (Bitmap bitmap = ToBitmap())
            using (var stream = new MemoryStream())
            {
                ImageFormat format = fileFormat == Cap.FfTiff ? ImageFormat.Tiff : fileFormat == Cap.FfJfif ? ImageFormat.Jpeg : fileFormat == Cap.FfPng ? ImageFormat.Png : ImageFormat.Bmp;
                // A 24-bit copy of the converted page, for an encoder that cannot take its own pixel format.
                void SaveRgbCopy()
                {
                    using (var rgb = new Bitmap(Width, Height, PixelFormat.Format24bppRgb))
                    {
                        rgb.SetResolution(XResolution, YResolution);
                        using (Graphics graphics = Graphics.FromImage(rgb)) graphics.DrawImage(bitmap, new Rectangle(0, 0, Width, Height));
                        rgb.Save(stream, format);
                    }
                }
                if (format == ImageFormat.Jpeg && BitsPerPixel != 24)
                {
                    SaveRgbCopy();
                }
                else
                {
                    try
                    {
                        bitmap.Save(stream, format);
                    }
                    catch (NotImplementedException) when (format == ImageFormat.Tiff)
                    {
                        // libgdiplus cannot write 1- and 8-bit TIFF.
                        stream.SetLength(0);
                        SaveRgbCopy();
                    }
                }
                return stream.ToArray();
            }
        }

        private static void SwapRedBlue(byte[] row)
        {
            for (int x = 0; x + 2 < row.Length; x += 3)
            {
                byte red = row[x];
                row[x] = row[x + 2];
                row[x + 2] = red;
            }
        }
    }

    internal static class Raster
    {
        public static string Extension(int fileFormat) => fileFormat == Cap.FfTiff ? ".tif" : fileFormat == Cap.FfJfif ? ".jpg" : fileFormat == Cap.FfPng ? ".png" : ".bmp";

        /// <summary>The source's default palette: 3 bits red, 3 bits green, 2 bits blue.</summary>
        public static Color[] DefaultPalette()
        {
            var colors = new Color[256];
            for (int i = 0; i < 256; i++) colors[i] = Color.FromArgb(255, (i >> 5) * 255 / 7, ((i >> 2) & 7) * 255 / 7, (i & 3) * 255 / 3);
            return colors;
        }

        public static RasterPage Convert(Bitmap source, int pixelType, Color[] palette, float xResolution, float yResolution)
        {
            int width = source.Width, height = source.Height;
            var argb = new byte[width * height * 4];
            using (var copy = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(copy))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImage(source, new Rectangle(0, 0, width, height), 0, 0, width, height, GraphicsUnit.Pixel);
                }
                BitmapData data = copy.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, argb, y * width * 4, width * 4);
                copy.UnlockBits(data);
            }

            var page = new RasterPage { Width = width, Height = height, PixelType = pixelType, XResolution = xResolution, YResolution = yResolution };
            switch (pixelType)
            {
                case Cap.PtBw:
                    page.BitsPerPixel = 1;
                    page.Stride = (width + 7) / 8;
                    page.Palette = new[] { Color.FromArgb(255, 0, 0, 0), Color.FromArgb(255, 255, 255, 255) };
                    break;
                case Cap.PtGray:
                    page.BitsPerPixel = 8;
                    page.Stride = width;
                    page.Palette = new Color[256];
                    for (int i = 0; i < 256; i++) page.Palette[i] = Color.FromArgb(255, i, i, i);
                    break;
                case Cap.PtPalette:
                    page.BitsPerPixel = 8;
                    page.Stride = width;
                    page.Palette = (Color[])palette.Clone();
                    break;
                default:
                    page.BitsPerPixel = 24;
                    page.Stride = width * 3;
                    break;
            }
            page.Data = new byte[page.Stride * height];
            var nearest = new Dictionary<int, byte>();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int at = (y * width + x) * 4;
                    byte blue = argb[at], green = argb[at + 1], red = argb[at + 2];
                    int row = y * page.Stride;
                    switch (page.BitsPerPixel)
                    {
                        case 24:
                            page.Data[row + x * 3] = red;
                            page.Data[row + x * 3 + 1] = green;
                            page.Data[row + x * 3 + 2] = blue;
                            break;
                        case 1:
                            if (Luminance(red, green, blue) >= 128) page.Data[row + x / 8] |= (byte)(0x80 >> (x % 8));
                            break;
                        default:
                            page.Data[row + x] = pixelType == Cap.PtGray ? Luminance(red, green, blue) : Nearest(page.Palette, red, green, blue, nearest);
                            break;
                    }
                }
            }
            return page;
        }

        private static byte Luminance(byte red, byte green, byte blue) => (byte)((red * 299 + green * 587 + blue * 114 + 500) / 1000);

        private static byte Nearest(Color[] palette, byte red, byte green, byte blue, Dictionary<int, byte> cache)
        {
            int key = (red << 16) | (green << 8) | blue;
            if (cache.TryGetValue(key, out byte found)) return found;
            int best = 0, bestDistance = int.MaxValue;
            for (int i = 0; i < palette.Length && i < 256; i++)
            {
                int dr = palette[i].R - red, dg = palette[i].G - green, db = palette[i].B - blue;
                int distance = dr * dr + dg * dg + db * db;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            cache[key] = (byte)best;
            return (byte)best;
        }
    }
}
