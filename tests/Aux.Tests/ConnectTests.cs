/*
 * Connects a client to the auxiliary TWAIN host and checks what the connection reports and which
 * sources the host lists. ConnectAsync is the shared entry point the other test classes use: it
 * builds options that point at the test hosts directory, applies any caller overrides, then
 * connects.
 */
using System.Linq;
using System.Threading.Tasks;
using Velvavel.Twain.Aux.Client;
using Velvavel.Twain.Aux.Contracts;
using Xunit;

public class ConnectTests
{
    internal static Task<TwainAuxClient> ConnectAsync(System.Action<TwainAuxClientOptions> configure = null)
    {
        // The value is discarded, so this line only makes sure VirtualSources.Root is evaluated
        // before the host is launched.
        _ = VirtualSources.Root;
        var options = new TwainAuxClientOptions
        {
            HostPath = VirtualSources.HostsDirectory,
            HostExecutableName = "Velvavel.Twain.Aux.Host.exe",
            LaunchMode = HostLaunchMode.CurrentUser,
            ConnectTimeout = System.TimeSpan.FromSeconds(60)
        };
        // The caller's changes run after the defaults, so they win.
        configure?.Invoke(options);
        return TwainAuxClient.ConnectAsync(options);
    }

    [Fact]
    public async Task Connect_reports_bitness_and_tiff_compressions()
    {
        await using var client = await ConnectAsync();
        Assert.Equal(System.IntPtr.Size == 8 ? "x64" : "x86", client.Info.Bitness);
        Assert.Contains(client.Info.TiffCompressions, c => c.Name == "PackBits" && c.IsBuiltIn);
        await client.OpenDsmAsync();
        var sources = await client.GetSourcesAsync();
        Assert.Equal(new[] { "Alpha Scanner", "Beta Scanner" }, sources.Select(s => s.ProductName));
    }
}
