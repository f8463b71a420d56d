using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Output;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// Represents a presentation stored as a ZIP archive with manifest.yaml.
/// </summary>
public record ProjectDto
{
    /// <summary>
    /// Backing fields let these init-only properties be populated both by the JSON deserializer and
    /// by with-expressions.
    /// </summary>
    private Dictionary<string, JsonElement>? _extensionData;
    private string? _teleprompterText;

    /// <summary>
    /// File format version.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = "1.0";

    /// <summary>
    /// Presentation title.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// Project-level teleprompter text (shared across all slides).
    /// </summary>
    [JsonPropertyName("teleprompterText")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TeleprompterText
    {
        get => _teleprompterText;
        init => _teleprompterText = value;
    }

    /// <summary>
    /// Creation time.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Last modification time.
    /// </summary>
    [JsonPropertyName("modifiedAt")]
    public DateTime ModifiedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Base content size.
    /// </summary>
    [JsonPropertyName("baseSize")]
    public SizeDto BaseSize { get; init; } = new(1920, 1080);

    /// <summary>
    /// List of slides.
    /// </summary>
    [JsonPropertyName("slides")]
    public List<SceneDto> Scenes { get; init; } = new();

    /// <summary>
    /// Пин-элементы, отображаемые поверх всех слайдов проекта.
    /// Сериализуются в БД как [{type, properties}].
    /// </summary>
    [JsonPropertyName("pinnedElements")]
    public List<SceneElementDto>? PinnedElements { get; init; }

    /// <summary>
    /// Глобальные параметры проекта.
    /// </summary>
    [JsonPropertyName("settings")]
    public PresentationSettingsDto? Settings { get; init; }

    /// <summary>
    /// Typed user-visible output composition and sparse render options.
    /// </summary>
    [JsonPropertyName("outputGraph")]
    public OutputGraphDto? OutputGraph { get; init; }

    /// <summary>
    /// Optional presentation voiceover track intentionally outside OutputGraph input refs.
    /// </summary>
    [JsonPropertyName("audioRouting")]
    public Audio.AudioRoutingConfiguration? AudioRouting { get; init; }

    /// <summary>
    /// Unknown root-level metadata from newer or third-party documents.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData
    {
        get => _extensionData;
        init => _extensionData = value;
    }
}
