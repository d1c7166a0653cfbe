/*
 * Mutable settings for the host, with defaults. Sizes are in bytes: 64 MiB is 67,108,864 and 512
 * MiB is 536,870,912, which is why the second uses a long. Timeouts are in milliseconds: 10 s to
 * connect, 60 s to read or write, and 5 s to shut down.
 */
using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Host {
    public sealed class HostOptions {
        public string DsmPath { get; set; }
        public string ProtocolVersion { get; set; }=AuxProtocol.Version;
        public string TwainPackageVersion { get; set; }="1.0.34";
        public int MaxMessageBytes { get; set; }=64*1024*1024;
        public long MaxNativeImageBytes { get; set; }=512L*1024*1024;
        public int ConnectTimeoutMs { get; set; }=10000;
        public int ReadTimeoutMs { get; set; }=60000;
        public int WriteTimeoutMs { get; set; }=60000;
        public int ShutdownTimeoutMs { get; set; }=5000;
        public bool FallbackToMemory { get; set; }=true;
        public bool EnableDeviceEvents { get; set; }=true;
        public bool MaterializeImages { get; set; }=true;
        /// <summary>
        /// EnableCodecPlugins, CodecPluginDirectory, AllowCodecOverrides and
        /// ContinueOnCodecPluginError are read by CodecPluginLoader.Load; a blank directory means a
        /// "plugins" folder under the application base directory.
        /// </summary>
        public bool EnableCodecPlugins { get; set; }=true;
        public string CodecPluginDirectory { get; set; }
        public bool AllowCodecOverrides { get; set; }
        public bool ContinueOnCodecPluginError { get; set; }
        public ParentWindowDto ParentWindow { get; set; }
        public NativeImageFormat NativeFormat { get; set; }
        public string TransferDirectory { get; set; }
    }
}
