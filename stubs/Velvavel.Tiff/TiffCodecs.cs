// Stand-in for the maker's Velvavel.Tiff library, which no registry serves: TIFF compression tag
// values, the codec interface and a registry holding the built-in None and PackBits codecs.
using System;
using System.Collections.Generic;
using System.IO;

namespace Velvavel.Tiff.Core
{
    /// <summary>Values of the TIFF Compression tag (259).</summary>
    public enum TiffCompression : ushort
    {
        None = 1,
        CcittRle = 2,
        CcittFax3 = 3,
        CcittFax4 = 4,
        Lzw = 5,
        Jpeg = 7,
        AdobeDeflate = 8,
        PackBits = 32773,
        Deflate = 32946,
    }

    /// <summary>What a codec needs of the strip it compresses.</summary>
    public sealed class TiffCodecContext
    {
        public int Width { get; set; }
        public int Rows { get; set; }
        public int BitsPerPixel { get; set; }
        public int BytesPerRow { get; set; }
    }

    public interface ITiffCompressionCodec
    {
        TiffCompression Compression { get; }
        byte[] Compress(byte[] pixels, TiffCodecContext context);
    }

    public sealed class TiffCodecRegistry
    {
        private readonly Dictionary<TiffCompression, ITiffCompressionCodec> _codecs = new Dictionary<TiffCompression, ITiffCompressionCodec>();

        public TiffCodecRegistry()
        {
            Register(new NoneCodec());
            Register(new PackBitsCodec());
        }

        public bool Contains(TiffCompression compression) => _codecs.ContainsKey(compression);

        public ITiffCompressionCodec Get(TiffCompression compression) =>
            _codecs.TryGetValue(compression, out ITiffCompressionCodec codec) ? codec : throw new KeyNotFoundException("No TIFF codec for " + compression + ".");

        /// <summary>Refuses a second codec for one compression.</summary>
        public void Register(ITiffCompressionCodec codec)
        {
            if (codec == null) throw new ArgumentNullException(nameof(codec));
            if (_codecs.ContainsKey(codec.Compression)) throw new InvalidOperationException("A TIFF codec is already registered for " + codec.Compression + ".");
            _codecs.Add(codec.Compression, codec);
        }

        public void RegisterOrReplace(ITiffCompressionCodec codec)
        {
            if (codec == null) throw new ArgumentNullException(nameof(codec));
            _codecs[codec.Compression] = codec;
        }

        private sealed class NoneCodec : ITiffCompressionCodec
        {
            public TiffCompression Compression => TiffCompression.None;
            public byte[] Compress(byte[] pixels, TiffCodecContext context) => pixels;
        }

        /// <summary>PackBits, each row packed on its own as TIFF requires.</summary>
        private sealed class PackBitsCodec : ITiffCompressionCodec
        {
            public TiffCompression Compression => TiffCompression.PackBits;

            public byte[] Compress(byte[] pixels, TiffCodecContext context)
            {
                int rowLength = context.BytesPerRow > 0 ? context.BytesPerRow : pixels.Length;
                var output = new MemoryStream();
                for (int row = 0; row < pixels.Length; row += rowLength) PackRow(pixels, row, Math.Min(rowLength, pixels.Length - row), output);
                return output.ToArray();
            }

            private static void PackRow(byte[] data, int start, int length, MemoryStream output)
            {
                int end = start + length, i = start;
                while (i < end)
                {
                    int run = 1;
                    while (i + run < end && run < 128 && data[i + run] == data[i]) run++;
                    if (run > 1)
                    {
                        output.WriteByte((byte)(1 - run));
                        output.WriteByte(data[i]);
                        i += run;
                        continue;
                    }
                    int literal = 1;
                    while (i + literal < end && literal < 128 && (i + literal + 1 >= end || data[i + literal] != data[i + literal + 1])) literal++;
                    output.WriteByte((byte)(literal - 1));
                    output.Write(data, i, literal);
                    i += literal;
                }
            }
        }
    }
}
