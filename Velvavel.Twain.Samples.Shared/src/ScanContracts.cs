/*
 * Data types passed between scanner code and its callers: scan options, page details, event
 * arguments and the scan result. ScanResult owns its page images. Its Dispose disposes each image
 * and empties the list, so a second call does nothing. The options are an init-only record, so
 * changed copies are made with "with" expressions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Velvavel.Twain.Samples.Shared {
	/// <summary>
	/// Immutable scan options shared by all scanner isolation variants.
	/// </summary>
	public sealed record ScanOptions {
		public int SourceIndex { get; init; } = -1;
		public bool ShowUI { get; init; } = true;
		public double Dpi { get; init; } = 200;
		public string PixelType { get; init; } = "RGB";
		public string TransferMode { get; init; } = "Native";
		public string FileFormat { get; init; } = "Tiff";
		public string TiffCompression { get; init; } = string.Empty;
		public string OutputPath { get; init; } = string.Empty;
		public int PageCount { get; init; } = 1;
	}

	public sealed class ScanPageInfo {
		public int Width { get; init; }
		public int Height { get; init; }
		public double XResolution { get; init; }
		public double YResolution { get; init; }
		public int BitsPerPixel { get; init; }
		public string PixelType { get; init; } = string.Empty;
		public string Compression { get; init; } = string.Empty;
		public string Extended { get; init; } = string.Empty;

		/// <summary>
		/// The "0.##" format drops trailing zeros, so 200 and 199.999 both print "200" and 200.5
		/// prints "200.5". An example: "1700x2200, 24 bpp, RGB, None, 200x200 dpi".
		/// </summary>
		public override string ToString() => $"{Width}x{Height}, {BitsPerPixel} bpp, {PixelType}, {Compression}, {XResolution:0.##}x{YResolution:0.##} dpi";
	}

	public sealed class ScanPageEventArgs:EventArgs {
		public ScanPageEventArgs(Image image, ScanPageInfo info) {
			Image=image;
			Info=info;
		}

		public Image Image { get; }
		public ScanPageInfo Info { get; }
	}

	public sealed class ScanErrorEventArgs:EventArgs {
		public ScanErrorEventArgs(Exception exception) {
			Exception=exception;
		}

		public Exception Exception { get; }
		public string Message => Exception.Message;
	}

	/// <summary>
	/// Transfer result ownership is explicit; callers dispose <see cref="Pages"/>
	/// after saving or attaching images to UI.
	/// </summary>
	public sealed class ScanResult:IDisposable {
		public List<Image> Pages { get; } = new();
		public string Summary { get; set; } = string.Empty;
		public void Dispose() {
			foreach(var image in Pages) {
				image.Dispose();
			}
			// Clearing the list after disposal keeps a repeated Dispose from disposing the same
			// images twice.
			Pages.Clear();
		}
	}

	public sealed class ScanProgressEventArgs:EventArgs {
		/// <summary>
		/// Page is 0 when the caller gives none.
		/// </summary>
		public ScanProgressEventArgs(string message, int page=0) {
			Message=message;
			Page=page;
		}

		public string Message { get; }
		public int Page { get; }
	}

}
