/*
 * Builds a WPF window in code that connects to an AuxScanService when loaded, lists its sources,
 * and acquires one image with the chosen source, DPI and UI setting. The image is shown as a
 * preview, which can then be saved as PNG. The combo box items and _sourceInfos are filled
 * together, so a selected position means the same source in both. Log messages are appended on the
 * dispatcher with a timestamp. The service is disposed when the window closes.
 */
using Microsoft.Win32;
using Velvavel.Twain.Aux.Client;
using Velvavel.Twain.Aux.Contracts;
using Velvavel.Twain.Samples.Shared;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Velvavel.Twain.OutprocSample1.Wpf;

public sealed class MainWindow:Window {
    private readonly ComboBox _sources=new ComboBox { Width=360 };
    private readonly TextBox _dpi=new TextBox { Text="200", Width=70 };
    private readonly CheckBox _showUi=new CheckBox { Content="Show UI", IsChecked=true };
    private readonly Image _preview=new Image { Stretch=Stretch.Uniform };
    private readonly TextBox _log=new TextBox { AcceptsReturn=true, IsReadOnly=true, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
    /// <summary>
    /// RefreshAsync fills _sourceInfos and the combo box from the same array, so AcquireAsync can
    /// map the selected position to the source's own Index.
    /// </summary>
    private AuxScanService? _service; private SourceInfo[] _sourceInfos=Array.Empty<SourceInfo>();
    /// <summary>
    /// The connection starts only once the window has loaded. Closed disposes the service only if
    /// one was created.
    /// </summary>
    public MainWindow() { Title="Velvavel.Twain Aux - minimal outproc WPF"; Width=1000; Height=720; Content=BuildContent(); Loaded+=async(_,_)=>await ConnectAsync(); Closed+=async(_,_)=> { if(_service!=null) await _service.DisposeAsync(); }; }
    private UIElement BuildContent() {
        var toolbar=new WrapPanel { Margin=new Thickness(6) };
        toolbar.Children.Add(new TextBlock { Text="Source:", Margin=new Thickness(0,5,4,0) });
        toolbar.Children.Add(_sources);
        toolbar.Children.Add(Button("Refresh",RefreshAsync));
        toolbar.Children.Add(new TextBlock { Text="DPI:", Margin=new Thickness(8,5,4,0) });
        toolbar.Children.Add(_dpi);
        toolbar.Children.Add(_showUi);
        toolbar.Children.Add(Button("Acquire",AcquireAsync));
        toolbar.Children.Add(Button("Save",Save));
        var grid=new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height=new GridLength(3,GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height=new GridLength(1,GridUnitType.Star) });
        Grid.SetRow(toolbar,0); Grid.SetRow(_preview,1); Grid.SetRow(_log,2);
        grid.Children.Add(toolbar); grid.Children.Add(_preview); grid.Children.Add(_log);
        return grid;
    }
    /// <summary>
    /// An exception from the action becomes a message box titled with the button text instead of
    /// propagating out of the Click handler.
    /// </summary>
    private static Button Button(string text,Func<Task> action) {
        var b=new Button { Content=text,Padding=new Thickness(8,3,8,3),Margin=new Thickness(3) };
        b.Click+=async(_,_)=> { try { await action(); } catch(Exception ex) { MessageBox.Show(ex.ToString(),text); } };
        return b;
    }
    private static Button Button(string text,Action action) {
        var b=new Button { Content=text,Padding=new Thickness(8,3,8,3),Margin=new Thickness(3) };
        // Like the async overload, an exception is shown rather than ending the application.
        b.Click+=(_,_)=> { try { action(); } catch(Exception ex) { MessageBox.Show(ex.ToString(),text); } };
        return b;
    }
    /// <summary>
    /// Any failure while creating, connecting or doing the first refresh is only logged as its
    /// message, not shown in a dialog.
    /// </summary>
    private async Task ConnectAsync() {
        try {
            _service=new AuxScanService(new UiAppLog(Log));
            await _service.ConnectAsync();
            await RefreshAsync();
            Log($"Host {_service.Info.Bitness}; features={_service.Info.Features}");
        } catch(Exception ex) { Log(ex.Message); }
    }
    private async Task RefreshAsync() {
        if(_service==null) return;
        _sourceInfos=await _service.GetSourcesAsync();
        _sources.Items.Clear();
        foreach(SourceInfo source in _sourceInfos) _sources.Items.Add(source.ProductName);
        // Selects the first source when any exist. An empty list leaves SelectedIndex at -1, which
        // AcquireAsync treats as nothing to acquire.
        if(_sources.Items.Count>0) _sources.SelectedIndex=0;
    }
    private async Task AcquireAsync() {
        if(_service==null || _sources.SelectedIndex<0) return;
        // Text that does not parse as a double in the current culture, such as "abc", falls back
        // to 200 DPI.
        TransferResult result=await _service.AcquireAsync(new ScanOptions {
            SourceIndex=_sourceInfos[_sources.SelectedIndex].Index,
            Dpi=double.TryParse(_dpi.Text,out double dpi)?dpi:200,
            ShowUI=_showUi.IsChecked==true,
            TransferMode="Native"
        });
        // With no image, the result's Error is logged, or a fixed message if Error is null.
        if(result.Image!=null) {
            _preview.Source=WpfImage.ToBitmapSource(result.Image);
            // Disposed only after it has been converted for the preview.
            result.Image.Dispose();
            Log($"Received image; mode={result.Mode}, format={result.Format}.");
        } else Log(result.Error ?? "No image was returned.");
    }
    private void Save() {
        // Nothing can be saved until an acquisition has set the preview.
        if(_preview.Source==null) return;
        var dialog=new SaveFileDialog { Filter="PNG|*.png",FileName="scan.png" };
        if(dialog.ShowDialog(this)==true) {
            var encoder=new PngBitmapEncoder();
            // The cast relies on the preview source having been set by AcquireAsync.
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create((System.Windows.Media.Imaging.BitmapSource)_preview.Source));
            // The stream is disposed at the end of the if block, after encoder.Save has written
            // the file.
            using var stream=System.IO.File.Create(dialog.FileName);
            encoder.Save(stream);
        }
    }
    private void Log(string message) {
        // Skips logging once the dispatcher has begun shutting down, since queued work would no
        // longer run.
        if(Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(new Action(() => {
            _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        }));
    }
}
