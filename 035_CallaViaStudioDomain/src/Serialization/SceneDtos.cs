using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Domain.Serialization;

public record SceneDto
{
    // Scene-level speaker controls live in SceneMetadata. Preserve legacy wire JSON that
    // omits "speakerGuide" instead of materializing the core default during load/save round-trips.
    private static readonly JsonSerializerOptions SpeakerWireOptions = new()
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    private SceneSpeakerSettings? _speaker;
    private bool _speakerSpecified;

    /// <summary>
    /// Indicates whether the wire document declared a speaker payload. A persisted
    /// <c>speakerGuide: null</c> is distinct from an omitted field that should retain the
    /// existing default-on/default-hidden scene behavior.
    /// </summary>
    [JsonIgnore]
    public bool SpeakerSpecified => _speakerSpecified;

    /// <summary>Scene-level speaker overlay settings, rendered above all elements.</summary>
    [JsonIgnore]
    public SceneSpeakerSettings? Speaker
    {
        get => _speaker;
        // Setting Speaker in code, even to null, marks the field as declared, so the value is
        // written on save.
        init
        {
            _speaker = value;
            _speakerSpecified = true;
        }
    }

    [JsonPropertyName("speakerGuide")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? SpeakerWire
    {
        // An omitted field stays omitted on save. Once the field was set, even to null, a null
        // Speaker is written as a JSON null element, so the field is still written.
        get => !_speakerSpecified ? null : JsonSerializer.SerializeToElement(_speaker);
        init
        {
            // A JSON null still counts as specified, so it stays distinct from an omitted field.
            _speakerSpecified = true;
            // Reading numbers from strings lets older files that stored speaker numbers as JSON
            // strings still load.
            _speaker = value is null || value.Value.ValueKind == JsonValueKind.Null
                ? null
                : value.Value.Deserialize<SceneSpeakerSettings>(SpeakerWireOptions);
        }
    }

    [JsonPropertyName("id")]
    public required string Id { get; init; } = string.Empty;

    [JsonPropertyName("title")]
    public required string Title { get; init; } = string.Empty;

    [JsonPropertyName("backgroundResource")]
    public ResourceReference? BackgroundResource { get; set; }

    [JsonPropertyName("backgroundColor")]
    public string? BackgroundColor { get; set; }

    [JsonPropertyName("transition")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SceneTransitionSettings? Transition { get; init; }

    [JsonPropertyName("teleprompterText")]
    public string? TeleprompterText { get; set; }

    [JsonPropertyName("elements")]
    public required List<SceneElementDto> Elements { get; init; } = [];

    [JsonPropertyName("properties")]
    public required Dictionary<string, object?> Properties { get; init; } = [];

    // Scene-level "scene/animation" entries. Omitted from the wire shape
    // when absent, so scenes with no scene animations serialize byte-identically.
    [JsonPropertyName("animations")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<AnimationEntryDto>? Animations { get; init; }

    // Forward-compatible unknown scene fields are preserved for rewrite passes.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }
}

public record SceneElementDto
{
    [JsonPropertyName("id")]
    public required string Id { get; init; } = string.Empty;

    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("resource")]
    public ResourceReference? Resource { get; set; }

    [JsonPropertyName("resourceKeys")]
    public IReadOnlyList<string>? ResourceKeys { get; set; }

    [JsonPropertyName("x")]
    public required double X { get; init; }

    [JsonPropertyName("y")]
    public required double Y { get; init; }

    [JsonPropertyName("width")]
    public required double Width { get; init; }

    [JsonPropertyName("height")]
    public required double Height { get; init; }

    [JsonPropertyName("zIndex")]
    public required int ZIndex { get; init; }

    [JsonPropertyName("rotation")]
    public required double Rotation { get; init; }

    /// <summary>
    /// An omitted opacity loads as fully opaque.
    /// </summary>
    [JsonPropertyName("opacity")]
    public double Opacity { get; init; } = 1;

    /// <summary>
    /// An omitted isVisible loads as visible.
    /// </summary>
    [JsonPropertyName("isVisible")]
    public bool IsVisible { get; init; } = true;

    /// <summary>
    /// Unlike the scene, properties is optional here and defaults to an empty dictionary.
    /// </summary>
    [JsonPropertyName("properties")]
    public Dictionary<string, object?> Properties { get; set; } = [];

    // Forward-compatible unknown element fields are preserved for rewrite passes.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
