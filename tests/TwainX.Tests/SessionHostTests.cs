/*
 * Drives TwainSessionHost against the shared virtual sources. The tests list sources and their
 * choices, and acquire one page per transfer mode, checking its extension, progress, resolution
 * and sampled pixels. They also stop a multi-page scan at MaxImages and end a never-finishing scan
 * by timeout or by cancellation. Command-line parsing is tested separately. Test parallelization
 * is turned off for the whole assembly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velvavel.TwainX;
using Velvavel.TwainX.Samples.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SessionHostTests
{
    /// <summary>Alpha (three pages) and Beta (one page) from the shared helper, and Gamma with an empty feeder.</summary>
    private static TwainSessionHost Host()
    {
        // CreateDirectory does nothing when the folder already exists, so every test can call
        // Host.
        Directory.CreateDirectory(Path.Combine(VirtualSources.Root, "Gamma Empty"));
        return new TwainSessionHost();
    }

    [Fact]
    public async Task Sources_carry_identities_and_choices()
    {
        using var host = Host();
        var sources = await host.GetSourcesAsync();
        Assert.Equal(new[] { "Alpha Scanner", "Beta Scanner", "Gamma Empty" }, sources.Select(s => s.Name));
        Assert.Equal(new Version(2, 4), sources[1].ProtocolVersion);
        Assert.True(sources[1].IsTwain2Compatible);
        Assert.False(string.IsNullOrEmpty(sources[1].Manufacturer));

        var choices = await host.GetChoicesAsync(1);
        Assert.Equal(new[] { "TWPT_BW", "TWPT_GRAY", "TWPT_RGB", "TWPT_PALETTE" }, choices.PixelTypes);
        Assert.Contains("TWSX_MEMFILE", choices.TransferModes);
        Assert.Contains("TWFF_PNG", choices.FileFormats);
        // ^1 is the last element, so the resolutions must run from 50 up to 1200.
        Assert.Equal(("50", "1200"), (choices.Resolutions[0], choices.Resolutions[^1]));
    }

    [Theory]
    [InlineData(TwSX.TWSX_NATIVE, TwPixelType.TWPT_RGB, TwFF.TWFF_BMP, ".bmp")]
    [InlineData(TwSX.TWSX_MEMORY, TwPixelType.TWPT_RGB, TwFF.TWFF_BMP, ".bmp")]
    [InlineData(TwSX.TWSX_MEMORY, TwPixelType.TWPT_PALETTE, TwFF.TWFF_BMP, ".bmp")]
    [InlineData(TwSX.TWSX_MEMFILE, TwPixelType.TWPT_RGB, TwFF.TWFF_TIFF, ".tif")]
    [InlineData(TwSX.TWSX_FILE, TwPixelType.TWPT_RGB, TwFF.TWFF_PNG, ".png")]
    [InlineData(TwSX.TWSX_FILE, TwPixelType.TWPT_PALETTE, TwFF.TWFF_TIFF, ".tif")]
    public async Task Each_transfer_gives_the_page_with_its_pixels(TwSX mode, TwPixelType pixelType, TwFF format, string extension)
    {
        using var host = Host();
        var progress = 0;
        // SyncProgress reports inline, not through a captured context as Progress<T> does, so the
        // count is already final when the await returns.
        var result = await host.AcquireAsync(new ScanRequest { SourceIndex = 1, TransferMode = mode, PixelType = pixelType, FileFormat = format, Resolution = 300 }, new SyncProgress(() => progress++));
        var page = Assert.Single(result.Pages);
        Assert.Equal(extension, page.Extension);
        Assert.Equal(mode.ToString(), result.TransferMode);
        Assert.Equal(1, progress);
        // Bitmap decodes BMP, TIFF and PNG alike, so one pixel check serves every row of the
        // theory.
        using var image = new Bitmap(new MemoryStream(page.Data));
        foreach (var (x, y) in new[] { (5, 5), (30, 5), (5, 25), (30, 25), (0, 0) })
            Assert.Equal(VirtualSources.Expected(x, y).ToArgb(), image.GetPixel(x, y).ToArgb());
        Assert.Equal(300, page.Info.XResolution);
    }

    [Fact]
    public async Task A_multi_page_scan_stops_at_MaxImages()
    {
        using var host = Host();
        var result = await host.AcquireAsync(new ScanRequest { SourceIndex = 0, MultiPage = true, MaxImages = 2 });
        Assert.Equal(new[] { 1, 2 }, result.Pages.Select(page => page.Number));
        Assert.Equal("2", result.Pages[1].Extended["TWEI_PAGENUMBER"]);
    }

    [Fact]
    public async Task A_scan_that_never_completes_times_out_or_is_cancelled()
    {
        using var host = Host();
        // Source 2 has an empty feeder and never delivers a page. First the request's own 300 ms
        // Timeout ends the scan. Then a token cancelled after 300 ms ends it while Timeout is a
        // full minute.
        await Assert.ThrowsAsync<TimeoutException>(() => host.AcquireAsync(new ScanRequest { SourceIndex = 2, MultiPage = true, Timeout = TimeSpan.FromMilliseconds(300) }));
        using var cancel = new CancellationTokenSource(300);
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host.AcquireAsync(new ScanRequest { SourceIndex = 2, MultiPage = true, Timeout = TimeSpan.FromMinutes(1) }, null, cancel.Token));
    }

    private sealed class SyncProgress(Action report) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) => report();
    }
}

public class CommandLineTests
{
    [Fact]
    public void Both_forms_repeats_flags_and_numbers()
    {
        // "--DPI=600" comes after "--dpi 300" and wins, so names ignore case and later values
        // override. "--out" splits only at its first '='. "--list" followed by another flag has no
        // value. "many" is not an int, so GetInt returns null. The enum parse ignores case. The
        // leading "scan" is not counted in Positional.
        var options = CommandLine.Parse(new[] { "scan", "--dpi", "300", "--out=/tmp/a=b", "--DPI=600", "--list", "--pages", "many", "--mode", "twsx_memory" });
        Assert.Equal(600, options.GetInt("dpi"));
        Assert.Equal("/tmp/a=b", options.Get("out"));
        Assert.True(options.Has("list"));
        Assert.Null(options.Get("list"));
        Assert.Null(options.GetInt("pages"));
        Assert.Equal(TwSX.TWSX_MEMORY, options.GetEnum<TwSX>("mode"));
        Assert.Equal("fallback", options.Get("missing", "fallback"));
        Assert.Empty(options.Positional);
    }
}
