namespace CallaVia.Studio.Domain.Output;

public enum OutputContainerFormat
{
    Mp4,
    Mkv,
    Mov,
}

public enum OutputHardwarePreference
{
    /// <summary>
    /// Auto leaves encoder selection to the host; other values request a specific backend.
    /// </summary>
    Auto,
    Nvenc,
    Qsv,
    Amf,
    Software,
    Vaapi,
}

public enum OutputKind
{
    File,
    Rtmp,
    Ndi,
    VirtualCamera,
    Projection,
    Preview,
    Virtual,
    Sdl,
    Raw,
    Transport,
}

public enum OutputNodeKind
{
    Scene,
    Encoder,
    Output,
}

public enum OutputPortDirection
{
    Input,
    Output,
    In = Input,
}

/// <summary>Port names used by output-graph nodes.</summary>
public static class OutputPortNames
{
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
}

public enum OutputResolutionMode
{
    /// <summary>
    /// InheritCanvas takes size from the canvas; Explicit uses configured dimensions.
    /// </summary>
    InheritCanvas,
    Explicit,
}

public enum OutputStreamingProtocol
{
    Auto,
    Rtmp,
    Srt,
    Rist,
    Hls,
}

public enum OutputVideoCodec
{
    H264,
    Hevc,
    Av1,
}
