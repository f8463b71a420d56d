/*
 * Decides whether a project JSON document and a presentation JSON document describe the same
 * logical content. Each root is read into private record projections: absent optional fields get
 * defaults, and any malformed field makes the read fail. The two projections are then compared
 * field by field. Slides, pinned elements and slide elements are matched pairwise by position.
 * Audio routing is compared by JSON deep equality, with a default configuration used where a side
 * has none. Top-level teleprompter text is checked separately and may fall back to text gathered
 * from slides and teleprompter elements of the project document.
 */
using System.Text;
using System.Text.Json;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services.ProjectSync.Exchange;

/// <summary>
/// Stateless static helper; its only shared data are read-only property-name lists and default
/// routing elements, built once when the class initializes.
/// </summary>
internal static class ProjectSyncLegacyV1Parity
{
    /// <summary>
    /// Used only when a manifest has no "baseSize", so an absent base size compares equal to an
    /// explicit 1920 by 1080.
    /// </summary>
    private const double DefaultBaseWidth = 1920d;
    private const double DefaultBaseHeight = 1080d;

    /// <summary>
    /// Returns true only when both roots parse and every compared field matches; any parse failure
    /// yields false rather than an exception.
    /// </summary>
    internal static bool HasLogicalParity(JsonElement project, JsonElement presentation)
    {
        if (
            !TryReadManifest(project, out var left)
            || !TryReadManifest(presentation, out var right)
        )
        {
            return false;
        }

        // Teleprompter text is compared only when at least one side has a non-null top-level
        // value, because HaveSameManifest does not look at it.
        if (left.TeleprompterText is not null || right.TeleprompterText is not null)
        {
            // A side without top-level text stands in the text rebuilt from the project's slides.
            // Example: the project has none, its slides yield "A" and "B", and the presentation
            // has "A\n\nB"; the two values are equal. GetProperty calls inside are sound because
            // TryReadManifest(project) already checked those arrays.
            var legacyTeleprompterText = ReadLegacyTeleprompterText(project);
            if ((left.TeleprompterText ?? legacyTeleprompterText) != (right.TeleprompterText ?? legacyTeleprompterText))
            {
                return false;
            }
        }

        // Field order in the projections decides nothing; HaveSameManifest compares them member by
        // member.
        return HaveSameManifest(left, right);
    }

    /// <summary>
    /// Fills projection only on success. Slides are read before pinned elements, and the first
    /// invalid entry aborts the whole read. A null or absent title becomes an empty string, so
    /// those two forms compare equal.
    /// </summary>
    private static bool TryReadManifest(JsonElement root, out ManifestProjection projection)
    {
        projection = null!;
        if (
            root.ValueKind != JsonValueKind.Object
            || !TryGetOptionalString(root, "title", out var title)
            || !TryReadTeleprompterText(root, out var teleprompterText)
            || !TryReadBaseSize(root, out var baseSize)
            || !TryReadSettings(root, out var settings)
            || !root.TryGetProperty("slides", out var slidesElement)
            || slidesElement.ValueKind != JsonValueKind.Array
        )
        {
            return false;
        }

        var slides = new List<SlideProjection>();
        foreach (var slide in slidesElement.EnumerateArray())
        {
            if (!TryReadSlide(slide, out var slideProjection))
            {
                return false;
            }
            slides.Add(slideProjection);
        }

        var pinned = new List<ElementProjection>();
        if (root.TryGetProperty("pinnedElements", out var pinnedElement))
        {
            if (pinnedElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }
            foreach (var element in pinnedElement.EnumerateArray())
            {
                if (!TryReadElement(element, out var elementProjection))
                {
                    return false;
                }
                pinned.Add(elementProjection);
            }
        }

        // audioRouting is kept as raw JSON of any kind; SameRouting substitutes the default bus
        // routing only when the property is absent.
        var routing = root.TryGetProperty("audioRouting", out var routingElement)
            ? routingElement
            : (JsonElement?)null;
        projection = new ManifestProjection(
            title ?? string.Empty,
            teleprompterText,
            baseSize,
            settings,
            slides,
            pinned,
            routing
        );
        return true;
    }

