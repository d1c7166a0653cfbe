/*
 * Runs a small local web server that exposes a TWAIN scanning service over HTTP. One shared
 * AuxScanService, built from the client options registered at startup, backs every endpoint. The
 * health endpoint connects and reports host state, and the sources endpoint lists devices. The
 * caps endpoint selects a source before reading a capability, and the acquire endpoint scans and
 * returns the image as a JPEG. The service is disposed when the application begins stopping.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Velvavel.Twain.Aux.Client;
using Velvavel.Twain.Samples.Shared;

public sealed record AcquireDto(int SourceId, double Dpi, string PixelType, bool ShowUi, string TransferMode);

public class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Without ASPNETCORE_URLS, the server listens only on loopback port 5081; the health
        // response's binding field is a fixed string and does not read this value.
        builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("ASPNETCORE_URLS") ?? "http://127.0.0.1:5081");
        builder.Services.AddSingleton<IAppLog, ConsoleAppLog>();
        builder.Services.AddSingleton(new TwainAuxClientOptions
        {
            HostPath = TwainHostLocator.FindHostsDirectory(),
            HostExecutableName = TwainHostLocator.HostExecutableName,
            LaunchMode = HostLaunchMode.CurrentUser,
            NativeFormat = Velvavel.Twain.Aux.Contracts.NativeImageFormat.Bmp
        });
        builder.Services.AddSingleton<AuxScanService>();

        var app = builder.Build();
        app.UseDefaultFiles();
        app.UseStaticFiles();

        app.MapGet("/api/health", async (AuxScanService service) =>
        {
            try
            {
                await service.ConnectAsync();
                var state = await service.Client.GetStateAsync();
                return Results.Ok(new
                {
                    host = service.Info.Bitness,
                    features = service.Info.Features.ToString(),
                    dsmOpen = state.IsDsmOpen,
                    sourceOpen = state.IsSourceOpen,
                    auth = "none",
                    binding = "localhost-only"
                });
            }
            catch (Exception ex)
            {
                // Any failure while connecting or reading state becomes a problem response
                // carrying the exception message.
                return Results.Problem(ex.Message);
            }
        });

        app.MapGet("/api/sources", async (AuxScanService service) =>
        {
            var sources = await service.GetSourcesAsync();
            return Results.Ok(sources.Select(source => new
            {
                Index = source.Index,
                ProductName = source.ProductName,
                IsTwain2Compatible = source.IsTwain2Compatible
            }));
        });

        app.MapGet("/api/caps", async (int sourceId, string name, AuxScanService service) =>
        {
            // The capability is read from whichever source is currently selected, so the selection
            // has to happen first.
            await service.SelectSourceAsync(sourceId);
            return Results.Ok(await service.GetCapabilityAsync(name));
        });

        app.MapPost("/api/acquire", async (AcquireDto request, AuxScanService service) =>
        {
            var result = await service.AcquireAsync(new ScanOptions
            {
                SourceIndex = request.SourceId,
                Dpi = request.Dpi,
                PixelType = request.PixelType,
                ShowUI = request.ShowUi,
                TransferMode = request.TransferMode ?? "Native"
            });

            if (result.Image is null)
            {
                return Results.Problem(result.Error ?? "No image was returned.");
            }

            // The JPEG bytes are produced before the image is disposed, so the returned file does
            // not depend on the disposed image.
            var bytes = ImageSaver.ToBytes(result.Image, System.Drawing.Imaging.ImageFormat.Jpeg);
            result.Image.Dispose();
            return Results.File(bytes, "image/jpeg", "scan.jpg");
        });

        // The stopping callback is synchronous, so it blocks until the async disposal finishes.
        app.Lifetime.ApplicationStopping.Register(() => app.Services.GetService<AuxScanService>()?.DisposeAsync().AsTask().GetAwaiter().GetResult());
        app.Run();
    }
}
