namespace CallaVia.Studio.Engine;

/// <summary>
/// Recording settings with quality presets.
/// </summary>
public class RecorderSettings
{
    /// <summary>
    /// Fixed size of the per-track name and language arrays; index lookups are bounds-checked
    /// against it.
    /// </summary>
    public const int MaxAudioTracks = 6;

    /// <summary>
    /// Output resolution.
    /// </summary>
    public int OutputWidth { get; set; } = 0;  // 0 = Keep source resolution
    public int OutputHeight { get; set; } = 0; // 0 = Keep source resolution
    public OutputScaleFilter ScaleFilter { get; set; } = OutputScaleFilter.Bicubic;
    public RecordingAudioCodec AudioCodec { get; set; } = RecordingAudioCodec.Aac;
    
    /// <summary>
    /// FPS.
    /// </summary>
    public int FrameRate { get; set; } = 30;

    /// <summary>
    /// Whether adaptive rate control may lower the recording FPS under load.
    /// </summary>
    public bool AdaptiveFrameRate { get; set; } = true;

    /// <summary>
    /// Audio bitrate in kbps.
    /// </summary>
    public int AudioBitrate { get; set; } = 128;

    /// <summary>
    /// CRF value (lower = higher quality, with larger file size). 18 = visually lossless.
    /// </summary>
    public int VideoQuality { get; set; } = 23;

    /// <summary>
    /// Target video bitrate in kbps for constant-bitrate encoding.
    /// null = quality-based (CRF) rate control.
    /// </summary>
    public int? VideoBitrate { get; set; }

    /// <summary>Effective video target bitrate (kbps): <see cref="VideoBitrate"/> or 2500.</summary>
    public int VideoBitRate => VideoBitrate ?? 2500;

    /// <summary>
    /// Selected quality preset. See <see cref="ApplyQualityPreset"/>.
    /// </summary>
    public RecordingQualityPreset QualityPreset { get; set; } = RecordingQualityPreset.Balanced;

    /// <summary>
    /// Encoding speed/efficiency preset passed to the encoders.
    /// </summary>
    public string EncodingPreset { get; set; } = "ultrafast";

    /// <summary>
    /// Alias of <see cref="EncodingPreset"/>.
    /// </summary>
    public string Preset => EncodingPreset;

    /// <summary>
    /// CRF value (lower = higher quality, with larger file size). Mirrors VideoQuality.
    /// </summary>
    public int Crf => VideoQuality;

    /// <summary>
    /// Enables audio/video synchronization.
    /// </summary>
    public bool EnableAVSync { get; set; }

    /// <summary>
    /// Preferred video encoder name. null = automatic selection.
    /// </summary>
    public string? HardwareEncoder { get; set; }

    /// <summary>
    /// Whether the encoder backend is chosen automatically.
    /// </summary>
    public bool AutoHardwareAcceleration = true;

    /// <summary>Video codec (H.264 / H.265 / AV1).</summary>
    public VideoCodec Codec { get; set; } = VideoCodec.H264;

    /// <summary>
    /// HDR10/HLG output settings. Null = SDR.
    /// </summary>
    public Engine.Output.Hdr10OutputSettings? Hdr10Output { get; set; }

    /// <summary>
    /// Virtual camera output settings; null disables the virtual camera.
    /// </summary>
    public CallaVia.Studio.Engine.VirtualCamera.VirtualCameraSettings? VirtualCamera { get; set; }

    /// <summary>
    /// Save a separate audio track alongside the recording.
    /// </summary>
    public bool SaveSeparateAudioTrack { get; set; } = false;

    /// <summary>
    /// Number of audio tracks to record (up to <see cref="MaxAudioTracks"/>).
    /// </summary>
    public int AudioTrackCount { get; set; } = 1;

    /// <summary>
    /// Selected audio output ports for recording. null = default source.
    /// </summary>
    public Domain.Audio.AudioOutputSelection? AudioOutputSelection { get; set; }

    /// <summary>
    /// Human-readable title per audio track for MKV/MP4 metadata. Read via
    /// <see cref="GetAudioTrackName"/>; falls back to "Track N" for missing
    /// entries.
    /// </summary>
    public string[] AudioTrackNames { get; set; } = new string[MaxAudioTracks];

    /// <summary>
    /// ISO 639-2 (3-letter) language tag per audio track. Default = "und"
    /// (undefined).
    /// </summary>
    public string[] AudioTrackLanguages { get; set; } = new string[MaxAudioTracks];

    /// <summary>
    /// Track N readable title. Returns "Track N" when empty string entry or out of range.
    /// </summary>
    public string GetAudioTrackName(int trackIndex)
    {
        // Out-of-range indexes still get a 1-based label, e.g. index 7 gives "Track 8".
        if (trackIndex < 0 || trackIndex >= MaxAudioTracks) return $"Track {trackIndex + 1}";
        var s = AudioTrackNames[trackIndex];
        return string.IsNullOrWhiteSpace(s) ? $"Track {trackIndex + 1}" : s;
    }

    /// <summary>
    /// BCP-47 / ISO-639 language tag for track N. Default "und".
    /// </summary>
    public string GetAudioTrackLanguage(int trackIndex)
    {
        if (trackIndex < 0 || trackIndex >= MaxAudioTracks) return "und";
        var s = AudioTrackLanguages[trackIndex];
        // Whitespace-only tags count as missing and read as "und".
        return string.IsNullOrWhiteSpace(s) ? "und" : s;
    }

    /// <summary>
    /// Enable monitoring.
    /// </summary>
    public bool EnableMonitoring { get; set; } = false;

    /// <summary>
    /// Whether recording is enabled.
    /// </summary>
    public bool EnableRecording { get; set; } = true;

