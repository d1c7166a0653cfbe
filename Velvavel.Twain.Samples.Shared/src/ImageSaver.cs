/*
 * Copies and saves System.Drawing images, choosing the format from the file extension. Clone,
 * LoadClone and FromBytes return a new Bitmap drawn from the source, so the result does not need
 * the file or stream kept open. Save and SaveMultipageTiff create the target folder first. When
 * GDI+ throws NotImplementedException for TIFF, both fall back to WriteTiff.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Velvavel.Twain.Samples.Shared {
	/// <summary>
	/// Clones, serializes, and saves System.Drawing images without holding source streams.
	/// </summary>
	public static class ImageSaver {
		public static Image Clone(Image image)=>new Bitmap(image);
		public static Image LoadClone(string path) {
			using Image image=Image.FromFile(path);
			// The copy is made before the using disposes the loaded image and releases the file.
			return new Bitmap(image);
		}
		public static Image FromBytes(byte[] data) {
			using var stream=new MemoryStream(data);
			using Image image=Image.FromStream(stream);
			return new Bitmap(image);
		}
		public static byte[] ToBytes(Image image, ImageFormat format) {
			using var stream=new MemoryStream();
			image.Save(stream, format);
			return stream.ToArray();
		}

		public static void Save(Image image, string path) {
			string? directory=Path.GetDirectoryName(Path.GetFullPath(path));
			// GetDirectoryName gives null for a root path, so the check skips CreateDirectory in
			// that case.
			if(!string.IsNullOrWhiteSpace(directory)) {
				Directory.CreateDirectory(directory);
			}
			try {
				image.Save(path, GetFormat(path));
			} catch(NotImplementedException) when(GetFormat(path).Equals(ImageFormat.Tiff)) {
				WriteTiff(new[] { image }, path);
			}
		}

		public static void SaveMultipageTiff(IReadOnlyList<Image> images, string path) {
			if(images.Count==0) {
				throw new ArgumentException("At least one image is required.", nameof(images));
			}

			string? directory=Path.GetDirectoryName(Path.GetFullPath(path));
			if(!string.IsNullOrWhiteSpace(directory)) {
				Directory.CreateDirectory(directory);
			}

			// First throws InvalidOperationException if no TIFF encoder is installed.
			var tiffCodec=ImageCodecInfo.GetImageEncoders().First(info=>info.FormatID==ImageFormat.Tiff.Guid);
			using var parameters=new EncoderParameters(1);

			try {
				parameters.Param[0]=new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
				images[0].Save(path, tiffCodec, parameters);

				for(int pageIndex=1; pageIndex<images.Count; pageIndex++) {
					parameters.Param[0]=new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
					// Every later page is appended through images[0], which holds the open
					// multi-frame file, in list order.
					images[0].SaveAdd(images[pageIndex], parameters);
				}

				parameters.Param[0]=new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
				images[0].SaveAdd(parameters);
			} catch(NotImplementedException) {
				// The fallback rewrites the whole file from all the pages, replacing any partial
				// output.
				WriteTiff(images, path);
			}
		}

		/// <summary>
		/// libgdiplus (Mono, and System.Drawing on Linux) cannot write frames, nor 1- and 8-bit TIFF:
		/// the pages are written as one baseline TIFF by the Aux TIFF writer instead.
		/// </summary>
		private static void WriteTiff(IEnumerable<Image> images, string path) {
			// The pages are converted to raster buffers and written uncompressed.
			File.WriteAllBytes(path, Velvavel.Twain.Aux.Transfers.TiffWriter.Write(images.Select(Velvavel.Twain.Aux.Transfers.RasterBuffer.FromImage).ToList(), Velvavel.Tiff.Core.TiffCompression.None, new Velvavel.Twain.Aux.Transfers.TiffCompressionService()));
		}

		private static ImageFormat GetFormat(string path) {
			// The extension is lower-cased, so ".TIF" is saved as TIFF; an unknown or missing
			// extension, as in "scan.dat", is saved as PNG.
			return Path.GetExtension(path).ToLowerInvariant() switch {
				".jpg" or ".jpeg" => ImageFormat.Jpeg,
				".bmp" => ImageFormat.Bmp,
				".tif" or ".tiff" => ImageFormat.Tiff,
				".gif" => ImageFormat.Gif,
				_ => ImageFormat.Png,
			};
		}
	}
}
