/*
 * Parses the command line and opens a TwainSessionHost, then takes one of two paths. With --list
 * it prints every source and the choices of one source, then returns. Otherwise it builds a
 * ScanRequest from the options, acquires, and writes each page's bytes to its own file. Both paths
 * return 0, and exceptions are not caught here.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Velvavel.TwainX;
using Velvavel.TwainX.Samples.Core;

/// <summary>
/// Scans through TwainSessionHost into files.
/// Usage: TwainXScan [--list] [--source N] [--dpi 300] [--pixel TWPT_GRAY] [--mode TWSX_MEMORY]
///        [--format TWFF_PNG] [--pages N] [--out folder]
/// </summary>
internal static class Program
{
    private sealed class ConsoleLog : IAppLog
    {
        public void Info(string message) => Console.WriteLine(message);
        public void Error(string message, Exception exception) => Console.Error.WriteLine(message + " " + exception.Message);
    }

    private static async Task<int> Main(string[] args)
    {
        var options = CommandLine.Parse(args);
        using var host = new TwainSessionHost(log: new ConsoleLog());
        await host.OpenAsync();
        // The source index defaults to 0. Both the choice listing and the scan request use it.
        int source = options.GetInt("source") ?? 0;
        if (options.Has("list"))
        {
            foreach (var info in await host.GetSourcesAsync())
                Console.WriteLine($"{info.Index}: {info.Name} ({info.Manufacturer}, {info.Family}, version {info.Version}, TWAIN {info.ProtocolVersion})");
            var choices = await host.GetChoicesAsync(source);
            Console.WriteLine("Pixel types: " + string.Join(", ", choices.PixelTypes));
            Console.WriteLine("Transfer modes: " + string.Join(", ", choices.TransferModes));
            Console.WriteLine("File formats: " + string.Join(", ", choices.FileFormats));
            // The guard keeps [^1] from throwing on an empty list. For resolutions 75, 150 and
            // 300, the line prints "75 to 300 (3 values)".
            if (choices.Resolutions.Count > 0)
                Console.WriteLine($"Resolutions: {choices.Resolutions[0]} to {choices.Resolutions[^1]} ({choices.Resolutions.Count} values)");
            return 0;
        }

        // With --pages 5, MultiPage is true and MaxImages is 5, so the transfer count is set to 5.
        // With --pages 1 or no --pages, MultiPage is false, so the count is 1. A missing --dpi,
        // --pixel, --mode or --format stays null, and that capability is left unchanged.
        int? pages = options.GetInt("pages");
        var request = new ScanRequest
        {
            SourceIndex = source,
            Resolution = (float?)options.GetDouble("dpi"),
            PixelType = options.GetEnum<TwPixelType>("pixel"),
            TransferMode = options.GetEnum<TwSX>("mode"),
            FileFormat = options.GetEnum<TwFF>("format"),
            MultiPage = pages is > 1,
            MaxImages = pages
        };
        // A console app has no synchronization context, so Progress posts each message to the
        // thread pool. Messages can therefore print out of order with later lines.
        var result = await host.AcquireAsync(request, new Progress<ScanProgress>(progress => Console.WriteLine(progress.Message)));
        string output = options.Get("out", Path.Combine(Path.GetTempPath(), "velvavel-twainx"));
        Directory.CreateDirectory(output);
        foreach (var page in result.Pages)
        {
            // If Extension is ".png", page 7 is written as page007.png.
            string path = Path.Combine(output, $"page{page.Number:000}{page.Extension}");
            // WriteAllBytes overwrites any file already at that path.
            File.WriteAllBytes(path, page.Data);
            Console.WriteLine("Saved " + path);
        }
        // The "0" format rounds the duration to whole milliseconds.
        Console.WriteLine($"Mode {result.TransferMode}, {result.Pages.Count} page(s) in {result.Duration.TotalMilliseconds:0} ms");
        Console.WriteLine(result.Summary);
        return 0;
    }
}
