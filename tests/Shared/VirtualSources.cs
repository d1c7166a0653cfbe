using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

/// <summary>
/// Test helper: a virtual source folder (VELVAVEL_TWAIN_SOURCES) with two sources whose pages hold
/// known pixels, and the built hosts under artifacts/hosts.
/// </summary>
public static class VirtualSources
{
    public static readonly Color[] Quadrants = { Color.FromArgb(255, 255, 0, 0), Color.FromArgb(255, 0, 255, 0), Color.FromArgb(255, 0, 0, 255), Color.FromArgb(255, 255, 255, 255) };
    public const int Width = 40, Height = 30;
    private static string _root;

    /// <summary>"Alpha Scanner" holds three pages, "Beta Scanner" one; sets the variable for this process and its children.</summary>
    public static string Root
    {
        get
        {
            if (_root != null) return _root;
            string root = Path.Combine(Path.GetTempPath(), "velvavel-sources-" + Guid.NewGuid().ToString("N"));
            MakeSource(Path.Combine(root, "Alpha Scanner"), 3);
            MakeSource(Path.Combine(root, "Beta Scanner"), 1);
            Environment.SetEnvironmentVariable("VELVAVEL_TWAIN_SOURCES", root);
            return _root = root;
        }
    }

    public static string HostsDirectory
    {
        get
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "artifacts", "hosts");
                if (Directory.Exists(candidate)) return candidate;
            }
            throw new DirectoryNotFoundException("artifacts/hosts");
        }
    }

    /// <summary>Each page: four quadrants red, green, blue, white; page n has an n-pixel black bar at the top left.</summary>
    public static void MakeSource(string folder, int pages)
    {
        Directory.CreateDirectory(folder);
        for (int page = 1; page <= pages; page++)
        {
            using var bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
            bitmap.SetResolution(150, 150);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    bitmap.SetPixel(x, y, y == 0 && x < page ? Color.Black : Quadrants[(y < Height / 2 ? 0 : 2) + (x < Width / 2 ? 0 : 1)]);
            bitmap.Save(Path.Combine(folder, $"page{page}.png"), ImageFormat.Png);
        }
    }

    /// <summary>The expected colour of a page pixel (before any pixel-type conversion).</summary>
    public static Color Expected(int x, int y, int page = 1) =>
        y == 0 && x < page ? Color.Black : Quadrants[(y < Height / 2 ? 0 : 2) + (x < Width / 2 ? 0 : 1)];
}
