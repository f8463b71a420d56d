/*
 * Holds one streaming output's configuration and tracks whether its sensitive endpoint parts can
 * be saved. The user-facing RtmpUrl and StreamKey are not serialized; JSON goes through
 * PersistenceRtmpUrl, StreamingSecretId and a read-only legacy streamKey, while RefreshSecretId
 * creates or clears a secret id as the sensitive content changes. Two private flags record whether
 * a stored secret id still lacks its key and whether loaded JSON held secrets inline, and the
 * internal Hydrate, Mark and TryApply methods update them. Transport URLs are built only when no
 * secret is unresolved and the StreamingPlatform.MtsLink limits hold.
 */
using System;
using System.Text.Json.Serialization;
using CallaVia.Studio.Engine.Output;
namespace CallaVia.Studio.Engine;
public class StreamingSettings
{
    /// <summary>
    /// True while a secret id is known but its key has not been supplied; in that state
    /// GetTransportUrl throws and CanBuildTransportUrl returns false.
    /// </summary>
    private bool _hasUnresolvedSecretReference;
    /// <summary>
    /// Set when loaded JSON carried a stream key or a sensitive URL inline rather than only a
    /// secret id.
    /// </summary>
    private bool _hasLegacyInlineSecret;
    public bool IsEnabled { get; set; } = false;
    public bool ApplyServiceSettings { get; set; } = true;
    public StreamingProtocol Protocol
    {
        get => _protocol;
        set => _protocol = value;
    }
    private StreamingProtocol _protocol;
    private OutputScaleFilter _scaleFilter = OutputScaleFilter.Bicubic;
    public OutputScaleFilter ScaleFilter
    {
        get => _scaleFilter;
        set
        {
            // Rejects numeric values that have no named member, such as a cast from an arbitrary
            // int.
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown output scale filter.");
            }
            _scaleFilter = value;
        }
    }
    private string _rtmpUrl = "";
    [JsonIgnore]
    public string RtmpUrl
    {
        get => _rtmpUrl;
        set
        {
            // Null is stored as an empty string, so the getter never returns null.
            var normalized = value ?? "";
            var changed = !string.Equals(_rtmpUrl, normalized, StringComparison.Ordinal);
            _rtmpUrl = normalized;
            // A changed value typed in by the user supersedes a secret that could not be resolved.
            if (changed)
            {
                _hasUnresolvedSecretReference = false;
                _streamingSecretId = "";
            }
            // After a change the id is empty, so a value that still holds sensitive data gets a
            // new id; an unchanged value keeps its id.
            RefreshSecretId();
        }
    }
    [JsonPropertyName("rtmpUrl")]
    public string PersistenceRtmpUrl
    {
        // The serialized URL is whatever StreamingEndpointPersistencePolicy derives from the full
        // URL.
        get => Domain.Output.StreamingEndpointPersistencePolicy.GetPersistenceEndpoint(_rtmpUrl);
        set
        {
            // Unlike RtmpUrl, this setter leaves the secret id and unresolved flag as they are,
            // and it flags a URL with sensitive data as a legacy inline secret.
            _rtmpUrl = value ?? "";
            _hasLegacyInlineSecret = Domain.Output.StreamingEndpointPersistencePolicy.ContainsSensitiveData(_rtmpUrl);
            RefreshSecretId();
        }
    }
    private string _streamKey = "";
    [JsonIgnore]
    public string StreamKey
    {
        get => _streamKey;
        set
        {
            var normalized = value ?? "";
            var changed = !string.Equals(_streamKey, normalized, StringComparison.Ordinal);
            _streamKey = normalized;
            // Same rule as RtmpUrl: a different key drops the current id and any unresolved state.
            if (changed)
            {
                _hasUnresolvedSecretReference = false;
                _streamingSecretId = "";
            }
            RefreshSecretId();
        }
    }
    private string _streamingSecretId = "";
    [JsonPropertyName("streamingSecretId")]
    public string StreamingSecretId
    {
        get => _streamingSecretId;
        set
        {
            _streamingSecretId = value ?? "";
            // A non-empty id, as set when loading, marks the secret unresolved until
            // HydrateSecret, MarkInlineSecretMigrated or TryApplyPersistedSecretId clears the
            // flag.
            _hasUnresolvedSecretReference = _streamingSecretId.Length > 0;
        }
    }
    [JsonIgnore]
    public bool HasUnresolvedSecretReference => _hasUnresolvedSecretReference;
    [JsonIgnore]
    internal bool HasLegacyInlineSecret => _hasLegacyInlineSecret;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("streamKey")]
    public string? LegacyStreamKeyWire
    {
        // Always null, so with WhenWritingNull the streamKey property is never written and is only
        // read from older JSON.
        get => null;
        set
        {
            _streamKey = value ?? "";
            // The |= keeps a flag already raised by a sensitive URL.
            _hasLegacyInlineSecret |= !string.IsNullOrEmpty(_streamKey);
            if (!string.IsNullOrEmpty(_streamKey))
            {
                // A key present inline means the secret is available, so an id loaded earlier no
                // longer blocks transport URLs.
                _hasUnresolvedSecretReference = false;
            }
            RefreshSecretId();
        }
    }
    public StreamingPlatform Platform { get; set; }
    public StreamingRateControl RateControl { get; set; } = StreamingRateControl.CBR;
    public int? CqpQuantizer { get; set; }
    public int? MaximumBitrateKbps { get; set; }
    public int StreamingBitrate { get; set; } = 6000;
    public int MaxBFrames { get; set; }
    public string StreamingPreset { get; set; } = "";
    public string EncoderProfile { get; set; } = "high";
    public int KeyframeIntervalSec { get; set; } = 2;
    public string CustomEncoderParams { get; set; } = "";
    public string PreferredEncoder { get; set; } = "";
    public VideoCodec Codec { get; set; } = VideoCodec.H264;
    public Output.Hdr10OutputSettings? Hdr10Output { get; set; }
    public bool EnableAudio { get; set; } = true;
    public int AudioBitrate { get; set; } = 160;
    public Domain.Audio.AudioOutputSelection AudioOutputSelection { get; set; }
    public int StreamingWidth { get; set; } = 1280;
    public int StreamingHeight { get; set; } = 720;
    public int StreamingFrameRate { get; set; } = 30;
    public int ConnectionTimeout { get; set; } = 30;
    public int BufferSize { get; set; } = 2;
    public bool AutoReconnect { get; set; } = true;
    public int ReconnectDelaySec { get; set; } = 2;
    public int MaxReconnectRetries { get; set; } = 25;
    public int DropThresholdMs { get; set; } = 700;
    public int PFrameDropThresholdMs { get; set; } = 900;
    public bool DynamicBitrate { get; set; } = false;
    public bool LowLatencyMode { get; set; } = false;
    public int StreamDelaySec { get; set; } = 0;
    public int StreamDelayMemoryBudgetMb { get; set; } = 512;
    /// <summary>
    /// Shallow copy: the private secret flags and the id are copied too, and any reference-typed
    /// member is shared with the original.
    /// </summary>
    public StreamingSettings Clone() => (StreamingSettings)MemberwiseClone();
    public string GetTransportUrl()
    {
        if (_hasUnresolvedSecretReference)
        {
            throw new InvalidOperationException("Streaming credentials are unavailable for the current user.");
        }
        if (string.IsNullOrEmpty(RtmpUrl))
        {
            // With no URL, an empty string is returned without checking platform limits.
            return "";
        }
        // Throws ArgumentException for a StreamingPlatform.MtsLink configuration outside its fixed
        // limits.
        ValidatePlatformRequirements();
        return StreamingTransportPolicy.BuildTransportUrl(
            RtmpUrl,
            StreamKey,
            Protocol,
            Platform == StreamingPlatform.Custom);
    }
    /// <summary>
    /// Non-throwing counterpart of GetTransportUrl that also checks that the transport resolved
    /// from the URL and protocol accepts the requested video codec.
    /// </summary>
    public bool CanBuildTransportUrl()
    {
        if (_hasUnresolvedSecretReference)
        {
            return false;
        }
        if (!StreamingTransportPolicy.IsConfigurationValid(
            RtmpUrl,
            StreamKey,
            Protocol,
            Platform == StreamingPlatform.Custom))
        {
            return false;
        }
        // Only validation failures give false; ArgumentOutOfRangeException counts as an
        // ArgumentException, and any other exception propagates.
        try
        {
            ValidatePlatformRequirements();
            StreamingTransportPolicy.ValidateVideoCodec(
                StreamingTransportPolicy.Resolve(RtmpUrl, Protocol),
                StreamingTransportPolicy.ResolveRequestedVideoCodec(this));
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
    public string GetPublicEndpoint() => StreamingEndpointRedactor.Redact(RtmpUrl, StreamKey);
    internal void HydrateSecret(string fullEndpoint, string streamKey)
    {
        // The fields are assigned directly so the setters do not reset the secret id, and both
        // flags are cleared because the secret is now in memory.
        _rtmpUrl = fullEndpoint ?? "";
        _streamKey = streamKey ?? "";
        _hasUnresolvedSecretReference = false;
        _hasLegacyInlineSecret = false;
    }
    internal void MarkSecretReferenceUnavailable()
    {
        _streamKey = "";
        // The URL is left as it was; with no id there is nothing to resolve later, so the flag
        // stays false.
        _hasUnresolvedSecretReference = _streamingSecretId.Length > 0;
        _hasLegacyInlineSecret = false;
    }
    internal void MarkInlineSecretMigrated()
    {
        _hasLegacyInlineSecret = false;
        _hasUnresolvedSecretReference = false;
    }
    internal bool TryApplyPersistedSecretId(
        string secretId,
        string fullEndpoint,
        string streamKey)
    {
        // The id is attached only if the URL and key are still exactly, by ordinal comparison, the
        // values given; otherwise nothing changes and false is returned.
        if (!string.Equals(_rtmpUrl, fullEndpoint, StringComparison.Ordinal) ||
            !string.Equals(_streamKey, streamKey, StringComparison.Ordinal))
        {
            return false;
        }
        _streamingSecretId = secretId ?? "";
        _hasLegacyInlineSecret = false;
        _hasUnresolvedSecretReference = false;
        return true;
    }
    private void RefreshSecretId()
    {
        // For example, typing key "abc" with no id creates a 32-hex-digit id ("N" format), and
        // clearing the key later clears the id unless a stored secret is still unresolved.
        var hasSensitiveData = !string.IsNullOrEmpty(_streamKey)
            || Domain.Output.StreamingEndpointPersistencePolicy.ContainsSensitiveData(_rtmpUrl);
        if (hasSensitiveData && string.IsNullOrEmpty(_streamingSecretId))
        {
            _streamingSecretId = Guid.NewGuid().ToString("N");
        }
        else if (!hasSensitiveData && !_hasUnresolvedSecretReference)
        {
            _streamingSecretId = "";
        }
    }
    private void ValidatePlatformRequirements()
    {
        // Only StreamingPlatform.MtsLink has fixed requirements; other platforms pass.
        if (Platform != StreamingPlatform.MtsLink)
        {
            return;
        }
        // Every condition must hold; for example, a StreamingBitrate of 2600, a keyframe interval
        // of 3, or any QP or maximum override makes the check fail.
        var qualified = Protocol == StreamingProtocol.Rtmp
            && Codec == VideoCodec.H264
            && StreamingTransportPolicy.ResolveRequestedVideoCodec(this) == VideoCodec.H264
            && EncoderProfile is "main" or "baseline"
            && RateControl == StreamingRateControl.CBR
            && StreamingBitrate is > 0 and <= 2500
            && AudioBitrate is > 0 and <= 128
            && KeyframeIntervalSec == 2
            && !DynamicBitrate
            && CqpQuantizer is null
            && MaximumBitrateKbps is null
            && Hdr10Output is null
            && string.IsNullOrWhiteSpace(CustomEncoderParams);
        if (!qualified)
        {
            throw new ArgumentException(
                "MTS Link requires H.264 Main/Baseline, CBR up to 2500 kbps, a 2-second keyframe interval and AAC up to 128 kbps. Select the MTS Link preset again to restore its fixed settings.");
        }
    }
    /// <summary>
    /// The object initializers run the RtmpUrl setter, so secret bookkeeping applies, and unset
    /// properties keep their defaults. The MtsLink preset sets no URL and keeps 1280x720 at 30 fps,
    /// with 2400 and 128 kbps inside its limits, and an unknown platform gets plain defaults.
    /// </summary>
    public static StreamingSettings GetPlatformPreset(StreamingPlatform platform)
    {
        return platform switch
        {
            StreamingPlatform.YouTube => new StreamingSettings
            {
                RtmpUrl = "rtmp://a.rtmp.youtube.com/live2",
                StreamingBitrate = 4500,
                StreamingWidth = 1920,
                StreamingHeight = 1080,
                StreamingFrameRate = 30,
                EncoderProfile = "high",
                RateControl = StreamingRateControl.CBR,
                KeyframeIntervalSec = 2,
                AudioBitrate = 128,
                Platform = StreamingPlatform.YouTube
            },
            StreamingPlatform.Twitch => new StreamingSettings
            {
                RtmpUrl = "rtmp://live.twitch.tv/app",
                StreamingBitrate = 6000,
                StreamingWidth = 1920,
                StreamingHeight = 1080,
                StreamingFrameRate = 30,
                EncoderProfile = "high",
                RateControl = StreamingRateControl.CBR,
                KeyframeIntervalSec = 2,
                AudioBitrate = 160,
                Platform = StreamingPlatform.Twitch
            },
            StreamingPlatform.VKVideo => new StreamingSettings
            {
                RtmpUrl = "rtmp://rtmp.vkuservideo.net/live",
                StreamingBitrate = 3000,
                StreamingWidth = 1920,
                StreamingHeight = 1080,
                StreamingFrameRate = 30,
                EncoderProfile = "main",
                RateControl = StreamingRateControl.CBR,
                KeyframeIntervalSec = 2,
                AudioBitrate = 128,
                Platform = StreamingPlatform.VKVideo
            },
            StreamingPlatform.Rutube => new StreamingSettings
            {
                RtmpUrl = "rtmp://stream.rutube.ru/app",
                StreamingBitrate = 3000,
                StreamingWidth = 1920,
                StreamingHeight = 1080,
                StreamingFrameRate = 30,
                EncoderProfile = "main",
                RateControl = StreamingRateControl.CBR,
                KeyframeIntervalSec = 2,
                AudioBitrate = 128,
                Platform = StreamingPlatform.Rutube
            },
            StreamingPlatform.MtsLink => new StreamingSettings
            {
                Platform = StreamingPlatform.MtsLink,
                Protocol = StreamingProtocol.Rtmp,
                Codec = VideoCodec.H264,
                EncoderProfile = "main",
                RateControl = StreamingRateControl.CBR,
                StreamingBitrate = 2400,
                KeyframeIntervalSec = 2,
                AudioBitrate = 128
            },
            _ => new StreamingSettings()
        };
    }
}