    /// <summary>
    /// Absent or JSON null yields true with null text. A string yields its value, but fails if it
    /// contains a NUL character. Any other kind fails.
    /// </summary>
    private static bool TryReadTeleprompterText(JsonElement root, out string? text)
    {
        text = null;
        return !root.TryGetProperty("teleprompterText", out var element)
            ? TryGetOptionalString(root, "teleprompterText", out text)
            : element.ValueKind == JsonValueKind.String
                ? TryGetOptionalString(root, "teleprompterText", out text)
                : element.ValueKind == JsonValueKind.Null;
    }

    /// <summary>
    /// Rebuilds teleprompter text in document order. For each slide it takes the slide text, or
    /// properties.prompterText when the slide has none, followed by that slide's teleprompter
    /// elements. Pinned elements come last. Empty pieces are skipped and the rest are joined by a
    /// blank line. Example: "Intro", an empty slide, then a pinned note "Bye" give "Intro\n\nBye".
    /// </summary>
    private static string ReadLegacyTeleprompterText(JsonElement root)
    {
        var fragments = new List<string>();
        foreach (var slide in root.GetProperty("slides").EnumerateArray())
        {
            // The return value is ignored; TryReadSlide has already validated these fields, so
            // only the out value matters here.
            TryGetOptionalString(slide, "teleprompterText", out var slideText);
            if (
                slideText is null
                && slide.TryGetProperty("properties", out var props)
                && TryGetOptionalString(props, "prompterText", out var mapped)
            )
            {
                slideText = mapped;
            }
            if (!string.IsNullOrEmpty(slideText))
            {
                fragments.Add(slideText);
            }
            AddLegacyElementTexts(slide.GetProperty("elements"), fragments);
        }

        if (root.TryGetProperty("pinnedElements", out var pinned))
        {
            AddLegacyElementTexts(pinned, fragments);
        }
        return string.Join("\n\n", fragments);
    }

    /// <summary>
    /// Only elements of type "teleprompter" whose properties object holds a non-null "text"
    /// contribute. Element types are known to be strings because TryReadElement required them.
    /// </summary>
    private static void AddLegacyElementTexts(JsonElement elements, List<string> fragments)
    {
        foreach (var element in elements.EnumerateArray())
        {
            if (
                element.GetProperty("type").GetString() != "teleprompter"
                || !element.TryGetProperty("properties", out var properties)
                || properties.ValueKind != JsonValueKind.Object
                || !properties.TryGetProperty("text", out var text)
                || text.ValueKind == JsonValueKind.Null
            )
            {
                continue;
            }

            // JsonElement.ToString returns the string itself for a string value and the raw JSON
            // text for other kinds, so a number 5 contributes "5".
            var fragment = text.ToString();
            if (!string.IsNullOrEmpty(fragment))
            {
                fragments.Add(fragment);
            }
        }
    }

    /// <summary>
    /// Starts from the default size so that an absent property succeeds. When the property is
    /// present, width and height must both be finite and strictly positive; zero, negative or
    /// non-numeric values fail.
    /// </summary>
    private static bool TryReadBaseSize(JsonElement root, out BaseSizeProjection baseSize)
    {
        baseSize = new BaseSizeProjection(DefaultBaseWidth, DefaultBaseHeight);
        if (!root.TryGetProperty("baseSize", out var element))
        {
            return true;
        }

        if (
            element.ValueKind != JsonValueKind.Object
            || !TryGetFiniteDouble(element, "width", out var width)
            || width <= 0
            || !TryGetFiniteDouble(element, "height", out var height)
            || height <= 0
        )
        {
            return false;
        }

        baseSize = new BaseSizeProjection(width, height);
        return true;
    }

