// Stand-in code shared by the Velvavel.Twain and Velvavel.TwainX stand-ins: a virtual TWAIN data
// source manager whose sources are the subfolders of VELVAVEL_TWAIN_SOURCES and whose feeder pages
// are the image files in each of them. It is not the maker's code; no real device is driven.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Velvavel.VirtualScanner
{
    /// <summary>TWAIN values that the virtual source keeps.</summary>
    internal static class Cap
    {
        public const int XferCount = 1, PixelType = 257, XferMech = 259, ImageFileFormat = 4364, XResolution = 4376, YResolution = 4377, ExtImageInfo = 4399;
        public const int PtBw = 0, PtGray = 1, PtRgb = 2, PtPalette = 3;
        public const int SxNative = 0, SxFile = 1, SxMemory = 2, SxMemFile = 4;
        public const int FfTiff = 0, FfBmp = 2, FfJfif = 4, FfPng = 7;
        public const int EiDocumentNumber = 0x123A, EiPageNumber = 0x123B, EiPaperCount = 0x1249;
        /// <summary>Query-support flags: get, set, get default, get current, reset, set constraint.</summary>
        public const int QcAll = 1 | 2 | 4 | 8 | 16 | 32;
        public const int StateDsmOpen = 1, StateSourceOpen = 2, StateEnabled = 4, StateTransferReady = 8;
    }

    internal sealed class VirtualException : Exception
    {
        public VirtualException(string message) : base(message) { }
    }

    internal enum CapKind { Range, Enumeration, OneValue }

    /// <summary>One capability of the open source: what it supports, what is allowed now, current and default.</summary>
    internal sealed class CapState
    {
        private readonly object[] _supported;
        private readonly double _min, _max, _step;

        public CapState(CapKind kind, object defaultValue, object[] supported = null, double min = 0, double max = 0, double step = 0)
        {
            Kind = kind;
            Default = defaultValue;
            _supported = supported;
            _min = min;
            _max = max;
            _step = step;
            Reset();
        }

        public CapKind Kind { get; }
        public object Default { get; }
        public object Current { get; private set; }
        public object[] Allowed { get; private set; }
        public double Min { get; private set; }
        public double Max { get; private set; }
        public double Step => _step;

        public void Reset()
        {
            Current = Default;
            Allowed = _supported;
            Min = _min;
            Max = _max;
        }

        public void Set(object value)
        {
            object converted = Convert(value);
            if (!IsAllowed(converted)) throw new VirtualException("The value " + value + " is not allowed for this capability.");
            Current = converted;
        }

        /// <summary>An enumeration (or list) narrows what is allowed; with setCurrent its first item becomes current.</summary>
        public void SetList(object[] values, bool setCurrent)
        {
            object[] converted = values.Select(Convert).ToArray();
            if (converted.Length == 0) throw new VirtualException("An empty list is not allowed.");
            if (Kind == CapKind.Range)
            {
                SetBounds(converted.Min(v => (double)(float)v), converted.Max(v => (double)(float)v), setCurrent ? converted[0] : null);
                return;
            }
            if (Kind != CapKind.Enumeration || converted.Any(v => !_supported.Contains(v))) throw new VirtualException("The list holds a value that the source does not support.");
            Allowed = converted;
            if (setCurrent || !Allowed.Contains(Current)) Current = converted[0];
        }

        public void SetBounds(double min, double max, object current)
        {
            if (Kind != CapKind.Range || min > max || min < _min || max > _max) throw new VirtualException("The range is not allowed for this capability.");
            Min = min;
            Max = max;
            if (current != null) Set(current);
            else if ((float)Current < min || (float)Current > max) Current = (float)min;
        }

        private bool IsAllowed(object value)
        {
            switch (Kind)
            {
                case CapKind.Range: return (float)value >= Min && (float)value <= Max;
                case CapKind.Enumeration: return Allowed.Contains(value);
                default: return true;
            }
        }

        private object Convert(object value)
        {
            if (value is Enum) value = System.Convert.ToInt32(value);
            if (Default is float) return System.Convert.ToSingle(value, System.Globalization.CultureInfo.InvariantCulture);
            if (Default is bool) return System.Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
            return System.Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    internal sealed class VirtualSource
    {
        private static readonly string[] Extensions = { ".png", ".bmp", ".jpg", ".jpeg", ".tif", ".tiff" };

        public VirtualSource(string folder)
        {
            Folder = folder;
            Name = Path.GetFileName(folder);
            Pages = Directory.GetFiles(folder).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToArray();
        }

        public string Name { get; }
        public string Folder { get; }
        public string[] Pages { get; }
        public Dictionary<int, CapState> Caps { get; private set; }
        public Color[] Palette { get; set; }

        /// <summary>Lists the sources: subfolders of VELVAVEL_TWAIN_SOURCES in ordinal name order.</summary>
        public static List<VirtualSource> Discover()
        {
            string root = Environment.GetEnvironmentVariable("VELVAVEL_TWAIN_SOURCES");
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return new List<VirtualSource>();
            return Directory.GetDirectories(root).OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal).Select(d => new VirtualSource(d)).ToList();
        }

        /// <summary>Called when the source opens: every capability starts at its default.</summary>
        public void Open()
        {
            float resolution = 200;
            if (Pages.Length > 0)
            {
                // A page that records no resolution (a BMP without one) keeps the default.
                using (Bitmap first = LoadPage(0)) if (first.HorizontalResolution > 0) resolution = (float)Math.Round(first.HorizontalResolution);
            }
            Caps = new Dictionary<int, CapState>
            {
                [Cap.XResolution] = new CapState(CapKind.Range, resolution, min: 50, max: 1200, step: 1),
                [Cap.YResolution] = new CapState(CapKind.Range, resolution, min: 50, max: 1200, step: 1),
                [Cap.PixelType] = new CapState(CapKind.Enumeration, Cap.PtRgb, new object[] { Cap.PtBw, Cap.PtGray, Cap.PtRgb, Cap.PtPalette }),
                [Cap.XferMech] = new CapState(CapKind.Enumeration, Cap.SxNative, new object[] { Cap.SxNative, Cap.SxFile, Cap.SxMemory, Cap.SxMemFile }),
                [Cap.ImageFileFormat] = new CapState(CapKind.Enumeration, Cap.FfBmp, new object[] { Cap.FfTiff, Cap.FfBmp, Cap.FfJfif, Cap.FfPng }),
                [Cap.ExtImageInfo] = new CapState(CapKind.OneValue, false),
                [Cap.XferCount] = new CapState(CapKind.OneValue, -1),
            };
            Palette = Raster.DefaultPalette();
        }

        public CapState GetCap(int id)
        {
            if (Caps == null) throw new VirtualException("The data source is not open.");
            if (!Caps.TryGetValue(id, out CapState state)) throw new VirtualException("The capability " + id + " is not supported by the source.");
            return state;
        }

        public Bitmap LoadPage(int index) => new Bitmap(new MemoryStream(File.ReadAllBytes(Pages[index])));

        public RasterPage Scan(int index)
        {
            using (Bitmap page = LoadPage(index))
            {
                return Raster.Convert(page, (int)GetCap(Cap.PixelType).Current, Palette, (float)GetCap(Cap.XResolution).Current, (float)GetCap(Cap.YResolution).Current);
            }
        }
    }

    /// <summary>
    /// What a transfer reports to the wrapper. Each method returns true when a handler cancelled.
    /// </summary>
    internal abstract class VirtualSession
    {
        private List<VirtualSource> _sources = new List<VirtualSource>();
        private int _state;

        public int SourceIndex { get; set; }
        public int SourcesCount => _sources.Count;
        public bool DsmOpen => (_state & Cap.StateDsmOpen) != 0;
        public VirtualSource OpenSource { get; private set; }
        public List<RasterPage> Transferred { get; } = new List<RasterPage>();

        protected abstract void StateChanged(int state);
        protected abstract bool SetupMemXfer(RasterPage page, uint bufferSize);
        protected abstract bool MemXfer(RasterPage page, int row, int rows, byte[] data);
        protected abstract string SetupFileXfer(RasterPage page, out bool cancel);
        protected abstract bool XferDone(RasterPage page);
        protected abstract bool NativeImage(RasterPage page);
        protected abstract bool FileXfer(RasterPage page, string fileName, int format);
        protected abstract void AcquireCompleted();
        protected abstract void AcquireError(Exception error);

        public bool OpenDsm()
        {
            _sources = VirtualSource.Discover();
            SetState(Cap.StateDsmOpen);
            return true;
        }

        public void CloseDsm()
        {
            CloseSource();
            _sources.Clear();
            if (_state != 0) SetState(0);
        }

        public VirtualSource GetSource(int index)
        {
            if (!DsmOpen) throw new VirtualException("The DSM is not open.");
            if (index < 0 || index >= _sources.Count) throw new VirtualException("There is no data source with index " + index + ".");
            return _sources[index];
        }

        public bool OpenSourceAt(int index)
        {
            VirtualSource source = GetSource(index);
            if (OpenSource == source) return true;
            CloseSource();
            source.Open();
            OpenSource = source;
            SetState(Cap.StateDsmOpen | Cap.StateSourceOpen);
            return true;
        }

        public bool CloseSource()
        {
            if (OpenSource == null) return false;
            OpenSource = null;
            SetState(Cap.StateDsmOpen);
            return true;
        }

        public VirtualSource RequireOpenSource() => OpenSource ?? throw new VirtualException("The data source is not open.");

        /// <summary>Transfers every page of the feeder (up to XferCount) with the current mechanism, then completes.</summary>
        public void Acquire()
        {
            if (!DsmOpen) throw new VirtualException("The DSM is not open.");
            VirtualSource source = OpenSource ?? (OpenSourceAt(SourceIndex) ? OpenSource : null);
            Transferred.Clear();
            SetState(Cap.StateDsmOpen | Cap.StateSourceOpen | Cap.StateEnabled);
            try
            {
                int count = (int)source.GetCap(Cap.XferCount).Current;
                int pages = count < 0 ? source.Pages.Length : Math.Min(count, source.Pages.Length);
                int mechanism = (int)source.GetCap(Cap.XferMech).Current;
                int format = (int)source.GetCap(Cap.ImageFileFormat).Current;
                for (int index = 0; index < pages; index++)
                {
                    SetState(Cap.StateDsmOpen | Cap.StateSourceOpen | Cap.StateEnabled | Cap.StateTransferReady);
                    RasterPage page = source.Scan(index);
                    page.Number = index + 1;
                    Transferred.Add(page);
                    TransferPage(page, mechanism, format);
                }
            }
            catch (Exception error)
            {
                AcquireError(error);
            }
            // The feeder is empty: the source asks to be closed and is disabled.
            SetState(Cap.StateDsmOpen | Cap.StateSourceOpen);
            AcquireCompleted();
        }

        private void TransferPage(RasterPage page, int mechanism, int format)
        {
            if (mechanism == Cap.SxMemory || mechanism == Cap.SxMemFile)
            {
                const uint bufferSize = 64 * 1024;
                if (SetupMemXfer(page, bufferSize)) return;
                if (mechanism == Cap.SxMemory)
                {
                    int rowsPerStrip = Math.Max(1, (int)bufferSize / Math.Max(1, page.Stride));
                    for (int row = 0; row < page.Height; row += rowsPerStrip)
                    {
                        int rows = Math.Min(rowsPerStrip, page.Height - row);
                        var strip = new byte[rows * page.Stride];
                        Buffer.BlockCopy(page.Data, row * page.Stride, strip, 0, strip.Length);
                        if (MemXfer(page, row, rows, strip)) return;
                    }
                }
                else
                {
                    byte[] file = page.Encode(format);
                    for (int offset = 0; offset < file.Length; offset += (int)bufferSize)
                    {
                        var chunk = new byte[Math.Min((int)bufferSize, file.Length - offset)];
                        Buffer.BlockCopy(file, offset, chunk, 0, chunk.Length);
                        if (MemXfer(page, 0, 0, chunk)) return;
                    }
                }
                XferDone(page);
                return;
            }
            if (mechanism == Cap.SxFile)
            {
                string fileName = SetupFileXfer(page, out bool cancel);
                if (cancel) return;
                if (string.IsNullOrWhiteSpace(fileName)) fileName = Path.Combine(Path.GetTempPath(), "twain" + Raster.Extension(format));
                string directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllBytes(fileName, page.Encode(format));
                if (XferDone(page)) return;
                FileXfer(page, fileName, format);
                return;
            }
            if (XferDone(page)) return;
            NativeImage(page);
        }

        private void SetState(int state)
        {
            if (state == _state) return;
            _state = state;
            StateChanged(state);
        }
    }
}
