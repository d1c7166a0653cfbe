/*
 * Runs three scans from source index 0, one after another, and saves each into the same output
 * folder. The first goes through a scan service resolved from a DI scope, the second through the
 * scan queue, and the third drives the scanner host step by step. Each path releases its own
 * objects before the next path starts. Save turns each list of pages into one file, or prints a
 * message when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Velvavel.Twain.Samples.Shared;

/// <summary>
/// Scans in process from the virtual sources (VELVAVEL_TWAIN_SOURCES) three ways: the DI demo's
/// proxied scan service, the STA scan queue, and the proxied scanner host. Usage: InprocScan [output folder]
/// </summary>
internal static class Program
{
    private static async Task Main(string[] args)
    {
        // The default folder is under the temp directory. CreateDirectory does nothing if the
        // folder already exists.
        string output = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "velvavel-inproc");
        Directory.CreateDirectory(output);
        var log = new ConsoleAppLog();

        // The using declaration disposes the result at the end of this block, before the scope and
        // then the container are disposed.
        using (var container = ServiceRegistration.CreateContainer(log, new AppSettings()))
        using (var scope = container.CreateScope())
        {
            var service = scope.Resolve<IScanService>();
            using ScanResult result = service.Acquire(new ScanOptions { SourceIndex = 0, ShowUI = false, TransferMode = "Native" });
            Save(result.Pages, Path.Combine(output, "di-scan.tif"));
            Console.WriteLine(result.Summary);
        }

        // The queue is disposed asynchronously when this block ends, after its result.
        await using (var queue = new InprocScanQueue(null, log))
        {
            Console.WriteLine("Sources: " + string.Join(", ", await queue.GetSourcesAsync()));
            using ScanResult result = await queue.PostAsync(new ScanOptions { SourceIndex = 0, ShowUI = false, TransferMode = "Memory", PixelType = "Gray" });
            Save(result.Pages, Path.Combine(output, "queue-scan.tif"));
        }

        using (var host = new InprocScannerHost(null))
        {
            var pages = new List<Image>();
            // The handler is attached before InvokeAsync, so it catches every page raised while
            // Acquire runs.
            host.Scanner.PageTransferred += (_, page) => pages.Add(page.Image);
            await host.InvokeAsync(scanner =>
            {
                // The data source manager opens first, and the source index is set before that
                // source is opened. The settings follow, and Acquire comes last.
                scanner.OpenDsm();
                scanner.SourceIndex = 0;
                scanner.OpenDataSource();
                scanner.SetShowUI(false);
                scanner.SetTransferMode("File");
                scanner.SetFileFormat("Png");
                scanner.Acquire();
            });
            // This runs only after the invoked steps have finished.
            Save(pages, Path.Combine(output, "host-scan.tif"));
        }
    }

    /// <summary>One page is saved as it is; several become one multi-page TIFF.</summary>
    private static void Save(IReadOnlyList<Image> pages, string path)
    {
        // An empty list writes no file.
        if (pages.Count == 0)
        {
            Console.WriteLine("No pages for " + path);
            return;
        }
        // All three paths end in .tif. One page goes through Save, while several go through
        // SaveMultipageTiff.
        if (pages.Count == 1) ImageSaver.Save(pages[0], path);
        else ImageSaver.SaveMultipageTiff(pages, path);
        Console.WriteLine($"Saved {pages.Count} page(s) to {path}");
    }
}