    /// <summary>
    /// Starts from SettingsProjection.Default, so a document without "settings" equals one whose
    /// settings spell out every default. Because the string fields go through TryGetOptionalString,
    /// an explicit JSON null for any of them fails the read.
    /// </summary>
    private static bool TryReadSettings(JsonElement root, out SettingsProjection settings)
    {
        settings = SettingsProjection.Default;
        if (!root.TryGetProperty("settings", out var element))
        {
            return true;
        }

        if (
            element.ValueKind != JsonValueKind.Object
            || !TryGetOptionalString(element, "layoutMode", out var layoutMode)
            || !TryGetOptionalString(element, "speakerZonePosition", out var speakerPosition)
            || !TryGetOptionalString(element, "themeId", out var themeId)
            || !TryGetOptionalString(element, "defaultAnimationPreset", out var defaultAnimationPreset)
        )
        {
            return false;
        }

        // Unlike the string fields, speakerZoneWidthPct accepts an explicit null, which is treated
        // like absence. A present value must be a finite number.
        double? speakerWidth = null;
        if (
            element.TryGetProperty("speakerZoneWidthPct", out var widthElement)
            && widthElement.ValueKind != JsonValueKind.Null
        )
        {
            if (widthElement.ValueKind != JsonValueKind.Number || !widthElement.TryGetDouble(out var width) || !double.IsFinite(width))
            {
                return false;
            }
            speakerWidth = width;
        }

        // Defaults to true. If the property is present it must be a JSON boolean; null or a string
        // fails.
        var animationsEnabled = true;
        if (element.TryGetProperty("enableElementAnimations", out var animationsElement))
        {
            if (
                animationsElement.ValueKind != JsonValueKind.True
                && animationsElement.ValueKind != JsonValueKind.False
            )
            {
                return false;
            }
            animationsEnabled = animationsElement.GetBoolean();
        }

        // The delay must be an Int32 within 0 to 5000 inclusive. If the property is absent, the &&
        // short-circuits and 100 stays. A value such as 6000 or 12.5 fails the whole settings
        // read.
        var staggerMs = 100;
        if (
            element.TryGetProperty("elementAnimationDelay", out var staggerElement)
            && (staggerElement.ValueKind != JsonValueKind.Number || !staggerElement.TryGetInt32(out staggerMs) || staggerMs < 0 || staggerMs > 5000)
        )
        {
            return false;
        }

        // These fallbacks repeat the values in SettingsProjection.Default and must stay in step
        // with them, or absent and explicit defaults would stop comparing equal.
        settings = new SettingsProjection(
            layoutMode ?? "Slideshow",
            speakerPosition,
            speakerWidth,
            themeId ?? "quiet-white",
            animationsEnabled,
            staggerMs,
            defaultAnimationPreset ?? "fade"
        );
        return true;
    }

    /// <summary>
    /// The id must be a non-empty string and "elements" must be an array. The other fields are
    /// optional, but a present field of the wrong type fails.
    /// </summary>
    private static bool TryReadSlide(JsonElement slide, out SlideProjection projection)
    {
        projection = null!;
        if (
            !TryGetRequiredString(slide, "id", out var id)
            || !TryGetOptionalString(slide, "title", out var title)
            || !TryGetOptionalString(slide, "backgroundColor", out var backgroundColor)
            || !TryGetOptionalString(slide, "teleprompterText", out var prompterText)
            || !slide.TryGetProperty("elements", out var elementsElement)
            || elementsElement.ValueKind != JsonValueKind.Array
        )
        {
            return false;
        }

        // A default JsonElement has ValueKind Undefined. TryGetOptionalString accepts Undefined
        // and returns null, which lets a slide without "properties" pass the next checks.
        var properties = slide.TryGetProperty("properties", out var propertiesElement)
            ? propertiesElement
            : default;
        // backgroundColor and teleprompterText may also appear inside properties, as
        // backgroundColor and prompterText. When both places are set they must agree, so "#fff"
        // against "#000" fails. When only one is set, that value is used.
        if (
            properties.ValueKind is not JsonValueKind.Object and not JsonValueKind.Undefined
            || !TryGetOptionalString(properties, "backgroundColor", out var propertyBackground)
            || !TryGetOptionalString(properties, "prompterText", out var propertyPrompt)
            || (backgroundColor is not null && propertyBackground is not null && backgroundColor != propertyBackground)
            || (prompterText is not null && propertyPrompt is not null && prompterText != propertyPrompt)
        )
        {
            return false;
        }

        string? lockedGroupIds = null;
        if (
            properties.ValueKind == JsonValueKind.Object
            && properties.TryGetProperty("lockedGroupIds", out var locked)
        )
        {
            if (locked.ValueKind != JsonValueKind.Array)
            {
                return false;
            }
            // lockedGroupIds and animations are stored as raw JSON text. Parity for them is
            // textual, so different whitespace or key order makes the slides unequal.
            lockedGroupIds = locked.GetRawText();
        }

        string? animations = null;
        if (slide.TryGetProperty("animations", out var animationsElement))
        {
            if (animationsElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }
            animations = animationsElement.GetRawText();
        }

        string? backgroundResourcePath = null;
        // Only the resource's path is kept. The resource must be an object with a non-null string
        // path, otherwise the slide fails.
        if (slide.TryGetProperty("backgroundResource", out var backgroundResource))
        {
            if (
                backgroundResource.ValueKind != JsonValueKind.Object
                || !TryGetOptionalString(backgroundResource, "path", out backgroundResourcePath)
                || backgroundResourcePath is null
            )
            {
                return false;
            }
        }

        var elements = new List<ElementProjection>();
        foreach (var element in elementsElement.EnumerateArray())
        {
            if (!TryReadElement(element, out var elementProjection))
            {
                return false;
            }
            elements.Add(elementProjection);
        }

        // Top-level values win over the duplicates in properties; the earlier agreement check
        // means this only matters when one side is null.
        projection = new SlideProjection(
            id,
            title,
            backgroundColor ?? propertyBackground,
            prompterText ?? propertyPrompt,
            lockedGroupIds,
            animations,
            backgroundResourcePath,
            elements
        );
        return true;
    }

