/*
 * Gathers the chunks of memory transfers within a byte limit and turns them into a result.
 * ChunkList keeps a running byte total and refuses any chunk that would take it over the limit.
 * MemoryTransferAssembler, on the client, either joins the chunk bytes into a file or rebuilds a
 * raster with RasterBuffer.FromChunks. The two TIFF accumulators, on the host, encode one raster
 * or several pages with TiffWriter and check the encoded size against the same limit. They report
 * any failure through an out error string instead of throwing. The expected order is Add for each
 * chunk, or AddPage for each page, then a single Build, BuildTiff or Finish.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

using Velvavel.Tiff.Core;
using Velvavel.Twain.Aux.Client;
using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Transfers {
    /// <summary>
    /// Client side of a memory transfer: collects the strips of one image within a byte limit and
    /// builds the image (Memory) or the file bytes that the chunks carry (MemoryFile).
    /// </summary>
    public sealed class MemoryTransferAssembler {
        private readonly ImageInfoDto _info;
        private readonly bool _isMemFile;
        private readonly ColorPaletteDto _palette;
        private readonly ChunkList _chunks;

        public MemoryTransferAssembler(ImageInfoDto info, bool isMemFile, long maxBytes, ColorPaletteDto palette) {
            _info=info;
            _isMemFile=isMemFile;
            _palette=palette;
            _chunks=new ChunkList(maxBytes);
        }

        /// <summary>False once the chunks would pass the byte limit; the chunk is then dropped.</summary>
        public bool Add(MemChunkDto chunk) => _chunks.Add(chunk);

        public TransferResult Build() {
            if(_isMemFile) {
                // Chunks are joined in the order they were accepted; a chunk with null Data adds
                // no bytes.
                byte[] data=_chunks.Items.SelectMany(chunk => chunk.Data??Array.Empty<byte>()).ToArray();
                // Data is always the joined bytes; Image is null when they do not decode as an
                // image.
                return new TransferResult { Data=data, Image=ImageDataMaterializer.TryCreateImage(data), ImageInfo=_info, IsMemFile=true };
            }
            RasterBuffer raster=RasterBuffer.FromChunks(_info, _palette, _chunks.Items);
            // Here Data holds the raw pixel buffer rather than file bytes, and IsMemFile keeps its
            // default.
            return new TransferResult { Data=raster.Pixels, Image=raster.ToBitmap(), ImageInfo=_info };
        }
    }

    /// <summary>The strips of one image, refused past a byte limit.</summary>
    internal sealed class ChunkList {
        private readonly long _maxBytes;
        /// <summary>
        /// Never exceeds _maxBytes, because a chunk is counted only once it has been accepted.
        /// </summary>
        private long _bytes;

        public ChunkList(long maxBytes) => _maxBytes=maxBytes;

        public List<MemChunkDto> Items { get; }=new List<MemChunkDto>();

        public bool Add(MemChunkDto chunk) {
            long length=chunk.Data?.Length??0;
            // Reaching the limit exactly is allowed. With a limit of 100 and 60 bytes held, a
            // 50-byte chunk is refused (110 > 100) but a 40-byte one is accepted (100). Empty
            // chunks are always accepted.
            if(_bytes+length>_maxBytes) {
                return false;
            }
            _bytes+=length;
            Items.Add(chunk);
            return true;
        }
    }

    public static class ImageDataMaterializer {
        /// <summary>The decoded image, or null when the bytes are empty or no image format.</summary>
        public static Image TryCreateImage(byte[] data) {
            if(data==null||data.Length==0) {
                return null;
            }
            try {
                // The stream is not disposed, because a Bitmap built from a stream needs that
                // stream open for the image's lifetime.
                return new Bitmap(new MemoryStream(data));
            } catch {
                return null;
            }
        }
    }

    /// <summary>Host side of a single-page memory TIFF: the strips of one image, then one TIFF.</summary>
    public sealed class MemoryTiffAccumulator {
        private readonly ImageInfoDto _info;
        private readonly ColorPaletteDto _palette;
        private readonly long _maxBytes;
        private readonly TiffCompression _compression;
        private readonly ITiffCompressionService _service;
        private readonly ChunkList _chunks;

        public MemoryTiffAccumulator(ImageInfoDto info, ColorPaletteDto palette, long maxBytes, TiffCompression compression, ITiffCompressionService service) {
            _info=info??throw new ArgumentNullException(nameof(info));
            _palette=palette;
            _maxBytes=maxBytes;
            _compression=compression;
            _service=service??throw new ArgumentNullException(nameof(service));
            _chunks=new ChunkList(maxBytes);
        }

        public bool Add(MemChunkDto chunk) => _chunks.Add(chunk);

        public byte[] BuildTiff(out string error) {
            try {
                // The limit is checked again on the encoded TIFF, because headers and compression
                // make its size differ from the chunk bytes accepted by Add.
                byte[] tiff=TiffWriter.Write(new[] { RasterBuffer.FromChunks(_info, _palette, _chunks.Items) }, _compression, _service);
                error=tiff.Length>_maxBytes ? "MemXfer TIFF exceeds the configured size limit." : null;
                // On success error is null and the bytes are returned; on failure the bytes are
                // null and error says why.
                return error==null ? tiff : null;
            } catch(Exception ex) {
                error=ex.Message;
                return null;
            }
        }
    }

    /// <summary>Host side of a multi-page memory TIFF: whole pages in, one TIFF with every page out.</summary>
    public sealed class MemoryMultipageTiffAccumulator : IDisposable {
        private readonly long _maxBytes;
        private readonly TiffCompression _compression;
        private readonly ITiffCompressionService _service;
        private readonly List<RasterBuffer> _pages=new List<RasterBuffer>();

        public MemoryMultipageTiffAccumulator(long maxBytes, TiffCompression compression, ITiffCompressionService service) {
            _maxBytes=maxBytes;
            _compression=compression;
            _service=service??throw new ArgumentNullException(nameof(service));
        }

        public int PageCount => _pages.Count;

        public void AddPage(ImageInfoDto info, ColorPaletteDto palette, IReadOnlyList<MemChunkDto> chunks) {
            // Each page is converted as it arrives. Pages are not measured against the limit here,
            // only in Finish, and exceptions from FromChunks propagate to the caller.
            _pages.Add(RasterBuffer.FromChunks(info, palette, chunks));
        }

        public byte[] Finish(out string error) {
            try {
                // Pages are written in the order AddPage received them.
                byte[] tiff=TiffWriter.Write(_pages, _compression, _service);
                error=tiff.Length>_maxBytes ? "MemXfer multi-page TIFF exceeds the configured size limit." : null;
                return error==null ? tiff : null;
            } catch(Exception ex) {
                error=ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Only drops the held pages.
        /// </summary>
        public void Dispose() => _pages.Clear();
    }
}
