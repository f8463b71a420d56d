using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

/// <summary>
/// Implements single entry application.
/// Materializes and applies preset to single animation entry using parent element bounds.
/// </summary>
public sealed class SceneAnimationPresetService : ISceneAnimationPresetService
{
    /// <summary>
    /// Initializes the scene animation preset service.
    /// </summary>
    public SceneAnimationPresetService()
    {
    }

    /// <summary>
    /// Applies the supplied preset.
    /// Materializes preset using element bounds and invalidates animation schedule so
    /// renderer's next pass reflects new track.
    /// </summary>
    /// <param name="scene">Owning scene whose <see cref="SceneAnimationStore"/> holds the entry.</param>
    /// <param name="entry">Animation entry to overwrite with the materialized preset values.</param>
    /// <param name="preset">Preset to materialize and apply.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="scene"/>, <paramref name="entry"/>, or <paramref name="preset"/> is <c>null</c>.</exception>
    public void ApplyPresetToEntry(
        Scene scene,
        AnimationEntry entry,
        IAnimationPreset preset)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));
        if (entry == null)
            throw new ArgumentNullException(nameof(entry));
        if (preset == null)
            throw new ArgumentNullException(nameof(preset));

        SceneElement? parent = null;
        // The entry's element is found by id in scene order; the first match wins.
        for (var i = 0; i < scene.Elements.Count; i++)
        {
            if (scene.Elements[i].Id == entry.ElementId)
            {
                parent = scene.Elements[i];
                break;
            }
        }

        // An entry whose element is no longer in the scene is left unchanged, and the schedule is
        // not invalidated.
        if (parent == null)
            return;

        PresetMaterializer.Apply(entry, preset, parent);
        // Invalidation follows materialization so the schedule is rebuilt from the new track
        // values.
        scene.AnimationStore.InvalidateSchedule();
    }
}