    /// <summary>
    /// Required fields are id, type, finite x, y and rotation, non-negative width and height, an
    /// Int32 zIndex, and a boolean isVisible. Optional fields get defaults: opacity 1, no layer
    /// hint, unlocked, no group.
    /// </summary>
    private static bool TryReadElement(JsonElement element, out ElementProjection projection)
    {
        projection = null!;
        if (
            !TryGetRequiredString(element, "id", out var id)
            || !TryGetRequiredString(element, "type", out var type)
            || !TryGetFiniteDouble(element, "x", out var x)
            || !TryGetFiniteDouble(element, "y", out var y)
            || !TryGetFiniteDouble(element, "width", out var width)
            || width < 0
            || !TryGetFiniteDouble(element, "height", out var height)
            || height < 0
            || !TryGetFiniteDouble(element, "rotation", out var rotation)
            || !element.TryGetProperty("zIndex", out var zIndexElement)
            || zIndexElement.ValueKind != JsonValueKind.Number
            || !zIndexElement.TryGetInt32(out var zIndex)
            || !element.TryGetProperty("isVisible", out var visibleElement)
            || visibleElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False
        )
        {
            return false;
        }

        // Opacity must be a finite number in 0 to 1 inclusive when present; 1.2 or a string fails
        // the element.
        var opacity = 1d;
        if (
            element.TryGetProperty("opacity", out var opacityElement)
            && (
                opacityElement.ValueKind != JsonValueKind.Number
                || !opacityElement.TryGetDouble(out opacity)
                || !double.IsFinite(opacity)
                || opacity < 0
                || opacity > 1
            )
        )
        {
            return false;
        }

        int? layerHint = null;
        var isLocked = false;
        string? groupId = null;
        var properties = element.TryGetProperty("properties", out var propertiesElement)
            ? propertiesElement
            : default;
        // A present properties value must be an object. layerHint may be null or an integer from 0
        // to 2. groupId may be null or a string without control characters. isLocked must be a
        // boolean when present.
        if (properties.ValueKind is not JsonValueKind.Undefined)
        {
            if (
                properties.ValueKind != JsonValueKind.Object
                || !TryGetOptionalInt32(properties, "layerHint", out layerHint)
                || layerHint is < 0 or > 2
                || !TryGetOptionalNullableString(properties, "groupId", out groupId)
            )
            {
                return false;
            }
            if (properties.TryGetProperty("isLocked", out var lockedElement))
            {
                if (
                    lockedElement.ValueKind != JsonValueKind.True
                    && lockedElement.ValueKind != JsonValueKind.False
                )
                {
                    return false;
                }
                isLocked = lockedElement.GetBoolean();
            }
        }

        // For text elements a malformed fontSlant rejects the whole element, whereas other
        // text-property problems only leave SupportedProperties null.
        if (
            type == "text"
            && properties.ValueKind == JsonValueKind.Object
            && properties.TryGetProperty("fontSlant", out _)
            && !TryGetTextSlant(properties, out _)
        )
        {
            return false;
        }

        var supportedProperties = type == "text"
            ? TryProjectTextProperties(properties)
            : null;
        // An explicit audioRouting inside properties is used as is. Otherwise routing is derived
        // from the legacy fields, so this element always carries some routing value.
        if (
            properties.ValueKind != JsonValueKind.Object
            || !properties.TryGetProperty("audioRouting", out var routing)
        )
        {
            if (!TryReadLegacySourceRouting(properties, type, out routing))
            {
                return false;
            }
        }

        projection = new ElementProjection(
            id,
            type,
            new CommonElementProjection(
                x,
                y,
                width,
                height,
                rotation,
                zIndex,
                opacity,
                visibleElement.GetBoolean(),
                layerHint,
                isLocked,
                groupId
            ),
            supportedProperties,
            routing
        );
        return true;
    }

