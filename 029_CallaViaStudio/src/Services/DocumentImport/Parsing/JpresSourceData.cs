/*
 * Keeps the original JPRES JSON next to the edited scene objects, so that details the editor does
 * not model can be written back on export. On import, CaptureOpaque and CaptureSlide take
 * snapshots of the source JSON. AttachElement and AttachScene then store that JSON on elements and
 * scenes, together with a baseline of their property values at that moment. On export, ReadScene,
 * ReadObject and ReadGroupPath read the stored data back. MergeObject and MergeGroup lay the
 * projected values over the retained originals, and HasChanged compares current values with the
 * baseline to decide which mapped fields were edited. An element with no baseline counts as
 * changed throughout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>Utility API for JPRES source data.</summary>
internal static class JpresSourceData
{
    /// <summary>
    /// These keys link import and export. ObjectKey holds the retained source object, GroupKey its
    /// owning group, BaselineKey the property snapshot that HasChanged compares against, and
    /// SceneKey the scene-level entry in extension data.
    /// </summary>
    internal const string ObjectKey = "jpresSourceObject";
    internal const string GroupKey = "jpresSourceGroupUid";
    internal const string BaselineKey = "jpresSourceBaseline";
    internal const string SceneKey = "jpresSource";

    /// <summary>Performs the CaptureOpaque operation.</summary>
    /// <param name="source">The source.</param>
    /// <param name="id">The id.</param>
    /// <param name="groupId">The group id.</param>
    /// <param name="locked">The locked.</param>
    /// <param name="visible">The visible.</param>
    /// <param name="fallbackZIndex">The fallback z index.</param>
    /// <returns>The resulting value.</returns>
    internal static SceneElementDto CaptureOpaque(
        JsonElement source,
        string id,
        string? groupId,
        bool locked,
        bool visible,
        int fallbackZIndex)
    {
        // JPRES coordinates are stored as normalized [0, 1] ratios of the canvas.
        // Scale them by the conventional 1920x1080 canvas so the element renders
        // in-bounds instead of collapsing to a zero-sized, invisible rectangle.
        const double CanvasWidth = 1920;
        const double CanvasHeight = 1080;
        // A value is used only when it is present, is a JSON number and is finite. A missing,
        // non-numeric, NaN or infinite value gives the fallback.
        double X(string name, double fallback = 0) =>
            source.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out var number) && double.IsFinite(number) ? number
            : fallback;

        // For example, X 0.25 and Width 0.5 become 480 and 960, a missing Opacity becomes 1, and a
        // ZIndex of 3.7 is truncated to 3. A null group id is stored as an empty string under both
        // group keys.
        return new()
        {
            Id = id,
            Type = "jpres.retained",
            X = X("X") * CanvasWidth,
            Y = X("Y") * CanvasHeight,
            Width = X("Width") * CanvasWidth,
            Height = X("Height") * CanvasHeight,
            ZIndex = (int)X("ZIndex", fallbackZIndex),
            Rotation = X("Rotation"),
            Opacity = X("Opacity", 1),
            IsVisible = visible,
            Properties = new Dictionary<string, object>
            {
                [ObjectKey] = source.Clone(),
                [GroupKey] = groupId ?? string.Empty,
                ["groupId"] = groupId ?? string.Empty,
                ["lock"] = locked
            }
        };
    }

    /// <summary>
    /// Records the order of every object Uid across all groups, and strips the object lists from
    /// the groups.
    /// </summary>
    internal static JsonElement CaptureSlide(JsonElement source)
    {
        // Reparsing the raw text gives a mutable copy, so the JsonElement passed in is never
        // altered.
        var slide = JsonNode.Parse(source.GetRawText())!.AsObject();
        var order = new JsonArray();
        if (slide["Groups"] is JsonArray groups)
            foreach (var group in groups.OfType<JsonObject>())
            {
                // Uids are appended group by group, in array order. Objects without a Uid and
                // groups whose Objects is not an array add nothing.
                if (group["Objects"] is JsonArray objects)
                    foreach (var slideObject in objects.OfType<JsonObject>())
                        if (slideObject["Uid"] is { } uid) order.Add(uid.DeepClone());
                // This runs for every group object, even when Objects was missing or was not an
                // array.
                group.Remove("Objects");
            }
        // The Uid list replaces the removed per-group Objects arrays as the record of object
        // order.
        slide["__callaviaObjectOrder"] = order;
        return JsonSerializer.SerializeToElement(slide);
    }
        
    /// <summary>Performs the AttachElement operation.</summary>
    /// <param name="element">The element.</param>
    /// <param name="properties">The properties.</param>
    internal static void AttachElement(SceneElement element, JsonElement properties)
    {
        // Properties without a retained source object leave the element untouched.
        if (!properties.TryGetProperty(ObjectKey, out var retained)) return;
        // Element-level exports overwrite property-level ones of the same name; HasChanged builds
        // its current view in the same order, so the two can be compared.
        var currentProperties = element.Properties.ExportProperties();
        foreach (var (key, value) in element.ExportProperties()) currentProperties[key] = value;
        // The baseline is serialized before the retained object and the baseline itself are added,
        // so it holds only the element's own values.
        var currentProperty = JsonSerializer.SerializeToElement(currentProperties);
        currentProperties[ObjectKey] = retained.Clone();
        currentProperties[BaselineKey] = currentProperty;
        if (properties.TryGetProperty(GroupKey, out var groupId))
            currentProperties[GroupKey] = groupId.GetString();
        // Each group path entry is read with GetString, so a JSON null entry is stored as null.
        if (properties.TryGetProperty("_groupPath", out var path))
            currentProperties["_groupPath"] = path.EnumerateArray().Select(item => item.GetString()).ToList();
        // Type and geometry are set to zero. Resource keys are listed both plainly and with the
        // BaselineKey prefix, so resource values copied into the baseline snapshot are marked the
        // same way as the live ones.
        element.RestoreCopiedSerializationData(new SceneElementDto
        {
            Id = element.Id, Type = string.Empty, X = 0, Y = 0, Width = 0, Height = 0, ZIndex = 0, Rotation = 0,
            Properties = currentProperties,
            ResourceKeys = [.. element.Properties.ResourcePropertyKeys,
                .. element.Properties.ResourcePropertyKeys.Select(key => BaselineKey + "." + key)]
        });
    }

    /// <summary>
    /// A null extension dictionary leaves the scene unchanged.
    /// </summary>
    internal static void AttachScene(Scene scene, IReadOnlyDictionary<string, JsonElement>? extensionData)
    {
        if (extensionData is null) return;
        // The clone detaches the values from the caller's JSON documents, and the ordinal comparer
        // keeps key matching exact.
        var data = extensionData.ToDictionary(item => item.Key, item => item.Value.Clone(),
            StringComparer.Ordinal);
        if (data.TryGetValue(SceneKey, out var sceneData))
        {
            var sceneObject = JsonNode.Parse(sceneData.GetRawText())!.AsObject();
            // An animation baseline from the current scene is embedded inside the JPRES scene
            // entry, so that later comparisons have a reference point.
            sceneObject["__callaviaAnimationBaseline"] = JpresRetainedAnimationProjection.CaptureBaseline(scene);
            data[SceneKey] = JsonSerializer.SerializeToElement(sceneObject);
        }
        // The DTO carries only element ids, and the map sends each id to itself, so every element
        // keeps its identity.
        scene.RestoreCopiedSerializationData(new SceneDto
        {
            Id = scene.Metadata.Id.ToString(),
            Title = scene.Metadata.Title,
            Properties = [],
            Speaker = scene.Metadata.Speaker,
            ExtensionData = data,
            Elements = [.. scene.Elements.Select(element => new SceneElementDto { Id = element.Id, Type = string.Empty, X = 0, Y = 0, Width = 0, Height = 0, ZIndex = 0, Rotation = 0 })]
        }, scene.Elements.ToDictionary(element => element.Id, element => element.Id, StringComparer.Ordinal));
    }

    /// <summary>
    /// Each call parses a fresh mutable copy of the scene entry, or returns null when the scene has
    /// none.
    /// </summary>
    internal static JsonObject? ReadScene(Scene scene)
    {
        var data = scene.ToDto().ExtensionData;
        return data is not null && data.TryGetValue(SceneKey, out var value)
            ? JsonNode.Parse(value.GetRawText())?.AsObject()
            : null;
    }

    internal static JsonObject? ReadObject(SceneElement source)
    {
        // Serializing to a node yields a new tree, so MergeObject can modify the result without
        // touching the preserved value.
        return source.PreservedProperties?.TryGetValue(ObjectKey, out var value) == true
            ? JsonSerializer.SerializeToNode(value)?.AsObject()
            : null;
    }

    internal static IReadOnlyList<string> ReadGroupPath(SceneElement source)
    {
        // A missing path, or one that is not an array, gives an empty list, and null entries are
        // dropped.
        return source.PreservedProperties?.TryGetValue("_groupPath", out var value) != true
            ? Array.Empty<string>()
            : JsonSerializer.SerializeToNode(value) is JsonArray array
                ? array.Select(item => item?.GetValue<string>()).OfType<string>().ToArray()
                : Array.Empty<string>();
    }

    /// <summary>
    /// When the retained object exists and has the same kind, the result is the retained object
    /// with the projected values laid over it; otherwise it is the projected object unchanged.
    /// </summary>
    internal static JsonObject MergeObject(JsonObject projected, SceneElement source)
    {
        var baseline = ReadObject(source);
        // An object with no retained original was added to the scene after import.
        // Changed or rewritten properties win over stored unknown JPRES data.
        if (baseline is null || Kind(baseline) != Kind(projected)) return projected;
        foreach (var (key, value) in projected)
        {
            // These keys map a JPRES property to the runtime property keys it is projected from.
            // Unlisted JPRES properties map to nothing.
            var keys = key switch
            {
                "Text" => new[]
                {
                    "text", "runs", "paragraphs", "listType", "paragraphListTypes", "paragraphListLevels",
                    "fontFamily", "fontSize", "fontWeight", "fontSlant", "isItalic", "isUnderline",
                    "isStrikethrough", "letterSpacing", "hAlign", "vAlign", "colorR", "colorG", "colorB",
                    "colorA", "insetX", "insetY", "insetOffsetX", "insetOffsetY", "lineHeightFactor",
                    "lineSpacing", "wrapEnabled", "naturalLineHeightMultiplier", "kerningMinimumSize",
                    "glyphAdvanceQuantum", "backgroundColorR", "backgroundColorG", "backgroundColorB",
                    "backgroundColorA"
                },
                "AutoPlay" => new[] { "autoplay" },
                "Repeat" => new[] { "loop" },
                "Scrollable" => ["scrollbarMode", "clipOverflow"],
                "ZoomFactor" => ["zoomFactor", "currentZoom"],
                "ViewportX" => ["offsetX"],
                "ViewportY" => ["offsetY"],
                "ShowControls" => ["showInteractiveControls", "imageMapShowControls"],
                "ShowUrl" => new[] { "showUrl" },
                "HideOverlay" => new[] { "hideOverlay" },
                "ShowName" => new[] { "showName" },
                "Name" => new[] { "sourceName" },
                _ => Array.Empty<string>()
            };
            // A mapped property keeps its retained value only when the baseline has it and none of
            // its runtime keys differ from the snapshot. For example, an AutoPlay whose runtime
            // "autoplay" matches the baseline keeps the original AutoPlay. Unmapped keys are
            // always overwritten.
            if (keys.Length == 0 || !baseline.ContainsKey(key) || HasChanged(source, keys))
            {
                if (key is "Params" or "Color1" or "Color2")
                {
                    // When both sides are objects, the result is a shallow merge: new entries
                    // replace old entries of the same name, and old entries with no new
                    // counterpart remain.
                    if (baseline[key] is JsonObject oldObject && value is JsonObject newObject)
                    {
                        // A shader's per-parameter editors describe the same
                        // retained object. Replace only those properties so
                        // unknown nested shader parameters survive a copy of
                        // the visible editable values.
                        var merged = (JsonObject)oldObject.DeepClone();
                        foreach (var (propertyName, propertyValue) in newObject)
                            merged[propertyName] = propertyValue?.DeepClone();
                        baseline[key] = merged;
                        continue;
                    }
                }
                // In every other case the retained value is replaced by a copy of the projected
                // one. When the projected value is null, the key is kept with a null value.
                baseline[key] = value?.DeepClone();
            }
        }
        return baseline;
    }

    /// <summary>
    /// Builds a map from group Uid to group object. Groups with a blank Uid are skipped.
    /// </summary>
    internal static IReadOnlyDictionary<string, JsonObject> IndexGroups(JsonObject? sceneData, IImportDiagnostics? log)
    {
        var result = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var duplicates = new HashSet<string>(StringComparer.Ordinal);
        // A missing scene, or Groups that is not an array, gives an empty map.
        if (sceneData?["Groups"] is not JsonArray groups) {
            return result;
        }
        foreach (var group in groups.OfType<JsonObject>())
        {
            var id = group["Uid"]?.GetValue<string>();
            // Once a Uid has been seen twice it stays excluded, so a third occurrence cannot bring
            // it back.
            if (string.IsNullOrWhiteSpace(id) || duplicates.Contains(id))
                continue;
            if (!result.TryAdd(id, group))
            {
                // Scene and shared group containers are different namespaces;
                // an id present in both may reference either one.  Avoid a
                // non-deterministic choice by refusing to guess.
                result.Remove(id);
                // The warning is logged at the second occurrence only, and neither copy remains in
                // the map.
                duplicates.Add(id);
                log?.LogWarning("JPRES: повторный идентификатор группы {0}; неизвестные параметры неоднозначных групп не смешиваются.", id);
            }
        }
        return result;
    }

    internal static IReadOnlyList<string> ReadGroupPath(
        IReadOnlyDictionary<string, JsonObject> sourceGroups, string? groupId, string? objectId)
    {
        // Any missing group, Structure or owner array gives an empty path, which means the root.
        if (groupId is null || objectId is null
            || !sourceGroups.TryGetValue(groupId, out var group)
            || group["Structure"] is not JsonObject structures
            || structures[objectId] is not JsonArray owners)
            return Array.Empty<string>();
        // The root is represented by an empty/missing _groupPath. Preserve the
        // complete ordered path so copying a nested group becomes self-contained.
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Every entry must be a non-blank string; otherwise the whole operation fails.
        foreach (var item in owners)
        {
            if (item is not JsonValue value || !value.TryGetValue<string>(out var ownerId)
                || string.IsNullOrWhiteSpace(ownerId))
                throw new NotSupportedException("JPRES: исходный путь группы содержит некорректный идентификатор; целевой файл не изменён.");
            // The limit is checked before each entry, duplicates included. Once 64 unique owners
            // are collected, any further entry throws.
            if (result.Count >= 64)
                throw new NotSupportedException("JPRES: исходный путь группы превышает предел 64 уровня; целевой файл не изменён.");
            // Repeats are dropped and first-seen order is kept, so ["a","b","a"] gives ["a","b"].
            if (seen.Add(ownerId)) result.Add(ownerId);
        }
        return result;
    }

    internal static JsonObject MergeGroup(JsonObject projected, IReadOnlyDictionary<string, JsonObject> sourceGroups, IEnumerable<string?> sourceGroupIds)
    {
        // Merging happens only when exactly one distinct non-null id remains. For example, [g1,
        // g1, null] merges with g1, while [g1, g2] returns the projected object unchanged.
        var ids = sourceGroupIds.OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
        if (ids.Length != 1 || !sourceGroups.TryGetValue(ids[0], out var original))
            return projected;
        var merged = (JsonObject)original.DeepClone();
        // Projected values overwrite the cloned original, except that an AllowChangeVisibility
        // already present in the original is kept.
        foreach (var (key, value) in projected)
            if (key != "AllowChangeVisibility" || !merged.ContainsKey(key))
                merged[key] = value?.DeepClone();
        return merged;
    }

    /// <summary>
    /// Returns true when any listed key now differs from the baseline snapshot taken in
    /// AttachElement.
    /// </summary>
    internal static bool HasChanged(SceneElement source, IReadOnlyList<string> keys)
    {
        // With no baseline object there is nothing to compare, so the element is treated as
        // changed.
        if (source.PreservedProperties?.TryGetValue(BaselineKey, out var value) != true
            || JsonSerializer.SerializeToNode(value) is not JsonObject baseline)
            return true;
        var current = source.Properties.ExportProperties();
        foreach (var (key, propertyValue) in source.ExportProperties()) current[key] = propertyValue;
        foreach (var key in keys)
        {
            // A key missing from both the baseline and the current values compares as null against
            // null, and counts as unchanged.
            baseline.TryGetPropertyValue(key, out var oldValue);
            var newValue = current.TryGetValue(key, out var runtime)
                ? JsonSerializer.SerializeToNode(runtime) : null;
            if (!JsonNode.DeepEquals(oldValue, newValue)) return true;
        }
        return false;
    }

    /// <summary>
    /// Reduces $type to a short kind. For example, "Ns.TextDTO, Asm" becomes "Text" and
    /// "Ns.Shape3DTO, Asm" becomes "Shape"; a missing $type gives null.
    /// </summary>
    private static string? Kind(JsonObject value) =>
        value["$type"]?.GetValue<string>().Split(',')[0].Split('.')[^1]
            .Replace("3DTO", string.Empty, StringComparison.Ordinal)
                .Replace("DTO", string.Empty, StringComparison.Ordinal);
}
