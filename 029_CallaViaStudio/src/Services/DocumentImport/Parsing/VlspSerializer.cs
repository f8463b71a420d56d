/*
 * Converts a Presentation into the indented JSON text of the .vlsp exchange format. Serialize
 * builds the root record and sends each slide, in Order, through MapSlide, which maps its elements
 * by ascending ZIndex through MapElement and its preset animations by Order. Callers supply two
 * lookups. resourcePathMap turns storage keys and font paths into packaged entry paths, and
 * effectiveElements, keyed by slide Id, supplies the elements written for each slide. A missing
 * resource key only drops the resource reference, while a missing embedded font aborts the whole
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

public static class VlspSerializer
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static string Serialize(Presentation presentation, IReadOnlyDictionary<string, string> resourcePathMap, IReadOnlyDictionary<Guid, IReadOnlyList<Element>> effectiveElements)
    {
        // Version and BaseSize are fixed, not taken from the presentation, and both timestamps are
        // converted to UTC. A slide with no entry in effectiveElements is still written, with an
        // empty element list.
        var dto = new VlspPresentationDto
        {
            Version = "1.0",
            Title = presentation.Title,
            TeleprompterText = presentation.TeleprompterText,
            CreatedAt = presentation.CreatedAt.UtcDateTime,
            ModifiedAt = presentation.UpdatedAt.UtcDateTime,
            BaseSize = new VlspSizeDto(1920, 1080),
            Slides = [.. presentation.Slides
                .OrderBy(s => s.Order)
                .Select(s => MapSlide(s, resourcePathMap, effectiveElements.TryGetValue(s.Id, out var elements) ? elements : Array.Empty<Element>()))],
            Settings = new VlspSettingsDto()
        };
        // The whole DTO tree is built before this point, so an exception thrown in MapElement
        // means no partial JSON is produced.
        return JsonSerializer.Serialize(dto, JsonOptions);
    }

    /// <summary>
    /// Builds one slide DTO from its own data plus the element list chosen by Serialize. Elements
    /// not in that list are not written, whatever else the slide holds.
    /// </summary>
    private static VlspSlideDto MapSlide(Slide slide, IReadOnlyDictionary<string, string> resourcePathMap, IReadOnlyList<Element> elements)
    {
        VlspResourceReferenceDto? background = null;
        // A background reference is written only when the key is non-empty and packaged; otherwise
        // it stays null and the null-omitting options leave backgroundResource out.
        if (!string.IsNullOrEmpty(slide.BackgroundImageKey)
            && resourcePathMap.TryGetValue(slide.BackgroundImageKey, out var bgPath))
        {
            background = new VlspResourceReferenceDto { Type = "Image", Path = bgPath };
        }

        // An imported SourceId is kept as the exchange id; only slides without one fall back to
        // their Guid string.
        return new VlspSlideDto
        {
            Id = slide.SourceId ?? slide.Id.ToString(),
            Title = slide.Name ?? string.Empty,
            Speaker = slide.Speaker,
            BackgroundResource = background,
            Elements = [.. elements.OrderBy(e => e.ZIndex).Select(e => MapElement(e, resourcePathMap))],
            Animations = MapAnimations(slide),
            Properties = BuildSlideProperties(slide)
        };
    }

    /// <summary>
    /// Copies imported preset animations one-to-one, renaming the millisecond fields to duration
    /// and delay.
    /// </summary>
    private static List<VlspAnimationDto> MapAnimations(Slide slide)
    {
        var imported = slide.PresetAnimations;
        // Null and empty both give an empty list, so "animations" is still written, as [].
        if (imported is not { Count: > 0 })
        {
            return new List<VlspAnimationDto>();
        }

        return [.. imported
            .OrderBy(a => a.Order)
            .Select(a => new VlspAnimationDto
            {
                ElementId = a.ElementId,
                Preset = a.Preset,
                Duration = a.DurationMs,
                Delay = a.DelayMs,
                Order = a.Order,
                Trigger = a.Trigger
            })];
    }

    /// <summary>
    /// Adds only the keys whose values are non-empty, so a slide with neither value gets an empty
    /// properties object.
    /// </summary>
    private static Dictionary<string, object?> BuildSlideProperties(Slide slide)
    {
        var props = new Dictionary<string, object?>();
        if (!string.IsNullOrEmpty(slide.BackgroundColor))
        {
            props["backgroundColor"] = slide.BackgroundColor;
        }

        if (!string.IsNullOrEmpty(slide.PrompterText))
        {
            props["prompterText"] = slide.PrompterText;
        }

        return props;
    }

    /// <summary>
    /// Starts from the element's parsed PropertiesJson and rewrites it: font paths become packaged
    /// paths, resolved payload keys give way to a resource reference, and type-specific markers are
    /// added.
    /// </summary>
    private static VlspElementDto MapElement(Element element, IReadOnlyDictionary<string, string> resourcePathMap)
    {
        var props = VlspPropertiesParser.Parse(element.PropertiesJson);
        var embeddedFonts = ExportResources.ElementFonts(element);
        if (embeddedFonts.Count > 0)
        {
            // Every embedded font must already be packaged. Each path is swapped for its entry
            // path through a record copy, and the first unpackaged font throws
            // InvalidDataException naming its family.
            props["embeddedFonts"] = VlspEmbeddedFonts.ToProperties(embeddedFonts.Select(font =>
            {
                if (!resourcePathMap.TryGetValue(font.Path, out var entryPath))
                {
                    throw new InvalidDataException($"Вложенный шрифт «{font.Family}» не упакован.");
                }
                return font with { Path = entryPath };
            }));
        }
        // The exchange type is worked out from the properties before url and storageKey may be
        // removed below. MapElementType reads only shape, arrow and kind.
        var infoType = MapElementType(element.Type, props);

        VlspResourceReferenceDto? resource = null;
        string? resourcePath = null;

        // Map/Formula/Media track MediaAssetId; download-resolved maps/videos can
        // leave that link empty while PropertiesJson still carries storageKey.
        var storageKey = (element.Type is ElementType.Media or ElementType.Map or ElementType.Formula)
            && element.MediaAsset != null
            ? element.MediaAsset.StorageKey
            : StorageKeyHelper.ExtractStorageKey(props);

        // When a Media, Map or Formula element has a MediaAsset, its StorageKey is used even if it
        // is null, and the properties are not consulted. A key that is absent from resourcePathMap
        // leaves resource null and keeps url and storageKey in the properties.
        if (storageKey != null && resourcePathMap.TryGetValue(storageKey, out var path))
        {
            resourcePath = path;
            resource = new VlspResourceReferenceDto
            {
                Type = MapResourceType(element.Type, props),
                Path = resourcePath
            };
            // resolved payload props are replaced by the resource reference
            props.Remove("url");
            props.Remove("storageKey");
        }

        // GIF is stored as an image resource, so the exchange keeps the specific type.
        if (element.Type == ElementType.Image
            && resourcePath?.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) == true)
        {
            // Example: an Image resolved to "resources/images/a.GIF" matches case-insensitively
            // and is written as "gif". An unresolved Image stays "image".
            infoType = "gif";
        }

        // Formulas are marked with a format version unless one is already present.
        if (element.Type == ElementType.Formula && !props.ContainsKey("callaviaFormulaVersion"))
        {
            props["callaviaFormulaVersion"] = 1;
        }

        return new VlspElementDto
        {
            Id = element.SourceId ?? element.Id.ToString(),
            Type = infoType,
            X = element.Bounds.X,
            Y = element.Bounds.Y,
            Width = element.Bounds.Width,
            Height = element.Bounds.Height,
            ZIndex = element.ZIndex,
            Rotation = element.Bounds.Rotation,
            Opacity = element.Opacity,
            IsVisible = element.IsVisible,
            Resource = resource,
            Properties = props.Count > 0 ? props : new Dictionary<string, object?>()
        };
    }

    /// <summary>
    /// Unlisted enum values fall back to "text". Shape and Media depend on the properties, and a
    /// null dictionary gives "rectangle" and "video".
    /// </summary>
    public static string MapElementType(ElementType type, Dictionary<string, object?>? properties = null) => type switch
    {
        ElementType.Text => "text",
        ElementType.Image => "image",
        ElementType.Shape => MapShapeType(properties),
        ElementType.Media => MapMediaKind(properties),
        ElementType.Browser => "browser",
        ElementType.Model3D => "3d",
        // Snapshot maps are a flat picture; Image is the faithful image carrier.
        ElementType.Map => "image",
        // Formulas travel as an image whose Properties keep the source for re-editing.
        ElementType.Formula => "image",
        ElementType.ScreenCapture => "screenCapture",
        ElementType.Path => "stroke",
        _ => "text"
    };

    /// <summary>
    /// The shape value is lower-cased and defaults to "rect". Example: "Oval" gives "circle",
    /// "line" with arrow true gives "arrow", and "rect" or any unknown value gives "rectangle".
    /// </summary>
    private static string MapShapeType(Dictionary<string, object?>? properties)
    {
        var shape = (GetString(properties, "shape") ?? "rect").ToLowerInvariant();
        return shape switch
        {
            "ellipse" or "circle" or "oval" => "circle",
            "line" => GetBool(properties, "arrow") ? "arrow" : "line",
            _ => "rectangle"
        };
    }

    /// <summary>
    /// Returns null when the key is missing or the value is not a string, such as a number.
    /// </summary>
    private static string? GetString(Dictionary<string, object?>? props, string key)
    {
        return props != null && props.TryGetValue(key, out var value) && value is string s ? s : null;
    }

    private static bool GetBool(Dictionary<string, object?>? props, string key)
    {
        // True only for a stored boolean true. The string "true" gives false.
        return props != null && props.TryGetValue(key, out var value) && value is bool b && b;
    }

    /// <summary>VlspResource.Type is an open string: Image, Video, Audio, Document</summary>
    public static string MapResourceType(ElementType type, Dictionary<string, object?>? properties = null) => type switch
    {
        ElementType.Image => "Image",
        ElementType.Media => MapMediaKind(properties) == "audio" ? "Audio" : "Video",
        ElementType.Map => "Image",
        // The embedded proxy is an image.
        ElementType.Formula => "Image",
        // 3D models travel as Document.
        ElementType.Model3D => "Document",
        _ => "Unknown"
    };

    /// <summary>
    /// Folder names follow the same split as MapResourceType. Path elements and any unlisted type
    /// go to the root "resources" folder.
    /// </summary>
    public static string GetResourceFolder(ElementType type, Dictionary<string, object?>? properties = null) => type switch
    {
        ElementType.Image => "resources/images",
        ElementType.Media => MapMediaKind(properties) == "audio" ? "resources/audio" : "resources/videos",
        ElementType.Map => "resources/images",
        ElementType.Formula => "resources/images",
        ElementType.Model3D => "resources/documents",
        ElementType.Path => "resources",
        _ => "resources"
    };

    /// <summary>.vlsp: video vs audio; kind is video or audio</summary>
    public static string MapMediaKind(Dictionary<string, object?>? properties)
    {
        // The comparison is case-sensitive, so "Audio" or a missing kind gives "video".
        if (properties != null && properties.TryGetValue("kind", out var v) && v is string s)
        {
            if (s == "video" || s == "audio")
            {
                return s;
            }
        }

        return "video";
    }

    /// <summary>
    /// These initializers matter only when a value is not set. Serialize sets every property of the
    /// root record.
    /// </summary>
    private record VlspPresentationDto
    {
        [JsonPropertyName("version")] public string Version { get; init; } = "1.0";
        [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
        [JsonPropertyName("teleprompterText")] public string? TeleprompterText { get; init; }
        [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; init; }
        [JsonPropertyName("modifiedAt")] public DateTime ModifiedAt { get; init; }
        [JsonPropertyName("baseSize")] public VlspSizeDto BaseSize { get; init; } = new(1920, 1080);
        [JsonPropertyName("slides")] public List<VlspSlideDto> Slides { get; init; } = [];
        [JsonPropertyName("settings")] public VlspSettingsDto Settings { get; init; } = new();
    }

    /// <summary>
    /// A positional record; the property: target puts each JSON name on the generated property
    /// rather than on the constructor parameter.
    /// </summary>
    private record VlspSizeDto(
        [property: JsonPropertyName("width")] double Width,
        [property: JsonPropertyName("height")] double Height);

    private record VlspSlideDto
    {
        /// <summary>
        /// Never overrides the global null-omitting rule, so speakerGuide is written as null when a
        /// slide has no speaker settings.
        /// </summary>
        [JsonPropertyName("speakerGuide")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public SceneSpeakerSettings? Speaker { get; init; }
        [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
        [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
        [JsonPropertyName("backgroundResource")] public VlspResourceReferenceDto? BackgroundResource { get; init; }
        [JsonPropertyName("elements")] public List<VlspElementDto> Elements { get; init; } = [];
        [JsonPropertyName("animations")] public List<VlspAnimationDto> Animations { get; init; } = [];
        [JsonPropertyName("properties")] public Dictionary<string, object?> Properties { get; init; } = new();
    }

    private record VlspAnimationDto
    {
        [JsonPropertyName("elementId")]
        public string ElementId { get; init; } = string.Empty;

        [JsonPropertyName("preset")]
        public string Preset { get; init; } = string.Empty;

        [JsonPropertyName("duration")]
        public int Duration { get; init; }

        [JsonPropertyName("delay")]
        public int Delay { get; init; }

        [JsonPropertyName("order")]
        public int Order { get; init; }

        /// <summary>
        /// MapAnimations always assigns Trigger from the imported animation, so this default
        /// applies only to instances built elsewhere.
        /// </summary>
        [JsonPropertyName("trigger")]
        public string Trigger { get; init; } = "onClick";
    }

    private record VlspElementDto
    {
        [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
        [JsonPropertyName("type")] public string Type { get; init; } = string.Empty;
        [JsonPropertyName("resource")] public VlspResourceReferenceDto? Resource { get; init; }
        [JsonPropertyName("x")] public double X { get; init; }
        [JsonPropertyName("y")] public double Y { get; init; }
        [JsonPropertyName("width")] public double Width { get; init; }
        [JsonPropertyName("height")] public double Height { get; init; }
        [JsonPropertyName("zIndex")] public int ZIndex { get; init; }
        [JsonPropertyName("rotation")] public double Rotation { get; init; }
        /// <summary>
        /// MapElement always sets Opacity and IsVisible from the element, so these defaults do not
        /// reach serialized output.
        /// </summary>
        [JsonPropertyName("opacity")] public double Opacity { get; init; } = 1.0;
        [JsonPropertyName("isVisible")] public bool IsVisible { get; init; } = true;
        [JsonPropertyName("properties")] public Dictionary<string, object?> Properties { get; init; } = new();
    }

    /// <summary>Spec: resource { type: Image | Video | Audio | Document, path: "..." }</summary>
    private record VlspResourceReferenceDto
    {
        [JsonPropertyName("type")] public string Type { get; init; } = "Unknown";
        [JsonPropertyName("path")] public string Path { get; init; } = string.Empty;
    }

    /// <summary>Spec: settings object.</summary>
    private record VlspSettingsDto
    {
        /// <summary>
        /// Serialize always uses new VlspSettingsDto(), so these defaults are the only settings
        /// values ever written: animations on, 100 delay, "fade" preset.
        /// </summary>
        [JsonPropertyName("enableElementAnimations")] public bool EnableElementAnimations { get; init; } = true;
        [JsonPropertyName("elementAnimationDelay")] public int ElementAnimationDelay { get; init; } = 100;
        [JsonPropertyName("defaultAnimationPreset")] public string DefaultAnimationPreset { get; init; } = "fade";
    }
}
