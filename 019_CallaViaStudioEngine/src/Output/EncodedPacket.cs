namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Type is an integer code whose meaning is defined by the encoder producing the packet.
/// </summary>
public readonly record struct EncodedPacketSideData(int Type, byte[] Data);

/// <summary>Encoded bitstream packet with presentation and decode timestamps.</summary>
public readonly struct EncodedPacket
{
    public readonly byte[] Data;
    /// <summary>
    /// Valid prefix length of <see cref="Data"/>.  Pooled packet storage may
    /// be larger than the payload.
    /// </summary>
    public readonly int DataLength;
    public readonly long PtsNs;
    public readonly long DtsNs;
    /// <summary>
    /// Encoder-reported duration in nanoseconds.
    /// </summary>
    public readonly long DurationNs;
    public readonly bool IsKeyFrame;
    public readonly bool IsAudio;
    public readonly bool IsPooled;
    public readonly EncodedPacketSideData[]? SideData;

    public EncodedPacket(byte[] data, long ptsNs, long dtsNs, bool isKeyFrame,
        bool isAudio = false, bool isPooled = false, int dataLength = -1,
        EncodedPacketSideData[]? sideData = null, long durationNs = 0)
    {
        Data = data;
        // A negative length, the default, means the whole array is payload; pooled buffers pass
        // the real length since the array may be longer.
        DataLength = dataLength >= 0 ? dataLength : data.Length;
        PtsNs = ptsNs;
        DtsNs = dtsNs;
        DurationNs = durationNs;
        IsKeyFrame = isKeyFrame;
        IsAudio = isAudio;
        IsPooled = isPooled;
        SideData = sideData;
    }
}

/// <summary>Codec configuration passed to platform encoders on Initialize.</summary>
public sealed class EncoderConfig
{
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int Fps { get; set; } = 30;
    public int TargetBitrate { get; set; } = 6_000_000;
    /// <summary>
    /// Peak-rate ceiling in bits per second.
    /// </summary>
    public int MaxBitrate { get; set; } = 10_000_000;
    public RateControlMode RateControl { get; set; } = RateControlMode.VBR;

    /// <summary>
    /// Left at zero unless set; no buffer size is chosen here.
    /// </summary>
    public int VbvBufferSize { get; set; }

    /// <summary>
    /// Lower-case codec name ("h264", "aac", ...).
    /// </summary>
    public string VideoCodec { get; set; } = "h264";
    public string AudioCodec { get; set; } = "aac";
    public int AudioSampleRate { get; set; } = 48_000;
    public int AudioChannels { get; set; } = 2;
    public int AudioBitrate { get; set; } = 192_000;

    public bool AudioDitherEnabled { get; set; } = true;

    /// <summary>Absolute path of the output container file.</summary>
    public string OutputPath { get; set; } = string.Empty;
}
