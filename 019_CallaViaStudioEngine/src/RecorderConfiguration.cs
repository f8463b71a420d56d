/*
 * Holds a read-only set of recording choices that is checked and normalized once at construction,
 * compared by value, and turned into a new mutable RecorderSettings for the recorder. The
 * settings-page constructor forwards to the full constructor with audio forced on, monitoring off
 * and no audio output selection. The full constructor rejects unknown scale-filter or audio-codec
 * values, rounds the frame size down to even numbers and replaces null strings and track arrays
 * with defaults. Equals and GetHashCode read the same fields, and both walk the track arrays entry
 * by entry.
 */
namespace CallaVia.Studio.Engine;

/// <summary>
/// Desired recording settings used by IMainRecorder.
/// </summary>
public class RecorderConfiguration
{
    public int Width { get; }
    public int Height { get; }
    public int FrameRate { get; }
    /// <summary>
    /// Stored whatever the rate control is, but ToRecorderSettings passes it on only when rate
    /// control is CBR.
    /// </summary>
    public int VideoBitrate { get; }
    public int AudioBitrate { get; }
    public string EncodingPreset { get; }
    /// <summary>
    /// Carries the CRF-style quality value; the settings-page constructor fills it from its hevcCrf
    /// argument.
    /// </summary>
    public int VideoQuality { get; }
    public bool EnableAudio { get; }
    public bool HardwareAcceleration { get; }
    /// <summary>
    /// Never null, because the constructor turns a null argument into an empty string.
    /// </summary>
    public string OutputDirectory { get; }
    public bool SaveSeparateAudioTrack { get; }
    public string SeparateAudioFormat { get; }
    public int SeparateAudioBitrate { get; }
    public RecordingContainerFormat ContainerFormat { get; }
    public RecordingQualityPreset QualityPreset { get; }
    public RecordingRateControl RateControl { get; }
    public OutputScaleFilter ScaleFilter { get; }
    /// <summary>Output filter + HDR10/HLG transfer settings. Null = SDR.</summary>
    public Engine.Output.Hdr10OutputSettings? Hdr10Output { get; }
    /// <summary>Video encoder backend. Default: Auto.</summary>
    public HardwareEncoderChoice EncoderChoice { get; }
    /// <summary>Video codec (H.264 / H.265 / AV1).</summary>
    public VideoCodec Codec { get; }
    /// <summary>
    /// Always a named RecordingAudioCodec member, because the full constructor throws on any other
    /// value.
    /// </summary>
    public RecordingAudioCodec AudioCodec { get; }
    public bool EnableMonitoring { get; }
    /// <summary>
    /// Number of audio tracks to record.
    /// </summary>
    public int AudioTrackCount { get; }
    /// <summary>Selected audio output ports.</summary>
    public Domain.Audio.AudioOutputSelection? AudioOutputSelection { get; }
    /// <summary>Human-readable titles for multi-track metadata. Index matches track index; null entries use defaults.</summary>
    public string[] AudioTrackNames { get; }
    /// <summary>ISO 639-2 (3-letter) or RFC-5646 language tags per track. Index matches track index. Null entries fall back to "und".</summary>
    public string[] AudioTrackLanguages { get; }

    /// <summary>
    /// The recording settings page's form: named after the HEVC preset and CRF it edits, the
    /// separate capture-audio file, and the chosen encoder and codec; audio is always enabled.
    /// </summary>
    public RecorderConfiguration(
        int width,
        int height,
        int frameRate,
        int videoBitrate,
        int audioBitrate,
        string hevcPreset,
        int hevcCrf,
        bool hardwareAcceleration,
        string outputDirectory,
        bool saveSeparateAudioTrack = false,
        string captureAudioFormat = "wav",
        int captureAudioBitrateKbps = 192,
        RecordingContainerFormat containerFormat = RecordingContainerFormat.Mp4,
        RecordingQualityPreset qualityPreset = RecordingQualityPreset.Balanced,
        int audioTrackCount = 1,
        string[]? audioTrackNames = null,
        string[]? audioTrackLanguages = null,
        HardwareEncoderChoice hardwareEncoder = HardwareEncoderChoice.Auto,
        VideoCodec videoCodec = VideoCodec.H264,
        RecordingRateControl rateControl = RecordingRateControl.CBR,
        OutputScaleFilter scaleFilter = OutputScaleFilter.Bicubic,
        RecordingAudioCodec audioCodec = RecordingAudioCodec.Aac,
        Engine.Output.Hdr10OutputSettings? hdr10Output = null)
        : this(width, height, frameRate, videoBitrate, audioBitrate, hevcPreset, hevcCrf, true,
            hardwareAcceleration, outputDirectory, saveSeparateAudioTrack, captureAudioFormat,
            captureAudioBitrateKbps, containerFormat, qualityPreset, audioTrackCount, audioTrackNames,
            audioTrackLanguages, false, hardwareEncoder, videoCodec, rateControl, scaleFilter, audioCodec,
            hdr10Output)
    {
    }

