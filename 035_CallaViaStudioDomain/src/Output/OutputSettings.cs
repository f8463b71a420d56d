/*
 * Enumerates output settings: container, codec, encoder hardware preference, output kind,
 * resolution mode, quality preset and streaming protocol. It also covers the node and port
 * vocabulary of the output graph. Aliases share their targets' values.
 */
namespace CallaVia.Studio.Domain.Output;

public enum OutputContainerFormat
{
    Mp4,
    Mkv,
    Mov,
    WebM,
}

public enum OutputHardwarePreference
{
    Auto,
    Nvenc,
    Qsv,
    Amf,
    Software,
    Vaapi,
    ForceAmf = Amf,
    ForceNvenc = Nvenc,
    ForceSoftware = Software,
    ForceVaapiIntel = Vaapi,
    /// <summary>
    /// ForceViperIntel equals Qsv, while ForceVaapiIntel equals Vaapi.
    /// </summary>
    ForceViperIntel = Qsv,
}

public enum OutputKind
{
    File,
    Rtmp,
    Ndi,
    VirtualCamera,
    Projection,
    Sdl,
    /// <summary>
    /// Preview is the same value as Projection, and Raw is the same value as File.
    /// </summary>
    Preview = Projection,
    Raw = File,
    Transport = Rtmp,
    VCam = VirtualCamera,
    Virtual = VirtualCamera,
}

public enum OutputNodeKind
{
    Scene,
    Encoder,
    Output,
    Sink = Output,
}

public enum OutputPortDirection
{
    Input,
    Output,
    /// <summary>
    /// Only Input has a short alias; the Out port-name constant pairs with the Output member.
    /// </summary>
    In = Input,
}

/// <summary>Port names used by output-graph nodes.</summary>
public static class OutputPortNames
{
    /// <summary>
    /// These lowercase strings are the literal port names that nodes use; compare against these
    /// constants rather than against the enum member names.
    /// </summary>
    public const string In = "in";
    public const string Out = "out";
}

public enum OutputQualityPreset
{
    Custom,
    Maximum,
    HighQuality,
    Balanced,
    Compact,
    High = HighQuality,
    Lossless = Maximum,
    Low = Compact,
    Medium = Balanced,
}

public enum OutputResolutionMode
{
    InheritCanvas,
    Explicit,
    Custom = Explicit,
}

public enum OutputStreamingProtocol
{
    Auto,
    Rtmp,
    Srt,
    Rist,
    Hls,
    WebRtcLocal,
    WebRtcWhip,
}

public enum OutputVideoCodec
{
    H264,
    Hevc,
    Av1,
    H265 = Hevc,
}
