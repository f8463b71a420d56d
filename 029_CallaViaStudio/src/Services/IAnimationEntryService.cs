using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

public interface IAnimationEntryService
{
    /// <summary>Adds an entry without changing its timing.</summary>
    AnimationEntry AddEntry(Scene scene, AnimationEntry entry);

    /// <summary>Removes an entry and invalidates that element's value cache.</summary>
    bool RemoveEntry(Scene scene, AnimationEntry entry);

    /// <summary>Reorders an entry without changing its timing.</summary>
    void MoveEntry(Scene scene, int fromIndex, int toIndex);

    /// <summary>Recomputes the property-bound segment's value timeline.</summary>
    void RematerializeEntry(Scene scene, AnimationEntry entry);

    /// <summary>
    /// Updates logical timing and recalculates the entry's property value
    /// timeline when the animation provider owns one.
    /// </summary>
    void UpdateEntryTiming(
        Scene scene,
        AnimationEntry entry,
        TimeSpan previousDuration,
        bool updateEasing = false);

    /// <summary>Clears the scene's animation entries and element value caches.</summary>
    void ClearAll(Scene scene);
}
