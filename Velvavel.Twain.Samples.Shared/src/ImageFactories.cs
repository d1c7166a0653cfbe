/*
 * Supplies the factory that loads a BMP stream into a Bitmap, plus two stream providers. One
 * provider returns a new MemoryStream. The other creates a new temp file and returns it open.
 */
using System;
using System.Drawing;
using System.IO;

namespace Velvavel.Twain.Samples.Shared {
	/// <summary>
	/// Loads TWAIN BMP streams into bitmaps.
	/// </summary>
	public sealed class BmpImageFactory : IImageFactory<Bitmap> {
		public Bitmap Create(Stream stream) => new(stream);
	}

	public sealed class TempFileStreamProvider : IStreamProvider {
		public Stream GetStream() {
			string path = Path.Combine(Path.GetTempPath(), "Velvavel.Twain.Samples", Guid.NewGuid().ToString("N")+".tmp");
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			// The GUID name together with CreateNew means each call gets its own file, and
			// DeleteOnClose removes that file when the stream is disposed.
			return new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 64*1024, FileOptions.DeleteOnClose);
		}
	}

	public sealed class MemoryStreamProvider : IStreamProvider {
		public Stream GetStream() => new MemoryStream();
	}
}
