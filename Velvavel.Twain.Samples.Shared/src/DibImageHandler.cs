/*
 * Turns a packed DIB in native memory (info header, palette, pixels) into a BMP stream. It reads
 * the header, works out the DIB's total byte size, writes the 14-byte BMP file header and then
 * copies the DIB bytes after it. The stream comes from the provider, or is a new MemoryStream when
 * there is none, and it is rewound before it is returned.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Velvavel.Twain.Samples.Shared {
	/// <summary>
	/// Builds an in-memory BMP stream from TWAIN DIB native pointer.
	/// </summary>
	public sealed class DibImageHandler : IImageHandler {
		public Stream PtrToStream(IntPtr ptr, IStreamProvider? provider) {
			var output = provider?.GetStream() ?? new MemoryStream();
			var header = (BitmapInfoHeader)Marshal.PtrToStructure(ptr, typeof(BitmapInfoHeader));
			int padding = 0;
			if(header.BiCompression==0) {
				int bytesPerRow=(header.BiWidth*header.BiBitCount)>>3;
				int rowAlignment=((bytesPerRow&3)!=0)?(4-(bytesPerRow&3)):0;
				// Rows are padded to 4 bytes. For example, width 101 at 24 bpp gives 303 bytes,
				// plus 1 byte, so 304 per row; at height 10 that is 3040 bytes, all of it padding
				// when BiSizeImage is 0.
				padding=Math.Max(((header.BiHeight*(bytesPerRow+rowAlignment))-header.BiSizeImage),0);
			}
			// Each palette entry takes 4 bytes, hence the shift by 2.
			int dibSize=header.BiSize+header.BiSizeImage+padding+(header.PaletteEntryCount<<2);

			using(var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, leaveOpen: true)) {
				writer.Write((ushort)0x4D42);
				writer.Write(14+dibSize);
				writer.Write(0);
				// This is the pixel-data offset: the file header, the info header and the palette.
				writer.Write(14+header.BiSize+(header.PaletteEntryCount<<2));

				byte[] pixels = new byte[dibSize];
				Marshal.Copy(ptr, pixels, 0, pixels.Length);
				writer.Write(pixels);
			}

			output.Position = 0;
			return output;
		}

		[StructLayout(LayoutKind.Sequential, Pack = 2)]
		private sealed class BitmapInfoHeader {
			public int BiSize;
			public int BiWidth;
			public int BiHeight;
			public short BiPlanes;
			public short BiBitCount;
			public int BiCompression;
			public int BiSizeImage;
			public int BiXPelsPerMeter;
			public int BiYPelsPerMeter;
			public int BiClrUsed;
			public int BiClrImportant;

			public int PaletteEntryCount {
				get {
					// 8 bpp with BiClrUsed 0 gives 256 entries; above 8 bpp with BiClrUsed 0 gives
					// none.
					if(BiClrUsed!=0||BiBitCount>8) {
						return BiClrUsed;
					}
					return 1<<BiBitCount;
				}
			}
		}
	}
}
