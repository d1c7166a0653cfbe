/*
 * Covers the shared sample helpers. ImageSaver picks an encoder from the file extension and writes
 * multi-page TIFFs, TwainHostLocator finds and validates host directories, and DibImageHandler
 * turns an in-memory DIB into a stream Bitmap can load. Tests that write files use a fresh temp
 * folder from TempDirectory.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Velvavel.Twain.Samples.Shared;
using Xunit;

public class HelperTests
{
    private static string TempDirectory()
    {
        // A new GUID on every call keeps tests from sharing files.
        string path = Path.Combine(Path.GetTempPath(), "velvavel-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    [Fact]
    public void ImageSaver_picks_the_format_by_extension_and_writes_every_tiff_page()
    {
        string folder = TempDirectory();
        var pages = new[] { new Bitmap(8, 6), new Bitmap(8, 6), new Bitmap(8, 6) };
        // The extension check ignores case, and the "sub" folder does not exist yet, so Save has
        // to create it.
        ImageSaver.Save(pages[0], Path.Combine(folder, "a.JPG"));
        ImageSaver.Save(pages[0], Path.Combine(folder, "sub", "a.bmp"));
        // An unrecognised extension falls back to PNG.
        ImageSaver.Save(pages[0], Path.Combine(folder, "a.unknown"));
        using (var jpeg = ImageSaver.LoadClone(Path.Combine(folder, "a.JPG"))) Assert.Equal(8, jpeg.Width);
        using (var loaded = Image.FromFile(Path.Combine(folder, "a.JPG"))) Assert.Equal(ImageFormat.Jpeg.Guid, loaded.RawFormat.Guid);
        using (var loaded = Image.FromFile(Path.Combine(folder, "sub", "a.bmp"))) Assert.Equal(ImageFormat.Bmp.Guid, loaded.RawFormat.Guid);
        using (var loaded = Image.FromFile(Path.Combine(folder, "a.unknown"))) Assert.Equal(ImageFormat.Png.Guid, loaded.RawFormat.Guid);

        ImageSaver.SaveMultipageTiff(pages, Path.Combine(folder, "all.tif"));
        using var tiff = Image.FromFile(Path.Combine(folder, "all.tif"));
        Assert.Equal(3, tiff.GetFrameCount(FrameDimension.Page));
        // An empty page list is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => ImageSaver.SaveMultipageTiff(Array.Empty<Image>(), Path.Combine(folder, "none.tif")));

        // An 8-bit page as one TIFF: libgdiplus cannot encode it, so the TIFF writer does.
        using (var gray = new Bitmap(8, 6, PixelFormat.Format8bppIndexed)) ImageSaver.Save(gray, Path.Combine(folder, "gray.tif"));
        using (var loaded = Image.FromFile(Path.Combine(folder, "gray.tif"))) Assert.Equal(new Size(8, 6), loaded.Size);
    }

    [Fact]
    public void TwainHostLocator_takes_the_override_walks_up_and_names_what_is_missing()
    {
        string folder = TempDirectory();
        // The environment variable overrides the search; this folder is empty, so no architectures
        // are found and GetHostPath throws.
        Environment.SetEnvironmentVariable("VELVAVEL_TWAIN_AUX_HOSTS", folder);
        try
        {
            Assert.Equal(Path.GetFullPath(folder), TwainHostLocator.FindHostsDirectory());
            Assert.Empty(TwainHostLocator.GetAvailableArchitectures());
            Assert.Throws<FileNotFoundException>(() => TwainHostLocator.GetHostPath("x64"));
        }
        finally
        {
            // The variable is cleared in finally so that the later lookups search without the
            // override.
            Environment.SetEnvironmentVariable("VELVAVEL_TWAIN_AUX_HOSTS", null);
        }
        // Without the override, the locator finds an artifacts/hosts folder that holds both x86
        // and x64 hosts.
        Assert.EndsWith(Path.Combine("artifacts", "hosts"), TwainHostLocator.FindHostsDirectory());
        Assert.Equal(new[] { "x86", "x64" }, TwainHostLocator.GetAvailableArchitectures());
        TwainHostLocator.ValidateHostDirectory(Path.GetDirectoryName(TwainHostLocator.GetHostPath("x64")));

        // An empty file with the host's name satisfies the executable check, so validation reports
        // the next missing file, Velvavel.Twain.Aux.dll, by its full path.
        File.WriteAllText(Path.Combine(folder, TwainHostLocator.HostExecutableName), "");
        var missing = Assert.Throws<FileNotFoundException>(() => TwainHostLocator.ValidateHostDirectory(folder));
        Assert.Equal(Path.Combine(folder, "Velvavel.Twain.Aux.dll"), missing.FileName);
    }

    [Fact]
    public void DibImageHandler_turns_a_padded_dib_into_a_bmp_that_loads()
    {
        // 3 x 2 pixels at 24 bits: 9 bytes a row, padded to 12; bottom-up, so the first row is the bottom one.
        var dib = new byte[40 + 12 * 2];
        // BITMAPINFOHEADER fields: size 40, width 3, height 2 (positive, so the rows run
        // bottom-up), one plane, 24 bits, and image size 24 at offset 20.
        BitConverter.GetBytes(40).CopyTo(dib, 0);
        BitConverter.GetBytes(3).CopyTo(dib, 4);
        BitConverter.GetBytes(2).CopyTo(dib, 8);
        BitConverter.GetBytes((short)1).CopyTo(dib, 12);
        BitConverter.GetBytes((short)24).CopyTo(dib, 14);
        BitConverter.GetBytes(24).CopyTo(dib, 20);
        dib[40 + 2] = 255;          // bottom-left pixel red (B, G, R order)
        dib[40 + 12 + 6] = 255;     // top-right pixel blue
        // The handler reads from unmanaged memory, so the DIB is copied into an HGlobal block that
        // the finally block frees.
        IntPtr pointer = Marshal.AllocHGlobal(dib.Length);
        try
        {
            Marshal.Copy(dib, 0, pointer, dib.Length);
            using var stream = new DibImageHandler().PtrToStream(pointer, new MemoryStreamProvider());
            using var bitmap = new Bitmap(stream);
            Assert.Equal((3, 2), (bitmap.Width, bitmap.Height));
            // GetPixel counts rows from the top, so the DIB's first (bottom) row is y = 1, putting
            // its red pixel at (0, 1) and the blue one at (2, 0).
            Assert.Equal(Color.FromArgb(255, 255, 0, 0), bitmap.GetPixel(0, 1));
            Assert.Equal(Color.FromArgb(255, 0, 0, 255), bitmap.GetPixel(2, 0));
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }
}
