/*
 * Replays JPRES source-only metadata onto a regenerated list of action steps: names, easing, and
 * any extra fields the native model does not hold. Merge reads the provenance each scene animation
 * carries, checks it against the source steps, and maps each animation id to a source (step,
 * action) position. While walking the generated steps, it resolves each generated action's ids
 * through entryIdsByAction and checks targets through TargetMatches and the alias maps. Fields are
 * copied only where a single owner can be proven; otherwise agreed names are kept or a warning is
 * logged. Provenance that does not hold up, and foreign extras whose owner is unclear, end the
 * merge with NotSupportedException.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Privately characterises the synchronized JPRES animation origin and reconciles source-only
/// metadata with the native projection. A source group/object target belongs to its
/// durable output object; each retained animation carries the source provenance of its output
/// action, and animations without provenance remain explicit native retains.
/// </summary>
internal static class JpresAnimationSourceProvenance
{
    /// <summary>
    /// Name of the animation extension-data property holding provenance: an object with integer
    /// "step" and "action" indices, plus "element", "stepUid", "actionUid" and "type" strings.
    /// </summary>
    internal const string Key = "jpresSourceAction";

    /// <summary>
    /// Atomically reconciles an importer-private provenance shape. Sidecar metadata is keyed by
    /// the output action, never by a scene path or by the paired generated animation id.
    /// </summary>
    internal static void Merge(Scene scene, JsonArray source, JsonArray generated,
        IReadOnlyDictionary<string, List<string>> groupAliases,
        IReadOnlyDictionary<string, List<string>> objectAliases,
        IReadOnlyDictionary<string, JsonObject> outputGroups,
        IReadOnlyDictionary<JsonObject, IReadOnlyList<string>> entryIdsByAction,
        IImportDiagnostics? log)
    {
        // When no source step or action has a Name, EasingFunction or foreign field, there is
        // nothing to replay, so the method returns before reading the scene at all.
        var sourceActions = source.OfType<JsonObject>().ToArray();
        if (!sourceActions.Any(step =>
                Unrepresented(step, true).Any() ||
                step["Actions"] is JsonArray actions && actions.OfType<JsonObject>().Any(action =>
                    Unrepresented(action, false).Any())))
            return;
        // ToDictionary throws on duplicate element ids, so the scene must hold unique ids.
        var elements = scene.Elements.ToDictionary(
            element => element.Id, System.StringComparer.Ordinal);
        // A scene with no animations yields an empty list; every source extra then falls through
        // to the final warning sweep.
        var dtos = scene.ToDto().Animations ?? [];
        var origins = new Dictionary<string, SourceAction>(System.StringComparer.Ordinal);
        // Native direct actions remain retained and unattributed. They own no generated
        // target/tolerance markers; foreign extra action fields on them block the replay.
        var retained = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var entry in dtos)
        {
            // Entries whose element is not in the scene are neither retained nor attributed, so
            // their ids match neither set later.
            if (!elements.TryGetValue(entry.ElementId, out var element))
                continue;
            // An entry without provenance counts as a native retain. Any generated action that
            // includes it cannot receive single-owner extras.
            if (entry.ExtensionData is null ||
                !entry.ExtensionData.TryGetValue(Key, out var value))
            {
                retained.Add(entry.Id);
                continue;
            }

            // Every check must pass, or the merge is rejected. For example, step 1 and action 0
            // require source[1] to be an object whose Actions array has an object at index 0, with
            // matching UIDs and $type.
            if (value.ValueKind != JsonValueKind.Object ||
                !value.TryGetProperty("step", out var step) ||
                step.ValueKind != JsonValueKind.Number ||
                !step.TryGetInt32(out var stepIndex) ||
                !value.TryGetProperty("action", out var action) ||
                action.ValueKind != JsonValueKind.Number ||
                !action.TryGetInt32(out var actionIndex) ||
                stepIndex < 0 || stepIndex >= source.Count ||
                source[stepIndex] is not JsonObject sourceStep ||
                sourceStep["Actions"] is not JsonArray sourceActionsArray ||
                actionIndex < 0 || actionIndex >= sourceActionsArray.Count ||
                sourceActionsArray[actionIndex] is not JsonObject sourceAction ||
                !value.TryGetProperty("element", out var provenanceElement) ||
                provenanceElement.ValueKind != JsonValueKind.String ||
                !MatchesUid(value, "stepUid", sourceStep) ||
                !MatchesUid(value, "actionUid", sourceAction) ||
                !value.TryGetProperty("type", out var type) ||
                type.ValueKind != JsonValueKind.String ||
                type.GetString() != JpresRetainedAnimationProjection.Text(sourceAction, "$type"))
            {
                throw InvalidOrigin();
            }

            // The provenance element is the original source object UID, falling back to the
            // element id when the element carries none.
            var provenanceUid = JpresRetainedAnimationProjection.OriginalUid(
                element.PreservedProperties?.GetValueOrDefault("jpresSourceObject"))
                ?? element.Id;
            if (provenanceElement.GetString() != provenanceUid)
                throw InvalidOrigin();
            // The source action's own target must agree with the animation's element: its object
            // UID with the provenance UID, and its group UID with the element's preserved group
            // UID.
            var (sourceGroup, sourceObject) =
                JpresRetainedAnimationProjection.ReadTarget(sourceAction);
            if (sourceObject is not null && sourceObject != provenanceUid ||
                sourceGroup is not null &&
                element.PreservedProperties?.GetValueOrDefault("jpresSourceGroupUid") as string
                    != sourceGroup)
                throw InvalidOrigin();
            // Dictionary.Add throws on a duplicate animation id, so each id has at most one
            // origin.
            origins.Add(entry.Id, new SourceAction(stepIndex, actionIndex));
        }

        // Only origins whose element is visible count as contributions. The final sweep uses this
        // set to decide whether an unreplayed extra is an error or just a warning.
        var contributions = new HashSet<SourceAction>(dtos
            .Where(entry => elements.TryGetValue(entry.ElementId, out var element) &&
                element.IsVisible && origins.ContainsKey(entry.Id))
            .Select(entry => origins[entry.Id]));
        var contributingSteps = new HashSet<int>(contributions.Select(origin => origin.Step));
        // Computed once, before the generated actions are walked, so retained entries can be
        // tested against it per action.
        var foreignTargets = ForeignTargets(source, groupAliases, objectAliases, outputGroups);

        // Maps each source step index to the generated steps that received any of its actions.
        // actionOwners is the reverse, keyed by node identity because distinct JsonObjects may
        // compare equal.
        var groups = new Dictionary<int, HashSet<JsonObject>>();
        var actionOwners = new Dictionary<JsonObject, HashSet<int>>(ReferenceEqualityComparer.Instance);
        var replayed = new HashSet<SourceAction>();
        foreach (var generatedAction in generated.OfType<JsonObject>())
        {
            var owners = new HashSet<int>();
            actionOwners.Add(generatedAction, owners);
            foreach (var action in (generatedAction["Actions"] as JsonArray)
                         ?.OfType<JsonObject>() ?? [])
            {
                // Every generated action must be known to the caller's id map; otherwise its
                // origin cannot be established.
                if (!entryIdsByAction.TryGetValue(action, out var ids))
                    throw InvalidOrigin();
                // Distinct collapses several animation ids that came from the same source action
                // into one owner.
                var actionOrigins = ids.Where(origins.ContainsKey)
                    .Select(id => origins[id]).Distinct().ToArray();
                var contributors = actionOrigins.Select(owner =>
                    source[owner.Step]["Actions"]![owner.Action]!.AsObject()).ToArray();
                foreach (var owner in actionOrigins)
                {
                    // Target identity is validated before replay.
                    ValidateTarget(source[owner.Step]["Actions"]![owner.Action]!.AsObject(),
                        action, groupAliases, objectAliases, outputGroups);
                    replayed.Add(owner);
                    owners.Add(owner.Step);
                    if (!groups.TryGetValue(owner.Step, out var generatedActions))
                        groups.Add(owner.Step,
                            generatedActions = new HashSet<JsonObject>(
                                ReferenceEqualityComparer.Instance));
                    generatedActions.Add(generatedAction);
                }
                // A retained native entry in the same generated action means some content has no
                // source owner.
                var hasRetainedEntry = ids.Any(retained.Contains);
                if (actionOrigins.Length > 1 || hasRetainedEntry)
                {
                    // Several contributors, or a retained native entry beside them, leave source
                    // extras without a single owner. Names and easing with one identical value
                    // remain common metadata.
                    if (contributors.Any(entry => Foreign(entry, false).Any()))
                        throw Ambiguous();
                }
                // The action's target is tested against foreignTargets as a (is-object, id) pair.
                // If a retained entry sits on such a target, the rejection is Ambiguous.
                var (actionGroup, actionObject) = JpresRetainedAnimationProjection.ReadTarget(action);
                if (hasRetainedEntry)
                {
                    // A retained entry on a target of a foreign source extra has no recoverable owner.
                    if (foreignTargets.Contains((actionObject is not null, actionGroup ?? actionObject!)))
                        throw Ambiguous();
                }

                // With exactly one origin and no retained entry, every unrepresented field of that
                // source action is cloned onto the generated action. Two origins fall back to
                // copying only Name and EasingFunction values they share.
                if (actionOrigins.Length == 1 && !hasRetainedEntry)
                    Copy(Unrepresented(contributors[0], false), action);
                else if (actionOrigins.Length != 0)
                    CopyCommonNames(contributors, action, false, log);
            }
        }

        // Step-level fields are handled after all actions, once ownership across generated steps
        // is known.
        foreach (var (stepIndex, owners) in groups)
        {
            var sourceStep = source[stepIndex].AsObject();
            if (!Unrepresented(sourceStep, true).Any())
                continue;
            // A one-to-one match is required: a single generated step holds this source step's
            // actions and holds no other source step's. Example: source step 2 split across two
            // generated steps has owners.Count 2, so no copy happens.
            if (owners.Count == 1 && actionOwners[owners.Single()].Count == 1)
                Copy(Unrepresented(sourceStep, true), owners.Single());
            else if (Unrepresented(sourceStep, true).Any(field => Foreign(sourceStep, true).Contains(field)))
                throw Ambiguous();
            else
                log?.LogWarning("JPRES: название исходного шага {0} неоднозначно после изменения границ кликов; использовано нативное название.",
                    JpresRetainedAnimationProjection.Text(sourceStep, "Uid")!);
        }

        // Final sweep: source steps and actions whose extras were never placed, because their
        // output was removed or never recorded.
        for (var stepIndex = 0; stepIndex < source.Count; stepIndex++)
        {
            if (source[stepIndex] is not JsonObject sourceStep)
                continue;
            if (!groups.ContainsKey(stepIndex) && Unrepresented(sourceStep, true).Any())
            {
                // A step that still contributes visible output but lost its foreign fields is
                // rejected. Otherwise only a warning is logged.
                if (Unrepresented(sourceStep, true).Any(field => Foreign(sourceStep, true).Contains(field)) &&
                    contributingSteps.Contains(stepIndex))
                    throw Ambiguous();
                log?.LogWarning("JPRES: дополнительные поля удалённого или незаписанного исходного шага {0} не перенесены.",
                    JpresRetainedAnimationProjection.Text(sourceStep, "Uid")!);
            }
            if (sourceStep["Actions"] is not JsonArray stepActions)
                continue;
            for (var actionIndex = 0; actionIndex < stepActions.Count; actionIndex++)
            {
                if (stepActions[actionIndex] is not JsonObject sourceAction ||
                    !Unrepresented(sourceAction, false).Any())
                    continue;
                var origin = new SourceAction(stepIndex, actionIndex);
                // Actions already replayed in the generated pass were handled there.
                if (replayed.Contains(origin))
                    continue;
                // Same rule as for steps: foreign fields of a still-contributing action must not
                // be silently dropped.
                if (Unrepresented(sourceAction, false).Any(
                        field => Foreign(sourceAction, false).Contains(field)) && contributions.Contains(origin))
                    throw Ambiguous();
                log?.LogWarning("JPRES: дополнительные поля удалённого или незаписанного исходного действия {0} не перенесены.",
                    JpresRetainedAnimationProjection.Text(sourceAction, "Uid")!);
            }
        }
    }

    /// <summary>
    /// Wraps TargetMatches so that a target mismatch is reported as a broken origin.
    /// </summary>
    private static void ValidateTarget(
        JsonObject source, JsonObject output,
        IReadOnlyDictionary<string, List<string>> groups,
        IReadOnlyDictionary<string, List<string>> objects,
        IReadOnlyDictionary<string, JsonObject> outputGroups)
    {
        if (!TargetMatches(source, output, groups, objects, outputGroups))
            throw InvalidOrigin();
    }

    private static bool TargetMatches(JsonObject source, JsonObject output,
        IReadOnlyDictionary<string, List<string>> groups,
        IReadOnlyDictionary<string, List<string>> objects,
        IReadOnlyDictionary<string, JsonObject> outputGroups)
    {
        var (sourceGroup, sourceObject) = JpresRetainedAnimationProjection.ReadTarget(source);
        var (outputGroup, outputObject) = JpresRetainedAnimationProjection.ReadTarget(output);
        // A source group resolves through its group aliases. A generated object target is accepted
        // when some aliased output group lists it as a member. Note that outputGroups[id] throws
        // if an alias names an unknown group.
        if (sourceGroup is not null && groups.TryGetValue(sourceGroup, out var groupOwners))
            return outputGroup is not null
                ? groupOwners.Contains(outputGroup, System.StringComparer.Ordinal)
                : groupOwners.Any(id => ContainsObject(outputGroups[id], outputObject!));
        // Reached when there is no source group or it has no alias entry. A generated group target
        // is accepted when it contains one of the object's aliases.
        if (sourceObject is not null && objects.TryGetValue(sourceObject, out var objectOwners))
            return outputObject is not null
                ? objectOwners.Contains(outputObject, System.StringComparer.Ordinal)
                : objectOwners.Any(id => ContainsObject(outputGroups[outputGroup!], id));
        // A source target with no alias entry never matches, which makes ValidateTarget throw.
        return false;
    }

    /// <summary>
    /// Collects every output target touched by a source action that has foreign fields, either on
    /// itself or on its step. Each target is a pair of an object flag and an id.
    /// </summary>
    private static HashSet<(bool Object, string Id)> ForeignTargets(
        JsonArray source,
        IReadOnlyDictionary<string, List<string>> groups,
        IReadOnlyDictionary<string, List<string>> objects,
        IReadOnlyDictionary<string, JsonObject> outputGroups)
    {
        var result = new HashSet<(bool Object, string Id)>();
        var expandedGroups = new HashSet<string>(System.StringComparer.Ordinal);
        // Reverse index from member object UID to its output group. If an object appears in
        // several groups, the last group enumerated wins.
        var owningGroups = new Dictionary<string, string>(System.StringComparer.Ordinal);
        foreach (var (group, node) in outputGroups)
        {
            if (node["Objects"] is not JsonArray members) continue;
            foreach (var member in members.OfType<JsonObject>())
                owningGroups[member["Uid"]!.GetValue<string>()] = group;
        }
        foreach (var step in source.OfType<JsonObject>())
        {
            if (step["Actions"] is not JsonArray actions)
                continue;
            foreach (var action in actions.OfType<JsonObject>())
            {
                // Actions without foreign fields, in steps without them, add no targets.
                if (!Foreign(action, false).Any() && !Foreign(step, true).Any())
                    continue;
                var (sourceGroup, sourceObject) =
                    JpresRetainedAnimationProjection.ReadTarget(action);
                if (sourceGroup is not null && groups.TryGetValue(sourceGroup, out var groupOutputs))
                    foreach (var group in groupOutputs)
                    {
                        result.Add((false, group));
                        // Each group's members are added once, even if many actions alias the same
                        // group.
                        if (!expandedGroups.Add(group)) continue;
                        if (outputGroups[group]["Objects"] is not JsonArray members) continue;
                        foreach (var member in members.OfType<JsonObject>())
                            result.Add((true, member["Uid"]!.GetValue<string>()));
                    }
                if (sourceObject is not null && objects.TryGetValue(sourceObject, out var objectOutputs))
                    foreach (var id in objectOutputs)
                    {
                        result.Add((true, id));
                        // An aliased object also marks its enclosing group. The indexer throws
                        // when the object is not a member of any output group.
                        result.Add((false, owningGroups[id]));
                    }
            }
        }
        return result;
    }

    /// <summary>
    /// A group without an Objects array contains nothing. Members lacking a Uid never match.
    /// </summary>
    private static bool ContainsObject(JsonObject group, string id) =>
        group["Objects"] is JsonArray members &&
        members.OfType<JsonObject>()
            .Any(item => item["Uid"]?.GetValue<string>() == id);

    /// <summary>
    /// The provenance value must be present and be a string or JSON null. The source Uid must be
    /// absent or readable as text. JSON null matches only when Text yields null for the source's
    /// Uid.
    /// </summary>
    private static bool MatchesUid(JsonElement provenance, string key, JsonObject source)
    {
        return provenance.TryGetProperty(key, out var value) &&
            value.ValueKind is JsonValueKind.String or JsonValueKind.Null &&
            (source["Uid"] is null || JpresRetainedAnimationProjection.Text(source, "Uid") is not null) &&
            (value.ValueKind == JsonValueKind.Null ? null : value.GetString()) ==
                JpresRetainedAnimationProjection.Text(source, "Uid");
    }

    /// <summary>
    /// Clones each node before assigning it, because a JsonNode that already has a parent in the
    /// source tree cannot be attached to the generated tree.
    /// </summary>
    private static void Copy(IEnumerable<KeyValuePair<string, JsonNode?>> fields, JsonObject target)
    {
        foreach (var (key, node) in fields)
            target[key] = node?.DeepClone();
    }

    /// <summary>
    /// The step flag limits the shared keys to Name for steps. Actions also share EasingFunction.
    /// </summary>
    private static void CopyCommonNames(IReadOnlyList<JsonObject> sources, JsonObject target,
        bool step, IImportDiagnostics? log)
    {
        string[] common = step ? ["Name"] : ["Name", "EasingFunction"];
        foreach (var key in common)
        {
            // The first source decides which keys are considered. A key it lacks is skipped even
            // if other sources have one.
            if (!sources[0].ContainsKey(key))
                continue;
            // The key is copied only when every source has a deep-equal value. Otherwise the
            // target keeps its native value and a warning is logged.
            if (sources.All(source =>
                    source.ContainsKey(key) && JsonNode.DeepEquals(source[key], sources[0][key])))
                target[key] = sources[0][key]?.DeepClone();
            else
                log?.LogWarning("JPRES: исходное поле {0} объединённых действий неоднозначно; использовано нативное значение.", key);
        }
    }

    /// <summary>
    /// Name and, for actions, EasingFunction are not foreign, so they appear only once in the
    /// concatenation.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, JsonNode?>> Unrepresented(JsonObject node, bool step) =>
        node.Where(field => field.Key == "Name" || (!step && field.Key == "EasingFunction"))
            .Concat(Foreign(node, step));

    /// <summary>
    /// Foreign fields are everything except $type, Uid and Name, minus Actions on steps, and minus
    /// the target, mode, animation and easing fields on actions.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, JsonNode?>> Foreign(JsonObject node, bool step) =>
        node.Where(field => field.Key is not "$type" and not "Uid" and not "Name" &&
            !(step && field.Key == "Actions") &&
            !(!step && field.Key is "SlideGroupUid" or "SlideObjectUid" or "Mode" or
                "Animation" or "EasingFunction"));

    /// <summary>
    /// Both failures use NotSupportedException, so callers can catch one type for broken provenance
    /// and for ambiguity.
    /// </summary>
    private static System.NotSupportedException InvalidOrigin() =>
        new("JPRES: повреждена привязка нативного действия к исходному сценарию; целевой файл не изменён.");

    private static System.NotSupportedException Ambiguous() =>
        new("JPRES: дополнительные поля исходных действий или шагов имеют неоднозначное соответствие после правки нативного сценария; целевой файл не изменён.");

    /// <summary>Position of a source action: its step index and its index within that step.</summary>
    private readonly record struct SourceAction(int Step, int Action);
}
