/*
 * Drives one TWAIN scanner in process and turns every transfer into a PageTransferred event
 * carrying an Image and the page's ScanPageInfo, or into a ScanError event. The constructor wires
 * up Twain32's events. XferDone records the page info that later events carry, native and file
 * transfers raise their image at once, and memory transfers collect chunks in a
 * MemoryTransferAssembler that XferDone builds into the page. Settings arrive as enum names and
 * are parsed ignoring case. Dispose closes the DSM before disposing Twain32.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Velvavel.Twain.Aux.Contracts;
using Velvavel.Twain.Aux.Transfers;

namespace Velvavel.Twain.Samples.Shared {
	/// <summary>What ScanService calls on its TWAIN session.</summary>
	public interface ITwainSession {
		Twain32 Twain { get; }
		bool IsOpen { get; }
		string GetCapabilitiesSummary();
	}

	/// <summary>The in-process scanner; every call is made on one thread, usually through a proxy.</summary>
	public interface ITwainScanner:IDisposable {
		event EventHandler<ScanPageEventArgs> PageTransferred;
		event EventHandler<ScanErrorEventArgs> ScanError;
		int SourceIndex { get; set; }
		int SourcesCount { get; }
		void OpenDsm();
		bool OpenDataSource();
		bool CloseDataSource();
		string GetSourceProductName(int index);
		void SetShowUI(bool showUI);
		void SetResolution(double dpi);
		void SetPixelType(string pixelType);
		void SetTransferMode(string transferMode);
		void SetFileFormat(string fileFormat);
		string GetCapabilitiesSummary();
		void Acquire();
	}

	/// <summary>
	/// In-process scanner over Twain32: each transferred page, native, memory or file, is raised as
	/// PageTransferred with its info; a failed transfer is raised as ScanError.
	/// </summary>
	public sealed class TwainScanner:ITwainScanner {
		private readonly Twain32 _twain;
		/// <summary>
		/// OpenDsm calls OpenDSM only while this is false, so repeat calls do nothing once an open
		/// has succeeded; a failed open is tried again next time.
		/// </summary>
		private bool _dsmOpen;
		/// <summary>
		/// Info from the latest XferDone, attached to every page raised until the next XferDone.
		/// </summary>
		private ScanPageInfo _info=new();
		/// <summary>
		/// Set by SetupMemXferEvent and cleared when XferDone builds it; while it is null, arriving
		/// chunks are dropped.
		/// </summary>
		private MemoryTransferAssembler? _memory;

		public TwainScanner(IWin32Window parent) {
			_twain=new Twain32 { Parent=parent, AppProductName="Velvavel.Twain.Samples" };
			_twain.XferDone+=OnXferDone;
			// A null native image is reported as a ScanError by Raise.
			_twain.EndXfer+=(_, e) => Raise(e.Image is null ? null : ImageSaver.Clone(e.Image));
			_twain.SetupMemXferEvent+=(_, e) =>
				_memory=new MemoryTransferAssembler(ToDto(e.ImageInfo), _twain.Capabilities.XferMech.GetCurrent()==TwSX.MemFile, long.MaxValue, PaletteOf(e.ImageInfo));
			_twain.MemXferEvent+=(_, e) => _memory?.Add(new MemChunkDto {
				YOffset=e.ImageMemXfer.YOffset,
				Columns=e.ImageMemXfer.Columns,
				Rows=e.ImageMemXfer.Rows,
				BytesPerRow=e.ImageMemXfer.BytesPerRow,
				Data=e.ImageMemXfer.ImageData
			});
			_twain.SetupFileXferEvent+=(_, e) => {
				string directory=Path.Combine(Path.GetTempPath(), "Velvavel.Twain.Samples", "Inproc");
				Directory.CreateDirectory(directory);
				// A new GUID name for each page keeps pages from overwriting each other in the
				// shared temp folder.
				e.FileName=Path.Combine(directory, Guid.NewGuid().ToString("N")+".img");
			};
			_twain.FileXferEvent+=(_, e) => {
				Image page=ImageSaver.LoadClone(e.ImageFileXfer.FileName);
				// The temp file is deleted once it has been loaded, so a successful page leaves
				// nothing behind.
				File.Delete(e.ImageFileXfer.FileName);
				Raise(page);
			};
			_twain.AcquireError+=(_, e) => ScanError?.Invoke(this, new ScanErrorEventArgs(e.Exception));
		}

		public event EventHandler<ScanPageEventArgs>? PageTransferred;
		public event EventHandler<ScanErrorEventArgs>? ScanError;

		public int SourceIndex { get => _twain.SourceIndex; set => _twain.SourceIndex=value; }
		public int SourcesCount => _twain.SourcesCount;

		public void OpenDsm() {
			if(!_dsmOpen) {
				_dsmOpen=_twain.OpenDSM();
			}
		}

		public bool OpenDataSource() => _twain.OpenDataSource();
		public bool CloseDataSource() => _twain.CloseDataSource();
		public string GetSourceProductName(int index) => _twain.GetSourceProductName(index);
		public void SetShowUI(bool showUI) => _twain.ShowUI=showUI;

		public void SetResolution(double dpi) {
			_twain.Capabilities.XResolution.Set((float)dpi);
			_twain.Capabilities.YResolution.Set((float)dpi);
		}

		/// <summary>
		/// Enum.Parse ignores case here, so "rgb" and "RGB" both work; an unknown name throws
		/// ArgumentException.
		/// </summary>
		public void SetPixelType(string pixelType) => _twain.Capabilities.PixelType.Set((TwPixelType)Enum.Parse(typeof(TwPixelType), pixelType, true));
		public void SetTransferMode(string transferMode) => _twain.Capabilities.XferMech.Set((TwSX)Enum.Parse(typeof(TwSX), transferMode, true));
		public void SetFileFormat(string fileFormat) => _twain.Capabilities.ImageFileFormat.Set((TwFF)Enum.Parse(typeof(TwFF), fileFormat, true));

		public string GetCapabilitiesSummary() =>
			$"XResolution: {_twain.Capabilities.XResolution.GetCurrent():0.##}, PixelType: {_twain.Capabilities.PixelType.GetCurrent()}, XferMech: {_twain.Capabilities.XferMech.GetCurrent()}, ImageFileFormat: {_twain.Capabilities.ImageFileFormat.GetCurrent()}";

		public void Acquire() => _twain.Acquire();

		public void Dispose() {
			try {
				// CloseDSM runs inside try so that Twain32 is disposed even when closing throws.
				_twain.CloseDSM();
			} finally {
				_twain.Dispose();
			}
		}

		private void OnXferDone(object? sender, Twain32.XferDoneEventArgs e) {
			Twain32.ImageInfo info=e.GetImageInfo();
			// Recorded before the memory page is built below, so that page carries this transfer's
			// info.
			_info=new ScanPageInfo {
				Width=info.ImageWidth,
				Height=info.ImageLength,
				XResolution=info.XResolution,
				YResolution=info.YResolution,
				BitsPerPixel=info.BitsPerPixel,
				PixelType=info.PixelType.ToString(),
				Compression=info.Compression.ToString()
			};
			// A memory transfer ends here: its strips, or its file bytes, become the page.
			if(_memory is not null) {
				var memory=_memory;
				// Cleared before building, so if Build throws, no stale assembler is left to take
				// later chunks.
				_memory=null;
				Raise(memory.Build().Image);
			}
		}

		private void Raise(Image? page) {
			if(page is null) {
				ScanError?.Invoke(this, new ScanErrorEventArgs(new InvalidOperationException("The transfer gave no image.")));
				return;
			}
			PageTransferred?.Invoke(this, new ScanPageEventArgs(page, _info));
		}

		/// <summary>
		/// Only the Palette pixel type reads the source's palette; every other type passes null.
		/// </summary>
		private ColorPaletteDto? PaletteOf(Twain32.ImageInfo info) =>
			info.PixelType==TwPixelType.Palette ? new ColorPaletteDto { Entries=_twain.Palette.Get().Colors.Select(color => color.ToArgb()).ToArray() } : null;

		private static ImageInfoDto ToDto(Twain32.ImageInfo info) => new() {
			ImageWidth=info.ImageWidth,
			ImageLength=info.ImageLength,
			BitsPerPixel=info.BitsPerPixel,
			PixelType=(int)info.PixelType,
			XResolution=info.XResolution,
			YResolution=info.YResolution
		};
	}
}