    /// <summary>
    /// Builds a canonical JSON string of the recognised text properties. fontSlant comes first,
    /// then each listed name in list order, whatever the source order, which lets an ordinal string
    /// comparison act as equality. Unlisted properties are ignored. A listed property of the wrong
    /// kind makes the result null. Example: {"isItalic":true,"fontSize":24} gives fontSlant 1
    /// followed by fontSize 24.
    /// </summary>
    private static string? TryProjectTextProperties(JsonElement properties)
    {
        if (properties.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        if (!TryGetTextSlant(properties, out var slant))
        {
            return null;
        }

        var projected = new System.Text.Json.Nodes.JsonObject
        {
            ["fontSlant"] = slant,
        };
        foreach (var name in TextStringProperties)
        {
            if (!TryCopyString(properties, projected, name))
            {
                return null;
            }
        }
        foreach (var name in TextNumberProperties)
        {
            if (!TryCopyNumber(properties, projected, name))
            {
                return null;
            }
        }
        foreach (var name in TextIntegerProperties)
        {
            if (!TryCopyInteger(properties, projected, name))
            {
                return null;
            }
        }
        foreach (var name in TextBooleanProperties)
        {
            if (!TryCopyBoolean(properties, projected, name))
            {
                return null;
            }
        }
        return projected.ToJsonString();
    }

    /// <summary>
    /// An explicit fontSlant takes precedence and must be numerically 0, 1 or 2; 1.0 passes, while
    /// 1.5 or 3 fail. Without it, isItalic true maps to 1 and false to 0. When neither is present
    /// the slant is 0.
    /// </summary>
    private static bool TryGetTextSlant(JsonElement properties, out int slant)
    {
        slant = 0;
        if (properties.TryGetProperty("fontSlant", out var explicitSlant))
        {
            if (
                explicitSlant.ValueKind != JsonValueKind.Number
                || !explicitSlant.TryGetDouble(out var slantValue)
                || slantValue is not (0 or 1 or 2)
            )
            {
                return false;
            }
            slant = (int)slantValue;
            return true;
        }

        if (!properties.TryGetProperty("isItalic", out var italic))
        {
            return true;
        }
        if (italic.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
        {
            return false;
        }
        slant = italic.GetBoolean() ? 1 : 0;
        return true;
    }

    /// <summary>
    /// The four copy helpers share one rule. An absent property succeeds and copies nothing. A
    /// present property of the wrong kind, including JSON null, fails.
    /// </summary>
    private static bool TryCopyString(JsonElement source, System.Text.Json.Nodes.JsonObject target, string name)
    {
        if (!source.TryGetProperty(name, out var value))
        {
            return true;
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        target[name] = value.GetString();
        return true;
    }

    /// <summary>
    /// Non-finite numbers fail, and values are stored as doubles, so 24 and 24.0 project
    /// identically.
    /// </summary>
    private static bool TryCopyNumber(JsonElement source, System.Text.Json.Nodes.JsonObject target, string name)
    {
        if (!source.TryGetProperty(name, out var value))
        {
            return true;
        }
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number))
        {
            return false;
        }

        target[name] = number;
        return true;
    }

    /// <summary>
    /// TryGetInt32 fails for values that are fractional or outside the Int32 range.
    /// </summary>
    private static bool TryCopyInteger(JsonElement source, System.Text.Json.Nodes.JsonObject target, string name)
    {
        if (!source.TryGetProperty(name, out var value))
        {
            return true;
        }
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number))
        {
            return false;
        }

