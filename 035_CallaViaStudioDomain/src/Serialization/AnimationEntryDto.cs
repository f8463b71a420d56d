/*
 * Describes one animation entry as stored in project JSON. Optional nulls are omitted on write,
 * unknown keys are kept in ExtensionData, and three computed, unserialized flags interpret
 * PlaybackMode.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

public record AnimationEntryDto
{
    /// <summary>
    /// Mode 3 is inside the 2-or-3 range that IsPropertySequence treats as a property sequence.
    /// </summary>
    public const int InteractivePlaybackMode = 3;

    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("folderId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? FolderId { get; init; }
    [JsonPropertyName("folderName"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? FolderName { get; init; }
    [JsonPropertyName("elementId")] public string ElementId { get; init; } = string.Empty;
    [JsonPropertyName("presetId")] public string PresetId { get; init; } = string.Empty;
    [JsonPropertyName("kind")] public int Kind { get; init; }
    [JsonPropertyName("playbackMode")] public int PlaybackMode { get; init; }
    /// <summary>
    /// Modes 1, 2 and 3 force 0; any other mode keeps Kind, so PlaybackMode 4 with Kind 5 gives 5.
    /// </summary>
    [JsonIgnore] public int EffectiveKind => PlaybackMode == 1 || IsPropertySequence ? 0 : Kind;
    [JsonIgnore] public bool IsPropertySequence => PlaybackMode is 2 or 3;
    /// <summary>
    /// True for modes 2, 3 and 4; other modes, such as 0 and 1, give false.
    /// </summary>
    [JsonIgnore] public bool IsPropertyAnimation => IsPropertySequence || PlaybackMode == 4;
    [JsonPropertyName("interaction"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public AnimationInteractionDto? Interaction { get; init; }
    [JsonPropertyName("order")] public int Order { get; init; }
    [JsonPropertyName("trigger")] public int Trigger { get; init; }
    [JsonPropertyName("triggerRefOrder")] public int? TriggerRefOrder { get; init; }
    [JsonPropertyName("referenceEntryId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ReferenceEntryId { get; init; }
    [JsonPropertyName("timing"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public AnimationTimingDto? Timing { get; init; }
    [JsonPropertyName("durationMs")] public double DurationMs { get; init; }
    [JsonPropertyName("delayMs")] public double DelayMs { get; init; }
    [JsonPropertyName("timelines")] public List<AnimationTimelineDto> Timelines { get; init; } = new();
    /// <summary>
    /// Settable after construction, unlike the init-only members; with no ignore rule, a null is
    /// written as JSON null.
    /// </summary>
    [JsonPropertyName("anchorBounds")] public double[]? AnchorBounds { get; set; }
    [JsonPropertyName("easingOverride")] public string? EasingOverride { get; init; }

    /// <summary>
    /// Collects JSON keys that match no property on read and writes them back on save, so
    /// unrecognized data survives a round trip.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
