/*
 * Runs a WPF window that drives scanning through an AuxHostPool. On load it connects the pool,
 * logs each host and fills the source list. The buttons then query capabilities, acquire, cancel
 * or save. The pool and `_sourceItems` are shared by every action. The combo box holds only
 * display names, so its selected index is used to find the matching item in `_sourceItems`. An
 * acquired result becomes the preview image, which Save writes out as a PNG, and all log text is
 * appended with a timestamp on the UI dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Velvavel.Twain.Samples.Shared;

namespace Velvavel.Twain.OutprocSample2.Wpf;

public sealed class MainWindow : Window {
    private readonly ComboBox _sources = new() { Width = 360 };
    private readonly ComboBox _pixelTypes = new() { Width = 100 };
    private readonly ComboBox _transferModes = new() { Width = 150 };
    private readonly TextBox _dpi = new() { Text = "200", Width = 70 };
    private readonly CheckBox _showUi = new() { Content = "Show UI", IsChecked = true };
    private readonly Image _preview = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly TextBox _log = new() { AcceptsReturn = true, IsReadOnly = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// Set by ConnectAsync when the window loads and stays null if the pool constructor throws;
    /// every action checks for null and returns quietly, so the buttons do nothing before that
    /// point.
    /// </summary>
    private AuxHostPool? _pool;
    /// <summary>
    /// Kept in the same order as `_sources.Items`, since RefreshAsync rebuilds both together, so
    /// index i in the combo box maps to `_sourceItems[i]`.
    /// </summary>
    private AuxSourceItem[] _sourceItems = Array.Empty<AuxSourceItem>();

    public MainWindow() {
        Title = "Velvavel.Twain Aux - advanced outproc WPF";
        Width = 1150;
        Height = 760;
        Content = BuildContent();
        _pixelTypes.ItemsSource = new[] { "RGB", "Gray", "BW", "Palette" };
        _pixelTypes.SelectedIndex = 0;
        _transferModes.ItemsSource = new[] { "Native", "Memory", "MemoryTiff", "MemoryMultipageTiff", "File" };
        _transferModes.SelectedIndex = 0;
        // ConnectAsync catches and logs its own exceptions, so a failed connection only writes to
        // the log instead of escaping this async void handler.
        Loaded += async (_, _) => await ConnectAsync();
        // The handler returns at its first await, so closing the window does not wait for the pool
        // to finish disposing.
        Closed += async (_, _) => {
            if (_pool is not null) {
                await _pool.DisposeAsync();
            }
        };
    }

    private UIElement BuildContent() {
        var controls = new WrapPanel { Margin = new Thickness(6) };
        controls.Children.Add(new TextBlock { Text = "Source:", Margin = new Thickness(0, 5, 4, 0) });
        controls.Children.Add(_sources);
        controls.Children.Add(Button("Refresh", RefreshAsync));
        controls.Children.Add(Button("Caps", ShowCapabilitiesAsync));
        controls.Children.Add(new TextBlock { Text = "DPI:", Margin = new Thickness(8, 5, 4, 0) });
        controls.Children.Add(_dpi);
        controls.Children.Add(new TextBlock { Text = "Pixel:", Margin = new Thickness(8, 5, 4, 0) });
        controls.Children.Add(_pixelTypes);
        controls.Children.Add(new TextBlock { Text = "Transfer:", Margin = new Thickness(8, 5, 4, 0) });
        controls.Children.Add(_transferModes);
        controls.Children.Add(_showUi);
        controls.Children.Add(Button("Acquire", AcquireAsync));
        controls.Children.Add(Button("Cancel", CancelAsync));
        controls.Children.Add(Button("Save", Save));

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(controls, 0);
        Grid.SetRow(_preview, 1);
        Grid.SetRow(_log, 2);
        root.Children.Add(controls);
        root.Children.Add(_preview);
        root.Children.Add(_log);
        return root;
    }

    /// <summary>
    /// Catches any exception from the async action and shows it in a message box titled with the
    /// button text, so a failure never escapes the async void Click handler.
    /// </summary>
    private static Button Button(string text, Func<Task> action) {
        var button = new Button { Content = text, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(3) };
        button.Click += async (_, _) => {
            try {
                await action();
            }
            catch (Exception e) {
                MessageBox.Show(e.ToString(), text);
            }
        };
        return button;
    }

    /// <summary>
    /// Used only by Save; unlike the async overload it does not catch exceptions.
    /// </summary>
    private static Button Button(string text, Action action) {
        var button = new Button { Content = text, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(3) };
        button.Click += (_, _) => action();
        return button;
    }

    private async Task ConnectAsync() {
        try {
            _pool = new AuxHostPool(new UiAppLog(Log));
            await _pool.ConnectAsync();
            // Writes one line per host so the log shows which architectures the pool reached.
            foreach (AuxHostPoolEntry host in _pool.Hosts) {
                Log($"Host {host.Architecture}: {host.Info.Bitness}, features={host.Info.Features}");
            }
            await RefreshAsync();
        }
        catch (Exception e) {
            Log(e.Message);
        }
    }

    private async Task RefreshAsync() {
        if (_pool is null) {
            return;
        }
        AuxSourceItem[] sources = await _pool.GetSourcesAsync();
        _sourceItems = sources;
        // Clearing the items resets SelectedIndex to -1; it only becomes valid again if at least
        // one source is added below.
        _sources.Items.Clear();
        foreach (AuxSourceItem source in _sourceItems) {
            _ = _sources.Items.Add(source.DisplayName);
        }
        if (_sources.Items.Count > 0) {
            _sources.SelectedIndex = 0;
        }
    }

    private async Task ShowCapabilitiesAsync() {
        // A SelectedIndex of -1 means there are no sources or none is chosen, which also guards
        // the array lookup below.
        if (_pool is null || _sources.SelectedIndex < 0) {
            return;
        }
        string summary = await _pool.GetCapabilitiesSummaryAsync(_sourceItems[_sources.SelectedIndex]);
        Log(summary);
    }

    private async Task AcquireAsync() {
        if (_pool is null || _sources.SelectedIndex < 0) {
            return;
        }
        AuxSourceItem item = _sourceItems[_sources.SelectedIndex];
        // DPI falls back to 200 when the text does not parse, so "abc" gives 200 and "300" gives
        // 300. Pixel type and transfer mode fall back to RGB and Native when nothing is selected.
        Velvavel.Twain.Aux.Client.TransferResult result = await _pool.AcquireAsync(item, new ScanOptions {
            SourceIndex = item.Source.Index,
            Dpi = double.TryParse(_dpi.Text, out double dpi) ? dpi : 200,
            PixelType = _pixelTypes.SelectedItem as string ?? "RGB",
            ShowUI = _showUi.IsChecked == true,
            TransferMode = _transferModes.SelectedItem as string ?? "Native"
        });
        Display(result);
    }

    private async Task CancelAsync() {
        if (_pool is not null) {
            await _pool.CancelAsync();
            Log("Cancel requested.");
        }
    }

    /// <summary>
    /// Tries three image sources in order: the in-memory Image, then decoding the Data bytes, then
    /// loading FilePath if that file exists. Whichever succeeds is copied into a BitmapSource and
    /// then disposed. If none succeeds, the result's Error or a default message is logged instead.
    /// </summary>
    private void Display(Velvavel.Twain.Aux.Client.TransferResult result) {
        System.Drawing.Image? image = result.Image;
        if (image is null && result.Data is { Length: > 0 }) {
            image = ImageSaver.FromBytes(result.Data);
        }
        if (image is null && !string.IsNullOrWhiteSpace(result.FilePath) && System.IO.File.Exists(result.FilePath)) {
            image = ImageSaver.LoadClone(result.FilePath);
        }
        if (image is not null) {
            _preview.Source = WpfImage.ToBitmapSource(image);
            image.Dispose();
            Log($"Completed: mode={result.Mode}, pages={result.PageCount}, compression={result.TiffCompression}");
        }
        else {
            Log(result.Error ?? "No image was returned.");
        }
    }

    /// <summary>
    /// Encodes the current preview as a single PNG frame; it does nothing if no image has been
    /// shown yet or the dialog is cancelled.
    /// </summary>
    private void Save() {
        if (_preview.Source is null) {
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "PNG|*.png", FileName = "scan.png" };
        if (dialog.ShowDialog(this) == true) {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create((BitmapSource)_preview.Source));
            using System.IO.FileStream stream = System.IO.File.Create(dialog.FileName);
            encoder.Save(stream);
        }
    }

    /// <summary>
    /// BeginInvoke queues the append on the UI thread without blocking the caller. Messages are
    /// dropped once dispatcher shutdown has begun, for example while the pool is being disposed
    /// after the window closes.
    /// </summary>
    private void Log(string message) {
        if (Dispatcher.HasShutdownStarted) {
            return;
        }
        _ = Dispatcher.BeginInvoke(() => _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}"));
    }
}
