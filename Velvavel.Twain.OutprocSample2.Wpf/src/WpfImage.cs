using System.IO;
using System.Windows.Media.Imaging;

namespace Velvavel.Twain.Samples.Shared;

/// <summary>
/// Compiled into both WPF samples: the WPF image of a System.Drawing image, fully decoded and
/// frozen, so it outlives the source image and can be saved with any WPF encoder.
/// </summary>
public static class WpfImage {
    public static BitmapSource ToBitmapSource(System.Drawing.Image image) {
        using var stream = new MemoryStream();
        image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        stream.Position = 0;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
