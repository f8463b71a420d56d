/*
 * Manages a scene's animation entries by handing storage and ordering to the scene's animation
 * store and filling entries from catalog presets through the preset service. Adding stores the
 * entry first and then materializes it, so the preset is applied to an entry already in the store.
 * Timing edits take one of two paths: property animations are updated in place from their preset
 * and target element, and all others are rebuilt from the preset.
 */
using System.Linq;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

public sealed class AnimationEntryService : IAnimationEntryService
{
    private readonly ISceneAnimationPresetService _presets;

    public AnimationEntryService(ISceneAnimationPresetService presets)
    {
        _presets = presets ?? throw new System.ArgumentNullException(nameof(presets));
    }

    public AnimationEntry AddEntry(Scene scene, AnimationEntry entry)
    {
        scene.AnimationStore.AddEntry(entry);
        // An entry whose preset id is not found in the catalog stays in the store exactly as
        // given.
        Materialize(scene, entry);
        return entry;
    }

    public bool RemoveEntry(Scene scene, AnimationEntry entry) =>
        scene.AnimationStore.RemoveEntry(entry);

    public void MoveEntry(Scene scene, int fromIndex, int toIndex) =>
        scene.AnimationStore.MoveEntry(fromIndex, toIndex);

    public void RematerializeEntry(Scene scene, AnimationEntry entry) =>
        Materialize(scene, entry);

    public void ClearAll(Scene scene)
    {
        var entries = scene.AnimationStore.Entries;
        // Removal runs from the last index to the first, so if the list shrinks with each removal
        // the indices still to visit stay valid.
        for (var index = entries.Count - 1; index >= 0; index--)
            scene.AnimationStore.RemoveEntry(entries[index]);
    }

    public void UpdateEntryTiming(
        Scene scene,
        AnimationEntry entry,
        System.TimeSpan previousDuration,
        bool updateEasing = false)
    {
        // Component-track segments may differ, so there is no canonical preset
        // shape to rebuild them from. Their timing is edited as an explicit range.
        if (!entry.IsPropertyAnimation)
        {
            // Rebuilt whole from its preset; previousDuration and updateEasing play no part on
            // this path.
            RematerializeEntry(scene, entry);
            return;
        }

        var preset = AnimationPresetCatalog.FindById(entry.PresetId);
        // The target element is required; a missing one throws before any timing is changed.
        var target = scene.Elements.FirstOrDefault(e => e.Id == entry.ElementId)
            ?? throw new System.InvalidOperationException(
                "Cannot edit animation timing without its target element.");

        PresetMaterializer.UpdateTiming(
            entry, preset, target, previousDuration, updateEasing);
        // Invalidated after the in-place update so the store's schedule is recomputed from the new
        // timing.
        scene.AnimationStore.InvalidateSchedule();
    }

    private void Materialize(Scene scene, AnimationEntry entry)
    {
        var preset = AnimationPresetCatalog.FindById(entry.PresetId);
        if (preset is null)
            return;

        _presets.ApplyPresetToEntry(scene, entry, preset);
    }
}
