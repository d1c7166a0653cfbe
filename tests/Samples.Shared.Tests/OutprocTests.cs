/*
 * Tests the out-of-process samples. AuxHostPool connects one host per architecture and sends each
 * scan to the host that listed the source. AuxScanService selects a source, reads a capability and
 * scans at a given DPI. Parallel runs are off for the assembly because these tests launch host
 * processes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Velvavel.Twain.Aux.Contracts;
using Velvavel.Twain.Samples.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class OutprocTests
{
    [Fact]
    public async Task AuxHostPool_lists_both_hosts_and_acquires_through_the_right_one()
    {
        _ = VirtualSources.Root;
        var log = new RecordingLog();
        await using var pool = new AuxHostPool(log);
        await pool.ConnectAsync();
        Assert.Equal(new[] { "x86", "x64" }, pool.Hosts.Select(host => host.Architecture));

        var items = await pool.GetSourcesAsync();
        // Sources are listed host by host, x86 first, each tagged with its architecture, so
        // items[3] is Beta Scanner on x64.
        Assert.Equal(new[] { "Alpha Scanner [x86]", "Beta Scanner [x86]", "Alpha Scanner [x64]", "Beta Scanner [x64]" }, items.Select(item => item.DisplayName));
        var beta64 = items[3];
        var result = await pool.AcquireAsync(beta64, new ScanOptions { SourceIndex = beta64.Source.Index, ShowUI = false, TransferMode = "Memory", PixelType = "Gray" });
        Assert.Null(result.Error);
        // The result is the same object the x64 client keeps as LastTransfer, while the x86 client
        // has recorded no transfer.
        Assert.Same(result, beta64.Host.Client.LastTransfer);
        Assert.Null(items[1].Host.Client.LastTransfer);
        Assert.Equal(VirtualSources.Width, result.Image.Width);
        Assert.Equal(System.Drawing.Color.FromArgb(255, 76, 76, 76), new System.Drawing.Bitmap(result.Image).GetPixel(5, 5));

        string summary = await pool.GetCapabilitiesSummaryAsync(beta64);
        Assert.Contains("XResolution: Range", summary);
        Assert.Contains("IPixelType: ", summary);
        // No capability in the summary may show "n/a".
        Assert.DoesNotContain("n/a", summary);
    }

    [Fact]
    public async Task AuxScanService_selects_reads_and_scans_with_the_dpi_asked_for()
    {
        _ = VirtualSources.Root;
        await using var service = new AuxScanService(new RecordingLog());
        await service.SelectSourceAsync(1);
        var pixel = await service.GetCapabilityAsync("IPixelType");
        Assert.Equal("RGB", pixel.StringValue);

        var result = await service.AcquireAsync(new ScanOptions { SourceIndex = 0, Dpi = 300, ShowUI = false, TransferMode = "Native", PixelType = "BW" });
        Assert.Equal(TransferMode.Native, result.Mode);
        // The requested 300 dpi must appear as the image's horizontal resolution, within one dot
        // either way.
        Assert.InRange(result.Image.HorizontalResolution, 299, 301);
        var page = new System.Drawing.Bitmap(result.Image);
        // In BW mode the pixel at (5, 5) is black and the one at (30, 25) is white.
        Assert.Equal(System.Drawing.Color.Black.ToArgb(), page.GetPixel(5, 5).ToArgb());
        Assert.Equal(System.Drawing.Color.White.ToArgb(), page.GetPixel(30, 25).ToArgb());
    }
}
