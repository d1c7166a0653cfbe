/*
 * Holds the sample app's product name and a transfer folder under the user's temp directory, both
 * replaceable through init.
 */
using System.IO;

namespace Velvavel.Twain.Samples.Shared;

/// <summary>Параметры DI-демо.</summary>
public sealed class AppSettings : IAppSettings {
    public string AppName { get; init; } = "Velvavel.Twain.Sample.Di";
    public string TransferDirectory { get; init; } =
        Path.Combine(Path.GetTempPath(), "Velvavel.Twain.Samples", "Di");
}
