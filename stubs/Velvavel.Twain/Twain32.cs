// Stand-in for the maker's Velvavel.Twain library (class Twain32), which no registry serves. It drives
// the virtual scanner of ../VirtualScanner instead of a TWAIN DSM and a device: see the README.
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Velvavel.VirtualScanner;

namespace Velvavel.Twain
{
    /// <summary>
    /// Each public call on Twain32 is forwarded to a private VirtualSession subclass. Capability,
    /// palette and Typed reads and writes act on the CapState entries of the session's open source,
    /// fetched through RequireOpenSource, so OpenDSM and OpenDataSource come before them. During
    /// Acquire the session's overrides turn each step of a page transfer into the matching event.
    /// Every override returns the handler's Cancel flag to the session. In NativeImage, services
    /// registered on the component (IImageHandler, IStreamProvider, IImageFactory) decide how the
    /// page's DIB or BMP bytes become the EndXfer image.
    /// </summary>
    public enum TwCap : ushort { XferCount = 1, IPixelType = 257, IXferMech = 259, ImageFileFormat = 4364, XResolution = 4376, YResolution = 4377, ExtImageInfo = 4399 }
    public enum TwSX : ushort { Native = 0, File = 1, Memory = 2, MemFile = 4 }
    public enum TwPixelType : ushort { BW = 0, Gray = 1, RGB = 2, Palette = 3 }
    public enum TwFF : ushort { Tiff = 0, Bmp = 2, Jfif = 4, Png = 7 }
    public enum TwEI : ushort { DocumentNumber = 0x123A, PageNumber = 0x123B, PaperCount = 0x1249 }
    public enum TwCompression : ushort { None = 0 }
    public enum TwDE : ushort { CheckAutomaticCapture = 0, CheckBattery = 1, CheckDeviceOnline = 2 }
    public enum TwFL : ushort { None = 0, Off = 1, On = 2, Auto = 3, RedEye = 4 }

    [Flags]
    public enum TwQC : ushort { Get = 1, Set = 2, GetDefault = 4, GetCurrent = 8, Reset = 16, SetConstraint = 32 }

    [Flags]
    public enum TwainStateFlag { DsmOpen = 1, DSOpen = 2, DSEnabled = 4, DSReady = 8 }

    /// <summary>Turns the native DIB of a transfer into a stream.</summary>
    public interface IImageHandler
    {
        Stream PtrToStream(IntPtr dib, IStreamProvider provider);
    }

    public interface IStreamProvider
    {
        Stream GetStream();
    }

    public interface IImageFactory<T>
    {
        T Create(Stream stream);
    }

    public interface ICapability<T>
    {
        T GetCurrent();
        void Set(T value);
    }

    public interface ICapability2<T> : ICapability<T> { }

    public sealed class TwainCapabilities
    {
        internal TwainCapabilities(Twain32 twain)
        {
            XResolution = new Capability<float>(twain, TwCap.XResolution);
            YResolution = new Capability<float>(twain, TwCap.YResolution);
            PixelType = new Capability<TwPixelType>(twain, TwCap.IPixelType);
            XferMech = new Capability<TwSX>(twain, TwCap.IXferMech);
            ImageFileFormat = new Capability<TwFF>(twain, TwCap.ImageFileFormat);
        }

        public ICapability<float> XResolution { get; }
        public ICapability<float> YResolution { get; }
        public ICapability<TwPixelType> PixelType { get; }
        public ICapability<TwSX> XferMech { get; }
        /// <summary>The same capabilities under TWAIN's names, which clients send and the Aux host looks up by name.</summary>
        public ICapability<TwPixelType> IPixelType => PixelType;
        public ICapability<TwSX> IXferMech => XferMech;
        public ICapability<TwFF> ImageFileFormat { get; }

        private sealed class Capability<T> : ICapability2<T>
        {
            private readonly Twain32 _twain;
            private readonly TwCap _cap;

            public Capability(Twain32 twain, TwCap cap)
            {
                _twain = twain;
                _cap = cap;
            }

