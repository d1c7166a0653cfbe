/*
 * Exercises the host's remote calls through a connected client. Each test launches its own host
 * through ConnectTests.ConnectAsync and opens the DSM, and the source where needed, before making
 * calls that depend on them. Parallel runs are off for the assembly because the dispose test
 * counts the host processes this process has started.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Velvavel.Twain.Aux.Client;
using Velvavel.Twain.Aux.Contracts;
using Velvavel.Twain.Aux.Rpc;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HostCallTests
{
    [Fact]
    public async Task A_client_that_is_not_2x_is_refused()
    {
        // "3.0" is not a 2.x protocol version, so the connect itself must end in
        // TwainRemoteException.
        await Assert.ThrowsAsync<TwainRemoteException>(() => ConnectTests.ConnectAsync(o => o.ProtocolVersion = "3.0"));
    }

    [Fact]
    public async Task Sources_carry_their_identities()
    {
        await using var client = await ConnectTests.ConnectAsync();
        await client.OpenDsmAsync();
        // Index 1 is the second of the two listed sources, "Beta Scanner", and its Index property
        // must match its place in the list.
        var source = (await client.GetSourcesAsync())[1];
        Assert.Equal(1, source.Index);
        Assert.True(source.IsTwain2Compatible);
        Assert.Equal("Beta Scanner", source.Identity.ProductName);
        Assert.False(string.IsNullOrEmpty(source.Identity.Manufacturer));
    }

    [Fact]
    public async Task Capabilities_round_trip_through_the_mapper()
    {
        await using var client = await ConnectTests.ConnectAsync();
        await client.OpenDsmAsync();
        await client.OpenDataSourceAsync();
        // XResolution is written as an Integer 300 but read back through FloatValue, so the mapper
        // converts between the two kinds.
        await Set(client, "XResolution", new CapabilityValue { Kind = CapabilityValueKind.Integer, IntValue = 300 });
        Assert.Equal(300, (await Get(client, "XResolution", CapabilityOperation.GetCapabilityCurrent)).FloatValue);

        // The enum is sent with both its number and its label, but only Kind and label are checked
        // on the way back.
        await Set(client, "IPixelType", new CapabilityValue { Kind = CapabilityValueKind.Enum, IntValue = 1, StringValue = "Gray" });
        var pixel = await Get(client, "IPixelType", CapabilityOperation.GetCapabilityCurrent);
        Assert.Equal((CapabilityValueKind.Enum, "Gray"), (pixel.Kind, pixel.StringValue));

        await Set(client, "YResolution", new CapabilityValue { Kind = CapabilityValueKind.Range, Range = new RangeDto { Minimum = 100, Maximum = 600, Step = 1, Current = 250 } });
        // GetCapability returns the whole range rather than just the current value; Step is not
        // compared.
        var range = (await Get(client, "YResolution", CapabilityOperation.GetCapability)).Range;
        Assert.Equal((100d, 600d, 250d), (range.Minimum, range.Maximum, range.Current));

        // The reset undoes the "Gray" set above, so IPixelType reads "RGB" again.
        await client.Host.ResetAllCapabilitiesAsync(EmptyRequest.Instance, default);
        Assert.Equal("RGB", (await Get(client, "IPixelType", CapabilityOperation.GetCapabilityCurrent)).StringValue);
        // An unknown capability name surfaces as TwainRemoteException, not as an empty value.
        await Assert.ThrowsAsync<TwainRemoteException>(() => Get(client, "NoSuchCapability", CapabilityOperation.GetCapabilityCurrent));
    }

    [Fact]
    public async Task Default_source_state_and_palette()
    {
        await using var client = await ConnectTests.ConnectAsync();
        await client.OpenDsmAsync();
        // The default source is set by list index and read back as the same index.
        await client.Host.SetDefaultSourceAsync(new SetSourceRequest { Index = 1 }, default);
        Assert.Equal(1, await client.Host.GetDefaultSourceAsync(EmptyRequest.Instance, default));
        Assert.True(await client.OpenDataSourceAsync());
        Assert.True((await client.GetStateAsync()).IsSourceOpen);

        var palette = await client.Host.GetPaletteAsync(EmptyRequest.Instance, default);
        // The palette comes back with 256 entries; the first one is overwritten and written back.
        Assert.Equal(256, palette.Entries.Length);
        palette.Entries[0] = unchecked((int)0xFF123456);
        await client.Host.SetPaletteAsync(new SetPaletteRequest { Palette = palette }, default);
        Assert.Equal(unchecked((int)0xFF123456), (await client.Host.GetPaletteAsync(EmptyRequest.Instance, default)).Entries[0]);
        // ResetPalette takes the same request type as SetPalette, but afterwards the first entry
        // must no longer hold the written value.
        await client.Host.ResetPaletteAsync(new SetPaletteRequest { Palette = palette }, default);
        Assert.NotEqual(unchecked((int)0xFF123456), (await client.Host.GetPaletteAsync(EmptyRequest.Instance, default)).Entries[0]);

        // Closing the source leaves the DSM open, as the state checks below confirm.
        Assert.True(await client.CloseDataSourceAsync());
        var state = await client.GetStateAsync();
        Assert.True(state.IsDsmOpen);
        Assert.False(state.IsSourceOpen);
    }

#pragma warning disable CS0618
    /// <summary>
    /// CS0618 is suppressed around this test because the Sync wrapper is marked obsolete.
    /// </summary>
    [Fact]
    public async Task Sync_wrapper_blocks_on_the_same_calls()
    {
        await using var client = await ConnectTests.ConnectAsync();
        // Sync offers the same calls as blocking methods; after CloseDsm the state reports the DSM
        // as closed.
        var sync = client.Sync;
        sync.OpenDsm();
        Assert.Equal(2, sync.GetSources().Length);
        Assert.True(sync.OpenDataSource());
        Assert.True(sync.GetState().IsSourceOpen);
        sync.CloseDsm();
        Assert.False(sync.GetState().IsDsmOpen);
    }
#pragma warning restore CS0618

    [Fact]
    public async Task Disposing_the_client_ends_the_host_process()
    {
        // Counts are compared against the number of hosts already running rather than against
        // zero.
        int before = HostProcesses();
        var client = await ConnectTests.ConnectAsync();
        Assert.Equal(before + 1, HostProcesses());
        await client.DisposeAsync();
        // Polls every 100 ms for up to 5 s, since the process may outlive the DisposeAsync call.
        for (int i = 0; i < 50 && HostProcesses() > before; i++) await Task.Delay(100);
        Assert.Equal(before, HostProcesses());
    }

    /// <summary>Hosts that this test process started (their parent is this process).</summary>
    private static int HostProcesses() => Directory.GetDirectories("/proc").Count(dir =>
    {
        // Processes can exit between listing and reading, and non-pid directories have no stat
        // file, so any failure just leaves that directory uncounted.
        try
        {
            string stat = File.ReadAllText(Path.Combine(dir, "stat"));
            // The command name in stat sits in parentheses and may contain spaces, so parsing
            // starts after the last ')'. For example, "123 (a b) S 456 ..." becomes "S 456 ...",
            // and field [1] is the parent pid 456.
            int parent = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            // Checking cmdline for the host executable name keeps other child processes out of the
            // count.
            return parent == Environment.ProcessId && File.ReadAllText(Path.Combine(dir, "cmdline")).Contains("Velvavel.Twain.Aux.Host.exe");
        }
        catch { return false; }
    });

    private static Task Set(TwainAuxClient client, string name, CapabilityValue value) =>
        client.Host.SetCapabilityAsync(new SetCapabilityRequest { Name = name, Operation = CapabilityOperation.SetCapability, Value = value }, default);

    /// <summary>
    /// The operation is passed through, so a test chooses between reading the current value and
    /// reading the full container.
    /// </summary>
    private static Task<CapabilityValue> Get(TwainAuxClient client, string name, CapabilityOperation operation) =>
        client.Host.GetCapabilityAsync(new CapabilityRequest { Name = name, Operation = operation }, default);
}