    /// <summary>
    /// Format of the separate audio track, e.g. "wav".
    /// </summary>
    public string SeparateAudioFormat { get; set; } = "wav";

    /// <summary>
    /// Bitrate (kbps) of the separate audio track. Default 192 kbps.
    /// </summary>
    public int SeparateAudioBitrate { get; set; } = 192;

    /// <summary>
    /// Subtitle track language tag.
    /// </summary>
    public string SubtitleLanguage { get; set; } = "und";

    /// <summary>
    /// Subtitle track display name (title metadata).
    /// </summary>
    public string SubtitleTitle { get; set; } = "Live captions";

    /// <summary>
    /// Whether to add a subtitle stream to the recording.
    /// </summary>
    public bool EnableSubtitleStream { get; set; } = false;

    /// <summary>
    /// Recording container. Default <see cref="RecordingContainerFormat.Mp4"/>.
    /// </summary>
    public RecordingContainerFormat ContainerFormat { get; set; } = RecordingContainerFormat.Mp4;

    /// <summary>
    /// Extension of the file written while recording. Mp4/Mov recordings are
    /// written as MKV when they are remuxed afterwards.
    /// </summary>
    public string GetFileExtension()
    {
        // While recording, Mp4 and Mov targets are written as MKV and the target extension applies
        // only after remux.
        if (NeedsPostRecordingRemux) return "mkv";
        return GetTargetExtension();
    }

    /// <summary>
    /// Extension of the final output file for <see cref="ContainerFormat"/>.
    /// </summary>
    public string GetTargetExtension() => ContainerFormat switch
    {
        RecordingContainerFormat.Mp4 => "mp4",
        RecordingContainerFormat.Mkv => "mkv",
        RecordingContainerFormat.Mov => "mov",
        RecordingContainerFormat.Ts => "ts",
        RecordingContainerFormat.WebM => "webm",
        _ => "mp4"
    };

    /// <summary>
    /// True when the recording must be remuxed into the target container after it stops.
    /// </summary>
    public bool NeedsPostRecordingRemux =>
        AutoRemux && ContainerFormat is RecordingContainerFormat.Mp4 or RecordingContainerFormat.Mov;

    /// <summary>
    /// Whether to place the mp4 moov atom at the start of the file (fast start).
    /// </summary>
    public bool UseFastStart { get; set; } = true;

    /// <summary>
    /// When true, Mp4/Mov recordings are written as MKV and remuxed after
    /// recording stops.
    /// </summary>
    public bool AutoRemux { get; set; } = true;

    /// <summary>
    /// Delete the intermediate file after a successful remux.
    /// </summary>
    public bool DeleteSourceAfterRemux { get; set; } = true;

    /// <summary>
    /// Priority of the capture thread.
    /// </summary>
    public System.Threading.ThreadPriority CaptureThreadPriority { get; set; } = System.Threading.ThreadPriority.AboveNormal;

    /// <summary>
    /// Maximum number of video frames buffered between capture and encoder.
    /// Default 120 frames ≈ 4s@30fps.
    /// </summary>
    public int MaxVideoBufferSize { get; set; } = 120;

    /// <summary>
    /// Applies the frame rate, quality, encoding preset and audio bitrate of a
    /// quality preset. Custom leaves the values unchanged.
    /// </summary>
    public void ApplyQualityPreset(RecordingQualityPreset preset)
    {
        // The preset is recorded even for Custom, which leaves frame rate, quality, preset and
        // bitrate unchanged.
        QualityPreset = preset;
        switch (preset)
        {
            // Each case sets the same four fields; a new field must be added to every case and to
            // the matching static preset.
            case RecordingQualityPreset.Maximum:
                FrameRate = 60;
                VideoQuality = 16;
                EncodingPreset = "slow";
                AudioBitrate = 256;
                break;
            case RecordingQualityPreset.HighQuality:
                FrameRate = 60;
                VideoQuality = 18;
                EncodingPreset = "fast";
                AudioBitrate = 192;
                break;
            case RecordingQualityPreset.Balanced:
                FrameRate = 30;
                VideoQuality = 23;
                EncodingPreset = "medium";
                AudioBitrate = 128;
                break;
            case RecordingQualityPreset.Compact:
                FrameRate = 30;
                VideoQuality = 28;
                EncodingPreset = "veryfast";
                AudioBitrate = 96;
                break;
        }
    }

    /// <summary>
    /// Each access returns a new instance, so callers can modify the result without affecting other
    /// callers.
    /// </summary>
    public static RecorderSettings HighQualityPreset => new RecorderSettings
    {
        FrameRate = 60,
        AudioBitrate = 192,
        VideoQuality = 18,
        EncodingPreset = "fast",
        QualityPreset = RecordingQualityPreset.HighQuality
    };

    public static RecorderSettings BalancedPreset => new RecorderSettings
    {
        FrameRate = 30,
        AudioBitrate = 128,
        VideoQuality = 23,
        EncodingPreset = "medium",
        QualityPreset = RecordingQualityPreset.Balanced
    };

    public static RecorderSettings CompactPreset => new RecorderSettings
    {
        FrameRate = 30,
        AudioBitrate = 96,
        VideoQuality = 28,
        EncodingPreset = "veryfast",
        QualityPreset = RecordingQualityPreset.Compact
    };

    /// <summary>
    /// QualityPreset is not set here, so it stays at the Balanced default.
    /// </summary>
    public static RecorderSettings StreamingPreset => new RecorderSettings
    {
        FrameRate = 30,
        AudioBitrate = 128,
        VideoQuality = 23,
        EncodingPreset = "ultrafast",
        AdaptiveFrameRate = true
    };
}