            public T GetCurrent() => (T)_twain.GetCurrentCap(_cap);
            public void Set(T value) => _twain.SetCap(_cap, value);
        }
    }

    public sealed class Twain32 : Component
    {
        private readonly Session _session;

        public Twain32()
        {
            _session = new Session(this);
            Capabilities = new TwainCapabilities(this);
            Palette = new TwainPalette(this);
        }

        public string AppProductName { get; set; }
        public string DsmPath { get; set; }
        public IWin32Window Parent { get; set; }
        public bool ShowUI { get; set; }
        public bool DisableAfterAcquire { get; set; } = true;
        public int SourceIndex { get => _session.SourceIndex; set => _session.SourceIndex = value; }
        public int SourcesCount => _session.SourcesCount;
        public int ImageCount => _session.Transferred.Count;
        public TwainCapabilities Capabilities { get; }
        public TwainPalette Palette { get; }

        public event EventHandler<TwainStateEventArgs> TwainStateChanged;
        public event EventHandler<XferDoneEventArgs> XferDone;
        public event EventHandler<EndXferEventArgs> EndXfer;
        public event EventHandler<SetupMemXferEventArgs> SetupMemXferEvent;
        public event EventHandler<MemXferEventArgs> MemXferEvent;
        public event EventHandler<SetupFileXferEventArgs> SetupFileXferEvent;
        public event EventHandler<FileXferEventArgs> FileXferEvent;
        public event EventHandler AcquireCompleted;
        public event EventHandler<AcquireErrorEventArgs> AcquireError;
        /// <summary>The virtual scanner raises no device events.</summary>
        public event EventHandler<DeviceEventEventArgs> DeviceEvent;

        public bool OpenDSM() => _session.OpenDsm();
        public void CloseDSM() => _session.CloseDsm();
        public bool OpenDataSource() => _session.OpenSourceAt(SourceIndex);
        public bool CloseDataSource() => _session.CloseSource();
        /// <summary>There is no dialog to show: the default source stays selected.</summary>
        public bool SelectSource() => SourcesCount > 0;
        public int GetDefaultSource() => SourceIndex;
        public void SetDefaultSource(int index)
        {
            _session.GetSource(index);
            SourceIndex = index;
        }
        public string GetSourceProductName(int index) => _session.GetSource(index).Name;
        public Identity GetSourceIdentity(int index) => new Identity(_session.GetSource(index).Name);
        public bool GetIsSourceTwain2Compatible(int index) => _session.GetSource(index) != null;

        /// <summary>Transfers every page and returns after AcquireCompleted; Show UI scans as if Scan was pressed.</summary>
        public void Acquire() => _session.Acquire();

        /// <summary>An image of the last acquire, decoded anew from its BMP bytes on each call.</summary>
        public Image GetImage(int index) => new Bitmap(new MemoryStream(_session.Transferred[index].ToBmp()));

        public object GetCap(TwCap capability)
        {
            CapState state = Cap(capability);
            switch (state.Kind)
            {
                case CapKind.Range:
                    return Range.CreateRange(state.Min, state.Max, state.Step, state.Default, state.Current);
                case CapKind.Enumeration:
                    return new Enumeration(state.Allowed.Select(value => Typed(capability, value)).ToArray());
                default:
                    return state.Current;
            }
        }

        public object GetCurrentCap(TwCap capability) => Typed(capability, Cap(capability).Current);
        public object GetDefaultCap(TwCap capability) => Typed(capability, Cap(capability).Default);

        /// <summary>Unknown capabilities report no support at all.</summary>
        public TwQC IsCapSupported(TwCap capability) =>
            _session.OpenSource?.Caps.ContainsKey((int)capability) == true ? (TwQC)Velvavel.VirtualScanner.Cap.QcAll : 0;

        public void ResetCap(TwCap capability) => Cap(capability).Reset();

        public void ResetAllCap()
        {
            foreach (CapState state in _session.RequireOpenSource().Caps.Values) state.Reset();
        }

