/*
 * Snapshots a scene's animations as a normalized JSON baseline and, on export, decides how the
 * source file's original animation actions are carried forward. CaptureBaseline serializes the
 * current animation entries, keyed by source object uids and relative orders, and IsUnchanged
 * compares that snapshot with the one stored in metadata under BaselineKey. Resolve then takes one
 * of two paths. When nothing changed, it re-emits the source action groups retargeted onto the
 * aliased output groups and objects. Otherwise it keeps the generated native actions and hands the
 * source actions to a guarded provenance merge. Shared helpers read action targets, type names and
 * string fields for both paths.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Output;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

internal static class JpresRetainedAnimationProjection
{
    /// <summary>
    /// Metadata key under which IsUnchanged looks up a previously captured baseline.
    /// </summary>
    internal const string BaselineKey = "__callaviaAnimationBaseline";
    internal const string ObjectOrderKey = "__callaviaObjectOrder";
    /// <summary>
    /// Together with DtoAssembly this forms an assembly-qualified "$type" value. ActionType strips
    /// both back off, so a rebuilt name still reads as the bare type, such as AnimationAction3DTO.
    /// </summary>
    private const string DtoPrefix = "Jalinga.Educulus.Core.PresentationModelDTO.";
    private const string DtoAssembly = ", Jalinga.Educulus.Core";
    /// <summary>
    /// Builds a comparison snapshot with one JSON object per semantic animation in ascending Order,
    /// plus whether the master store is empty. Ids, folder data and anchor bounds are removed so
    /// only behaviour is compared. Element ids are swapped for their source uids so the snapshot
    /// survives id remapping.
    /// </summary>
    internal static JsonObject CaptureBaseline(Scene scene)
    {
        var sourceIds = OriginalIds(scene);
        var elements = scene.Elements.ToDictionary(element => element.Id, StringComparer.Ordinal);
        var available = scene.AnimationStore.Entries.ToDictionary(entry => entry.Id, StringComparer.Ordinal);
        var semantic = scene.ToDto().Animations ?? [];
        var orders = semantic.ToDictionary(entry => entry.Id, entry => entry.Order, StringComparer.Ordinal);
        var entries = new JsonArray();
        foreach (var dto in semantic.OrderBy(entry => entry.Order))
        {
            var node = JsonSerializer.SerializeToNode(dto)!.AsObject();
            node.Remove("id");
            node.Remove("folderId");
            node.Remove("folderName");
            node.Remove("anchorBounds");
            // Timelines are dropped for entries the native writer can export, so those entries
            // compare on their remaining settings. Entries it cannot export keep their timelines
            // in the snapshot.
            if (available.TryGetValue(dto.Id, out var entry) &&
                elements.TryGetValue(dto.ElementId, out var element) && JpresAnimationWriter.CanExport(entry, element))
            {
                node.Remove("timelines");
            }
            // Elements without a recorded source uid keep their own id here.
            node["elementId"] = sourceIds.GetValueOrDefault(dto.ElementId, dto.ElementId);
            if (dto.ReferenceEntryId is { } reference)
                node["referenceEntryId"] = orders.TryGetValue(reference, out var order) ? "order:" + order : "missing:" + reference;
            entries.Add(node);
        }
        return new()
        {
            ["entries"] = entries,
            ["masterEmpty"] = scene.AnimationStore.Master.IsEmpty
        };
    }
    /// <summary>
    /// Returns true only when the stored baseline and a fresh capture are deep-equal after
    /// normalization. A missing baseline leaves null to compare against a non-null snapshot, which
    /// yields false.
    /// </summary>
    internal static bool IsUnchanged(Scene scene, JsonObject? metadata)
    {
        var current = CaptureBaseline(scene);
        var baseline = metadata?[BaselineKey] as JsonObject;
        var sourceIds = OriginalIds(scene).Values.ToHashSet(StringComparer.Ordinal);
        if (baseline is not null)
        {
            // Cloned so that pruning does not alter the caller's metadata.
            baseline = (JsonObject)baseline.DeepClone();
            if (baseline["entries"] is JsonArray entries)
                for (var index = entries.Count - 1; index >= 0; index--)
                {
                    var element = entries[index]?["elementId"]?.GetValue<string>();
                    if (element is not null && !sourceIds.Contains(element)) entries.RemoveAt(index);
                }
        }
        // Both sides are renumbered densely, so gaps left by pruned entries do not make equal
        // sequences differ. For example, stored orders 1,3 left after pruning order 2 become 1,2,
        // matching the current capture.
        NormalizeOrders(baseline);
        NormalizeOrders(current);
        return JsonNode.DeepEquals(baseline, current);
    }
    /// <summary>
    /// Produces the final animation array for export. Without a non-empty source Animations array,
    /// the generated array is returned untouched.
    /// </summary>
    internal static JsonArray Resolve(
        Scene scene, JsonObject? metadata, JsonArray generated, bool unchanged,
        IReadOnlyDictionary<string, List<string>> groupAliases,
        IReadOnlyDictionary<string, List<string>> objectAliases,
        IReadOnlyDictionary<string, JsonObject> outputGroups,
        IReadOnlyDictionary<JsonObject, IReadOnlyList<string>> entryIdsByAction,
        Func<string, string> allocate,
        IImportDiagnostics? log)
    {
        if (metadata?["Animations"] is not JsonArray source || source.Count <= 0) return generated;
        // Changed path: the generated native actions win. The loop below only warns about source
        // actions that will not survive and changes no collection.
        if (!unchanged)
        {
            // Collects source group uids and source object uids still referenced by scene
            // elements. An element with no recorded source object contributes its own id.
            var retainedGroups = scene.Elements.Select(element => element.PreservedProperties?.GetValueOrDefault("jpresSourceGroupUid") as string)
                .OfType<string>().ToHashSet(StringComparer.Ordinal);
            var retainedObjects = scene.Elements.Select(
                element => OriginalUid(element.PreservedProperties?.GetValueOrDefault("jpresSourceObject"))
                    ?? element.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var wrapper in source.OfType<JsonObject>())
                foreach (var action in wrapper["Actions"] is JsonArray items ? items.OfType<JsonObject>() : [])
                {
                    if (!TryReadTarget(action, log, out var group, out var item)) continue;
                    var groupCandidate = group is not null && groupAliases.ContainsKey(group);
                    var objectCandidate = item is not null && objectAliases.ContainsKey(item);
                    if (!groupCandidate && !objectCandidate)
                    {
                        log?.LogWarning("JPRES: исходная цель действия {0} удалена или не записана; действие пропущено.",
                            group ?? item);
                        continue;
                    }
                    // A known target whose element was removed, or an action of an unsupported
                    // shape, is reported as dropped.
                    if ((groupCandidate && !retainedGroups.Contains(group!)) ||
                        (objectCandidate && !retainedObjects.Contains(item!)) || !IsSupportedAction(action))
                    {
                        log?.LogWarning("JPRES: исходное действие {0} не представлено в изменённом нативном сценарии и пропущено; исходные данные остаются в проекте.",
                            Text(action, "Uid"));
                    }
                }
            // A structural edit must not discard supported native indirect
            // presentation semantics. Indirect source metadata remains
            // untouchable inside the guarded merge.
            var handoff = (JsonArray)generated.DeepClone();
            // Merge receives generated itself, so the clone taken just before lets a
            // NotSupportedException roll generated back to the pre-merge native actions.
            try
            {
                JpresAnimationSourceProvenance.Merge(scene, source, generated, groupAliases, objectAliases, outputGroups, entryIdsByAction, log);
            }
            catch (NotSupportedException)
            {
                log?.LogWarning("JPRES: дополнительные поля исходного сценария нельзя однозначно связать с изменёнными анимациями и они пропущены; нативные поддержанные эффекты сохранены.");
                generated.Clear();
                foreach (var node in handoff) generated.Add(node?.DeepClone());
            }
            return generated;
        }
        // Unchanged path: source actions are replayed instead. Each one is copied onto every alias
        // of its target and given a freshly allocated uid.
        var grouped = new JsonArray();
        // Holds the last Show or Hide mode emitted per output group alias. It is shared across all
        // source wrappers, so a repeat is caught even across group boundaries.
        var emittedVisible = new Dictionary<string, string?>(StringComparer.Ordinal);
        var objectVisible = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Maps each output object uid to its group's visibility, defaulting to visible when
        // IsVisible is absent. An object listed in several groups takes the value from the last
        // one enumerated.
        foreach (var output in outputGroups.Values)
        {
            if (output["Objects"] is JsonArray outputObjects)
                foreach (var outputObject in outputObjects.OfType<JsonObject>())
                    objectVisible[outputObject["Uid"]!.GetValue<string>()] = output["IsVisible"]?.GetValue<bool>() ?? true;
        }
        foreach (var wrapper in source.OfType<JsonObject>())
        {
            if (wrapper["Actions"] is not JsonArray actions)
                continue;
            var adapted = new JsonArray();
            foreach (var action in actions.OfType<JsonObject>())
            {
                if (!TryReadTarget(action, log, out var group, out var item))
                    continue;
                if ((group is null || !groupAliases.ContainsKey(group)) &&
                    (item is null || !objectAliases.ContainsKey(item)))
                {
                    log?.LogWarning("JPRES: исходная цель действия {0} удалена или не записана; действие пропущено.",
                        group ?? item);
                    continue;
                }
                if (!IsSupportedAction(action))
                {
                    log?.LogWarning("JPRES: неподдержанные тип, эффект или режим исходного действия {0} пропущены; исходные данные остаются в проекте.",
                        Text(action, "Uid"));
                    continue;
                }
                // TryReadTarget guarantees that exactly one of group and item is set, so this
                // branch follows whichever target the action names.
                if (group is not null && groupAliases.TryGetValue(group, out var aliases))
                {
                    foreach (var alias in aliases)
                    {
                        // A hidden alias gets no copy, while the other aliases of the same group
                        // still do.
                        if (outputGroups[alias]["IsVisible"]?.GetValue<bool>() == false)
                        {
                            log?.LogWarning("JPRES: исходное действие скрытой группы {0} пропущено, чтобы внешний проигрыватель не ожидал невидимую анимацию.", alias);
                            continue;
                        }
                        var mode = Text(action, "Mode");
                        // Only explicit Show and Hide modes are tracked; Highlight and a missing
                        // Mode neither check nor reset the last emitted mode. For example, Show,
                        // Show, Hide on one alias emits Show and then Hide.
                        if (mode is "Show" or "Hide")
                        {
                            if (emittedVisible.GetValueOrDefault(alias) == mode)
                            {
                                log?.LogWarning("JPRES: последовательный повтор {0} группы {1} пропущен, чтобы внешний проигрыватель завершил шаг.",
                                    mode, alias);
                                continue;
                            }
                            emittedVisible[alias] = mode;
                        }
                        var copy = CopyAction(action, allocate);
                        copy["SlideGroupUid"] = alias;
                        adapted.Add(copy);
                    }
                }
                else if (item is not null && objectAliases.TryGetValue(item, out var item_aliases))
                {
                    // An object duplicated into several outputs cannot be retargeted to a single
                    // uid, so the action is skipped rather than copied to all of them.
                    if (item_aliases.Count != 1)
                    {
                        log?.LogWarning("JPRES: исходное действие объекта {0} стало неоднозначным после копирования и пропущено.",
                            item);
                        continue;
                    }
                    // An object absent from every output group reads as false here and is treated
                    // as hidden.
                    if (!objectVisible.GetValueOrDefault(item_aliases[0]))
                    {
                        log?.LogWarning("JPRES: исходное действие скрытого объекта {0} пропущено, чтобы внешний проигрыватель завершил шаг.", item);
                        continue;
                    }
                    var copy = CopyAction(action, allocate);
                    copy["SlideObjectUid"] = item_aliases[0];
                    adapted.Add(copy);
                }
                else
                {
                    log?.LogWarning("JPRES: исходная цель действия {0} удалена или не записана; действие пропущено.",
                        group ?? item);
                }
            }
            // Wrappers left with no actions are omitted entirely.
            if (adapted.Count == 0) continue;
            // The wrapper keeps its other fields but is relabelled as the AnimationsGroup3DTO
            // type, with a new uid and the adapted actions.
            var rebuilt = (JsonObject)wrapper.DeepClone();
            rebuilt["$type"] = DtoPrefix + "AnimationsGroup3DTO" + DtoAssembly;
            rebuilt["Uid"] = allocate(Text(rebuilt, "Uid"));
            rebuilt["Actions"] = adapted;
            grouped.Add(rebuilt);
        }
        return grouped;
    }

    /// <summary>
    /// Reads the "Uid" string from a preserved source object in any of three shapes: a JsonElement
    /// object, a dictionary or a JsonObject. Any other value, or a missing Uid, gives null.
    /// </summary>
    internal static string OriginalUid(object? value) => value switch
    {
        JsonElement element when element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty("Uid", out var uid) && uid.ValueKind == JsonValueKind.String => uid.GetString(),
        IReadOnlyDictionary<string, object?> dictionary => dictionary.GetValueOrDefault("Uid") as string,
        JsonObject node => node["Uid"]?.GetValue<string>(),
        _ => null
    };
    /// <summary>
    /// Maps scene element ids to source uids, falling back to the element id itself. Retained
    /// placeholder DTOs of type "jpres.retained" from the scene projection are added afterwards and
    /// override entries with the same id.
    /// </summary>
    private static Dictionary<string, string> OriginalIds(Scene scene)
    {
        var result = scene.Elements.ToDictionary(
            element => element.Id,
            element => OriginalUid(element.PreservedProperties?.GetValueOrDefault("jpresSourceObject")) ?? element.Id,
            StringComparer.Ordinal);
        foreach (var dto in scene.ToDto().Elements.Where(element => element.Type == "jpres.retained"))
            result[dto.Id] = OriginalUid(dto.Properties.GetValueOrDefault("jpresSourceObject")) ?? dto.Id;
        return result;
    }
    /// <summary>
    /// Copies a supported action and converts both the older and the 3DTO type names to the
    /// matching 3DTO name. It gets a new uid by passing the old one to allocate. Any other type
    /// throws NotSupportedException.
    /// </summary>
    private static JsonObject CopyAction(JsonObject source, Func<string, string> allocate)
    {
        var type = ActionType(source);
        if (type is not ("PlayAnimationActionDTO" or "PlayAnimationAction3DTO") &&
            type is not ("AnimationActionDTO" or "AnimationAction3DTO"))
        {
            throw new NotSupportedException("JPRES: неизвестный тип исходного действия нельзя активировать при экспорте; исходные данные сохранены в проекте.");
        }
        var adapted = (JsonObject)source.DeepClone();
        adapted["$type"] = DtoPrefix + (type is "PlayAnimationActionDTO" or "PlayAnimationAction3DTO"
            ? "PlayAnimationAction3DTO" : "AnimationAction3DTO") + DtoAssembly;
        adapted["Uid"] = allocate(Text(adapted, "Uid"));
        return adapted;
    }
    private static bool IsSupportedAction(JsonObject action)
    {
        var type = ActionType(action);
        // If any of these fields is present with a non-string value, the action is unsupported
        // before its type is even checked.
        if (new[] { "Uid", "Name", "Mode", "Animation", "EasingFunction" }.Any(key => action[key] is not null && Text(action, key) is null))
            return false;
        // Play actions are accepted without checking mode or effect.
        if (type is "PlayAnimationActionDTO" or "PlayAnimationAction3DTO")
            return true;
        if (type is "AnimationActionDTO" or "AnimationAction3DTO")
        {
            // An absent Mode counts as Show, and an absent Animation counts as None.
            var mode = Text(action, "Mode") ?? "Show";
            if (mode is not ("Show" or "Hide" or "Highlight")) return false;
            var effect = Text(action, "Animation") ?? "None";
            return effect is "None" or "Fade" or "Zoom" or "AppearanceLeftToRight" or "FadeAndMove";
        }
        return false;
    }
    /// <summary>
    /// For example, "X.Y.AnimationAction3DTO, Asm" is cut to "X.Y.AnimationAction3DTO" and yields
    /// "AnimationAction3DTO". A missing or non-string $type gives null.
    /// </summary>
    private static string? ActionType(JsonObject action)
        => Text(action, "$type")?.Split(',')[0].Split('.').Last();
    /// <summary>
    /// Yields a value only for a JSON string. Numbers, booleans, objects, arrays and absent keys
    /// all give null.
    /// </summary>
    internal static string? Text(JsonObject node, string key)
        => (node[key] as JsonValue)?.TryGetValue<string>(out var value) == true ? value : null;
    /// <summary>
    /// Strict target reader: throws NotSupportedException unless exactly one of SlideGroupUid and
    /// SlideObjectUid holds non-blank text and neither key holds a non-string value. Blank strings
    /// count as absent, so a blank group paired with a real object is accepted as an object target.
    /// </summary>
    internal static (string? Group, string? Item) ReadTarget(JsonObject action)
    {
        string? group = Text(action, "SlideGroupUid"), item = Text(action, "SlideObjectUid");
        if (string.IsNullOrWhiteSpace(group)) group = null;
        if (string.IsNullOrWhiteSpace(item)) item = null;
        if (group is null == (item is null) || (action["SlideGroupUid"] is not null && Text(action, "SlideGroupUid") is null) ||
            (action["SlideObjectUid"] is not null && Text(action, "SlideObjectUid") is null))
        {
            throw new NotSupportedException("JPRES: исходное действие не имеет единственной однозначной цели; целевой файл не изменён.");
        }
        return (group, item);
    }
    /// <summary>
    /// Applies the same acceptance rule as ReadTarget, but logs a warning and returns false instead
    /// of throwing. Blank outputs are normalized to null.
    /// </summary>
    private static bool TryReadTarget(JsonObject action, IImportDiagnostics? log,
        out string? group, out string? item)
    {
        group = Text(action, "SlideGroupUid");
        item = Text(action, "SlideObjectUid");
        if (string.IsNullOrWhiteSpace(group)) group = null;
        if (string.IsNullOrWhiteSpace(item)) item = null;
        if (group is null != (item is null) && (action["SlideGroupUid"] is null || Text(action, "SlideGroupUid") is not null) &&
            (action["SlideObjectUid"] is null || Text(action, "SlideObjectUid") is not null))
            return true;
        log?.LogWarning("JPRES: исходное действие {0} не имеет единственной однозначной цели и пропущено; объекты сохранены.",
            Text(action, "Uid"));
        return false;
    }
    /// <summary>
    /// Renumbers entry orders to 1, 2, 3 and onward by first appearance, giving equal orders the
    /// same number. For example, 2, 5, 5, 9 becomes 1, 2, 2, 3. Trigger and "order:" references
    /// follow the same mapping and become -1 when they point at an order no entry has.
    /// </summary>
    private static void NormalizeOrders(JsonObject? baseline)
    {
        if (baseline is null || baseline["entries"] is not JsonArray entries) return;
        var values = new Dictionary<int, int>();
        foreach (var entry in entries.OfType<JsonObject>()) values.TryAdd(entry["order"]!.GetValue<int>(), values.Count + 1);
        foreach (var entry in entries.OfType<JsonObject>())
        {
            entry["order"] = values[entry["order"]!.GetValue<int>()];
            if (entry["triggerRefOrder"] is { } trigger) entry["triggerRefOrder"] = values.GetValueOrDefault(trigger.GetValue<int>(), -1);
            var reference = entry["referenceEntryId"]?.GetValue<string>();
            // NumberStyles.None accepts only plain digits, so a signed or spaced suffix is left as
            // written.
            if (reference?.StartsWith("order:", StringComparison.Ordinal) == true && int.TryParse(reference.AsSpan(6), NumberStyles.None, CultureInfo.InvariantCulture, out var order))
                entry["referenceEntryId"] = "order:" + values.GetValueOrDefault(order, -1);
        }
    }
}
