/*
 * Builds a scanning window that connects to an AuxHostPool when first shown, lists its sources,
 * and lets the user query capabilities, acquire, cancel and save the previewed image. Each button
 * runs a handler, and the async wrapper shows any exception from it in a message box. _sourceItems
 * and the _sources combo are kept index-aligned, so the combo's selected index picks the source
 * item passed to the pool. Handlers that need the pool return early while _pool is null. Display
 * picks the image to preview from the transfer result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velvavel.Twain.Samples.Shared;

namespace Velvavel.Twain.OutprocSample2.WinForms;

public sealed class MainForm : Form
{
    private readonly ComboBox _sources = new() { Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _transferModes = new() { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _pixelTypes = new() { Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// The value is cast to double and sent as ScanOptions.Dpi.
    /// </summary>
    private readonly NumericUpDown _dpi = new() { Minimum = 50, Maximum = 1200, Value = 200, Width = 80 };
    private readonly CheckBox _showUi = new() { Text = "Show UI", Checked = true, AutoSize = true };
    private readonly PictureBox _preview = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = System.Drawing.Color.White };
    private readonly TextBox _log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly ToolStripStatusLabel _status = new() { Text = "Connecting..." };
    /// <summary>
    /// Null until the Shown handler creates it. It also stays null if constructing the pool throws.
    /// </summary>
    private AuxHostPool? _pool;
    /// <summary>
    /// Entry i is the source shown at combo index i, so every replacement of this array must be
    /// followed by RefreshSourcesCombo.
    /// </summary>
    private AuxSourceItem[] _sourceItems = Array.Empty<AuxSourceItem>();

    public MainForm()
    {
        Text = "Velvavel.Twain Aux - advanced outproc";
        Width = 1150;
        Height = 760;
        StartPosition = FormStartPosition.CenterScreen;

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 76, Padding = new Padding(6), WrapContents = true };
        top.Controls.AddRange(new Control[]
        {
            new Label { Text = "Source:", AutoSize = true, Padding = new Padding(0, 9, 0, 0) },
            _sources,
            Button("Refresh", RefreshAsync),
            Button("Caps", ShowCapabilitiesAsync),
            new Label { Text = "DPI:", AutoSize = true, Padding = new Padding(8, 9, 0, 0) },
            _dpi,
            new Label { Text = "Pixel:", AutoSize = true, Padding = new Padding(8, 9, 0, 0) },
            _pixelTypes,
            new Label { Text = "Transfer:", AutoSize = true, Padding = new Padding(8, 9, 0, 0) },
            _transferModes,
            _showUi,
            Button("Acquire", AcquireAsync),
            Button("Cancel", CancelAsync),
            Button("Save", Save),
        });

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 470,
        };
        split.Panel1.Controls.Add(_preview);
        split.Panel2.Controls.Add(_log);

        var statusStrip = new StatusStrip { Dock = DockStyle.Bottom };
        statusStrip.Items.Add(_status);

        // Controls added later dock first, so the top panel and status strip take their edges and
        // the split fills what remains.
        Controls.Add(split);
        Controls.Add(top);
        Controls.Add(statusStrip);

        // These strings are passed unchanged as ScanOptions.PixelType and TransferMode.
        _pixelTypes.Items.AddRange(new object[] { "RGB", "Gray", "BW", "Palette" });
        _pixelTypes.SelectedIndex = 0;
        _transferModes.Items.AddRange(new object[] { "Native", "Memory", "MemoryTiff", "MemoryMultipageTiff", "File" });
        _transferModes.SelectedIndex = 0;

        // Connection runs after the window is visible, and ConnectAsync catches its own errors.
        Shown += async (_, _) => await ConnectAsync();
        FormClosed += async (_, _) => { if (_pool is not null) await _pool.DisposeAsync(); };
    }

    /// <summary>
    /// Click handlers are async void, so failures are caught here and shown in full under the
    /// button's text instead of escaping the handler.
    /// </summary>
    private static Button Button(string text, Func<Task> action)
    {
        var b = new Button { Text = text, AutoSize = true };
        b.Click += async (_, _) =>
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        return b;
    }

    /// <summary>
    /// Exceptions from this synchronous overload are not caught.
    /// </summary>
    private static Button Button(string text, Action action)
    {
        var b = new Button { Text = text, AutoSize = true };
        b.Click += (_, _) => action();
        return b;
    }

    private async Task ConnectAsync()
    {
        try
        {
            // The pool logs through Log, which moves the message onto the UI thread when needed.
            _pool = new AuxHostPool(new UiAppLog(Log));
            await _pool.ConnectAsync();
            foreach (var host in _pool.Hosts)
            {
                // Lists each host's bitness and features, with its TIFF compression names joined
                // by commas.
                Log($"Host {host.Architecture}: {host.Info.Bitness}, features={host.Info.Features}, TIFF={string.Join(",", host.Info.TiffCompressions.Select(x => x.Name))}");
            }
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // A failure in connecting or in the first refresh only updates the status and logs the
            // message.
            _status.Text = "Host connection failed";
            Log(ex.Message);
        }
    }

    private async Task RefreshAsync()
    {
        if (_pool is null) return;
        _sourceItems = await _pool.GetSourcesAsync();
        RefreshSourcesCombo();
        _status.Text = $"Sources: {_sourceItems.Length}";
    }

    private void RefreshSourcesCombo()
    {
        // Clearing resets SelectedIndex to -1. It stays there when there are no sources, and then
        // Caps and Acquire do nothing.
        _sources.Items.Clear();
        foreach (var item in _sourceItems)
        {
            _sources.Items.Add(item.DisplayName);
        }
        if (_sources.Items.Count > 0)
        {
            _sources.SelectedIndex = 0;
        }
    }

    private async Task ShowCapabilitiesAsync()
    {
        if (_pool is null || _sources.SelectedIndex < 0)
        {
            return;
        }
        var summary = await _pool.GetCapabilitiesSummaryAsync(_sourceItems[_sources.SelectedIndex]);
        Log(summary);
    }

    private async Task AcquireAsync()
    {
        if (_pool is null || _sources.SelectedIndex < 0)
        {
            return;
        }
        _status.Text = "Acquiring...";
        var item = _sourceItems[_sources.SelectedIndex];
        // The combos fall back to "RGB" and "Native" when nothing is selected.
        var result = await _pool.AcquireAsync(item, new ScanOptions
        {
            SourceIndex = item.Source.Index,
            Dpi = (double)_dpi.Value,
            PixelType = _pixelTypes.SelectedItem as string ?? "RGB",
            ShowUI = _showUi.Checked,
            TransferMode = _transferModes.SelectedItem as string ?? "Native",
        });
        // This method has no catch. A failure reaches the button wrapper's message box, and the
        // status keeps showing "Acquiring...".
        Display(result);
    }

    private async Task CancelAsync()
    {
        if (_pool is not null)
        {
            await _pool.CancelAsync();
            _status.Text = "Cancel requested";
        }
    }

    private void Display(Velvavel.Twain.Aux.Client.TransferResult result)
    {
        // The image comes from result.Image first, then from decoding non-empty Data, then from
        // loading FilePath if that file exists.
        var image = result.Image;
        if (image is null && result.Data is { Length: > 0 })
        {
            image = ImageSaver.FromBytes(result.Data);
        }
        if (image is null && !string.IsNullOrWhiteSpace(result.FilePath) && System.IO.File.Exists(result.FilePath))
        {
            image = ImageSaver.LoadClone(result.FilePath);
        }
        if (image is not null)
        {
            // The previous image is disposed only after the new one is assigned, so the PictureBox
            // never holds a disposed image.
            var old = _preview.Image;
            _preview.Image = image;
            old?.Dispose();
            _status.Text = $"Completed; mode={result.Mode}; pages={result.PageCount}";
            Log($"Transfer mode={result.Mode}, format={result.Format}, pages={result.PageCount}, compression={result.TiffCompression}.");
            if (!string.IsNullOrWhiteSpace(result.FilePath))
            {
                Log($"File: {result.FilePath}");
            }
        }
        else
        {
            _status.Text = "Completed without image";
            // A null Error falls back to a generic message.
            Log(result.Error ?? "No image was returned.");
        }
    }

    private void Save()
    {
        if (_preview.Image is null)
        {
            return;
        }
        using var dialog = new SaveFileDialog { Filter = "PNG|*.png|JPEG|*.jpg|TIFF|*.tif", FileName = "scan.tif" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            ImageSaver.Save(_preview.Image, dialog.FileName);
            Log("Saved: " + dialog.FileName);
        }
    }

    private void Log(string message)
    {
        // Messages arriving after the box is disposed, for example during close, are dropped.
        if (_log.IsDisposed) return;
        // A call from another thread re-posts itself with BeginInvoke and returns at once, so the
        // append always runs on the UI thread.
        if (_log.InvokeRequired)
        {
            _log.BeginInvoke(() => Log(message));
            return;
        }
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
    }
}
