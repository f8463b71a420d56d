/*
 * Converts a scene's animations into the JPRES slide animation graph: entries are grouped into
 * click steps, checked against what JPRES can replay exactly, mapped to JPRES effect names, and
 * written as JSON action objects together with a slide transition name. BuildSteps splits each
 * schedule phase into ordered steps and keeps only entries that CanExport accepts and that start
 * exactly at their click. Build and BuildTargetSignatures both consume those steps. CanExport
 * accepts an entry only when its keyframes equal what the preset materializer would generate for
 * it. Skipped or altered animations are reported through the warning callback or diagnostics log
 * instead of failing the export.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
namespace CallaVia.Studio.Services.DocumentImport.Parsing;
/// <summary>Creates the animation graph of an existing JPRES slide.</summary>
internal static class JpresAnimationWriter
{
    /// <summary>
    /// Scene-level check. A WithEntry entry is exportable only if its reference resolves to an
    /// earlier entry (lower Order) with the same playback mode and kind. That reference is matched
    /// by Id for property animations and by Order otherwise. The entry's element must then exist in
    /// the scene and pass the element-level check.
    /// </summary>
    internal static bool CanExport(Scene scene, AnimationEntry entry)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(entry);
        if (entry.Trigger == AnimationTrigger.WithEntry
            && !scene.AnimationStore.Entries.Any(candidate =>
                (entry.IsPropertyAnimation
                    ? candidate.Id == entry.ReferenceEntryId
                    : candidate.Order == entry.TriggerRefOrder) &&
                candidate.Order < entry.Order &&
                candidate.PlaybackMode == entry.PlaybackMode && candidate.Kind == entry.Kind))
        {
            return false;
        }
        // An element id not present in the scene makes the entry unexportable rather than
        // throwing.
        SceneElement? element = scene.Elements.FirstOrDefault(entity => entity.Id == entry.ElementId);
        return element is not null && CanExport(entry, element);
    }
    /// <summary>
    /// Element-level check. It rejects interactions, non-default timing, any delay, triggers other
    /// than WithPrevious, WithEntry and OnClick, and property animations not in Hold mode. It then
    /// requires the preset's kind, its fixed duration, the easing and the regenerated keyframes to
    /// match the entry exactly.
    /// </summary>
    internal static bool CanExport(AnimationEntry entry, SceneElement element)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(element);
        if (entry.Interaction is not null || entry.Timing != AnimationTimingOptions.Default ||
            entry.Delay != TimeSpan.Zero ||
            entry.Trigger is not (AnimationTrigger.WithPrevious or AnimationTrigger.WithEntry or AnimationTrigger.OnClick) ||
            entry.IsPropertyAnimation && entry.PlaybackMode != AnimationPlaybackMode.Hold)
        {
            return false;
        }
        IAnimationPreset? preset = AnimationPresetCatalog.FindById(entry.PresetId);
        if (preset is null || entry.Kind != preset.Kind)
        {
            return false;
        }
        // Maps each preset id to the only duration JPRES can replay, with -1 for presets that have
        // no fixed duration. flash.emphasis appears twice: the guarded arm takes exactly 250 ms,
        // and any other flash duration falls through to the 1000 ms arm.
        int expectedMilliseconds = entry.PresetId switch
        {
            "none.in" or "none.out" or "media.play" => 0,
            "flash.emphasis" when entry.Duration == TimeSpan.FromMilliseconds(250) => 250,
            "fade.in" or "fade.out" or "zoom.in" or "zoom.out" or "reveal.in" or "reveal.out"
                or "zoom.emphasis" or "fade-move.out" or "fade-move.in" or "reveal.emphasis"
                or "fade-move.emphasis" or "flash.emphasis" => 1000,
            _ => -1
        };
        // Non-emphasis presets may also be instantaneous: a zero-length fade.in sets the expected
        // value to 0, passes the duration check and later resolves to the None effect. Emphasis
        // keeps its fixed value, so a zero-length zoom.emphasis is rejected.
        if (expectedMilliseconds >= 0 && entry.Kind != AnimationPresetKind.Emphasis &&
            entry.Duration == TimeSpan.Zero)
        {
            expectedMilliseconds = 0;
        }
        // Any non-zero expected duration also requires EasingOverride to be Custom; zero-length
        // entries skip the easing check.
        if (expectedMilliseconds < 0 || entry.Duration != TimeSpan.FromMilliseconds(expectedMilliseconds) ||
            expectedMilliseconds > 0 && entry.EasingOverride != EasingType.Custom)
        {
            return false;
        }

        // Builds a copy with zero delay and the Initial trigger that keeps the element, preset,
        // kind, duration, easing, playback mode and anchor bounds, so Apply yields the keyframes
        // the preset alone would produce for this element.
        AnimationEntry materialized = new(
            entry.ElementId, entry.PresetId, entry.Kind, entry.Duration, TimeSpan.Zero,
            AnimationTrigger.Initial, easingOverride: entry.EasingOverride,
            playbackMode: entry.PlaybackMode)
        {
            AnchorBounds = entry.AnchorBounds
        };
        PresetMaterializer.Apply(materialized, preset, element);
        // Snapshot of the generated keyframes, keyed ordinally by property name for lookup during
        // the comparison.
        Dictionary<string, object> expected = materialized.KeyFrames.ToDictionary(
            pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // Equal counts plus every actual property being found in the expected set means both sets
        // hold the same property names.
        if (entry.KeyFrames.Count() != expected.Count)
        {
            return false;
        }
        foreach ((string propertyName, object actualTimelineObject) in entry.KeyFrames)
        {
            if (!expected.TryGetValue(propertyName, out object? expectedTimelineObject))
            {
                return false;
            }
            // Only float, double and bool timelines are compared; a type mismatch between the two
            // sides, or any other value type, rejects the entry.
            if (actualTimelineObject is AnimationTimeline<float> actual &&
                expectedTimelineObject is AnimationTimeline<float> expectedFloat)
            {
                if (!TimelinesEqual(actual, expectedFloat)) return false;
            }
            else if (actualTimelineObject is AnimationTimeline<double> actualDouble &&
                     expectedTimelineObject is AnimationTimeline<double> expectedDouble)
            {
                if (!TimelinesEqual(actualDouble, expectedDouble)) return false;
            }
            else if (actualTimelineObject is AnimationTimeline<bool> actualBoolean &&
                     expectedTimelineObject is AnimationTimeline<bool> expectedBoolean)
            {
                if (!TimelinesEqual(actualBoolean, expectedBoolean)) return false;
            }
            else
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Compares two timelines keyframe by keyframe in index order: counts, key times, values under
    /// the default comparer, and easings via EqualityEasings. A keyframe on the left side with
    /// Bezier handles set makes the timelines unequal even when everything else matches.
    /// </summary>
    internal static bool TimelinesEqual<T>(AnimationTimeline<T> left, AnimationTimeline<T> right)
    {
        if (left.Count != right.Count) return false;
        for (int i = 0; i < left.Count; i++)
        {
            KeyFrame<T> first = left.KeyFrames[i];
            KeyFrame<T> second = right.KeyFrames[i];
            if (first.KeyTime != second.KeyTime || !EqualityComparer<T>.Default.Equals(first.Value, second.Value) ||
                !EqualityEasings(first.Easing, second.Easing) ||
                first.BezierHandles is not null)
                return false;
        }
        return true;
    }
    /// <summary>
    /// Easings match when they are the same instance, or both are SplineEasing with equal X1, Y1,
    /// X2 and Y2; distinct instances of any other easing type never match.
    /// </summary>
    internal static bool EqualityEasings(IEasing actual, IEasing expected) =>
        ReferenceEquals(actual, expected) || actual is SplineEasing actualSpline &&
        expected is SplineEasing expectedSpline && actualSpline.X1 == expectedSpline.X1 &&
        actualSpline.Y1 == expectedSpline.Y1 && actualSpline.X2 == expectedSpline.X2 &&
        actualSpline.Y2 == expectedSpline.Y2;

    /// <summary>
    /// Turns the exportable steps into JSON. Each entry gets an effect and must map to exactly one
    /// visible recorded target. It is then written as its own Play action or collected per target
    /// group. A group becomes one AnimationAction3DTO only when all its objects take part with one
    /// effect and mode. Steps left without actions are dropped.
    /// </summary>
    internal static JpresSlideAnimations Build(
        Scene scene, SceneTransitionSettings transition, IReadOnlyList<JpresAnimationTarget> targets,
        IImportDiagnostics? log, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        List<List<AnimationEntry>> steps = BuildSteps(scene, (entry, message) =>
            log?.LogWarning("JPRES экспорт, слайд {0}, анимация {1}: {2}.",
                scene.Metadata.Id, entry?.Id ?? "—", message), ct);
        var animationSteps = new JsonArray();
        // Keyed by object reference so each written action node maps to the ids of the entries it
        // represents.
        var requiredEffects = new Dictionary<JsonObject, IReadOnlyList<string>>(ReferenceEqualityComparer.Instance);
        // Slide-wide memory, kept across steps, of the last Show or Hide written for each group
        // uid.
        var slideGroupDurations = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var step in steps)
        {
            ct.ThrowIfCancellationRequested();
            // Per-step buckets keyed by group uid, so the objects of one composed group merge into
            // a single action.
            var groups = new Dictionary<string, List<PendingAction>>(StringComparer.Ordinal);
            var actions = new JsonArray();
            foreach (var entry in step)
            {
                ct.ThrowIfCancellationRequested();
                string? effect = ResolveEffect(entry, (rejected, message) =>
                    log?.LogWarning("JPRES экспорт, слайд {0}, анимация {1}: {2}.",
                        scene.Metadata.Id, rejected?.Id ?? "—", message));
                if (effect is null) continue;
                // Zero matches means the element was not written, and more than one means it is
                // ambiguous; both cases are skipped with a warning.
                JpresAnimationTarget[] resolved = [.. targets.Where(target => target.ElementIds.Contains(entry.ElementId))];
                if (resolved.Length != 1)
                {
                    log?.LogWarning("JPRES экспорт, слайд {0}, анимация {1}: цель отсутствует среди записанных объектов или неоднозначна; действие пропущено.",
                        scene.Metadata.Id, entry.Id);
                    continue;
                }
                if (!resolved[0].IsVisible)
                {
                    log?.LogWarning("JPRES экспорт, слайд {0}, анимация {1}: действие скрытой группы пропущено: проигрыватель JPRES не завершает её анимацию.",
                        scene.Metadata.Id, entry.Id);
                    continue;
                }
                // Mode follows kind: exit hides, emphasis highlights, and entry or any other kind
                // shows.
                string mode = entry.Kind switch
                {
                    AnimationPresetKind.Exit => "Hide",
                    AnimationPresetKind.Emphasis => "Highlight",
                    _ => "Show"
                };
                var target = resolved[0];
                if (effect == "Play")
                {
                    // JPRES Play targets the recorded media object, not its surrounding group.
                    if (target.ObjectUids?.TryGetValue(entry.ElementId, out string? mediaUid) != true)
                    {
                        log?.LogWarning("JPRES экспорт, слайд {0}, анимация {1}: не найден фактический Uid записанного медиаобъекта; действие воспроизведения пропущено.",
                            scene.Metadata.Id, entry.Id);
                    }
                    else
                    {
                        JsonObject playAction = NewDto("PlayAnimationAction3DTO");
                        playAction["Uid"] = Guid.NewGuid().ToString();
                        playAction["Name"] = "Воспроизведение";
                        playAction["SlideObjectUid"] = mediaUid;
                        actions.Add(playAction);
                        requiredEffects.Add(playAction, [entry.Id]);
                    }
                    continue;
                }
                // Creates the bucket on the first action for a group uid, so every bucket holds at
                // least one action and pending[0] below exists.
                if (!groups.TryGetValue(target.GroupUid, out var pending)) groups.Add(target.GroupUid, pending = []);
                pending.Add(new PendingAction(entry, target, effect, mode));
            }
            foreach (var pending in groups.Values)
            {
                ct.ThrowIfCancellationRequested();
                PendingAction first = pending[0];
                var distinctEntries = new HashSet<string>(StringComparer.Ordinal);
                var acceptedEntries = new List<PendingAction>();
                foreach (PendingAction action in pending)
                {
                    // Only the first action per element within the step is kept; later ones for
                    // the same element are dropped with a warning.
                    if (!distinctEntries.Add(action.Entry.ElementId))
                    {
                        log?.LogWarning("JPRES экспорт, слайд {0}, анимация {1}: одновременный повторный эффект одной цели пропущен: JPRES исполняет только одно действие группы.",
                            scene.Metadata.Id, action.Entry.Id);
                        continue;
                    }
                    acceptedEntries.Add(action);
                }
                // A composed group is an indivisible target: every member must take
                // part with the same effect and mode.
                if (acceptedEntries.Count != first.Target.ObjectCount ||
                    acceptedEntries.Any(action => action.Effect != first.Effect || action.Mode != first.Mode))
                {
                    log?.LogWarning("JPRES экспорт, слайд {0}, анимация {1}: индивидуальное действие составной группы не представимо; соседние объекты не анимированы, действие пропущено.",
                        scene.Metadata.Id, first.Entry.Id);
                    continue;
                }
                // Highlight neither blocks nor updates this memory. A group shown at step 1 and
                // shown again at step 3 with no Hide between has its second Show skipped; a Hide
                // at step 2 would have let it through.
                if (first.Mode != "Highlight" &&
                    slideGroupDurations.TryGetValue(first.Target.GroupUid, out string? duration) &&
                    duration == first.Mode)
                {
                    log?.LogWarning("JPRES экспорт, слайд {0}, анимация {1}: повтор последовательного Show или Hide пропущен: JPRES изменяет видимость между такими кликами.",
                        scene.Metadata.Id, first.Entry.Id);
                    continue;
                }
                var animationAction = NewDto("AnimationAction3DTO");
                animationAction["Uid"] = Guid.NewGuid().ToString();
                // Highlight actions get the same name as Show actions; only Hide gets its own
                // name.
                animationAction["Name"] = first.Mode == "Hide" ? "Исчезновение" : "Появление";
                animationAction["Animation"] = first.Effect;
                animationAction["Mode"] = first.Mode;
                // Every group action is written with CircleEase; timed entries reaching this point
                // had a Custom easing override.
                animationAction["EasingFunction"] = "CircleEase";
                animationAction["SlideGroupUid"] = first.Target.GroupUid;
                actions.Add(animationAction);
                requiredEffects.Add(animationAction, [.. acceptedEntries.Select(item => item.Entry.Id)]);
                if (first.Mode != "Highlight")
                {
                    // Remember the last visibility change of the group so a repeat of it is skipped.
                    slideGroupDurations[first.Target.GroupUid] = first.Mode;
                }
            }
            // Numbering uses the count of steps already written, so dropped empty steps leave no
            // gaps: the third non-empty step gets number 3 even if an empty step came before it.
            if (actions.Count > 0)
            {
                var stepNode = NewDto("AnimationsGroup3DTO");
                stepNode["Uid"] = Guid.NewGuid().ToString();
                stepNode["Name"] = $"Шаг {animationSteps.Count + 1}";
                stepNode["Actions"] = actions;
                animationSteps.Add(stepNode);
            }
        }
        // Master timeline events are not exported; a non-empty master only produces a warning.
        if (!scene.AnimationStore.Master.IsEmpty)
            log?.LogWarning("JPRES экспорт, слайд {0}, анимация —: события главной шкалы не имеют носителя в JPRES и не сохранены.",
                scene.Metadata.Id);
        // The transition warnings pass a null entry and so are logged with the dash placeholder.
        return new JpresSlideAnimations(BuildTransition(transition, (entry, message) =>
            log?.LogWarning("JPRES экспорт, слайд {0}, анимация {1}: {2}.", scene.Metadata.Id, entry?.Id ?? "—", message)),
            animationSteps, requiredEffects);
    }

    /// <summary>
    /// Produces one string per element id: a newline-joined list of JSON records for every entry
    /// that survives BuildSteps and ResolveEffect. Each record holds the step index, preset, kind,
    /// duration and delay in ticks, and the easing override, so the string changes when any of
    /// these or the entry's step changes. No warnings are raised. Step indices count every group
    /// BuildSteps returns, including empty ones that Build drops.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> BuildTargetSignatures(Scene scene, CancellationToken ct)
    {
        var signatures = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        List<List<AnimationEntry>> steps = BuildSteps(scene, null, ct);
        for (int stepIndex = 0; stepIndex < steps.Count; stepIndex++)
        {
            ct.ThrowIfCancellationRequested();
            foreach (AnimationEntry entry in steps[stepIndex])
            {
                if (ResolveEffect(entry, null) is null) continue;
                if (!signatures.TryGetValue(entry.ElementId, out var entries))
                    signatures.Add(entry.ElementId, entries = []);
                // The anonymous object's property names become the JSON keys: step, preset, Kind,
                // duration, delay and EasingOverride.
                entries.Add(JsonSerializer.Serialize(new
                {
                    step = stepIndex, preset = entry.PresetId, entry.Kind, duration = entry.Duration.Ticks,
                    delay = entry.Delay.Ticks, entry.EasingOverride
                }));
            }
        }
        return signatures.ToDictionary(
            item => item.Key, item => string.Join('\n', item.Value), StringComparer.Ordinal);
    }

    /// <summary>
    /// Flattens the three schedule phases into one ordered list of steps; each inner list holds the
    /// entries that play together on one click. Interactive entries and entries named by schedule
    /// diagnostics are only reported here. The callback receives null when a diagnostic's entry id
    /// is not found.
    /// </summary>
    private static List<List<AnimationEntry>> BuildSteps(Scene scene, Action<AnimationEntry?, string>? warn, CancellationToken ct)
    {
        foreach (AnimationEntry rejected in scene.AnimationStore.Entries.Where(static entry => entry.Interaction is not null))
            warn?.Invoke(rejected, "интерактивная анимация не представима в JPRES и пропущена; объект сохранён");
        foreach (AnimationScheduleDiagnostic diagnostic in scene.AnimationStore.Schedule.Diagnostics)
            warn?.Invoke(scene.AnimationStore.Entries.FirstOrDefault(entry => entry.Id == diagnostic.EntryId),
                $"некорректная зависимость анимации {diagnostic.Code}; действие пропущено, объект сохранён");

        var result = new List<List<AnimationEntry>>();
        void BuildPhase(IEnumerable<EntrySchedule> entries, bool isExit)
        {
            EntrySchedule[] ordered = [.. entries];
            // Start time of each click, by ordinal; ToDictionary throws if two OnClick entries in
            // one phase share an ordinal.
            Dictionary<int, TimeSpan> clickTimes =
                ordered.Where(item => item.Entry.Trigger == AnimationTrigger.OnClick)
                    .ToDictionary(item => item.ClickOrdinal, item => item.StartTime);
            var phase = new List<List<AnimationEntry>>();
            var entryGroupsByOrder = new Dictionary<int, List<AnimationEntry>>();
            List<AnimationEntry>? previous = null;
            List<AnimationEntry>? initial = null;
            List<AnimationEntry> Next()
            {
                var group = new List<AnimationEntry>();
                phase.Add(group);
                return group;
            }
            // The initial group is created lazily and inserted at index 0. Initial entries, and
            // any entries falling back to it, therefore form the phase's first step even if they
            // come after click steps in the schedule.
            List<AnimationEntry> Initial()
            {
                if (initial is null) { initial = []; phase.Insert(0, initial); }
                return initial;
            }
            foreach (EntrySchedule item in ordered)
            {
                ct.ThrowIfCancellationRequested();
                AnimationEntry entry = item.Entry;
                // Normal-mode none.in or none.out entries without keyframes carry no visible
                // state. They are left out silently but still act as references for later entries.
                bool noKeyFrameState = entry.PlaybackMode == AnimationPlaybackMode.Normal &&
                    entry.PresetId is "none.in" or "none.out" && !entry.HasAnyKeyFrames;
                // WithEntry joins the group already recorded for the referenced order: the
                // referenced entry's Order for property animations, TriggerRefOrder otherwise. If
                // no group is recorded yet it falls back to the initial group, as does
                // WithPrevious with no predecessor. Every other trigger opens a new step.
                List<AnimationEntry> group = entry.Trigger switch
                {
                    AnimationTrigger.Initial => Initial(),
                    AnimationTrigger.WithPrevious => previous ?? Initial(),
                    AnimationTrigger.WithEntry when
                        (entry.IsPropertyAnimation
                            ? scene.AnimationStore.Entries.FirstOrDefault(candidate => candidate.Id == entry.ReferenceEntryId)
                                ?.Order
                            : entry.TriggerRefOrder) is { } reference &&
                        entryGroupsByOrder.TryGetValue(reference, out List<AnimationEntry>? match) => match,
                    AnimationTrigger.WithEntry => Initial(),
                    AnimationTrigger.AfterPrevious or AnimationTrigger.AfterEntry =>
                        Next(),
                    AnimationTrigger.OnClick => Next(),
                    _ => Next()
                };
                if (!noKeyFrameState && entry.Interaction is null)
                {
                    // Only entries that start exactly at their click can become a JPRES step.
                    if (CanExport(scene, entry) && item.ClickOrdinal > 0 &&
                        clickTimes.TryGetValue(item.ClickOrdinal, out TimeSpan clickTime) &&
                        item.StartTime == clickTime)
                    {
                        group.Add(entry);
                    }
                    else
                    {
                        warn?.Invoke(entry, $"эффект {entry.PresetId}, его тайминг или пользовательские ключевые кадры не представимы в JPRES; анимация пропущена, объект сохранён");
                    }
                }
                // Recorded even when the entry was left out, so later WithPrevious and WithEntry
                // entries still join the step it was scheduled in; a group can therefore stay
                // empty.
                entryGroupsByOrder[entry.Order] = group;
                previous = group;
            }
            result.AddRange(phase);
        }
        // Phases are appended as entry, exit, emphasis, so all entry steps precede all exit steps
        // regardless of click ordinals.
        BuildPhase(scene.AnimationStore.Schedule.Entry, false);
        BuildPhase(scene.AnimationStore.Schedule.Exit, true);
        BuildPhase(scene.AnimationStore.Schedule.Emphasis, false);
        return result;
    }

    /// <summary>
    /// Maps a preset to a JPRES effect name, or returns null with a warning. Emphasis is limited to
    /// four presets plus media.play, and Normal-mode none presets yield null. Directional slide
    /// presets become Fade with a warning. Any zero-duration entry other than Play becomes None.
    /// </summary>
    private static string? ResolveEffect(AnimationEntry entry, Action<AnimationEntry, string>? warn)
    {
        if (entry.Kind == AnimationPresetKind.Emphasis &&
            entry.PresetId is not "flash.emphasis" and not "zoom.emphasis" and not "reveal.emphasis" and not "fade-move.emphasis" and not "media.play")
        {
            warn?.Invoke(entry, "анимация выделения не имеет эквивалента в JPRES и пропущена");
            return null;
        }
        if (entry.PlaybackMode == AnimationPlaybackMode.Normal &&
            entry.PresetId is "none.in" or "none.out")
        {
            if (entry.HasAnyKeyFrames)
                warn?.Invoke(entry, "пользовательские ключи пресета без анимации не имеют носителя JPRES и пропущены");
            return null;
        }
        // flash.emphasis at exactly 250 ms becomes None and at any other duration Fade. none
        // presets reach this switch only in non-Normal playback modes.
        string? effect = entry.PresetId switch
        {
            "none.in" or "none.out" => "None",
            "fade.in" or "fade.out" => "Fade",
            "zoom.in" or "zoom.out" => "Zoom",
            "flash.emphasis" => entry.Duration.TotalMilliseconds == 250 ? "None" : "Fade",
            "zoom.emphasis" => "Zoom",
            "reveal.in" or "reveal.out" or "reveal.emphasis" => "AppearanceLeftToRight",
            "fade-move.out" or "fade-move.in" or "fade-move.emphasis" => "FadeAndMove",
            "media.play" => "Play",
            "slide.in.right" or "slide.out.left" or "slide.in.left" or "slide.out.top"
                or "slide.in.bottom" or "slide.out.right" or "slide.in.top" or "slide.out.bottom" => "Fade",
            _ => null
        };
        if (effect is null)
        {
            warn?.Invoke(entry, $"пресет {entry.PresetId} не поддерживается JPRES и пропущен");
            return null;
        }
        if (effect == "Play") return effect;
        if (entry.PresetId is "slide.in.right" or "slide.out.left" or "slide.in.left" or "slide.out.top"
                or "slide.in.bottom" or "slide.out.right" or "slide.in.top" or "slide.out.bottom")
            warn?.Invoke(entry, "направленный вылет заменён плавным появлением или исчезновением Fade");
        // Example: a fade.out of zero duration resolves to None here, matching the zero expected
        // duration that CanExport allows.
        return entry.Duration == TimeSpan.Zero ? "None" : effect;
    }

    /// <summary>
    /// Chooses a built-in JPRES transition from Type and Direction and warns for each setting JPRES
    /// cannot keep. A zero DurationMs means no transition. Example: Type 0, Direction 3 and
    /// DurationMs 700 give SlideVertical with a warning that 700 ms became the built-in 500 ms.
    /// </summary>
    private static string BuildTransition(SceneTransitionSettings settings, Action<AnimationEntry?, string> warn)
    {
        if (settings.DurationMs == 0) return "None";
        int duration = 1000;
        // Type 0 slides left except for directions 2 and 3, types 2 and 5 both zoom, type 4
        // combines zoom and slide, and any other type falls back to CrossFade.
        string basic = settings.Type switch
        {
            0 => settings.Direction switch
            {
                2 => "SlideVerticalInv",
                3 => "SlideVertical",
                _ => "SlideLeft"
            },
            1 => "CrossFade",
            2 => "Zoom",
            5 => "Zoom",
            4 => settings.Direction is 2 or 3
                ? "ZoomAndSlideBottom" : "ZoomAndSlideLeft",
            _ => "CrossFade"
        };
        // Built-in durations are 500 ms for types 0, 2 and 5 and 1000 ms for the rest.
        duration = settings.Type switch
        {
            0 or 2 or 5 => 500,
            _ => 1000
        };
        if (settings.Type is not (0 or 1 or 2 or 4 or 5))
            warn(null, "раскрытие слайда Wipe заменено переходом CrossFade: JPRES не содержит эквивалента");
        if (settings.Type == 2)
            warn(null, "переход Zoom сохраняет масштабирование; изменение прозрачности Desktop не поддерживается этим переходом JPRES");
        if (settings.Type == 0 && settings.Direction == 1)
            warn(null, "переход вправо заменён переходом влево SlideLeft: JPRES не поддерживает это направление");
        if (settings.Type == 4 && (settings.Direction & 1) != 0)
            warn(null, "обратное направление комбинированного перехода задаётся в JPRES направлением навигации");
        if (settings.DurationMs != duration)
            warn(null, $"длительность перехода {settings.DurationMs} мс заменена встроенной длительностью JPRES {duration} мс");
        // The stored easing is an integer compared with the Custom enum value.
        if (settings.Easing != (int)EasingType.Custom)
            warn(null, "кривая перехода заменена встроенной кривой JPRES");
        return basic;
    }

    /// <summary>
    /// Creates a JSON object carrying only the $type key, which names the DTO class in
    /// namespace-and-assembly form; callers fill in the remaining properties.
    /// </summary>
    private static JsonObject NewDto(string name) => new()
    {
        ["$type"] = $"Jalinga.Educulus.Core.PresentationModelDTO.{name}, Jalinga.Educulus.Core"
    };

    /// <summary>
    /// One accepted entry waiting for its group check, with its resolved target, JPRES effect name
    /// and mode.
    /// </summary>
    private sealed record PendingAction(
        AnimationEntry Entry, JpresAnimationTarget Target, string Effect, string Mode);
}
