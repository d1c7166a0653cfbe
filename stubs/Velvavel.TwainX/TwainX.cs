// Stand-in for the maker's Velvavel.TwainX library (class TwainX), which no registry serves. It drives
// the virtual scanner of ../VirtualScanner instead of a TWAIN DSM and a device: see the README.
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using Velvavel.VirtualScanner;

namespace Velvavel.TwainX
{
    /// <summary>
    /// TwainX forwards its public calls to a private VirtualSession subclass. Each
    /// Capability&lt;T&gt; reads and writes the open source's CapState by its int id and converts
    /// enum values with Enum.ToObject. During Acquire the session's overrides go through Raise,
    /// which fires the matching event and hands the handler's Cancel flag back to the session.
    /// NativeImage passes each page to EndXfer as a fresh MemoryStream of its BMP bytes.
    /// </summary>
    public enum TwSX : ushort { TWSX_NATIVE = 0, TWSX_FILE = 1, TWSX_MEMORY = 2, TWSX_MEMFILE = 4 }
    public enum TwPixelType : ushort { TWPT_BW = 0, TWPT_GRAY = 1, TWPT_RGB = 2, TWPT_PALETTE = 3 }
    public enum TwFF : ushort { TWFF_TIFF = 0, TWFF_BMP = 2, TWFF_JFIF = 4, TWFF_PNG = 7 }
    public enum TwEI : ushort { TWEI_DOCUMENTNUMBER = 0x123A, TWEI_PAGENUMBER = 0x123B, TWEI_PAPERCOUNT = 0x1249 }

    [Flags]
    public enum TwQC : ushort { TWQC_GET = 1, TWQC_SET = 2, TWQC_GETDEFAULT = 4, TWQC_GETCURRENT = 8, TWQC_RESET = 16, TWQC_SETCONSTRAINT = 32 }

    [Flags]
    public enum TwainStateFlag { DsmOpen = 1, DSOpen = 2, DSEnabled = 4, DSReady = 8 }

    public sealed class TwainX : Component
    {
        private readonly Session _session;

        public TwainX()
        {
            _session = new Session(this);
            Capabilities = new TwainCapabilities(this);
            Palette = new TwainPalette(this);
        }

        public string AppProductName { get; set; }
        public string DsmPath { get; set; }
        public bool ShowUI { get; set; }
        public bool ModalUI { get; set; }
        public bool DisableAfterAcquire { get; set; } = true;
        public int SourceIndex { get => _session.SourceIndex; set => _session.SourceIndex = value; }
        public int SourcesCount => _session.SourcesCount;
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

        public bool OpenDSM() => _session.OpenDsm();
        public void CloseDSM() => _session.CloseDsm();
        public bool OpenDataSource() => _session.OpenSourceAt(SourceIndex);
        public bool CloseDataSource() => _session.CloseSource();
        public string GetSourceProductName(int index) => _session.GetSource(index).Name;
        public Identity GetSourceIdentity(int index) => new Identity(_session.GetSource(index).Name);
        public bool GetIsSourceTwain2Compatible(int index) => _session.GetSource(index) != null;

        /// <summary>Transfers every page (up to the transfer count) and returns after AcquireCompleted; Show UI scans as if Scan was pressed.</summary>
        public void Acquire() => _session.Acquire();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _session.CloseDsm();
            base.Dispose(disposing);
        }

        private static ImageInfo InfoOf(RasterPage page) => new ImageInfo
        {
            ImageWidth = page.Width,
            ImageLength = page.Height,
            BitsPerPixel = (short)page.BitsPerPixel,
            PixelType = (TwPixelType)page.PixelType,
            XResolution = page.XResolution,
            YResolution = page.YResolution
        };

        public sealed class TwainCapabilities
        {
            internal TwainCapabilities(TwainX twain)
            {
                XResolution = new Capability<float>(twain, Cap.XResolution);
                YResolution = new Capability<float>(twain, Cap.YResolution);
                PixelType = new Capability<TwPixelType>(twain, Cap.PixelType);
                XferMech = new Capability<TwSX>(twain, Cap.XferMech);
                ImageFileFormat = new Capability<TwFF>(twain, Cap.ImageFileFormat);
                ExtImageInfo = new Capability<bool>(twain, Cap.ExtImageInfo);
                XferCount = new Capability<int>(twain, Cap.XferCount);
            }

            public Capability<float> XResolution { get; }
            public Capability<float> YResolution { get; }
            public Capability<TwPixelType> PixelType { get; }
            public Capability<TwSX> XferMech { get; }
            public Capability<TwFF> ImageFileFormat { get; }
            public Capability<bool> ExtImageInfo { get; }
            public Capability<int> XferCount { get; }
        }

        public sealed class Capability<T>
        {
            private readonly TwainX _twain;
            private readonly int _id;

            internal Capability(TwainX twain, int id)
            {
                _twain = twain;
                _id = id;
            }

