/*
 * Checks the rules the client applies around an acquisition: an unsupported TIFF compression is
 * refused before scanning, memory transfers have a size limit, an event handler can cancel a page,
 * codec plugins are loaded from a host's plugins folder, and native transfers fall back when no
 * pipe can be made. OpenAsync connects, opens the DSM and opens a data source, so each test can
 * acquire straight away.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Velvavel.Twain.Aux.Client;
using Velvavel.Twain.Aux.Contracts;
using Xunit;

public class TransferRuleTests
{
    private static async Task<TwainAuxClient> OpenAsync(Action<TwainAuxClientOptions> configure = null)
    {
        var client = await ConnectTests.ConnectAsync(configure);
        await client.OpenDsmAsync();
        await client.OpenDataSourceAsync();
        return client;
    }

    [Fact]
    public async Task A_tiff_compression_the_host_lacks_is_refused_before_the_scan()
    {
        await using var client = await OpenAsync();
        bool scanned = false;
        // The flag records whether XferDone ever fired; it must stay false because the refusal
        // comes before any page.
        client.XferDone += (_, _) => scanned = true;
        // Lzw is not among the host's compressions, so AcquireAsync throws NotSupportedException
        // before the scan starts.
        await Assert.ThrowsAsync<NotSupportedException>(() => client.AcquireAsync(new AcquireRequest { Mode = TransferMode.MemoryTiff, Transfer = new TransferOptions { TiffCompression = "Lzw" } }));
        Assert.False(scanned);
    }

    [Fact]
    public async Task A_memory_transfer_past_the_limit_ends_with_its_error()
    {
        // With a 100-byte limit the memory transfer goes over it. AcquireAsync still completes,
        // and the failure is recorded as the error of LastTransfer rather than thrown.
        await using var client = await OpenAsync(o => o.MaxMemoryImageBytes = 100);
        await client.AcquireAsync(new AcquireRequest { Mode = TransferMode.Memory });
        Assert.Equal("Memory transfer exceeds the configured size limit.", client.LastTransfer.Error);
    }

    [Fact]
    public async Task A_cancel_from_an_event_handler_stops_the_page()
    {
        await using var client = await OpenAsync();
        int done = 0;
        // Setting Cancel in MemXfer stops the page, so no XferDone fires and LastTransfer stays
        // null.
        client.MemXfer += (_, e) => e.Cancel = true;
        client.XferDone += (_, _) => done++;
        await client.AcquireAsync(new AcquireRequest { Mode = TransferMode.Memory });
        Assert.Equal(0, done);
        Assert.Null(client.LastTransfer);
    }

    [Fact]
    public async Task A_codec_plugin_is_listed_and_compresses_a_memory_tiff()
    {
        // Builds a private copy of the x64 host directory in a unique temp folder, so adding a
        // plugin leaves the shared hosts untouched.
        string hosts = Path.Combine(Path.GetTempPath(), "velvavel-hosts-" + Guid.NewGuid().ToString("N"));
        string x64 = Path.Combine(hosts, "x64");
        foreach (string file in Directory.GetFiles(Path.Combine(VirtualSources.HostsDirectory, "x64")))
        {
            // CreateDirectory does nothing if the folder already exists, so repeating it on every
            // iteration is harmless.
            Directory.CreateDirectory(x64);
            File.Copy(file, Path.Combine(x64, Path.GetFileName(file)));
        }
        Directory.CreateDirectory(Path.Combine(x64, "plugins"));
        // The plugin comes from the sibling test project's Debug build output, found relative to
        // this test's base directory, so that project must be built first.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../Aux.Tests.Plugin/bin/Debug/netstandard2.0/Aux.Tests.Plugin.dll"), Path.Combine(x64, "plugins", "Aux.Tests.Plugin.dll"));

        await using var client = await OpenAsync(o => o.HostPath = hosts);
        // A plugin compression is listed with IsBuiltIn false, unlike the built-in PackBits.
        Assert.Contains(client.Info.TiffCompressions, c => c.Name == "AdobeDeflate" && !c.IsBuiltIn);
        await client.AcquireAsync(new AcquireRequest { Mode = TransferMode.MemoryTiff, Transfer = new TransferOptions { TiffCompression = "AdobeDeflate" } });
        Assert.Equal("AdobeDeflate", client.LastTransfer.TiffCompression);
        // Bytes 4-7 of a little-endian TIFF hold the offset of the first IFD. An IFD starts with a
        // 2-byte entry count followed by 12-byte entries, so ifd + 2 + 12 * 3 is the fourth entry
        // and + 8 is its value field. That value is expected to be 8, the TIFF compression code
        // for Adobe Deflate.
        int ifd = BitConverter.ToInt32(client.LastTransfer.Data, 4);
        Assert.Equal(8, BitConverter.ToUInt16(client.LastTransfer.Data, ifd + 2 + 12 * 3 + 8));
        using var image = Velvavel.Twain.Aux.Transfers.ImageDataMaterializer.TryCreateImage(client.LastTransfer.Data);
        Assert.Equal(VirtualSources.Width, image.Width);
    }

    [Fact]
    public async Task Without_a_native_pipe_the_image_comes_through_GetImageBytes()
    {
        // The original TMPDIR is kept so the finally block can restore it.
        string temp = Environment.GetEnvironmentVariable("TMPDIR");
        // A folder name of 120 characters makes the temp path too long for a native pipe, so the
        // image has to arrive through GetImageBytes instead.
        string longTemp = Path.Combine(Path.GetTempPath(), new string('t', 120));
        Directory.CreateDirectory(longTemp);
        await using var client = await OpenAsync();
        // TMPDIR changes only after connecting and opening the source, so only the acquisition
        // runs with the long path.
        Environment.SetEnvironmentVariable("TMPDIR", longTemp);
        try
        {
            await client.AcquireAsync(new AcquireRequest { Mode = TransferMode.Native });
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", temp);
        }
        Assert.Null(client.LastTransfer.Error);
        Assert.NotNull(client.LastTransfer.Image);
        Assert.Equal(VirtualSources.Width, client.LastTransfer.Image.Width);
    }
}