        target[name] = number;
        return true;
    }

    private static bool TryCopyBoolean(JsonElement source, System.Text.Json.Nodes.JsonObject target, string name)
    {
        if (!source.TryGetProperty(name, out var value))
        {
            return true;
        }
        if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
        {
            return false;
        }

        target[name] = value.GetBoolean();
        return true;
    }

    /// <summary>
    /// Manifest audio routing is compared against the default bus routing. Settings and base size
    /// use record value equality. Slides and pinned elements are compared strictly by position, so
    /// a reordering counts as a difference. Counts are checked first so the indexed loops stay in
    /// range.
    /// </summary>
    private static bool HaveSameManifest(ManifestProjection project, ManifestProjection presentation)
    {
        if (
            !SameRouting(project.AudioRouting, presentation.AudioRouting)
            || project.Title != presentation.Title
            || project.BaseSize != presentation.BaseSize
            || project.Settings != presentation.Settings
            || project.Slides.Count != presentation.Slides.Count
            || project.Pinned.Count != presentation.Pinned.Count
        )
        {
            return false;
        }

        for (var index = 0; index < project.Slides.Count; index++)
        {
            if (!HaveSameSlide(project.Slides[index], presentation.Slides[index]))
            {
                return false;
            }
        }
        for (var index = 0; index < project.Pinned.Count; index++)
        {
            if (!HaveSameElement(project.Pinned[index], presentation.Pinned[index]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Every string field uses ordinal equality, and null differs from an empty string. Elements
    /// are then compared in order.
    /// </summary>
    private static bool HaveSameSlide(SlideProjection project, SlideProjection presentation)
    {
        if (
            project.Id != presentation.Id
            || project.Title != presentation.Title
            || project.BackgroundColor != presentation.BackgroundColor
            || project.PrompterText != presentation.PrompterText
            || project.LockedGroupIds != presentation.LockedGroupIds
            || project.Animations != presentation.Animations
            || project.BackgroundResourcePath != presentation.BackgroundResourcePath
            || project.Elements.Count != presentation.Elements.Count
        )
        {
            return false;
        }
        for (var index = 0; index < project.Elements.Count; index++)
        {
            if (!HaveSameElement(project.Elements[index], presentation.Elements[index]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Common fields use struct equality with exact double comparison. Routing is compared with the
    /// source default.
    /// </summary>
    private static bool HaveSameElement(ElementProjection project, ElementProjection presentation)
    {
        if (
            project.Id != presentation.Id
            || project.Common != presentation.Common
            || project.SupportedProperties != presentation.SupportedProperties
            || !SameRouting(project.AudioRouting, presentation.AudioRouting, source: true)
        )
        {
            return false;
        }
        // SupportedProperties are already equal here. When they are null, the presentation may
        // carry "opaque_stub" in place of the project's type; for example, a project "image"
        // matches a presentation "opaque_stub". Projected text properties require the same type on
        // both sides.
        return project.SupportedProperties is null
            ? presentation.Type == project.Type || presentation.Type == "opaque_stub"
            : presentation.Type == project.Type;
    }

    /// <summary>
    /// Succeeds only for a non-empty string on an object. The trailing assignment is always true
    /// and writes value only after every earlier check has passed.
    /// </summary>
    private static bool TryGetRequiredString(
        JsonElement element,
        string propertyName,
        out string value
    )
    {
        value = string.Empty;
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.String
            && property.GetString() is { Length: > 0 } text
            && (value = text) is not null;
    }

    /// <summary>
    /// Succeeds with null for an Undefined element or an absent property. A present property must
    /// be a string without NUL characters, and explicit JSON null fails. Callers must pass an
    /// object or Undefined, since JsonElement.TryGetProperty throws for other kinds.
    /// </summary>
    private static bool TryGetOptionalString(
        JsonElement element,
        string propertyName,
        out string? value
    )
    {
        value = null;
        return element.ValueKind == JsonValueKind.Undefined
            || !element.TryGetProperty(propertyName, out var property)
            || property.ValueKind == JsonValueKind.String
            && property.GetString() is { } text
            && !text.Contains('\0')
            && (value = text) is not null;
    }

    /// <summary>
    /// Unlike TryGetOptionalString, explicit null is allowed here, and any control character
    /// rejects the string, not only NUL.
    /// </summary>
    private static bool TryGetOptionalNullableString(
        JsonElement element,
        string propertyName,
        out string? value
    )
    {
        value = null;
        return !element.TryGetProperty(propertyName, out var property)
            || property.ValueKind == JsonValueKind.Null
            || (
                property.ValueKind == JsonValueKind.String
                && property.GetString() is { } text
                && !text.Any(char.IsControl)
                && (value = text) is not null
            );
    }

    /// <summary>
    /// Absent or null yields null with success. A present number must fit Int32 exactly, and
    /// strings fail.
    /// </summary>
    private static bool TryGetOptionalInt32(
        JsonElement element,
        string propertyName,
        out int? value
    )
    {
        value = null;
        return !element.TryGetProperty(propertyName, out var property)
            || property.ValueKind == JsonValueKind.Null
            || property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var number) && (value = number) is not null;
    }

    /// <summary>
    /// The property is required: absence fails, as do NaN and infinities, and value stays 0 on
    /// failure.
    /// </summary>
    private static bool TryGetFiniteDouble(
        JsonElement element,
        string propertyName,
        out double value
    )
    {
        value = 0;
        return element.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetDouble(out value)
            && double.IsFinite(value);
    }

    /// <summary>
    /// An absent side is replaced by the serialized default, bus routing for manifests and source
    /// routing for elements. Absent routing on one side therefore matches an explicit default on
    /// the other. JsonElement.DeepEquals then compares structure rather than raw text.
    /// </summary>
    private static bool SameRouting(
        JsonElement? left,
        JsonElement? right,
        bool source = false
    )
    {
        var defaultRouting = source ? DefaultSourceRouting : DefaultBusRouting;
        return JsonElement.DeepEquals(
            left.GetValueOrDefault(defaultRouting),
            right.GetValueOrDefault(defaultRouting)
        );
    }

    /// <summary>
    /// Derives an element's routing from legacy fields. The track mask starts at 1, the first
    /// track. audioTrackMask takes precedence over audioTrackIndex. Monitoring defaults to Normal
    /// for audio, video and media types and to Muted for all others.
    /// </summary>
    private static bool TryReadLegacySourceRouting(
        JsonElement properties,
        string type,
        out JsonElement routing
    )
    {
        routing = default;
        byte mask = 1;
        var monitoring = type is "audio" or "video" or "media"
            ? AudioMonitoring.Normal
            : AudioMonitoring.Muted;
        if (properties.ValueKind == JsonValueKind.Object)
        {
            if (
                properties.TryGetProperty("audioTrackMask", out var maskElement)
                && maskElement.ValueKind == JsonValueKind.Number
                && maskElement.TryGetDouble(out var rawMask)
            )
            {
                // Only the low six bits are kept; for example, a mask of 71 becomes 71 & 63 = 7.
                mask = (byte)((byte)rawMask & 0x3f);
            }
            else if (
                properties.TryGetProperty("audioTrackIndex", out var indexElement)
                && indexElement.ValueKind == JsonValueKind.Number
                && indexElement.TryGetDouble(out var selectedIndex)
            )
            {
                // The index is truncated and clamped to 0 through 5, so 3 gives 8, 9 gives 32, -2
                // gives 1 and 2.7 gives 4.
                mask = (byte)(1 << Math.Clamp((int)selectedIndex, 0, 5));
            }

            // Enum.TryParse also accepts numeric strings, so "99" parses and is then rejected by
            // the IsDefined check. A name that does not parse leaves the default monitoring
            // without failing.
            if (
                properties.TryGetProperty("audioMonitoring", out var monitoringElement)
                && monitoringElement.ValueKind == JsonValueKind.String
                && Enum.TryParse<AudioMonitoring>(
                    monitoringElement.GetString(),
                    out var parsedMonitoring
                )
            )
            {
                if (!Enum.IsDefined(parsedMonitoring))
                {
                    return false;
                }
                monitoring = parsedMonitoring;
            }
        }

        // Serialized with the same options as DefaultSourceRouting, so DeepEquals compares like
        // with like.
        routing = JsonSerializer.SerializeToElement(
            AudioSourceRouting.FromLegacy(mask, monitoring).ToPropertyBag(),
            ProjectSerializer.CreateDefaultJsonOptions()
        );
        return true;
    }

    /// <summary>
    /// These four lists decide which text properties take part in parity and in what order they are
    /// written; a property listed in none of them is ignored.
    /// </summary>
    private static readonly string[] TextStringProperties =
    [
        "text",
        "fontFamily",
        "fontStyle",
        "color",
        "textAlign",
        "textTransform",
        "textDecoration",
    ];
    private static readonly string[] TextNumberProperties =
    [
        "fontSize",
        "autoFitMinScale",
        "fittedFontSize",
        "lineSpacing",
        "letterSpacing",
        "lineHeight",
        "lineHeightFactor",
        "insetX",
        "insetY",
    ];
    private static readonly string[] TextIntegerProperties =
    [
        "fontWeight",
        "colorR",
        "colorG",
        "colorB",
        "colorA",
        "autoFit",
        "listType",
        "hAlign",
        "vAlign",
    ];
    private static readonly string[] TextBooleanProperties =
    [
        "isUnderline",
        "isStrikethrough",
        "wrapEnabled",
        "acceptsReturn",
    ];

    /// <summary>
    /// Stands in for an absent manifest audioRouting in SameRouting.
    /// </summary>
    private static readonly JsonElement DefaultBusRouting = JsonSerializer.SerializeToElement(
        AudioRoutingConfiguration.CreateDefault(),
        ProjectSerializer.CreateDefaultJsonOptions()
    );
    /// <summary>
    /// Stands in for an absent element routing in SameRouting.
    /// </summary>
    private static readonly JsonElement DefaultSourceRouting = JsonSerializer.SerializeToElement(
        AudioSourceRouting.CreateDefault().ToPropertyBag(),
        ProjectSerializer.CreateDefaultJsonOptions()
    );

    /// <summary>
    /// TeleprompterText is carried only for HasLogicalParity; HaveSameManifest ignores it.
    /// </summary>
    private sealed record ManifestProjection(
        string Title,
        string? TeleprompterText,
        BaseSizeProjection BaseSize,
        SettingsProjection Settings,
        IReadOnlyList<SlideProjection> Slides,
        IReadOnlyList<ElementProjection> Pinned,
        JsonElement? AudioRouting
    );

    private readonly record struct BaseSizeProjection(double Width, double Height);

    private sealed record SettingsProjection(
        string LayoutMode,
        string? SpeakerPosition,
        double? SpeakerWidth,
        string ThemeId,
        bool AnimationsEnabled,
        int StaggerMs,
        string Preset
    )
    {
        /// <summary>
        /// Must match the fallbacks used in TryReadSettings so that defaulted and explicit settings
        /// compare equal.
        /// </summary>
        internal static SettingsProjection Default { get; } = new(
            "Slideshow",
            null,
            null,
            "quiet-white",
            true,
            100,
            "fade"
        );
    }

    private sealed record SlideProjection(
        string Id,
        string? Title,
        string? BackgroundColor,
        string? PrompterText,
        string? LockedGroupIds,
        string? Animations,
        string? BackgroundResourcePath,
        IReadOnlyList<ElementProjection> Elements
    );

    /// <summary>
    /// SupportedProperties is non-null only for text elements whose listed properties all had valid
    /// kinds.
    /// </summary>
    private sealed record ElementProjection(
        string Id,
        string Type,
        CommonElementProjection Common,
        string? SupportedProperties,
        JsonElement? AudioRouting
    );

    /// <summary>
    /// Struct equality over these members is what HaveSameElement uses; any exact difference, such
    /// as opacity 0.5 against 0.50001, breaks parity.
    /// </summary>
    private readonly record struct CommonElementProjection(
        double X,
        double Y,
        double Width,
        double Height,
        double Rotation,
        int ZIndex,
        double Opacity,
        bool IsVisible,
        int? LayerHint,
        bool IsLocked,
        string? GroupId
    );
}