        public void SetCap(TwCap capability, object value) => Cap(capability).Set(value);
        public void SetCap(TwCap capability, object[] values) => Cap(capability).SetList(values, true);
        public void SetCap(TwCap capability, Range range) => Cap(capability).SetBounds(Convert.ToDouble(range.MinValue), Convert.ToDouble(range.MaxValue), range.CurrentValue);
        public void SetConstraintCap(TwCap capability, object value) => Cap(capability).SetList(new[] { value }, false);
        public void SetConstraintCap(TwCap capability, object[] values) => Cap(capability).SetList(values, false);
        public void SetConstraintCap(TwCap capability, Range range) => Cap(capability).SetBounds(Convert.ToDouble(range.MinValue), Convert.ToDouble(range.MaxValue), null);

        protected override void Dispose(bool disposing)
        {
            if (disposing) _session.CloseDsm();
            base.Dispose(disposing);
        }

        private CapState Cap(TwCap capability) => _session.RequireOpenSource().GetCap((int)capability);

        private static object Typed(TwCap capability, object value)
        {
            switch (capability)
            {
                case TwCap.IPixelType: return (TwPixelType)(int)value;
                case TwCap.IXferMech: return (TwSX)(int)value;
                case TwCap.ImageFileFormat: return (TwFF)(int)value;
                default: return value;
            }
        }

        private static ImageInfo InfoOf(RasterPage page) => new ImageInfo
        {
            ImageWidth = page.Width,
            ImageLength = page.Height,
            BitsPerPixel = (short)page.BitsPerPixel,
            BitsPerSample = Enumerable.Repeat((short)(page.BitsPerPixel == 1 ? 1 : 8), page.SamplesPerPixel).ToArray(),
            Compression = TwCompression.None,
            PixelType = (TwPixelType)page.PixelType,
            Planar = false,
            XResolution = page.XResolution,
            YResolution = page.YResolution
        };

        private sealed class Session : VirtualSession
        {
            private readonly Twain32 _owner;

            public Session(Twain32 owner) => _owner = owner;

            protected override void StateChanged(int state) => _owner.TwainStateChanged?.Invoke(_owner, new TwainStateEventArgs((TwainStateFlag)state));

            protected override bool SetupMemXfer(RasterPage page, uint bufferSize)
            {
                var args = new SetupMemXferEventArgs(InfoOf(page), bufferSize);
                _owner.SetupMemXferEvent?.Invoke(_owner, args);
                return args.Cancel;
            }

            protected override bool MemXfer(RasterPage page, int row, int rows, byte[] data)
            {
                var args = new MemXferEventArgs(new ImageMemXfer
                {
                    XOffset = 0,
                    YOffset = row,
                    Columns = rows == 0 ? 0 : page.Width,
                    Rows = rows,
                    BytesPerRow = rows == 0 ? 0 : page.Stride,
                    Compression = TwCompression.None,
                    ImageData = data
                });
                _owner.MemXferEvent?.Invoke(_owner, args);
                return args.Cancel;
            }

            protected override string SetupFileXfer(RasterPage page, out bool cancel)
            {
                var args = new SetupFileXferEventArgs();
                _owner.SetupFileXferEvent?.Invoke(_owner, args);
                cancel = args.Cancel;
                return args.FileName;
            }

            protected override bool XferDone(RasterPage page)
            {
                var args = new XferDoneEventArgs(page);
                _owner.XferDone?.Invoke(_owner, args);
                return args.Cancel;
            }

