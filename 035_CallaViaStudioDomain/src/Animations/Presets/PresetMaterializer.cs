/*
 * Turns a preset into keyframe tracks on an AnimationEntry. Apply clears every existing track,
 * runs the preset's Build through a context whose callback routes each keyframe to the generic
 * AddToEntry via cached reflection, then stores the anchor bounds and fills in constant tracks the
 * playback mode needs. UpdateTiming retimes an existing entry after its duration changes, and can
 * first rebuild the preset on a scratch copy that RetimeKeyFrames receives as its target.
 */
using System.Collections.Concurrent;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations.Presets
{
    /// <summary>
    /// Переводит пресет в ключевые кадры конкретного входа расписания.
    /// Пресет остаётся генератором ключевых кадров; запись результата не содержит его типа.
    /// </summary>
    public static class PresetMaterializer
    {
        /// <summary>
        /// Holds one closed AddToEntry&lt;T&gt; per keyframe value type, so GetMethod and
        /// MakeGenericMethod run once per type; a concurrent dictionary lets several threads look
        /// it up.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, System.Reflection.MethodInfo> s_addToEntryCache = new();

        public static void UpdateTiming(
            AnimationEntry entry,
            IAnimationPreset? preset,
            SceneElement element,
            TimeSpan previousDuration,
            bool updateEasing = false)
        {
            ArgumentNullException.ThrowIfNull(entry);
            if (!entry.IsPropertyAnimation)
                throw new InvalidOperationException("In-place timing edits require property animation playback.");

            AnimationEntry? target = null;
            // The scratch copy shares the duration, easing override, playback mode and
            // AnchorBounds, so Build sees the same bounds as the live entry, and Apply on it
            // leaves entry untouched.
            if (updateEasing && preset is not null)
            {
                ArgumentNullException.ThrowIfNull(element);
                target = new AnimationEntry(entry.ElementId, preset.Id, entry.Kind, entry.Duration,
                    TimeSpan.Zero, AnimationTrigger.WithStart, null, null, entry.EasingOverride, entry.PlaybackMode)
                {
                    AnchorBounds = entry.AnchorBounds
                };
                Apply(target, preset, element);
            }
            // Target is null when easing is not being updated or no preset is given.
            entry.RetimeKeyFrames(previousDuration, target, updateEasing);
        }

        public static void Apply(AnimationEntry entry, IAnimationPreset preset, SceneElement element)
        {
            if (entry is null) throw new ArgumentNullException(nameof(entry));
            if (preset is null) throw new ArgumentNullException(nameof(preset));
            if (element is null) throw new ArgumentNullException(nameof(element));

            // An entry with no anchor is being materialized for the first time: Build falls back
            // to element.Bounds, those bounds are stored below, and later reapplications reuse
            // that stored rectangle.
            bool idle = entry.AnchorBounds is null;

            // Если задаётся новый пресет на существующую запись, сохраняем значение выделения
            // для формирования корректных стартовых ключевых кадров.
            ColorRgba? anchorColor = null;
            // This must run before the tracks are removed below, because the last keyframe of the
            // old track is the only source of the starting colour.
            if (preset is ColorEmphasisPreset ceReplace &&
                entry.GetTimeline<ColorRgba>(ceReplace.PropertyPath) is { IsEmpty: false } existingColorTimeline)
            {
                anchorColor = existingColorTimeline.KeyFrames[^1].Value;
            }

            float? anchorFontScale = null;
            if (preset is FontSizeEmphasisPreset &&
                entry.GetTimeline<float>("Properties.FontScale") is { IsEmpty: false } existingScaleTimeline)
            {
                anchorFontScale = existingScaleTimeline.KeyFrames[^1].Value;
            }

            // Удаляем все дорожки пресетов перед применением нового.
            var pathsToRemove = new List<string>();
            // Keys are copied first so the collection is not modified while it is being
            // enumerated.
            foreach (var pair in entry.KeyFrames)
            {
                pathsToRemove.Add(pair.Key);
            }
            foreach (var path in pathsToRemove)
            {
                entry.RemoveTimeline(path);
            }

            // keyFrameType is the keyframe's value type, and it selects the AddToEntry<T> that
            // matches the KeyFrame<T> being added.
            var ctx = new AnimationPresetApplyContext(
                (path, keyFrameType, kf) =>
                {
                    var method = GetAddToEntryMethod(keyFrameType);
                    method.Invoke(null, new object[] { entry, path, kf });
                },
                entry.EasingOverride, anchorColor, anchorFontScale);

            preset.Build(element, entry.Duration, ctx, idle ? null : entry.AnchorBounds);

            if (idle)
                entry.AnchorBounds = element.Bounds;

            // Sequence entries get a keyframe at time zero, taken from the anchor rectangle, for
            // each bounds channel and for opacity that Build left unset; opacity is 0 for
            // NoExitPreset.
            if (entry.PlaybackMode == AnimationPlaybackMode.Sequence)
            {
                // This is non-null here, because the idle branch above assigned it if it was
                // missing.
                var anchor = entry.AnchorBounds!.Value;
                AddConstantIfMissing(entry, "Bounds.X", anchor.X);
                AddConstantIfMissing(entry, "Bounds.Y", anchor.Y);
                AddConstantIfMissing(entry, "Bounds.Width", anchor.Width);
                AddConstantIfMissing(entry, "Bounds.Height", anchor.Height);
                AddConstantIfMissing(entry, "Opacity", preset is NoExitPreset ? 0f : element.Opacity);
            }
            else if (entry.PlaybackMode == AnimationPlaybackMode.PropertySequence &&
                     (preset is NoEntryPreset or NoExitPreset))
            {
                AddConstantIfMissing(entry, "Opacity", preset is NoExitPreset ? 0f : element.Opacity);
            }
        }

        /// <summary>
        /// Only a missing track counts; an existing but empty timeline is left unchanged.
        /// </summary>
        private static void AddConstantIfMissing<T>(AnimationEntry entry, string path, T value)
        {
            if (entry.GetTimeline<T>(path) is not null)
                return;
            var timeline = entry.GetOrCreateTimeline<T>(path);
            timeline.Add(new KeyFrame<T>(
                TimeSpan.Zero,
                value,
                BuiltInEasing.For(entry.EasingOverride ?? EasingType.CssEase)));
        }

        /// <summary>
        /// Example: for a zero-length Sequence entry a slide writes a start and an end keyframe,
        /// both at time zero, and clearing keeps only the end one.
        /// </summary>
        private static void AddToEntry<T>(AnimationEntry entry, string path, KeyFrame<T> kf)
        {
            var timeline = entry.GetOrCreateTimeline<T>(path);
            // For a zero-length Sequence, only the latest preset owns every hold track.
            if (entry.IsSequence && entry.Duration == TimeSpan.Zero)
                timeline.Clear();
            timeline.Add(kf);
        }

        /// <summary>
        /// Resolves the single private static AddToEntry and closes it over the value type, e.g.
        /// double for Bounds.Y keyframes.
        /// </summary>
        private static System.Reflection.MethodInfo GetAddToEntryMethod(Type valueType)
            => s_addToEntryCache.GetOrAdd(valueType, t =>
                typeof(PresetMaterializer)
                .GetMethod(nameof(AddToEntry), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
                .MakeGenericMethod(t));
    }
}
