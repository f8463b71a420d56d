/*
 * Holds one fixed, ordered list of preset instances, built once when the type is initialised, and
 * answers lookups over it: per-kind filters for an element type, and an exact-id search. The
 * media-play preset stays in the full list, so FindById can still return it, but it is left out of
 * the visual list that the three kind filters read. Directional slide and reveal presets appear as
 * several instances of one class that differ only by constructor arguments.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations.Presets;

public static class AnimationPresetCatalog
{
    public static ImmutableArray<IAnimationPreset> AllPresets { get; } =
        ImmutableArray.Create<IAnimationPreset>(
            new FadeInPreset(),
            new SlideInPreset(SlideDirection.Bottom),
            new SlideInPreset(SlideDirection.Top),
            new SlideInPreset(SlideDirection.Left),
            new SlideInPreset(SlideDirection.Right),
            new ZoomInPreset(),
            new NoEntryPreset(),
            new FadeOutPreset(),
            new SlideOutPreset(SlideDirection.Bottom),
            new SlideOutPreset(SlideDirection.Top),
            new SlideOutPreset(SlideDirection.Left),
            new SlideOutPreset(SlideDirection.Right),
            new ZoomOutPreset(),
            new NoExitPreset(),
            new PulseEmphasisPreset(),
            new GrowShrinkEmphasisPreset(),
            new SpinEmphasisPreset(),
            new TransparencyEmphasisPreset(),
            new FlashEmphasisPreset(),
            new ColorEmphasisPreset(ColorEmphasisTarget.Fill),
            new ColorEmphasisPreset(ColorEmphasisTarget.Line),
            new ColorEmphasisPreset(ColorEmphasisTarget.Font),
            new FontSizeEmphasisPreset(),
            new NoEmphasisPreset(),
            new ZoomEmphasisPreset(),
            new RevealPreset(AnimationPresetKind.Entry, false),
            new RevealPreset(AnimationPresetKind.Exit, false),
            new RevealPreset(AnimationPresetKind.Emphasis, false),
            new RevealPreset(AnimationPresetKind.Entry, true),
            new RevealPreset(AnimationPresetKind.Exit, true),
            new RevealPreset(AnimationPresetKind.Emphasis, true),
            new MediaPlayPreset());

    /// <summary>
    /// Filtered once from AllPresets and keeps its order, so each kind filter below yields presets
    /// in catalog order, e.g. entry results list fade before any slide that applies.
    /// </summary>
    public static ImmutableArray<IAnimationPreset> VisualPresets { get; } =
        AllPresets.Where(static preset => preset is not MediaPlayPreset).ToImmutableArray();

    /// <summary>
    /// Each call re-runs the filter lazily; AppliesTo decides per preset whether the element type
    /// is supported.
    /// </summary>
    public static IEnumerable<IAnimationPreset> EntryPresetsFor(ElementType type) =>
        VisualPresets.Where(p => p.Kind == AnimationPresetKind.Entry && p.AppliesTo(type));

    public static IEnumerable<IAnimationPreset> ExitPresetsFor(ElementType type) =>
        VisualPresets.Where(p => p.Kind == AnimationPresetKind.Exit && p.AppliesTo(type));

    public static IEnumerable<IAnimationPreset> EmphasisPresetsFor(ElementType type) =>
        VisualPresets.Where(p => p.Kind == AnimationPresetKind.Emphasis && p.AppliesTo(type));

    /// <summary>
    /// Linear, ordinal and case-sensitive scan; the first match is returned, so if two entries
    /// shared an Id the earlier one would win, and null comes back when nothing matches.
    /// </summary>
    public static IAnimationPreset? FindById(string id)
    {
        for (var i = 0; i < AllPresets.Length; i++)
        {
            if (string.Equals(AllPresets[i].Id, id, StringComparison.Ordinal))
            {
                return AllPresets[i];
            }
        }

        return null;
    }
}
