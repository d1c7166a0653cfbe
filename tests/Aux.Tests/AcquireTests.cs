/*
 * Runs whole acquisitions through the auxiliary TWAIN client against virtual sources and checks
 * the images that come back. Each test goes through AcquireAsync, which connects, opens the DSM,
 * picks and opens a source, sets IPixelType and acquires once in the given mode. It returns the
 * client undisposed, so each test owns it and disposes it with await using. AssertPage then checks
 * the image's size and a few sampled pixels against the expected colours of page 3. Results that
 * arrive as bytes rather than an Image are rebuilt by ImageDataMaterializer first.
 */
using System.Drawing;
using System.Threading.Tasks;
using Velvavel.Twain.Aux.Client;
using Velvavel.Twain.Aux.Contracts;
using Xunit;

public class AcquireTests
{
    /// <summary>Opens source 0 (three pages) with the given pixel type and acquires in one mode.</summary>
    private static async Task<(TwainAuxClient client, TransferResult result)> AcquireAsync(TransferMode mode, string pixelType = "RGB", string compression = null, int source = 0, System.Action<TwainAuxClientOptions> configure = null)
    {
        var client = await ConnectTests.ConnectAsync(configure);
        await client.OpenDsmAsync();
        await client.Host.SetDefaultSourceAsync(new SetSourceRequest { Index = source }, default);
        await client.OpenDataSourceAsync();
        // The value carries both the name and its position in PixelTypes as IntValue, so "Gray" is
        // sent as 1 and "Palette" as 3.
        await client.Host.SetCapabilityAsync(new SetCapabilityRequest { Name = "IPixelType", Value = new CapabilityValue { Kind = CapabilityValueKind.Enum, StringValue = pixelType, IntValue = (long)System.Enum.Parse<PixelTypes>(pixelType) } }, default);
        await client.AcquireAsync(new AcquireRequest { Mode = mode, Transfer = new TransferOptions { TiffCompression = compression } });
        return (client, client.LastTransfer);
    }

    /// <summary>
    /// The member order fixes the IntValue sent for each pixel type, so reordering the members
    /// changes what the source is asked for.
    /// </summary>
    private enum PixelTypes { BW, Gray, RGB, Palette }

    private static void AssertPage(Image image, string pixelType = "RGB")
    {
        Assert.NotNull(image);
        var bitmap = new Bitmap(image);
        Assert.Equal(VirtualSources.Width, bitmap.Width);
        Assert.Equal(VirtualSources.Height, bitmap.Height);
        foreach (var (x, y) in new[] { (5, 5), (30, 5), (5, 25), (30, 25), (0, 0) })
        {
            // Every mode is expected to leave the third and last page in the result, so the
            // expected colours come from page 3.
            Color expected = VirtualSources.Expected(x, y, page: 3), actual = bitmap.GetPixel(x, y);
            switch (pixelType)
            {
                case "RGB":
                case "Palette":
                    // Palette pages are held to exact colours, so each sampled colour has to come
                    // through the palette unchanged.
                    Assert.Equal(expected.ToArgb(), actual.ToArgb());
                    break;
                case "Gray":
                    // The expected grey is the weighted luminance truncated to an integer, so one
                    // step either way is allowed for rounding elsewhere in the path.
                    Assert.InRange(actual.R, (int)(expected.R * 0.299 + expected.G * 0.587 + expected.B * 0.114) - 1, (int)(expected.R * 0.299 + expected.G * 0.587 + expected.B * 0.114) + 1);
                    break;
                default:
                    // BW pages must read pure white where the luminance is 128 or more and black
                    // below it, checked on the red channel only.
                    Assert.Equal(expected.R * 0.299 + expected.G * 0.587 + expected.B * 0.114 >= 128 ? 255 : 0, actual.R);
                    break;
            }
        }
    }

    [Theory]
    [InlineData(TransferMode.Native)]
    [InlineData(TransferMode.MemoryFile)]
    [InlineData(TransferMode.File)]
    public async Task Each_mode_brings_the_last_page_back(TransferMode mode)
    {
        var (client, result) = await AcquireAsync(mode);
        await using var _ = client;
        Assert.Null(result.Error);
        Assert.Equal(mode, result.Mode);
        // Native transfers hand back an Image, while the file-based modes carry bytes that are
        // rebuilt into an image before checking.
        AssertPage(result.Image ?? ImageDataMaterializerOf(result.Data));
    }

    [Theory]
    [InlineData("RGB")]
    [InlineData("Gray")]
    [InlineData("BW")]
    [InlineData("Palette")]
    public async Task Memory_rebuilds_the_page_for_each_pixel_type(string pixelType)
    {
        var (client, result) = await AcquireAsync(TransferMode.Memory, pixelType);
        await using var _ = client;
        Assert.Null(result.Error);
        AssertPage(result.Image, pixelType);
    }

    [Theory]
    [InlineData("None")]
    [InlineData("PackBits")]
    public async Task MemoryTiff_writes_the_page_with_the_compression_asked_for(string compression)
    {
        var (client, result) = await AcquireAsync(TransferMode.MemoryTiff, compression: compression);
        await using var _ = client;
        Assert.Null(result.Error);
        // The compression name asked for must be echoed unchanged in the result.
        Assert.Equal(compression, result.TiffCompression);
        AssertPage(ImageDataMaterializerOf(result.Data));
    }

    [Fact]
    public async Task MemoryMultipageTiff_holds_every_page()
    {
        var (client, result) = await AcquireAsync(TransferMode.MemoryMultipageTiff, compression: "PackBits");
        await using var _ = client;
        Assert.Null(result.Error);
        Assert.Equal(3, result.PageCount);
        using var image = ImageDataMaterializerOf(result.Data);
        // All three feeder pages have to end up as frames of one TIFF, not just the last page.
        Assert.Equal(3, image.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page));
    }

    [Fact]
    public async Task File_mode_deletes_the_page_file_unless_the_request_keeps_it()
    {
        var (client, deleted) = await AcquireAsync(TransferMode.File);
        await using var _ = client;
        // With default options the page file is expected to be gone once the acquisition returns.
        Assert.False(System.IO.File.Exists(Assert.IsType<string>(deleted.FilePath)));
        // A second acquire on the same client turns DeleteAfterTransfer off, and the file it names
        // must still exist.
        await client.AcquireAsync(new AcquireRequest { Mode = TransferMode.File, Transfer = new TransferOptions { DeleteAfterTransfer = false } });
        Assert.True(System.IO.File.Exists(client.LastTransfer.FilePath));
    }

    private static Image ImageDataMaterializerOf(byte[] data) => Velvavel.Twain.Aux.Transfers.ImageDataMaterializer.TryCreateImage(data);
}
