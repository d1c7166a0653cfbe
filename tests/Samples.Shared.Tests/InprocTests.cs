/*
 * Tests the in-process scanning path: IScanService resolved from the container that
 * ServiceRegistration builds, and InprocScanQueue, which runs posted scan requests one after
 * another on its scanner thread. RecordingLog captures the lines the assertions look for.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Velvavel.Twain.Samples.Shared;
using Xunit;

public class InprocTests
{
    [Fact]
    public void The_DI_scan_service_is_a_logged_proxy_and_its_scope_disposes_the_session()
    {
        _ = VirtualSources.Root;
        var log = new RecordingLog();
        using var container = ServiceRegistration.CreateContainer(log, new AppSettings());
        using (var scope = container.CreateScope())
        {
            var service = scope.Resolve<IScanService>();
            // The resolved service is not a plain ScanService, and each call is logged with
            // matching "[ioc] ->" and "<-" lines.
            Assert.IsNotType<ScanService>(service);
            using var result = service.Acquire(new ScanOptions { SourceIndex = 1, ShowUI = false, TransferMode = "Native" });
            Assert.Single(result.Pages);
            Assert.Contains("[ioc] -> ScanService.Acquire", log.Lines);
            Assert.Contains("[ioc] <- ScanService.Acquire", log.Lines);
            // The session is still alive inside the scope; disposing the scope disposes it and
            // logs how many events it saw.
            Assert.False(log.Contains("[session] disposed"));
        }
        Assert.True(log.Contains("[session] disposed after 2 event(s)"));
    }

    [Fact]
    public async Task The_scan_queue_returns_pages_faults_failed_scans_and_cancels_only_the_wait()
    {
        _ = VirtualSources.Root;
        var log = new RecordingLog();
        await using var queue = new InprocScanQueue(null, log);
        Assert.Equal(new[] { "Alpha Scanner", "Beta Scanner" }, await queue.GetSourcesAsync());

        using (var result = await queue.PostAsync(new ScanOptions { SourceIndex = 0, ShowUI = false, TransferMode = "Memory", PixelType = "Gray" }))
        {
            // Source 0 in Memory mode yields three pages, and in Gray the pixel at (5, 5) has a
            // red value of 76.
            Assert.Equal(3, result.Pages.Count);
            var page = new Bitmap(result.Pages[0]);
            Assert.Equal(76, page.GetPixel(5, 5).R);
        }

        // There is no source at index 9, so the request faults.
        await Assert.ThrowsAnyAsync<Exception>(() => queue.PostAsync(new ScanOptions { SourceIndex = 9, ShowUI = false }));
        // The request faults first; the queue's error handler runs right after on the scanner thread.
        for (int i = 0; i < 50 && !log.Contains("Inproc queue error: InprocScanRequest"); i++) await Task.Delay(50);
        Assert.True(log.Contains("Inproc queue error: InprocScanRequest"));

        // The cancelled request waits behind the first one, so only its wait can have ended.
        var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        var first = queue.PostAsync(new ScanOptions { SourceIndex = 1, ShowUI = false, TransferMode = "File", FileFormat = "Png" });
        await Assert.ThrowsAsync<OperationCanceledException>(() => queue.PostAsync(new ScanOptions { SourceIndex = 1, ShowUI = false }, cancelled.Token));
        using var after = await first;
        Assert.Single(after.Pages);
        // Four "opening source" lines mean that all four posted requests reached the scanner, the
        // cancelled one included; cancelling ended only the caller's wait.
        for (int i = 0; i < 50 && log.Lines.FindAll(line => line.Contains("opening source")).Count < 4; i++) await Task.Delay(50);
        Assert.Equal(4, log.Lines.FindAll(line => line.Contains("opening source")).Count);
    }
}
