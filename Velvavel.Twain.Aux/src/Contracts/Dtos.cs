/*
 * Data contracts exchanged over JSON-RPC between a TWAIN client and its host. They cover the
 * handshake, source listing, capability queries, acquisition settings, and the per-image transfer
 * callbacks with their replies. All are plain classes with public get/set properties, which the
 * shared serializer options can round-trip. Those options are default System.Text.Json settings,
 * so enums travel as numbers and property names as declared. Reordering enum members or renaming
 * properties therefore changes what the other end reads.
 */
using System;

namespace Velvavel.Twain.Aux.Contracts {
    public static class AuxProtocol {
        /// <summary>
        /// Protocol version string; HelloRequest and HostInfo each carry a ProtocolVersion property
        /// in the handshake.
        /// </summary>
        public const string Version="2.0";
    }

    /// <summary>Serializer options that both ends give the JSON-RPC formatter.</summary>
    public static class JsonDefaults {
        /// <summary>
        /// Both ends must use these same settings. With defaults, names are matched
        /// case-sensitively on read, so a property renamed on one side arrives as its default value
        /// on the other.
        /// </summary>
        public static readonly System.Text.Json.JsonSerializerOptions Options=new System.Text.Json.JsonSerializerOptions();
    }

    /// <summary>
    /// Sent as its numeric position, so inserting a member in the middle shifts every value after
    /// it.
    /// </summary>
    public enum TransferMode {
        Native,
        Memory,
        MemoryFile,
        MemoryTiff,
        MemoryMultipageTiff,
        File
    }

    public enum NativeImageFormat { Bmp, Tiff, TiffPackBits }

    /// <summary>
    /// Its numeric value travels in CapabilityValue.Kind.
    /// </summary>
    public enum CapabilityValueKind {
        None,
        Bool,
        Integer,
        Float,
        Text,
        Enum,
        Range,
        IntArray,
        Rectangle
    }

    public enum CapabilityOperation {
        GetCapability,
        GetCapabilityCurrent,
        GetCapabilityDefault,
        IsCapabilitySupported,
        ResetCapability,
        ResetAllCapabilities,
        SetCapability,
        SetConstraintCapability
    }

    public enum ParentWindowMode { Hidden, None, NativeHandle }

    /// <summary>
    /// Powers of two, so both features combine: a value of 3 means both.
    /// </summary>
    [Flags]
    public enum HostFeatures {
        MemoryTiffTransfer=1,
        MemoryMultipageTiffTransfer=2
    }

    public sealed class EmptyRequest {
        /// <summary>
        /// A single shared instance for the RPC methods that take no input.
        /// </summary>
        public static readonly EmptyRequest Instance=new EmptyRequest();
    }

    public sealed class HelloRequest {
        public string ProtocolVersion { get; set; }
        public string ClientVersion { get; set; }
        public string ClientUserSid { get; set; }
        public string TransferDirectory { get; set; }
    }

    public sealed class TiffCompressionInfo {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsBuiltIn { get; set; }
    }

    public sealed class HostInfo {
        public string ProtocolVersion { get; set; }
        public string AuxVersion { get; set; }
        public string TwainPackageVersion { get; set; }
        public string TwainAssemblyVersion { get; set; }
        public string Bitness { get; set; }
        public string UserSid { get; set; }
        public string DsmPath { get; set; }
        public HostFeatures Features { get; set; }
        /// <summary>
        /// Starts as an empty array, so a reader sees empty rather than null when the JSON leaves
        /// the property out; an explicit null in the JSON still sets null.
        /// </summary>
        public TiffCompressionInfo[] TiffCompressions { get; set; }=System.Array.Empty<TiffCompressionInfo>();
    }

    public sealed class SourceIdentityDto {
        public int Version { get; set; }
        public int ProtocolMajor { get; set; }
        public int ProtocolMinor { get; set; }
        public string Manufacturer { get; set; }
        public string Family { get; set; }
        public string ProductFamily { get; set; }
        public string ProductName { get; set; }
    }

    public sealed class SourceInfo {
        public int Index { get; set; }
        public string ProductName { get; set; }
        public bool IsTwain2Compatible { get; set; }
        public SourceIdentityDto Identity { get; set; }
    }

