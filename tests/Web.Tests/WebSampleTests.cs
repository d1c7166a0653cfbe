/*
 * Starts two web samples in memory with WebApplicationFactory, told apart by extern aliases. The
 * advanced app is checked for its health and sources endpoints, its page, a streamed acquire with
 * result and cancel, an acquire on a missing source, and a chunked upload. The minimal app is
 * checked for health, capabilities and a Memory acquire returned as JPEG. VirtualSources.Root is
 * read only for its side effect, which forces the helper's static initialization before the app
 * starts.
 */
extern alias advanced;
extern alias minimal;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HtmlAdvancedTests
{
    private static WebApplicationFactory<advanced::Program> Start()
    {
        _ = VirtualSources.Root;
        return new WebApplicationFactory<advanced::Program>();
    }

    [Fact]
    public async Task Health_sources_and_page()
    {
        await using var app = Start();
        var client = app.CreateClient();
        var health = await client.GetFromJsonAsync<JsonElement>("/api/health");
        Assert.Equal(2, health.GetProperty("hosts").GetArrayLength());
        var sources = await client.GetFromJsonAsync<JsonElement>("/api/sources");
        Assert.Equal(4, sources.GetArrayLength());
        Assert.Equal("Beta Scanner", sources[3].GetProperty("productName").GetString());
        Assert.Equal("x64", sources[3].GetProperty("architecture").GetString());
        Assert.Contains("/api/acquire", await client.GetStringAsync("/"));
    }

    [Fact]
    public async Task An_acquire_streams_its_events_and_gives_its_result()
    {
        await using var app = Start();
        var client = app.CreateClient();
        var start = await client.PostAsJsonAsync("/api/acquire", new { sourceIndex = 2, dpi = 200, pixelType = "RGB", showUi = false, transferMode = "MemoryMultipageTiff", tiffCompression = "PackBits" });
        string id = (await start.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        // GetStringAsync reads the event stream to its end. The pattern needs started, progress
        // and completed in that order, with a completed payload of three pages.
        string events = await client.GetStringAsync($"/api/acquire/{id}/events");
        Assert.Matches("(?s)event: started.*event: progress.*event: completed\ndata: .*\"PageCount\":3", events);
        var result = await client.GetAsync($"/api/acquire/{id}/result");
        Assert.Equal("image/tiff", result.Content.Headers.ContentType.MediaType);

        // Cancel on an acquire that has already completed still answers cancelled true.
        var cancel = await client.PostAsync($"/api/acquire/{id}/cancel", null);
        Assert.True((await cancel.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("cancelled").GetBoolean());

        // Source 9 does not exist, yet the start call still returns an id; the failure only shows
        // up as an error event on that id's stream.
        var wrong = await client.PostAsJsonAsync("/api/acquire", new { sourceIndex = 9, dpi = 200, pixelType = "RGB", showUi = false, transferMode = "Native" });
        string wrongId = (await wrong.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        Assert.Contains("event: error", await client.GetStringAsync($"/api/acquire/{wrongId}/events"));
    }

    [Fact]
    public async Task Uploads_round_trip_in_chunks_and_refuse_a_chunk_over_64_MiB()
    {
        await using var app = Start();
        var client = app.CreateClient();
        // The path parts are dropped, so completion reports only "notes.txt".
        var created = await client.PostAsJsonAsync("/api/uploads", new { fileName = "../../secret/notes.txt" });
        string id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        foreach (var (index, text) in new[] { (0, "one-"), (1, "two-"), (2, "three") })
            (await client.PostAsync($"/api/uploads/{id}/chunks?index={index}", new StringContent(text))).EnsureSuccessStatusCode();

        var oversized = new ByteArrayContent(new byte[1]);
        // Only one byte is sent, but Content-Length declares 64 MiB plus one. The server answers
        // 500 and stores no chunk, which is why completion later counts three chunks.
        oversized.Headers.ContentLength = 64L * 1024 * 1024 + 1;
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsync($"/api/uploads/{id}/chunks?index=3", oversized)).StatusCode);

        var done = await (await client.PostAsync($"/api/uploads/{id}/complete", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("notes.txt", done.GetProperty("name").GetString());
        Assert.Equal(3, done.GetProperty("chunks").GetInt32());
        // Chunks 0, 1 and 2 joined in index order give "one-two-three".
        Assert.Equal("one-two-three", await client.GetStringAsync($"/api/uploads/{id}"));
    }
}

public class MinimalTests
{
    [Fact]
    public async Task Health_caps_and_acquire()
    {
        _ = VirtualSources.Root;
        await using var app = new WebApplicationFactory<minimal::Program>();
        var client = app.CreateClient();
        var health = await client.GetFromJsonAsync<JsonElement>("/api/health");
        Assert.Equal("x64", health.GetProperty("host").GetString());
        // dsmOpen is false before the first /api/sources call and true after it, so listing
        // sources is what sets it.
        Assert.False(health.GetProperty("dsmOpen").GetBoolean());
        Assert.Equal(2, (await client.GetFromJsonAsync<JsonElement>("/api/sources")).GetArrayLength());
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/health")).GetProperty("dsmOpen").GetBoolean());

        var caps = await client.GetFromJsonAsync<JsonElement>("/api/caps?sourceId=1&name=IPixelType");
        Assert.Equal("RGB", caps.GetProperty("stringValue").GetString());

        var scan = await client.PostAsJsonAsync("/api/acquire", new { sourceId = 0, dpi = 150, pixelType = "Gray", showUi = false, transferMode = "Memory" });
        Assert.Equal("image/jpeg", scan.Content.Headers.ContentType.MediaType);
        using var image = new System.Drawing.Bitmap(await scan.Content.ReadAsStreamAsync());
        var pixel = image.GetPixel(30, 25);
        // The scan asked for Gray, so a decoded pixel must have equal red and blue.
        Assert.Equal(pixel.R, pixel.B);
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("/api/caps?sourceId=9&name=IPixelType")).StatusCode);
    }
}