            protected override bool NativeImage(RasterPage page)
            {
                var handler = (IImageHandler)_owner.GetService(typeof(IImageHandler));
                var provider = (IStreamProvider)_owner.GetService(typeof(IStreamProvider));
                Stream stream;
                if (handler != null)
                {
                    byte[] dib = page.ToDib();
                    IntPtr pointer = Marshal.AllocHGlobal(dib.Length);
                    try
                    {
                        Marshal.Copy(dib, 0, pointer, dib.Length);
                        stream = handler.PtrToStream(pointer, provider);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(pointer);
                    }
                }
                else
                {
                    stream = provider?.GetStream() ?? new MemoryStream();
                    byte[] bmp = page.ToBmp();
                    stream.Write(bmp, 0, bmp.Length);
                }
                // A readable stream becomes the event's image; a write-only one (a pipe) was the
                // handler's destination, and the page itself is given instead.
                Image image;
                if (stream != null && stream.CanRead && stream.CanSeek)
                {
                    var bytes = new MemoryStream();
                    stream.Position = 0;
                    stream.CopyTo(bytes);
                    stream.Dispose();
                    bytes.Position = 0;
                    var factory = (IImageFactory<Bitmap>)_owner.GetService(typeof(IImageFactory<Bitmap>));
                    image = factory != null ? factory.Create(bytes) : new Bitmap(bytes);
                }
                else
                {
                    image = page.ToBitmap();
                }
                var args = new EndXferEventArgs(image);
                _owner.EndXfer?.Invoke(_owner, args);
                return args.Cancel;
            }

            protected override bool FileXfer(RasterPage page, string fileName, int format)
            {
                var args = new FileXferEventArgs(new ImageFileXfer { FileName = fileName, Format = (TwFF)format });
                _owner.FileXferEvent?.Invoke(_owner, args);
                return args.Cancel;
            }

            protected override void AcquireCompleted() => _owner.AcquireCompleted?.Invoke(_owner, EventArgs.Empty);

            protected override void AcquireError(Exception error) => _owner.AcquireError?.Invoke(_owner, new AcquireErrorEventArgs(error));
        }

        public sealed class Identity
        {
            internal Identity(string name) => Name = name;
            public string Name { get; }
            public string Manufacturer => "Velvavel virtual scanner";
            public string Family => "Virtual feeder";
            public Version Version => new Version(1, 0);
            public Version ProtocolVersion => new Version(2, 4);
        }

        public sealed class Range
        {
            private Range() { }
            public object MinValue { get; private set; }
            public object MaxValue { get; private set; }
            public object StepSize { get; private set; }
            public object DefaultValue { get; private set; }
            public object CurrentValue { get; private set; }

            public static Range CreateRange(object min, object max, object step, object defaultValue, object currentValue) =>
                new Range { MinValue = min, MaxValue = max, StepSize = step, DefaultValue = defaultValue, CurrentValue = currentValue };
        }

        public sealed class Enumeration
        {
            private readonly object[] _items;
            internal Enumeration(object[] items) => _items = items;
            public int Count => _items.Length;
            public object this[int index] => _items[index];
        }

        public sealed class ImageInfo
        {
            public int ImageWidth { get; internal set; }
            public int ImageLength { get; internal set; }
            public short BitsPerPixel { get; internal set; }
            public short[] BitsPerSample { get; internal set; }
            public TwCompression Compression { get; internal set; }
            public TwPixelType PixelType { get; internal set; }
            public bool Planar { get; internal set; }
            public float XResolution { get; internal set; }
            public float YResolution { get; internal set; }
        }

        public sealed class ExtImageInfo
        {
            private readonly InfoItem[] _items;
            internal ExtImageInfo(InfoItem[] items) => _items = items;
            public int Count => _items.Length;
            public InfoItem this[int index] => _items[index];

            public sealed class InfoItem
            {
                public TwEI InfoId { get; internal set; }
                public bool IsSuccess { get; internal set; }
                public object Value { get; internal set; }
            }
        }

        public sealed class ImageMemXfer
        {
            public int XOffset { get; internal set; }
            public int YOffset { get; internal set; }
            public int Columns { get; internal set; }
            public int Rows { get; internal set; }
            public int BytesPerRow { get; internal set; }
            public TwCompression Compression { get; internal set; }
            public byte[] ImageData { get; internal set; }
        }

        public sealed class ImageFileXfer
        {
            public string FileName { get; internal set; }
            public TwFF Format { get; internal set; }
        }