    public sealed class SetSourceRequest {
        public int Index { get; set; }
    }

    public sealed class SourceIndexRequest {
        public int Index { get; set; }
    }

    public sealed class ImageIndexRequest {
        public int Index { get; set; }
    }

    public sealed class CapabilityRequest {
        public string Name { get; set; }
        public CapabilityOperation Operation { get; set; }
    }

    public sealed class SetCapabilityRequest {
        public string Name { get; set; }
        public CapabilityOperation Operation { get; set; }
        /// <summary>
        /// Carries the new value; Kind inside it says which kind of value it holds.
        /// </summary>
        public CapabilityValue Value { get; set; }
    }

    public sealed class RangeDto {
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public double Step { get; set; }
        public double Current { get; set; }
        public double Default { get; set; }
    }

    public sealed class RectDto {
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }

    /// <summary>
    /// One shape for every capability value kind. The non-Kind members are nullable or reference
    /// types, so those a given value does not use can stay null.
    /// </summary>
    public sealed class CapabilityValue {
        public CapabilityValueKind Kind { get; set; }
        public long? IntValue { get; set; }
        public double? FloatValue { get; set; }
        public bool? BoolValue { get; set; }
        public string StringValue { get; set; }
        public RangeDto Range { get; set; }
        public RectDto Rectangle { get; set; }
        /// <summary>
        /// Integer array and floating-point array are kept in separate properties.
        /// </summary>
        public long[] ArrayValues { get; set; }
        public double[] FloatArrayValues { get; set; }
    }

    public sealed class ParentWindowDto {
        public ParentWindowMode Mode { get; set; }
        /// <summary>
        /// A long holds a native window handle of either bitness.
        /// </summary>
        public long Handle { get; set; }
    }

    public sealed class TransferOptions {
        public NativeImageFormat NativeFormat { get; set; }
        public string TransferDirectory { get; set; }
        public string ClientUserSid { get; set; }
        public string TiffCompression { get; set; }
        /// <summary>
        /// The nullable options here can be left unset.
        /// </summary>
        public long? MaxTiffBytes { get; set; }
        public long? MaxMemoryBytes { get; set; }
        public int? PipeConnectTimeoutMs { get; set; }
        public bool? DeleteAfterTransfer { get; set; }
    }

    public sealed class AcquireRequest {
        public TransferMode Mode { get; set; }
        public bool ShowUI { get; set; }
        public bool DisableAfterAcquire { get; set; }
        public ParentWindowDto ParentWindow { get; set; }
        public TransferOptions Transfer { get; set; }
    }

    public sealed class HostState {
        public bool IsDsmOpen { get; set; }
        public bool IsSourceOpen { get; set; }
        public bool IsAcquiring { get; set; }
        public int ImageCount { get; set; }
        public string DsmPath { get; set; }
    }

    public sealed class ImageInfoDto {
        public int Width { get; set; }
        public int Length { get; set; }
        public int ImageWidth { get; set; }
        public int ImageLength { get; set; }
        public int BitsPerPixel { get; set; }
        public int SamplesPerPixel { get; set; }
        public int Compression { get; set; }
        public int PixelType { get; set; }
        public int PlanarChunky { get; set; }
        public double XResolution { get; set; }
        public double YResolution { get; set; }
    }

    public sealed class ExtImageInfoDto {
        public int InfoId { get; set; }
        public string Value { get; set; }
    }

    public sealed class FileInfoDto {
        public string FileName { get; set; }
        public string Format { get; set; }
        public long Size { get; set; }
    }

    /// <summary>ARGB entries, as Color.ToArgb gives them.</summary>
    public sealed class ColorPaletteDto {
        /// <summary>
        /// Empty by default, for the same reason as TiffCompressions: a missing property reads as
        /// empty, not null.
        /// </summary>
        public int[] Entries { get; set; }=System.Array.Empty<int>();
    }

    public sealed class SetPaletteRequest {
        public ColorPaletteDto Palette { get; set; }
    }

