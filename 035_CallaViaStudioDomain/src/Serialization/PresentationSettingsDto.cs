using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// Presentation configuration for element animations, transitions and camera presets.
/// </summary>
public record PresentationSettingsDto
{
    /// <summary>
    /// Backing field lets the extension data survive record copies made with with-expressions.
    /// </summary>
    private Dictionary<string, JsonElement>? _extensionData;

    /// <summary>
    /// Whether element animations are enabled.
    /// </summary>
    [JsonPropertyName("enableElementAnimations")]
    public bool EnableElementAnimations { get; init; } = true;

    /// <summary>
    /// Delay between element animation starts.
    /// </summary>
    [JsonPropertyName("elementAnimationDelay")]
    public int ElementAnimationDelay { get; init; } = 100;

    /// <summary>
    /// Default animation preset. Defaults to <c>"fade"</c>.
    /// </summary>
    [JsonPropertyName("defaultAnimationPreset")]
    public string DefaultAnimationPreset { get; init; } = "fade";

    /// <summary>
    /// Omitted from output when null, so saved files only carry a transition when one is set.
    /// </summary>
    [JsonPropertyName("transition")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SceneTransitionDto? Transition { get; init; }

    /// <summary>
    /// No null-ignore condition here, so a null list is written as an explicit null.
    /// </summary>
    [JsonPropertyName("cameraPresets")]
    public List<CameraPresetDto>? CameraPresets { get; init; }

    /// <summary>
    /// Unknown presentation fields are kept on load and written back on save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData
    {
        get => _extensionData;
        init => _extensionData = value;
    }
}