        public sealed class ColorPalette
        {
            public ColorPalette(Color[] colors) => Colors = colors;
            public Color[] Colors { get; }
        }

        /// <summary>The palette of the open source, used when the pixel type is Palette.</summary>
        public sealed class TwainPalette
        {
            private readonly Twain32 _twain;
            internal TwainPalette(Twain32 twain) => _twain = twain;
            public ColorPalette Get() => new ColorPalette((Color[])_twain._session.RequireOpenSource().Palette.Clone());
            public ColorPalette GetDefault() => new ColorPalette(Raster.DefaultPalette());
            public void Set(ColorPalette palette) => _twain._session.RequireOpenSource().Palette = (Color[])palette.Colors.Clone();
            public void Reset(ColorPalette palette)
            {
                Color[] colors = Raster.DefaultPalette();
                _twain._session.RequireOpenSource().Palette = colors;
                Array.Copy(colors, palette.Colors, Math.Min(colors.Length, palette.Colors.Length));
            }
        }

        public class CancelableEventArgs : EventArgs
        {
            public bool Cancel { get; set; }
        }

        public sealed class TwainStateEventArgs : EventArgs
        {
            internal TwainStateEventArgs(TwainStateFlag state) => TwainState = state;
            public TwainStateFlag TwainState { get; }
        }

        public sealed class XferDoneEventArgs : CancelableEventArgs
        {
            private readonly RasterPage _page;
            internal XferDoneEventArgs(RasterPage page) => _page = page;
            public ImageInfo GetImageInfo() => InfoOf(_page);

            public ExtImageInfo GetExtImageInfo(params TwEI[] items) => new ExtImageInfo(items.Select(item =>
            {
                object value = item == TwEI.DocumentNumber ? 1 : item == TwEI.PageNumber || item == TwEI.PaperCount ? (object)_page.Number : null;
                return new ExtImageInfo.InfoItem { InfoId = item, IsSuccess = value != null, Value = value };
            }).ToArray());
        }

        public sealed class EndXferEventArgs : CancelableEventArgs
        {
            internal EndXferEventArgs(Image image) => Image = image;
            public Image Image { get; }
        }

        public sealed class SetupMemXferEventArgs : CancelableEventArgs
        {
            internal SetupMemXferEventArgs(ImageInfo info, uint bufferSize)
            {
                ImageInfo = info;
                BufferSize = bufferSize;
            }
            public ImageInfo ImageInfo { get; }
            public uint BufferSize { get; }
        }

        public sealed class MemXferEventArgs : CancelableEventArgs
        {
            internal MemXferEventArgs(ImageMemXfer memXfer) => ImageMemXfer = memXfer;
            public ImageMemXfer ImageMemXfer { get; }
        }

        public sealed class SetupFileXferEventArgs : CancelableEventArgs
        {
            public string FileName { get; set; }
        }

        public sealed class FileXferEventArgs : CancelableEventArgs
        {
            internal FileXferEventArgs(ImageFileXfer fileXfer) => ImageFileXfer = fileXfer;
            public ImageFileXfer ImageFileXfer { get; }
        }

        public sealed class AcquireErrorEventArgs : EventArgs
        {
            internal AcquireErrorEventArgs(Exception exception) => Exception = exception;
            public Exception Exception { get; }
        }

        public sealed class DeviceEventEventArgs : EventArgs
        {
            public TwDE Event { get; internal set; }
            public string DeviceName { get; internal set; }
            public uint BatteryMinutes { get; internal set; }
            public short BatteryPercentAge { get; internal set; }
            public int PowerSupply { get; internal set; }
            public float XResolution { get; internal set; }
            public float YResolution { get; internal set; }
            public TwFL FlashUsed2 { get; internal set; }
            public uint AutomaticCapture { get; internal set; }
            public uint TimeBeforeFirstCapture { get; internal set; }
            public uint TimeBetweenCaptures { get; internal set; }
        }
    }
}