    /// <summary>
    /// Every instance is built through this constructor. Apart from rounding the size to even
    /// numbers, nothing is clamped: frame rate, bitrates, quality and track count are stored
    /// exactly as given.
    /// </summary>
    public RecorderConfiguration(
        int width,
        int height,
        int frameRate,
        int videoBitrate,
        int audioBitrate,
        string encodingPreset,
        int videoQuality,
        bool enableAudio,
        bool hardwareAcceleration,
        string outputDirectory,
        bool saveSeparateAudioTrack = false,
        string separateAudioFormat = "wav",
        int separateAudioBitrate = 192,
        RecordingContainerFormat containerFormat = RecordingContainerFormat.Mp4,
        RecordingQualityPreset qualityPreset = RecordingQualityPreset.Balanced,
        int audioTrackCount = 1,
        string[]? audioTrackNames = null,
        string[]? audioTrackLanguages = null,
        bool enableMonitoring = false,
        HardwareEncoderChoice encoderChoice = HardwareEncoderChoice.Auto,
        VideoCodec codec = VideoCodec.H264,
        RecordingRateControl rateControl = RecordingRateControl.CBR,
        OutputScaleFilter scaleFilter = OutputScaleFilter.Bicubic,
        RecordingAudioCodec audioCodec = RecordingAudioCodec.Aac,
        Engine.Output.Hdr10OutputSettings? hdr10Output = null,
        Domain.Audio.AudioOutputSelection? audioOutputSelection = null)
    {
        // Both enum checks run before any property is set, so a cast integer that is not a named
        // member throws and never yields a partly built object.
        if (!Enum.IsDefined<OutputScaleFilter>(scaleFilter))
        {
            throw new ArgumentOutOfRangeException(nameof(scaleFilter), scaleFilter, "Unknown output scale filter.");
        }
        if (!Enum.IsDefined<RecordingAudioCodec>(audioCodec))
        {
            throw new ArgumentOutOfRangeException(nameof(audioCodec), audioCodec, "Unknown recording audio codec.");
        }
        // Normalize to even dimensions as required by 4:2:0 chroma subsampling.
        Width = width & ~1;
        // Clearing the low bit rounds odd sizes down: 1081 becomes 1080, 1080 stays 1080, and 0
        // stays 0.
        Height = height & ~1;
        FrameRate = frameRate;
        VideoBitrate = videoBitrate;
        AudioBitrate = audioBitrate;
        // A null preset falls back to veryfast here, while RecorderSettings defaults to ultrafast.
        EncodingPreset = encodingPreset ?? "veryfast";
        VideoQuality = videoQuality;
        EnableAudio = enableAudio;
        HardwareAcceleration = hardwareAcceleration;
        OutputDirectory = outputDirectory ?? "";
        SaveSeparateAudioTrack = saveSeparateAudioTrack;
        // A null format becomes wav, the same value as the parameter's default.
        SeparateAudioFormat = separateAudioFormat ?? "wav";
        SeparateAudioBitrate = separateAudioBitrate;
        ContainerFormat = containerFormat;
        QualityPreset = qualityPreset;
        RateControl = rateControl;
        ScaleFilter = scaleFilter;
        Hdr10Output = hdr10Output;
        EncoderChoice = encoderChoice;
        Codec = codec;
        AudioCodec = audioCodec;
        // Stored without comparing it to RecorderSettings.MaxAudioTracks or to how many track
        // names were given.
        AudioTrackCount = audioTrackCount;
        AudioOutputSelection = audioOutputSelection;
        // Both arrays always come out exactly MaxAudioTracks long and are new arrays, so later
        // edits to the caller's array do not reach this object.
        AudioTrackNames = NormalizeTrackStringArray(audioTrackNames);
        AudioTrackLanguages = NormalizeTrackStringArray(audioTrackLanguages);
        EnableMonitoring = enableMonitoring;
    }

    /// <summary>
    /// Copies at most MaxAudioTracks entries into a new array. With the limit of 6, a 2-element
    /// input gives two values and four nulls, and an 8-element input loses its last two. Null input
    /// gives all nulls, which the RecorderSettings getters later replace with Track N or und.
    /// </summary>
    private static string[] NormalizeTrackStringArray(string[]? src)
    {
        var dst = new string[RecorderSettings.MaxAudioTracks];
        if (src == null) return dst; // null entries / missing slots -> use defaults at engine time
        int n = Math.Min(src.Length, dst.Length);
        Array.Copy(src, dst, n);
        return dst;
    }

    /// <summary>
    /// Compares every stored property by value. AudioOutputSelection goes through the static
    /// object.Equals, so null on either side is handled; the track arrays go through
    /// StringArrayEquals.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not RecorderConfiguration other) return false;

