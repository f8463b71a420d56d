/*
 * Describes a camera preset as a System.Text.Json record, with each property bound to a fixed
 * camelCase key. Name, Effects and CreatedAt start with non-null defaults that remain when their
 * keys are absent. The device, format, DeckLink and frame-rate fields are nullable, so a missing
 * key stays null rather than becoming zero.
 */
namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// DTO for camera preset serialization.
/// Contains superset of fields: device selection + format + rotation + effects.
/// </summary>
public record CameraPresetDto
{
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; init; } = "New Preset";

    /// <summary>
    /// Defaults to a fresh instance, so a preset without an effects key still has one; an explicit
    /// null in the JSON replaces it with null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("effects")]
    public CameraEffectsDto Effects { get; init; } = new();

    // New fields for device-aware presets:

    [System.Text.Json.Serialization.JsonPropertyName("rotation")]
    public int? Rotation { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("deviceId")]
    public string? DeviceId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("friendlyName")]
    public string? FriendlyName { get; init; }

    /// <summary>
    /// Width, height and fps stay null when their keys are missing, which keeps an unset format
    /// distinct from a value of 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("formatWidth")]
    public int? FormatWidth { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("formatHeight")]
    public int? FormatHeight { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("formatFps")]
    public int? FormatFps { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("deckLinkModeId")]
    public uint? DeckLinkModeId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("deckLinkFieldDominance")]
    public uint? DeckLinkFieldDominance { get; init; }

    /// <summary>Frame-rate numerator.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("frameRateNumerator")]
    public long? FrameRateNumerator { get; init; }

    /// <summary>Frame-rate denominator.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("frameRateDenominator")]
    public long? FrameRateDenominator { get; init; }

    /// <summary>Frame rate as a decimal value; omitted from JSON when null.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("exactFrameRate")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public double? ExactFrameRate { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("pixelFormat")]
    public string? PixelFormat { get; init; }

    /// <summary>
    /// If createdAt is missing from the JSON, the initializer's value stays, so the preset carries
    /// the UTC time it was read rather than a stored time.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// JSON properties not declared here land in this dictionary and are written back on
    /// serialization, so unknown keys survive a load and save.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; init; }
}