            /// <summary>The values allowed now; a range lists each step from its minimum to its maximum.</summary>
            public Enumeration Get()
            {
                CapState state = State();
                if (state.Kind == CapKind.Range)
                {
                    int count = (int)((state.Max - state.Min) / state.Step) + 1;
                    return new Enumeration(Enumerable.Range(0, count).Select(i => (object)(float)(state.Min + i * state.Step)).ToArray());
                }
                if (state.Kind == CapKind.Enumeration) return new Enumeration(state.Allowed.Select(Typed).ToArray());
                return new Enumeration(new[] { Typed(state.Current) });
            }

            public T GetCurrent() => (T)Typed(State().Current);

            public void Set(T value) => State().Set(value);

            public TwQC IsSupported() => _twain._session.OpenSource?.Caps.ContainsKey(_id) == true ? (TwQC)Cap.QcAll : 0;

            private CapState State() => _twain._session.RequireOpenSource().GetCap(_id);

            private static object Typed(object value) => typeof(T).IsEnum ? Enum.ToObject(typeof(T), value) : value;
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
            public TwPixelType PixelType { get; internal set; }
            public float XResolution { get; internal set; }
            public float YResolution { get; internal set; }
        }

        public sealed class ExtImageInfo
        {
            private readonly RasterPage _page;
            internal ExtImageInfo(RasterPage page) => _page = page;

            public InfoItem this[TwEI item]
            {
                get
                {
                    object value = item == TwEI.TWEI_DOCUMENTNUMBER ? 1 : item == TwEI.TWEI_PAGENUMBER || item == TwEI.TWEI_PAPERCOUNT ? (object)_page.Number : null;
                    return new InfoItem { IsSuccess = value != null, IsNotSupported = value == null, Value = value };
                }
            }

            public sealed class InfoItem
            {
                public bool IsSuccess { get; internal set; }
                public bool IsNotSupported { get; internal set; }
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
            public byte[] ImageData { get; internal set; }
        }

        public sealed class ImageFileXfer
        {
            public string FileName { get; internal set; }
            public TwFF Format { get; internal set; }
        }

        public sealed class ColorPalette
        {
            internal ColorPalette(Color[] colors) => Colors = colors;
            public Color[] Colors { get; }
        }

        public sealed class TwainPalette
        {
            private readonly TwainX _twain;
            internal TwainPalette(TwainX twain) => _twain = twain;
            public ColorPalette Get() => new ColorPalette((Color[])_twain._session.RequireOpenSource().Palette.Clone());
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
            public ExtImageInfo GetExtImageInfo(params TwEI[] items) => new ExtImageInfo(_page);
        }

        public sealed class EndXferEventArgs : CancelableEventArgs
        {
            internal EndXferEventArgs(Stream stream) => Stream = stream;
            /// <summary>The native image as a BMP file.</summary>
            public Stream Stream { get; }
        }

        public sealed class SetupMemXferEventArgs : CancelableEventArgs
        {
            internal SetupMemXferEventArgs(ImageInfo info) => ImageInfo = info;
            public ImageInfo ImageInfo { get; }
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

        private sealed class Session : VirtualSession
        {
            private readonly TwainX _owner;

            public Session(TwainX owner) => _owner = owner;

            protected override void StateChanged(int state) => _owner.TwainStateChanged?.Invoke(_owner, new TwainStateEventArgs((TwainStateFlag)state));

            protected override bool SetupMemXfer(RasterPage page, uint bufferSize) => Raise(_owner.SetupMemXferEvent, new SetupMemXferEventArgs(InfoOf(page)));

            protected override bool MemXfer(RasterPage page, int row, int rows, byte[] data) => Raise(_owner.MemXferEvent, new MemXferEventArgs(new ImageMemXfer
            {
                YOffset = row,
                Columns = rows == 0 ? 0 : page.Width,
                Rows = rows,
                BytesPerRow = rows == 0 ? 0 : page.Stride,
                ImageData = data
            }));

            protected override string SetupFileXfer(RasterPage page, out bool cancel)
            {
                var args = new SetupFileXferEventArgs();
                cancel = Raise(_owner.SetupFileXferEvent, args);
                return args.FileName;
            }

            protected override bool XferDone(RasterPage page) => Raise(_owner.XferDone, new XferDoneEventArgs(page));

            protected override bool NativeImage(RasterPage page) => Raise(_owner.EndXfer, new EndXferEventArgs(new MemoryStream(page.ToBmp())));

            protected override bool FileXfer(RasterPage page, string fileName, int format) =>
                Raise(_owner.FileXferEvent, new FileXferEventArgs(new ImageFileXfer { FileName = fileName, Format = (TwFF)format }));

            protected override void AcquireCompleted() => _owner.AcquireCompleted?.Invoke(_owner, EventArgs.Empty);

            protected override void AcquireError(Exception error) => _owner.AcquireError?.Invoke(_owner, new AcquireErrorEventArgs(error));

            private bool Raise<TArgs>(EventHandler<TArgs> handler, TArgs args) where TArgs : CancelableEventArgs
            {
                handler?.Invoke(_owner, args);
                return args.Cancel;
            }
        }
    }
}
