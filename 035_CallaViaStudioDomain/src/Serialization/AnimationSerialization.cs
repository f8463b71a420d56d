/*
 * Converts animation entries between the scene's runtime store and serializable DTOs, and checks
 * raw JSON for enum values this build cannot represent. Export reads each entry's keyframe
 * timelines by reflection, sets the timing version that curve features need, and can merge in
 * earlier DTOs so that unknown easings, timelines and extension data survive a round trip. Import
 * validates the DTOs, builds entries, and dispatches keyframes to a generic method per value type.
 * ReplaceEntries reads everything before it touches the store. RemapEntryIdentities gives copied
 * entries fresh ids while keeping folder, sequence and entry references consistent.
 */
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using System.Linq;
using System.Collections.Generic;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

public static partial class AnimationSerialization
{
    /// <summary>
    /// Mode 3 is accepted even if AnimationPlaybackMode does not define it, because ExportEntry
    /// writes 3 for every entry that carries an Interaction.
    /// </summary>
    public static bool IsKnownPlaybackMode(int mode)
    {
        return mode == 3 || Enum.IsDefined((AnimationPlaybackMode)mode);
    }

    /// <summary>
    /// Re-parses the JSON and walks slides[].animations[], throwing AnimationCompatibilityException
    /// at the first integer field whose value the current enums or timing versions do not cover.
    /// Text that does not parse, and any element of an unexpected shape, is skipped without an
    /// exception.
    /// </summary>
    internal static void ValidateFailedJsonCompatibility(string json, JsonSerializerOptions options)
    {
        JsonDocument document;
        // Uses the serializer's trailing-comma and comment settings, so text the serializer
        // accepts is not rejected here for syntax alone.
        try { document = JsonDocument.Parse(json, new JsonDocumentOptions {
            AllowTrailingCommas = options.AllowTrailingCommas, CommentHandling = options.ReadCommentHandling }); }
        catch (JsonException) { return; }
        using (document)
        {
            // Without an object root holding a "slides" array, there is nothing to check.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("slides", out var slides) ||
                slides.ValueKind != JsonValueKind.Array) return;
            foreach (var slide in slides.EnumerateArray())
            {
                // Slides that are not objects or lack an "animations" array are skipped, not
                // reported.
                if (slide.ValueKind != JsonValueKind.Object ||
                    !slide.TryGetProperty("animations", out var animations) ||
                    animations.ValueKind != JsonValueKind.Array) continue;
                foreach (var animation in animations.EnumerateArray())
                {
                    if (animation.ValueKind != JsonValueKind.Object) continue;
                    // && binds tighter than ||. An unknown mode always throws, and a known mode
                    // from 2 to 4 throws only when its trigger is undefined. For example, mode 3
                    // with trigger 99 throws if 99 is undefined, but mode 1 with trigger 99 does
                    // not. Values that are not integers, such as 1.5, are ignored.
                    if (animation.TryGetProperty("playbackMode", out var mode) &&
                        TryReadCompatibilityInteger(mode, out int value) &&
                        (!IsKnownPlaybackMode(value) || value is >= 2 and <= 4 &&
                            animation.TryGetProperty("trigger", out var trigger) &&
                            TryReadCompatibilityInteger(trigger, out int triggerValue) &&
                            !Enum.IsDefined((AnimationTrigger)triggerValue)))
                        throw new AnimationCompatibilityException();
                    // The restart value is checked only when "interaction" is an object holding a
                    // readable integer "restart".
                    if (animation.TryGetProperty("interaction", out var interaction) &&
                        interaction.ValueKind == JsonValueKind.Object &&
                        interaction.TryGetProperty("restart", out var restart) &&
                        TryReadCompatibilityInteger(restart, out int restartValue) &&
                        !Enum.IsDefined((AnimationRestartMode)restartValue))
                        throw new AnimationCompatibilityException();
                    // An animation with no timing object has nothing more to check.
                    if (!animation.TryGetProperty("timing", out var timing) ||
                        timing.ValueKind != JsonValueKind.Object) continue;
                    // Unlike the other fields, a version that is present but unreadable, such as
                    // "x" or 2.5, also throws. Only versions 1 to 3 pass, which are the values
                    // ExportEntry writes.
                    if (timing.TryGetProperty("version", out var version) &&
                        (!TryReadCompatibilityInteger(version, out int versionValue) ||
                            versionValue is not (1 or 2 or 3)))
                        throw new AnimationCompatibilityException();
                    // An undefined fill value throws, while an unreadable fill value is ignored.
                    if (timing.TryGetProperty("fill", out var fill) &&
                        TryReadCompatibilityInteger(fill, out int fillValue) &&
                        !Enum.IsDefined((AnimationFillMode)fillValue))
                        throw new AnimationCompatibilityException();
                }
            }
        }
    }

    /// <summary>
    /// Without an ambiguity set, every source element id that has a mapping gets remapped.
    /// </summary>
    public static List<AnimationEntryDto> RemapEntryIdentities(
        IReadOnlyList<AnimationEntryDto> entries, IReadOnlyDictionary<string, string> elementIds)
    {
        return RemapEntryIdentities(entries, elementIds, null);
    }

    // Animation entry and property-sequence group identities change together with
    // element identities, while internal sequence/folder references remain coherent
    // in the same DTO graph.
    public static List<AnimationEntryDto> RemapEntryIdentities(
        IReadOnlyList<AnimationEntryDto> entries,
        IReadOnlyDictionary<string, string> elementIds,
        IReadOnlySet<string>? ambiguousSourceElementIds)
    {
        // First pass. Each kept entry gets a new 32-hex-digit id, and each distinct folder id and
        // sequence id gets exactly one new id. Entries that shared a folder or sequence before the
        // remap therefore still share one after it.
        var entryIds = new Dictionary<string, string>(entries.Count, StringComparer.Ordinal);
        var sequenceIds = new Dictionary<string, string>(StringComparer.Ordinal);
        var folderIds = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Entries whose element is missing from the map are left out of the result entirely.
            if (!elementIds.ContainsKey(entry.ElementId)) continue;
            // Dictionary.Add throws if two input entries share an Id.
            entryIds.Add(entry.Id, Guid.NewGuid().ToString("N"));
            if (entry.FolderId is { Length: > 0 } folderId && !folderIds.ContainsKey(folderId))
                folderIds.Add(folderId, Guid.NewGuid().ToString("N"));
            if (entry.Interaction is { } interaction && !sequenceIds.ContainsKey(interaction.SequenceId))
                sequenceIds.Add(interaction.SequenceId, Guid.NewGuid().ToString("N"));
        }
        var remapped = new List<AnimationEntryDto>(entryIds.Count);
        foreach (var entry in entries)
        {
            // Second pass, in input order. It keeps only the entries given ids in the first pass.
            if (!entryIds.TryGetValue(entry.Id, out var newEntryId)) continue;
            // A ReferenceEntryId pointing at an entry that was not copied becomes null. For
            // example, if A refers to B and both elements are mapped, A receives B's new id. If
            // B's element is unmapped, A's reference becomes null. A source element that is
            // ambiguous or unmapped also becomes null.
            remapped.Add(OpaqueSerializationData.CloneAnimationEntry(entry) with
            {
                Id = newEntryId,
                FolderId = entry.FolderId is { Length: > 0 } folderId ? folderIds[folderId] : null,
                ElementId = elementIds[entry.ElementId],
                ReferenceEntryId = entry.ReferenceEntryId is { } reference
                    ? entryIds.GetValueOrDefault(reference)
                    : null,
                Interaction = entry.Interaction is { } interaction
                    ? interaction with
                    {
                        SequenceId = sequenceIds[interaction.SequenceId],
                        SourceElementId = interaction.SourceElementId is { } sourceId &&
                            !(ambiguousSourceElementIds?.Contains(sourceId) ?? false)
                            ? elementIds.GetValueOrDefault(sourceId)
                            : null
                    }
                    : null
            });
        }
        return remapped;
    }

    /// <summary>
    /// Output follows store order. Preserved DTOs only enrich entries still in the store, and a
    /// preserved entry with no live counterpart is dropped.
    /// </summary>
    public static List<AnimationEntryDto> ExportEntries(
        SceneAnimationStore store,
        IReadOnlyList<AnimationEntryDto>? preservedEntries = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        var result = new List<AnimationEntryDto>(store.Entries.Count);
        for (int i = 0; i < store.Entries.Count; i++)
        {
            var current = ExportEntry(store.Entries[i]);
            // Linear search per entry, so the first preserved DTO with an ordinally equal Id wins.
            var preserved = preservedEntries?.FirstOrDefault(
                candidate => string.Equals(candidate.Id, current.Id, StringComparison.Ordinal));
            result.Add(preserved is null ? current : MergePreservedEntry(current, preserved));
        }
        return result;
    }

    /// <summary>
    /// The live entry wins for every known field. The preserved DTO contributes extension data,
    /// keyframe and timeline data the runtime cannot hold, and an unknown easing override when the
    /// live entry has none.
    /// </summary>
    private static AnimationEntryDto MergePreservedEntry(
        AnimationEntryDto current, AnimationEntryDto preserved)
    {
        var timelines = MergePreservedTimelines(current.Timelines, preserved.Timelines);
        int curveVersion = RequiredCurveVersion(timelines);
        // Merged timelines may bring back curve features, so timing is raised to the version they
        // need. For example, a null current Timing with a restored "Hold" key becomes a default
        // timing with Version 3. Math.Max keeps any higher version already present.
        var merged = current with
        {
            Timelines = timelines,
            Timing = curveVersion > 1
                ? (current.Timing ?? new AnimationTimingDto()) with
                {
                    Version = Math.Max(curveVersion, current.Timing?.Version ?? 1)
                }
                : current.Timing,
            EasingOverride = current.EasingOverride
                ?? PreserveUnknownEasingIdentifier(preserved.EasingOverride),
            ExtensionData = OpaqueSerializationData.CloneExtensionData(preserved.ExtensionData)
        };
        return merged;
    }

    /// <summary>
    /// Each current timeline pairs with the first unmatched preserved timeline that has the same
    /// path and value type, and takes merged keyframes plus the preserved extension data. A
    /// leftover preserved timeline is appended only if its type tag is unknown or it has no
    /// keyframes. A known-type timeline with keyframes and no current partner is dropped.
    /// </summary>
    private static List<AnimationTimelineDto> MergePreservedTimelines(
        IReadOnlyList<AnimationTimelineDto> current,
        IReadOnlyList<AnimationTimelineDto> preserved)
    {
        var merged = new List<AnimationTimelineDto>(current.Count + preserved.Count);
        // The flags let each preserved timeline pair at most once, so two current timelines with
        // the same path pair with two distinct preserved ones, in order.
        var matched = new bool[preserved.Count];
        foreach (var timeline in current)
        {
            int index = FindTimeline(
                preserved, matched, timeline.PropertyPath, timeline.ValueType);
            if (index < 0)
            {
                merged.Add(timeline);
                continue;
            }
            matched[index] = true;
            var preservedTimeline = preserved[index];
            merged.Add(timeline with
            {
                KeyFrames = MergePreservedKeyFrames(timeline.KeyFrames, preservedTimeline.KeyFrames),
                ExtensionData = OpaqueSerializationData.CloneExtensionData(
                    preservedTimeline.ExtensionData)
            });
        }
        for (int i = 0; i < preserved.Count; i++)
        {
            if (matched[i]) continue;
            var timeline = preserved[i];
            if (ValueTypeFromTag(timeline.ValueType) is null || timeline.KeyFrames.Count == 0)
                merged.Add(OpaqueSerializationData.CloneAnimationTimeline(timeline));
        }
        return merged;
    }

    /// <summary>
    /// Ordinal, exact comparison of path and type tag. Returns -1 when no unmatched timeline fits.
    /// </summary>
    private static int FindTimeline(
        IReadOnlyList<AnimationTimelineDto> timelines, IReadOnlyList<bool> matched,
        string propertyPath, string valueType)
    {
        for (int i = 0; i < timelines.Count; i++)
        {
            if (!matched[i] &&
                string.Equals(timelines[i].PropertyPath, propertyPath, StringComparison.Ordinal) &&
                string.Equals(timelines[i].ValueType, valueType, StringComparison.Ordinal))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Output has exactly the current keyframes, and unmatched preserved keyframes are discarded.
    /// Matching is by exact time first. When both lists have the same length, matching falls back
    /// to the same index. For example, current [0, 500] against preserved [0, 400] pairs 0 with 0
    /// by time and 500 with 400 by index. With different lengths, 500 would be emitted unchanged.
    /// </summary>
    private static List<AnimationKeyFrameDto> MergePreservedKeyFrames(
        IReadOnlyList<AnimationKeyFrameDto> current,
        IReadOnlyList<AnimationKeyFrameDto> preserved)
    {
        var merged = new List<AnimationKeyFrameDto>(current.Count);
        var matched = new bool[preserved.Count];
        for (int i = 0; i < current.Count; i++)
        {
            var keyFrame = current[i];
            int index = FindKeyFrameByTime(preserved, matched, keyFrame.TimeMs);
            // The index fallback reads matched[i] directly, which is only in range because the
            // counts are equal.
            if (index < 0 && current.Count == preserved.Count && !matched[i]) index = i;
            if (index < 0)
            {
                merged.Add(keyFrame);
                continue;
            }
            matched[index] = true;
            merged.Add(keyFrame with
            {
                Easing = MergeEasingIdentifier(keyFrame.Easing, preserved[index].Easing),
                ExtensionData = OpaqueSerializationData.CloneExtensionData(
                    preserved[index].ExtensionData)
            });
        }
        return merged;
    }

    /// <summary>
    /// Uses exact double equality with no tolerance, so 500 and 500.0001 do not match.
    /// </summary>
    private static int FindKeyFrameByTime(
        IReadOnlyList<AnimationKeyFrameDto> keyFrames, IReadOnlyList<bool> matched, double timeMs)
    {
        for (int i = 0; i < keyFrames.Count; i++)
        {
            if (!matched[i] && keyFrames[i].TimeMs.Equals(timeMs)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Restores a preserved easing name the runtime could not represent. When the current name is
    /// "Linear" and the preserved name is not a defined EasingType, the preserved name wins. For
    /// example, "Linear" merged with "Elastic9" gives "Elastic9", while a defined preserved name
    /// leaves "Linear".
    /// </summary>
    private static string? MergeEasingIdentifier(string? current, string? preserved)
    {
        if (string.Equals(current, "Linear", StringComparison.Ordinal) &&
            preserved is not ("CubicBezier" or "Hold") &&
            PreserveUnknownEasingIdentifier(preserved) is { } unknown) return unknown;
        return current;
    }

    /// <summary>
    /// Returns the value only when it is not a defined EasingType member; null or empty gives null.
    /// Parsing is case-sensitive, and numeric strings parse too: an undefined "99" is kept, while a
    /// defined member's number is dropped.
    /// </summary>
    private static string? PreserveUnknownEasingIdentifier(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        return !Enum.TryParse<EasingType>(value, false, out var easing) ||
            !Enum.IsDefined(easing) ? value : null;
    }

    /// <summary>
    /// Timelines with unsupported value types are left out. Timing is omitted only for default
    /// options with no curve features. Otherwise its version is 3 for any CubicBezier or Hold key,
    /// 2 for a one-sided Bezier, and 1 in all other cases, which is the same rule
    /// RequiredCurveVersion applies.
    /// </summary>
    private static AnimationEntryDto ExportEntry(AnimationEntry entry)
    {
        var timelines = new List<AnimationTimelineDto>();
        foreach (var kvp in entry.KeyFrames)
        {
            var dto = ExportTimeline(kvp.Key, kvp.Value);
            if (dto is not null) timelines.Add(dto);
        }
        // BezierEnabled is non-null only when one handle side is disabled, so this detects
        // one-sided curves.
        bool hasBezierPair = timelines.Any(timeline => timeline.KeyFrames.Any(
            key => key.BezierEnabled is not null));
        bool hasAdvancedEasing = timelines.Any(
            timeline => timeline.KeyFrames.Any(key => key.Easing is "CubicBezier" or "Hold"));
        // A one-sided curve on an entry that is not a property animation aborts the whole export.
        if (hasBezierPair && !entry.IsPropertyAnimation)
            throw new InvalidDataException("One-sided Bezier curves require property animation playback.");
        // PlaybackMode is written as 3 whenever an Interaction exists, whatever entry.PlaybackMode
        // holds. AnchorBounds is stored as [X, Y, Width, Height], and EasingOverride as its enum
        // name.
        return new AnimationEntryDto
        {
            Id = entry.Id,
            FolderId = entry.FolderId,
            FolderName = entry.FolderName,
            ElementId = entry.ElementId,
            PresetId = entry.PresetId,
            Kind = (int)entry.Kind,
            PlaybackMode = entry.Interaction is null
                ? (int)entry.PlaybackMode
                : 3,
            Interaction = entry.Interaction is { } interaction
                ? new AnimationInteractionDto
                {
                    SequenceId = interaction.SequenceId,
                    SourceElementId = interaction.SourceElementId,
                    Restart = (int)interaction.Restart
                } : null,
            Order = entry.Order,
            Trigger = (int)entry.Trigger,
            TriggerRefOrder = entry.TriggerRefOrder,
            ReferenceEntryId = entry.ReferenceEntryId,
            Timing = entry.Timing == AnimationTimingOptions.Default && !hasBezierPair && !hasAdvancedEasing ? null : new AnimationTimingDto
            {
                Version = hasAdvancedEasing ? 3 : hasBezierPair ? 2 : 1,
                RepeatCount = entry.Timing.RepeatCount,
                AutoReverse = entry.Timing.AutoReverse,
                Fill = (int)entry.Timing.Fill
            },
            DurationMs = entry.Duration.TotalMilliseconds,
            DelayMs = entry.Delay.TotalMilliseconds,
            Timelines = timelines,
            AnchorBounds = entry.AnchorBounds is { } r
                ? new[] { r.X, r.Y, r.Width, r.Height }
                : null,
            EasingOverride = entry.EasingOverride?.ToString()
        };
    }

    /// <summary>
    /// Returns null for value types that have no tag, so the caller drops the timeline. If
    /// KeyFrames is null, the result carries only the path and tag.
    /// </summary>
    private static AnimationTimelineDto? ExportTimeline(string path, object timelineObj)
    {
        // We use reflection because we only know the underlying T at runtime.
        var timelineType = timelineObj.GetType();
        // The timeline's first generic argument is its keyframe value type, and it decides the
        // tag.
        var valueType = timelineType.GetGenericArguments()[0];
        var tag = ValueTypeTag(valueType);
        if (tag is null) return null;

        var keyFramesProp = timelineType.GetProperty("KeyFrames")!;
        var keyFrames = keyFramesProp.GetValue(timelineObj);
        if (keyFrames is null)
            return new AnimationTimelineDto { PropertyPath = path, ValueType = tag };

        // Keyframes are read through their Length and int indexer.
        int count = (int)keyFrames.GetType().GetProperty("Length")!.GetValue(keyFrames)!;
        var getItem = keyFrames.GetType().GetMethod("get_Item",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
            new[] { typeof(int) })!;
        var dtos = new List<AnimationKeyFrameDto>(count);
        for (int i = 0; i < count; i++)
        {
            // Each keyframe's KeyTime, Value, Easing and BezierHandles are read by name, because
            // its concrete type is known only at runtime.
            var kf = getItem.Invoke(keyFrames, new object[] { i })!;
            var keyTime = (TimeSpan)kf.GetType().GetProperty("KeyTime")!.GetValue(kf)!;
            var value = kf.GetType().GetProperty("Value")!.GetValue(kf);
            // Colors are written as strings; ConvertValue parses them back with ColorRgba.FromHex.
            if (value is ColorRgba c) value = c.ToString();
            var easing = kf.GetType().GetProperty("Easing")!.GetValue(kf) as IEasing;
            var h = kf.GetType().GetProperty("BezierHandles")!.GetValue(kf);
            // A null easing or any other IEasing type throws, aborting the export.
            string easingName = easing switch
            {
                BuiltInEasing builtIn => builtIn.Type.ToString(),
                SplineEasing => nameof(EasingType.CubicBezier),
                HoldEasing => nameof(EasingType.Hold),
                _ => throw new InvalidDataException(
                    $"Unsupported animation easing: {easing?.GetType().Name ?? "null"}.")
            };
            var spline = easing as SplineEasing;
            // Only SplineEasing has coordinates, and they are validated before being written.
            var splineCoordinates = spline is not null
                ? new[] { spline.X1, spline.Y1, spline.X2, spline.Y2 }
                : null;
            if (splineCoordinates is not null) ValidateSpline(splineCoordinates);
            // Handles become [inDeltaTime, inDeltaValue, outDeltaTime, outDeltaValue].
            // BezierEnabled is written only when at least one side is off, so UseIn true and
            // UseOut false gives [true, false], while both on gives null.
            dtos.Add(new AnimationKeyFrameDto
            {
                TimeMs = keyTime.TotalMilliseconds,
                Value = value,
                Easing = easingName,
                EasingSpline = splineCoordinates,
                BezierHandles = h is BezierHandles bh
                    ? new double[] { bh.In.DeltaTime, bh.In.DeltaValue,
                              bh.Out.DeltaTime, bh.Out.DeltaValue }
                    : null,
                BezierEnabled = h is BezierHandles b && (!b.UseIn || !b.UseOut)
                    ? new[] { b.UseIn, b.UseOut }
                    : null
            });
        }

        return new AnimationTimelineDto
        {
            PropertyPath = path,
            ValueType = tag,
            KeyFrames = dtos
        };
    }

    /// <summary>
    /// Null or empty input returns before any validation. Otherwise entries are appended and
    /// existing ones are kept.
    /// </summary>
    public static void ImportEntries(SceneAnimationStore store, IReadOnlyList<AnimationEntryDto> dtos)
    {
        if (dtos is null || dtos.Count == 0) return;
        store.AddEntries(ReadEntries(dtos));
    }

    /// <summary>
    /// Atomically replaces all slide-scoped animations with validated DTOs,
    /// without notifying until the replacement graph is committed.
    /// </summary>
    public static void ReplaceEntries(
        SceneAnimationStore store, IReadOnlyList<AnimationEntryDto> dtos)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(dtos);
        // Reading first means any validation or conversion error is thrown before a single entry
        // is removed.
        var entries = ReadEntries(dtos);
        using (store.DeferScheduleUpdates())
        {
            // Removing from the last index down keeps the remaining indexes valid while the list
            // shrinks.
            for (int i = store.Entries.Count - 1; i >= 0; i--)
            {
                store.RemoveEntry(store.Entries[i]);
            }
            if (entries.Count > 0) store.AddEntries(entries);
        }
    }

    /// <summary>
    /// ValidateCompatibility runs before any entry is built. An EasingOverride that does not parse
    /// as EasingType becomes no override rather than an error.
    /// </summary>
    private static List<AnimationEntry> ReadEntries(IReadOnlyList<AnimationEntryDto> dtos)
    {
        ValidateCompatibility(dtos);
        var result = new List<AnimationEntry>(dtos.Count);
        for (int i = 0; i < dtos.Count; i++)
        {
            var dto = dtos[i];
            EasingType? overrideEasing = null;
            if (!string.IsNullOrEmpty(dto.EasingOverride) &&
                Enum.TryParse<EasingType>(dto.EasingOverride, out var easingType))
                overrideEasing = easingType;

            // The IsPropertySequence flag takes precedence over the numeric PlaybackMode.
            var entry = new AnimationEntry(
                dto.ElementId,
                dto.PresetId,
                (AnimationPresetKind)dto.Kind,
                TimeSpan.FromMilliseconds(dto.DurationMs),
                TimeSpan.FromMilliseconds(dto.DelayMs),
                (AnimationTrigger)dto.Trigger,
                dto.TriggerRefOrder,
                dto.Id,
                overrideEasing,
                dto.IsPropertySequence
                    ? AnimationPlaybackMode.PropertySequence
                    : (AnimationPlaybackMode)dto.PlaybackMode);
            entry.ReferenceEntryId = dto.ReferenceEntryId;
            // A blank folder id becomes null, and the folder name is dropped with it.
            entry.FolderId = string.IsNullOrWhiteSpace(dto.FolderId) ? null : dto.FolderId;
            entry.FolderName = entry.FolderId is null ? null : dto.FolderName;
            if (dto.Interaction is { } interaction)
                entry.Interaction = new AnimationInteractionOptions(
                    interaction.SequenceId, interaction.SourceElementId,
                    (AnimationRestartMode)interaction.Restart);
            // Without timing the entry keeps its own default. The DTO's Version field is not read
            // here.
            if (dto.Timing is { } timing)
                entry.Timing = new AnimationTimingOptions(
                    timing.RepeatCount, timing.AutoReverse, (AnimationFillMode)timing.Fill);
            // Anchor bounds are ignored unless exactly four numbers are present.
            if (dto.AnchorBounds is { Length: 4 } ab)
                entry.AnchorBounds = new Rect2D(ab[0], ab[1], ab[2], ab[3]);
            ImportTimelines(entry, dto.Timelines);
            result.Add(entry);
        }
        return result;
    }

    /// <summary>
    /// Each timeline of a known type is handed to AddKeyFramesGeneric, closed over its runtime
    /// value type.
    /// </summary>
    private static void ImportTimelines(AnimationEntry entry, IReadOnlyList<AnimationTimelineDto> dtos)
    {
        for (int i = 0; i < dtos.Count; i++)
        {
            var td = dtos[i];
            // A font scale timeline of any other type fails the import rather than being skipped.
            if (string.Equals(td.PropertyPath, "Properties.FontScale", StringComparison.Ordinal) &&
                !string.Equals(td.ValueType, "float", StringComparison.Ordinal))
                throw new InvalidDataException("Animation font scale requires a float timeline.");
            var tType = ValueTypeFromTag(td.ValueType);
            if (tType is null) continue; // unknown types are skipped for forward-compat

            // Reflection dispatch: AddKeyFramesGeneric<T> needs the concrete T.
            typeof(AnimationSerialization)
                .GetMethod(nameof(AddKeyFramesGeneric),
                           System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
                .MakeGenericMethod(tType)
                .Invoke(null, new object[] { entry, td.PropertyPath, td.KeyFrames });
        }
    }

    /// <summary>
    /// Only the X coordinates are range-checked. [0.3, -0.5, 0.7, 1.5] passes, while [1.2, 0, 0.5,
    /// 1] or any NaN throws.
    /// </summary>
    private static void ValidateSpline(float[] coordinates)
    {
        if (coordinates is not { Length: 4 } ||
            coordinates.Any(value => !float.IsFinite(value)) ||
            coordinates[0] is < 0 or > 1 || coordinates[2] is < 0 or > 1)
            throw new InvalidDataException(
                "Spline easing requires four finite coordinates and X coordinates between zero and one.");
    }

    /// <summary>
    /// Returns 3 at the first CubicBezier or Hold key, 2 if any BezierEnabled array contains false,
    /// and 1 otherwise.
    /// </summary>
    private static int RequiredCurveVersion(IReadOnlyList<AnimationTimelineDto> timelines)
    {
        int version = 1;
        foreach (var timeline in timelines)
        {
            foreach (var key in timeline.KeyFrames)
            {
                if (key.Easing is "CubicBezier" or "Hold") return 3;
                if (key.BezierEnabled?.Any(enabled => !enabled) == true) version = 2;
            }
        }
        return version;
    }

    /// <summary>
    /// Tags must match ValueTypeFromTag exactly, or exported timelines would be skipped on import.
    /// </summary>
    private static string? ValueTypeTag(Type t)
    {
        if (t == typeof(float))     return "float";
        if (t == typeof(double))    return "double";
        if (t == typeof(int))       return "int";
        if (t == typeof(byte))      return "byte";
        if (t == typeof(ColorRgba)) return "color-rgba";
        if (t == typeof(bool))      return "bool";
        if (t == typeof(string))    return "string";
        return null;
    }

    /// <summary>
    /// Unknown tags give null, which import skips and export merging keeps as opaque data.
    /// </summary>
    private static Type? ValueTypeFromTag(string tag) => tag switch
    {
        "float"      => typeof(float),
        "double"     => typeof(double),
        "int"        => typeof(int),
        "byte"       => typeof(byte),
        "color-rgba" => typeof(ColorRgba),
        "bool"       => typeof(bool),
        "string"     => typeof(string),
        _            => null
    };

    /// <summary>
    /// Converts a raw DTO value, either a deserialized JsonElement or a live object, into the
    /// timeline's value type.
    /// </summary>
    private static T ConvertValue<T>(object? raw)
    {
        // ColorRgba is stored as an RGBA hex string in the wire DTO; rehydrate on the read path.
        if (typeof(T) == typeof(ColorRgba))
        {
            if (raw is ColorRgba cc) return (T)(object)cc;
            // A color accepts a ColorRgba, a string, or a JSON string element. Anything else,
            // including null, throws.
            string? hex = raw is JsonElement hex2 ? hex2.GetString() : raw as string;
            if (hex is null)
                throw new InvalidDataException("Animation color must be an RGBA hex string.");
            return (T)(object)ColorRgba.FromHex(hex);
        }
        if (typeof(T) == typeof(byte))
        {
            // Byte values are widened to double so that a single range check covers them. A
            // non-integral decimal, a non-number JSON element or a string falls to NaN and is
            // rejected.
            double number = raw switch
            {
                byte value => value, sbyte value => value, short value => value,
                ushort value => value, int value => value, uint value => value,
                long value => value, ulong value => value, float value => value,
                double value => value,
                decimal value when decimal.Truncate(value) == value => (double)value,
                JsonElement { ValueKind: JsonValueKind.Number } value
                    when value.TryGetDouble(out double parsed) => parsed,
                _ => double.NaN
            };
            // For example, 12.0 gives 12, while 12.5, -1 and 256 throw.
            if (!double.IsFinite(number) || number is < 0 or > 255 || Math.Truncate(number) != number)
                throw new InvalidDataException("Animation byte value must be an integer from 0 to 255.");
            return (T)(object)(byte)number;
        }
        // Null raw values give default(T) for the remaining types.
        if (raw is null) return default!;
        if (raw is JsonElement je)
        {
            // JSON values arrive as JsonElement even when we wrote them as numbers.
            if (typeof(T) == typeof(float))  return (T)(object)je.GetSingle();
            if (typeof(T) == typeof(double)) return (T)(object)je.GetDouble();
            if (typeof(T) == typeof(int))    return (T)(object)je.GetInt32();
            if (typeof(T) == typeof(bool))   return (T)(object)je.GetBoolean();
            if (typeof(T) == typeof(string)) return (T)(object)(je.GetString() ?? string.Empty);
        }
        if (raw is T typed) return typed;
        // Live values of another type are converted with Convert.ChangeType, which throws if no
        // conversion exists.
        return (T)Convert.ChangeType(raw, typeof(T));
    }

    /// <summary>
    /// Null, empty or unparseable names give Linear. A parsed name resolves to BuiltInEasing's
    /// public static field of the same name, and a missing field also gives Linear.
    /// </summary>
    private static IEasing EasingByName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return BuiltInEasing.Linear;
        if (!Enum.TryParse<EasingType>(name, out var easing))
            return BuiltInEasing.Linear;
        return typeof(BuiltInEasing).GetField(easing.ToString(),
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.GetValue(null) is IEasing result
            ? result
            : BuiltInEasing.Linear;
    }

    /// <summary>
    /// Accepts a JSON number that fits Int32 or a string holding an invariant integer. For example,
    /// 3 and " -3 " read as 3 and -3, while 3.5, true or "3.0" return false with a result of 0.
    /// </summary>
    internal static bool TryReadCompatibilityInteger(JsonElement value, out int result)
    {
        result = 0;
        if (value.ValueKind == JsonValueKind.Number) return value.TryGetInt32(out result);
        return value.ValueKind == JsonValueKind.String &&
            int.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out result);
    }
}