    /// <summary>The named pipe that the client listens on for one image's bytes.</summary>
    public sealed class NativeSinkDto {
        public string PipeName { get; set; }
        public NativeImageFormat Format { get; set; }
        /// <summary>
        /// Together with ConnectTimeoutMs, this bounds a single image's transfer through the pipe.
        /// </summary>
        public long MaxBytes { get; set; }
        public int ConnectTimeoutMs { get; set; }
    }

    public sealed class TwainErrorDto {
        public string Type { get; set; }
        public string Message { get; set; }
    }

    public sealed class XferDoneDto {
        public int ImageIndex { get; set; }
        public ImageInfoDto ImageInfo { get; set; }
        public ExtImageInfoDto[] ExtImageInfo { get; set; }
    }

    public sealed class XferDoneReply {
        public bool Cancel { get; set; }
        /// <summary>
        /// The reply may also name a pipe sink for the image's bytes.
        /// </summary>
        public NativeSinkDto NativeSink { get; set; }
    }

    public sealed class EventReply {
        public bool Cancel { get; set; }
    }

    public sealed class EndXferDto {
        public int ImageIndex { get; set; }
        public NativeImageFormat Format { get; set; }
        public long ByteCount { get; set; }
    }

    public sealed class SetupMemXferDto {
        public int ImageIndex { get; set; }
        public ImageInfoDto ImageInfo { get; set; }
        /// <summary>
        /// The host's proposed buffer size; the reply's BufferSize is nullable, so a client may
        /// leave it out.
        /// </summary>
        public uint BufferSize { get; set; }
        public ColorPaletteDto Palette { get; set; }
    }

    public sealed class SetupMemXferReply {
        public bool Cancel { get; set; }
        public uint? BufferSize { get; set; }
        public NativeSinkDto NativeSink { get; set; }
    }

    public sealed class MemChunkDto {
        public int ImageIndex { get; set; }
        public int ChunkIndex { get; set; }
        public int XOffset { get; set; }
        public int YOffset { get; set; }
        public int Columns { get; set; }
        public int Rows { get; set; }
        public int BytesPerRow { get; set; }
        public int Compression { get; set; }
        /// <summary>
        /// Serialized by System.Text.Json as a Base64 string.
        /// </summary>
        public byte[] Data { get; set; }
    }

    public sealed class MemTiffCompletedDto {
        public int ImageIndex { get; set; }
        public NativeImageFormat Format { get; set; }
        /// <summary>
        /// Nullable int here, while EndXferDto.ByteCount is a long.
        /// </summary>
        public int? ByteCount { get; set; }
        public int PageCount { get; set; }
        public string TiffCompression { get; set; }
        /// <summary>
        /// A text error travels inside the completion message rather than as a separate error
        /// callback.
        /// </summary>
        public string Error { get; set; }
    }

    public sealed class MemTiffReadyDto {
        public int PageCount { get; set; }
    }

    public sealed class SetupFileXferDto {
        public int ImageIndex { get; set; }
    }

    public sealed class SetupFileXferReply {
        public bool Cancel { get; set; }
        public string FileName { get; set; }
    }

    public sealed class FileXferDto {
        public int ImageIndex { get; set; }
        public string FileName { get; set; }
        public string Format { get; set; }
        public long Size { get; set; }
    }

    public sealed class TwainStateDto {
        /// <summary>
        /// Sent as one integer.
        /// </summary>
        public int Flags { get; set; }
    }

    public sealed class AcquireCompletedDto {
        public int ImageCount { get; set; }
    }

    public sealed class AcquireErrorDto {
        /// <summary>
        /// Wraps the same error shape, Type plus Message, that TwainErrorDto defines.
        /// </summary>
        public TwainErrorDto Error { get; set; }
    }

    public sealed class DeviceEventDto {
        public int Event { get; set; }
        public string DeviceName { get; set; }
        public long BatteryMinutes { get; set; }
        public int BatteryPercentAge { get; set; }
        public int PowerSupply { get; set; }
        public long XResolution { get; set; }
        public long YResolution { get; set; }
        public int FlashUsed2 { get; set; }
        public int AutomaticCapture { get; set; }
        public int TimeBeforeFirstCapture { get; set; }
        public int TimeBetweenCaptures { get; set; }
    }

    public sealed class LogDto {
        public string Message { get; set; }
    }
}
