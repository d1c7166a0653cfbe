/*
 * Hosts a local web API that serves static pages and exposes scanning and chunked-upload
 * endpoints, all of which delegate to one shared HtmlAdvancedService. A client starts an
 * acquisition with POST /api/acquire, follows its progress as server-sent events, then fetches the
 * result by the returned id. Uploads are created, filled chunk by chunk, completed and then
 * downloaded. The service is disposed when the host stops.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Velvavel.Twain.Aux;
using Velvavel.Twain.Aux.Contracts;
using Velvavel.Twain.Samples.Shared;

var builder=WebApplication.CreateBuilder(args);
// Without ASPNETCORE_URLS set, the server listens only on the loopback address, port 5082.
builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("ASPNETCORE_URLS")??"http://127.0.0.1:5082");
builder.Services.AddSingleton<IAppLog, ConsoleAppLog>();
// A singleton keeps one service instance across requests, so an id returned by one endpoint
// resolves in later ones.
builder.Services.AddSingleton<HtmlAdvancedService>();

var app=builder.Build();
// UseDefaultFiles must come before UseStaticFiles so that "/" is rewritten to a default page
// before static files are served.
app.UseDefaultFiles();
app.UseStaticFiles();

app.MapGet("/api/health", async(HtmlAdvancedService service)=>{
    try{
        await service.ConnectAsync();
        // Hosts is read only after ConnectAsync succeeds; any exception becomes a problem response
        // carrying its message.
        return Results.Ok(new{hosts=service.Hosts.Select(host=>new{host.Architecture, host.Info.Bitness, host.Info.Features}), auth="none", binding="localhost-only"});
    }
    catch(Exception ex){
        return Results.Problem(ex.Message);
    }
});

app.MapGet("/api/sources", async(HtmlAdvancedService service)=>{
    var sources=await service.GetSourcesAsync();
    // index is the position in this list, which is separate from the source's own Index.
    return Results.Ok(sources.Select((item,position)=>new{index=position, sourceIndex=item.Source.Index, productName=item.Source.ProductName, isTwain2Compatible=item.Source.IsTwain2Compatible, architecture=item.Host.Architecture}));
});

app.MapPost("/api/acquire", async(AcquireDto request, HtmlAdvancedService service)=>{
    return Results.Ok(new{id=service.StartAcquire(request)});
});

app.MapGet("/api/acquire/{id}/events", async(string id, HttpContext context, HtmlAdvancedService service)=>{
    context.Response.Headers.CacheControl="no-cache";
    context.Response.Headers.Connection="keep-alive";
    context.Response.ContentType="text/event-stream";
    // Each event is written as an event line, a JSON data line and a blank line, then flushed at
    // once; an aborted request stops both reading and writing.
    await foreach(var ev in service.ReadEventsAsync(id, context.RequestAborted)){
        await context.Response.WriteAsync($"event: {ev.Name}\ndata: {JsonSerializer.Serialize(ev.Data)}\n\n", context.RequestAborted);
        await context.Response.Body.FlushAsync(context.RequestAborted);
    }
});

app.MapGet("/api/acquire/{id}/result", async(string id, HtmlAdvancedService service)=>{
    var job=service.GetJob(id);
    // The request waits here until the acquisition's result task completes.
    var result=await job.ResultTask;
    if(result.Image is not null){
        // A bitmap result is encoded as JPEG and then disposed. Otherwise, non-empty raw data is
        // sent as TIFF, and failing that, the error text or a default message.
        var bytes=ImageSaver.ToBytes(result.Image, System.Drawing.Imaging.ImageFormat.Jpeg);
        result.Image.Dispose();
        return Results.File(bytes, "image/jpeg", "scan.jpg");
    }
    if(result.Data is {Length:>0}){
        return Results.File(result.Data, "image/tiff", "scan.tif");
    }
    return Results.Problem(result.Error??"No image was returned.");
});

app.MapPost("/api/acquire/{id}/cancel", async(string id, HtmlAdvancedService service)=>{
    // CancelAsync takes no id, so the route id is only echoed back in the response.
    await service.CancelAsync();
    return Results.Ok(new{id, cancelled=true});
});

app.MapPost("/api/uploads", (UploadStart request, HtmlAdvancedService service)=>{
    var uploadId=service.CreateUpload(request.FileName);
    return Results.Ok(new{id=uploadId});
});

app.MapPost("/api/uploads/{id}/chunks", async(string id, int index, HttpRequest request, HtmlAdvancedService service)=>{
    // When the request has no Content-Length, a length of 0 is passed.
    var length=request.ContentLength??0;
    await service.AppendChunkAsync(id, index, request.Body, length);
    return Results.Ok(new{id, index});
});

app.MapPost("/api/uploads/{id}/complete", (string id, HtmlAdvancedService service)=>{
    return Results.Ok(service.CompleteUpload(id));
});

app.MapGet("/api/uploads/{id}", (string id, HtmlAdvancedService service)=>{
    var upload=service.GetUpload(id);
    return Results.File(upload.Path, "application/octet-stream", upload.Name);
});

// Disposal blocks the stopping callback until it finishes, and is skipped if the service cannot be
// resolved.
app.Lifetime.ApplicationStopping.Register(()=>app.Services.GetService<HtmlAdvancedService>()?.DisposeAsync().AsTask().GetAwaiter().GetResult());
app.Run();

public sealed record AcquireDto(int SourceIndex, double Dpi, string PixelType, bool ShowUi, string TransferMode, string TiffCompression);
public sealed record UploadStart(string FileName);
public sealed record ScanEvent(string Name, object? Data);