        return Width == other.Width
            && Height == other.Height
            && FrameRate == other.FrameRate
            && VideoBitrate == other.VideoBitrate
            && AudioBitrate == other.AudioBitrate
            && EncodingPreset == other.EncodingPreset
            && VideoQuality == other.VideoQuality
            && EnableAudio == other.EnableAudio
            && HardwareAcceleration == other.HardwareAcceleration
            && OutputDirectory == other.OutputDirectory
            && SaveSeparateAudioTrack == other.SaveSeparateAudioTrack
            && SeparateAudioFormat == other.SeparateAudioFormat
            && SeparateAudioBitrate == other.SeparateAudioBitrate
            && ContainerFormat == other.ContainerFormat
            && QualityPreset == other.QualityPreset
            && RateControl == other.RateControl
            && ScaleFilter == other.ScaleFilter
            && Hdr10Output == other.Hdr10Output
            && EncoderChoice == other.EncoderChoice
            && Codec == other.Codec
            && AudioCodec == other.AudioCodec
            && AudioTrackCount == other.AudioTrackCount
            && Equals(AudioOutputSelection, other.AudioOutputSelection)
            && EnableMonitoring == other.EnableMonitoring
            && StringArrayEquals(AudioTrackNames, other.AudioTrackNames)
            && StringArrayEquals(AudioTrackLanguages, other.AudioTrackLanguages);
    }

    private static bool StringArrayEquals(string[] a, string[] b)
    {
        // Both arrays are built by NormalizeTrackStringArray, so lengths
        // normally match; a length mismatch compares unequal.
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
        {
            // Uses ordinal comparison, so names that differ only in case, or null against an empty
            // string, count as different.
            if (!string.Equals(a[i], b[i], StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Adds the same fields that Equals compares, in a fixed order, followed by every track array
    /// entry, so the hash follows the same inputs as equality.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Width);
        hash.Add(Height);
        hash.Add(FrameRate);
        hash.Add(VideoBitrate);
        hash.Add(AudioBitrate);
        hash.Add(EncodingPreset);
        hash.Add(VideoQuality);
        hash.Add(EnableAudio);
        hash.Add(HardwareAcceleration);
        hash.Add(OutputDirectory);
        hash.Add(SaveSeparateAudioTrack);
        hash.Add(SeparateAudioFormat);
        hash.Add(SeparateAudioBitrate);
        hash.Add(ContainerFormat);
        hash.Add(QualityPreset);
        hash.Add(RateControl);
        hash.Add(ScaleFilter);
        hash.Add(Hdr10Output);
        hash.Add(EncoderChoice);
        hash.Add(Codec);
        hash.Add(AudioCodec);
        hash.Add(AudioTrackCount);
        hash.Add(AudioOutputSelection);
        hash.Add(EnableMonitoring);
        // HashCode.Add accepts null, so the padded empty slots still feed the hash.
        for (int i = 0; i < AudioTrackNames.Length; i++) hash.Add(AudioTrackNames[i]);
        for (int i = 0; i < AudioTrackLanguages.Length; i++) hash.Add(AudioTrackLanguages[i]);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Builds a new RecorderSettings on each call. VideoBitrate stays null unless rate control is
    /// CBR, which RecorderSettings treats as quality-based encoding. EncoderChoice Auto gives a
    /// null HardwareEncoder with AutoHardwareAcceleration true; any other choice gives a concrete
    /// name such as hevc_nvenc. The track arrays are cloned so that edits to the mutable settings
    /// cannot change this object. AV sync and fast start are always on, and adaptive frame rate is
    /// always off.
    /// </summary>
    public RecorderSettings ToRecorderSettings() => new RecorderSettings
    {
        OutputWidth = Width,
        OutputHeight = Height,
        ScaleFilter = ScaleFilter,
        Hdr10Output = Hdr10Output,
        FrameRate = FrameRate,
        VideoBitrate = RateControl == RecordingRateControl.CBR ? VideoBitrate : null,
        AudioBitrate = AudioBitrate,
        AudioCodec = AudioCodec,
        VideoQuality = VideoQuality,
        EncodingPreset = EncodingPreset,
        HardwareEncoder = HardwareEncoderChoiceMap.ToEncoderName(Codec, EncoderChoice),
        AutoHardwareAcceleration = EncoderChoice == HardwareEncoderChoice.Auto,
        Codec = Codec,
        SaveSeparateAudioTrack = SaveSeparateAudioTrack,
        SeparateAudioFormat = SeparateAudioFormat,
        SeparateAudioBitrate = SeparateAudioBitrate,
        ContainerFormat = ContainerFormat,
        QualityPreset = QualityPreset,
        AudioTrackCount = AudioTrackCount,
        AudioOutputSelection = AudioOutputSelection,
        AudioTrackNames = (string[])AudioTrackNames.Clone(),
        AudioTrackLanguages = (string[])AudioTrackLanguages.Clone(),
        EnableMonitoring = EnableMonitoring,
        EnableAVSync = true,
        UseFastStart = true,
        AdaptiveFrameRate = false
    };
}
