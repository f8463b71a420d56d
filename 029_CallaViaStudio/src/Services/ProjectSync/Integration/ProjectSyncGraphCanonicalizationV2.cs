/*
 * Checks a raw project JSON payload against the V2 shape, then fills in defaults and normalizes
 * notes on the parsed tree. ValidateRaw reads the bytes into a strict JsonDocument and checks
 * settings, base size, slides, speaker guides and notes. It reports problems as
 * ProjectSyncGraphCanonicalizationException with one of two codes: format_unsupported for content
 * V2 cannot carry, archive_invalid for malformed values. Apply then mutates a JsonObject of the
 * same project. Its casts and GetValue calls assume the shape ValidateRaw accepts, so it belongs
 * after a successful validation.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

/// <summary>
/// The code is both the exception message and Code, so callers can branch on it without parsing
/// text.
/// </summary>
internal sealed class ProjectSyncGraphCanonicalizationException(string code)
    : IOException(code)
{
    internal string Code { get; } = code;
}

internal static class ProjectSyncGraphCanonicalizationV2
{
    private const double DefaultWidth = 1920d;
    private const double DefaultHeight = 1080d;
    /// <summary>
    /// Keys match exactly (ordinal, case-sensitive); Apply rewrites settings.themeId only on such a
    /// match.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ThemeAliases =
        new Dictionary<string, string>(StringComparer.Ordinal) {
            ["quiet-white"] = "warm-gamma",
            ["sunset-soft"] = "warm-gamma",
            ["botanical-press"] = "botanical"
        };

    internal static void ValidateRaw(byte[] projectBytes)
    {
        try {
            // Trailing commas, comments, nesting deeper than 64 and repeated names are refused;
            // any JsonException here or in later reads becomes archive_invalid in the catch.
            using var document = JsonDocument.Parse(projectBytes, new JsonDocumentOptions {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 64,
                AllowDuplicateProperties = false
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("settings", out var settings) || settings.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("slides", out var slides) || slides.ValueKind != JsonValueKind.Array) throw Unsupported();
            // Only the listed settings are checked and other names pass untouched; lengths count
            // UTF-16 units.
            foreach (var property in settings.EnumerateObject()) {
                switch (property.Name) {
                    case "layoutMode" or "speakerZonePosition":
                        if (property.Value.ValueKind != JsonValueKind.String || property.Value.GetString()!.Length > 16) throw Invalid();
                        break;
                    case "themeId" or "defaultAnimationPreset":
                        if (property.Value.ValueKind != JsonValueKind.String || property.Value.GetString()!.Length > 64) throw Invalid();
                        break;
                    case "speakerZoneWidthPct":
                        if (property.Value.ValueKind != JsonValueKind.Null &&
                            (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetDouble(out var _) ||
                             !double.IsFinite(property.Value.GetDouble()))) throw Invalid();
                        break;
                    case "enableElementAnimations":
                        if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Invalid();
                        break;
                    // Must be a JSON integer in 0..5000: 100 passes, 100.5 fails TryGetInt32, 5001
                    // fails the range.
                    case "elementAnimationDelay":
                        if (property.Value.ValueKind != JsonValueKind.Number ||
                            !property.Value.TryGetInt32(out var delay) || delay is < 0 or > 5000) throw Invalid();
                        break;
                }
            }
            var width = DefaultWidth;
            var height = DefaultHeight;
            // An absent baseSize keeps 1920x1080; a present one must be an object with finite
            // width and height above zero.
            if (root.TryGetProperty("baseSize", out var baseSize) &&
                (baseSize.ValueKind != JsonValueKind.Object || !Dimension(baseSize, "width", out width) ||
                 !Dimension(baseSize, "height", out height))) throw Invalid();
            foreach (var slideElement in slides.EnumerateArray()) {
                if (slideElement.ValueKind != JsonValueKind.Object) throw Invalid();
                // A slide-level speaker property is reported as unsupported rather than invalid.
                if (slideElement.TryGetProperty("speaker", out _)) throw Unsupported();
                if (slideElement.TryGetProperty("speakerGuide", out var guide) && !Guide(guide)) throw Invalid();
                // When properties is absent the out element has kind Undefined, which is what
                // hasProperties tests.
                slideElement.TryGetProperty("properties", out var properties);
                var hasProperties = false;
                if (properties.ValueKind != JsonValueKind.Undefined) {
                    hasProperties = true;
                    if (properties.ValueKind != JsonValueKind.Object ||
                        !OptionalDimension(properties, "width") || !OptionalDimension(properties, "height")) throw Invalid();
                }
                string? legacyNotes = null;
                string? elementNotes = null;
                if (slideElement.TryGetProperty("teleprompterText", out var notesElement)) {
                    if (notesElement.ValueKind != JsonValueKind.String) throw Invalid();
                    legacyNotes = notesElement.GetString();
                }
                if (hasProperties && properties!.TryGetProperty("prompterText", out var propertyNotesElement)) {
                    if (propertyNotesElement.ValueKind != JsonValueKind.String) throw Invalid();
                    elementNotes = propertyNotesElement.GetString();
                }
                // An empty slide note beside a non-empty properties note is refused, because Apply
                // would drop the empty note and then copy the properties note up.
                switch (legacyNotes) {
                    case "":
                        if (!string.IsNullOrEmpty(elementNotes)) throw Unsupported();
                        break;
                }
                // Two non-empty notes must match exactly: "Intro" with "intro" is archive_invalid.
                if (!string.IsNullOrEmpty(legacyNotes) && elementNotes is not null && legacyNotes != elementNotes) throw Invalid();
                // Any element whose type is the string teleprompter makes the project unsupported,
                // here and in pinnedElements below.
                if (slideElement.TryGetProperty("elements", out var slideElements)) {
                    if (slideElements.ValueKind != JsonValueKind.Array) throw Invalid();
                    foreach (var element in slideElements.EnumerateArray())
                        if (Teleprompter(element)) throw Unsupported();
                }
            }
            if (root.TryGetProperty("pinnedElements", out var pinned)) {
                if (pinned.ValueKind != JsonValueKind.Array) throw Invalid();
                foreach (var element in pinned.EnumerateArray())
                    if (Teleprompter(element)) throw Unsupported();
            }
            // Apply fills the project note only when it is null or absent.
            if (root.TryGetProperty("teleprompterText", out var projectNotes) &&
                projectNotes.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)) throw Invalid();
        } catch (JsonException) {
            throw Invalid();
        }
    }

    /// <summary>
    /// Settings get defaults only for missing keys, so a missing elementAnimationDelay becomes 100
    /// while an existing 0 stays 0.
    /// </summary>
    internal static void Apply(JsonObject project)
    {
        var settings = (JsonObject)project["settings"]!;
        settings.TryAdd("layoutMode", "Slideshow");
        settings.TryAdd("themeId", "minimal");
        settings.TryAdd("enableElementAnimations", true);
        settings.TryAdd("elementAnimationDelay", 100);
        settings.TryAdd("defaultAnimationPreset", "fade");
        // Aliases apply after defaults: a missing theme becomes minimal, quiet-white becomes
        // warm-gamma.
        var themeId = settings["themeId"]!.GetValue<string>();
        if (ThemeAliases.TryGetValue(themeId, out var replacement)) settings["themeId"] = replacement;
        // A baseSize that is absent, null or not an object becomes 1920x1080, and those values are
        // each slide's default size below.
        if (project["baseSize"] is not JsonObject baseSize) {
            baseSize = new JsonObject { ["width"] = DefaultWidth, ["height"] = DefaultHeight };
            project["baseSize"] = baseSize;
        }
        var width = baseSize["width"]!.GetValue<double>();
        var height = baseSize["height"]!.GetValue<double>();
        var slideNotes = new List<string>();
        foreach (JsonObject slide in (JsonArray)project["slides"]!)
        {
            var notes = slide["teleprompterText"];
            if (notes is not null && notes.GetValue<string>().Length == 0) slide.Remove("teleprompterText");
            // A slide without speakerGuide gets an explicit null; an object guide gets
            // hideInFullscreen false when absent.
            if (!slide.ContainsKey("speakerGuide")) slide["speakerGuide"] = null;
            else if (slide["speakerGuide"] is JsonObject guide)
                guide.TryAdd("hideInFullscreen", false);
            // Missing or non-object properties become an empty object; width and height then
            // default to the base size unless already set.
            var properties = slide["properties"] as JsonObject;
            if (properties is null) {
                properties = new JsonObject();
                slide["properties"] = properties;
            }
            properties.TryAdd("width", width);
            properties.TryAdd("height", height);
            // A non-empty properties note moves up to a slide that has no note, before
            // prompterText is removed.
            if (!slide.ContainsKey("teleprompterText")
                && properties["prompterText"] is { } legacy
                && legacy.GetValue<string>() is { Length: > 0 } value)
                slide["teleprompterText"] = value;
            var slideNote = slide["teleprompterText"]?.GetValue<string>() ?? properties["prompterText"]?.GetValue<string>();
            // Only non-empty notes are collected, so empty slides add no blank separators.
            if (!string.IsNullOrEmpty(slideNote)) slideNotes.Add(slideNote);
            // Element prompterText is not a supported V2 field; project notes are stored separately.
            properties.Remove("prompterText");
        }
        // Missing and JSON null both read as null here; notes "A" and "B" give "A\n\nB", none
        // gives an empty string, and an existing string is kept.
        if (project["teleprompterText"] is null) {
            project["teleprompterText"] = string.Join("\n\n", slideNotes);
        }
    }

    /// <summary>
    /// True only for a finite number above zero; dimension is zeroed first so it is defined when
    /// the property is missing.
    /// </summary>
    private static bool Dimension(JsonElement value, string name, out double dimension)
    {
        dimension = 0;
        return value.TryGetProperty(name, out var element) &&
            element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out dimension) &&
            double.IsFinite(dimension) && dimension > 0;
    }

    /// <summary>
    /// Absent passes; present must satisfy Dimension, so a width of -5 fails.
    /// </summary>
    private static bool OptionalDimension(JsonElement value, string name) =>
        !value.TryGetProperty(name, out _) || Dimension(value, name, out _);

    /// <summary>
    /// Null passes; otherwise x and y may be any finite number, width and height must be positive,
    /// and hideInFullscreen, if present, a boolean.
    /// </summary>
    private static bool Guide(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null) return true;
        var numeric = value.ValueKind == JsonValueKind.Object && GuideNumber(value, "x", false) &&
            GuideNumber(value, "y", false) && GuideNumber(value, "width", true) && GuideNumber(value, "height", true);
        return numeric && (!value.TryGetProperty("hideInFullscreen", out var guideHidden) ||
            guideHidden.ValueKind is JsonValueKind.True or JsonValueKind.False);
    }

    private static bool GuideNumber(JsonElement guide, string name, bool positive) =>
        guide.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number &&
        element.TryGetDouble(out var number) && double.IsFinite(number) && (!positive || number > 0);

    private static bool Teleprompter(JsonElement element) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String &&
        type.GetString() == "teleprompter";

    private static ProjectSyncGraphCanonicalizationException Unsupported() => new("format_unsupported");

    private static ProjectSyncGraphCanonicalizationException Invalid() => new("archive_invalid");
}
