/*
 * Stores serializable mixer settings: top-level master values plus a list of per-channel configs.
 * Each channel config merges the older JSON fields "monitoring", "audioTrackMask" and "trackIndex"
 * into one routing object. The legacy properties only accept values on read, and their getters
 * return null so they are left out on write. AudioRouting builds a routing from those stored
 * legacy values until an explicit routing is assigned. After that, monitoring and mask edits are
 * applied to the assigned routing.
 */
using System.Text.Json.Serialization;
using CallaVia.Studio.Audio.Filters;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Audio;
public sealed class AudioMixerSettings
{
    [JsonPropertyName("migrationVersion")] public int MigrationVersion { get; set; }
    [JsonPropertyName("channels")] public List<AudioMixerChannelConfig> Channels { get; set; } = new();
    [JsonPropertyName("masterVolume")] public float MasterVolume { get; set; } = 1.0f;
    [JsonPropertyName("monitorProgram")] public bool MonitorProgram { get; set; }
    [JsonPropertyName("monitoringDeviceId")] public string MonitoringDeviceId { get; set; }
    [JsonPropertyName("programLimiterEnabled")] public bool ProgramLimiterEnabled { get; set; } = true;
    [JsonPropertyName("targetLoudnessLufs")] public float TargetLoudnessLufs { get; set; } = -23.0f;
    [JsonPropertyName("sampleRate")] public int SampleRate { get; set; } = 48000;
    [JsonPropertyName("masterSyncOffsetSeconds")] public float MasterSyncOffsetSeconds { get; set; }
}

public sealed class AudioMixerChannelConfig
{
    private byte? _audioTrackMask;
    private AudioMonitoring _monitoring;
    private AudioSourceRouting _audioRouting;
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("kind")] public AudioChannelKind Kind { get; set; }
    [JsonPropertyName("inputChannelMode")] public AudioInputChannelMode InputChannelMode { get; set; }
    [JsonPropertyName("volume")] public float Volume { get; set; } = 1.0f;
    [JsonPropertyName("audioRouting")]
    public AudioSourceRouting AudioRouting
    {
        // Without an assigned routing, the mask comes from the stored legacy mask, else from
        // LegacyTrackIndex clamped to 0..5, else 1. For example, index 2 gives 1<<2 = 4 and index
        // 9 clamps to 5, giving 32. The result is not saved into _audioRouting.
        get => _audioRouting ?? AudioSourceRouting.FromLegacy(
            _audioTrackMask ?? (LegacyTrackIndex is int trackIndex ? (byte)(1 << Math.Clamp(trackIndex, 0, 5)) : (byte)1),
            _monitoring);
        // Rejecting null keeps the legacy fallback reachable only before the first assignment.
        set => _audioRouting = value ?? throw new ArgumentNullException(nameof(value));
    }
    [JsonIgnore]
    public AudioMonitoring Monitoring
    {
        get => _audioRouting?.MonitoringMode ?? _monitoring;
        set
        {
            // With a routing present, the change goes into it; otherwise it is kept for the
            // fallback in AudioRouting.
            if (_audioRouting is not null) _audioRouting = _audioRouting.WithLegacyMonitoring(value);
            else _monitoring = value;
        }
    }
    [JsonPropertyName("monitoring")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AudioMonitoring? LegacyMonitoring { get => null; set { if (value.HasValue) { _monitoring = value.Value; } } }
    [JsonPropertyName("audioTrackMask")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public byte? LegacyAudioTrackMask { get => null; set => _audioTrackMask = value; }
    [JsonIgnore]
    public byte AudioTrackMask
    {
        // Reads through AudioRouting, so it also reflects the legacy fallback.
        get => AudioRouting.GetLegacyTrackMask();
        set
        {
            if (_audioRouting is not null) _audioRouting = _audioRouting.WithLegacyTrackMask(value);
            else _audioTrackMask = value;
        }
    }
    [JsonIgnore]
    public int? LegacyTrackIndex { get; set; }
    [JsonPropertyName("trackIndex")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? SerializedLegacyTrackIndex { get => null; set => LegacyTrackIndex = value; }
    [JsonPropertyName("filters")] public List<AudioFilterConfig> Filters { get; set; } = new();
    [JsonPropertyName("muted")] public bool Muted { get; set; }
    [JsonPropertyName("syncOffsetSeconds")] public float SyncOffsetSeconds { get; set; }
}
