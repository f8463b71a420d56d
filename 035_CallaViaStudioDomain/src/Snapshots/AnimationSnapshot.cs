using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Domain.Snapshots;

/// <summary>
/// Captured timeline for one (elementId, propertyPath) animation entry.
/// Restoring rebinds to the live entry on the scene's animation store by entry id.
/// </summary>
public sealed class AnimationSnapshot<T> : IAnimationSnapshot, IAnimationSnapshotSource where T : notnull
{
    public string    EntryId      { get; }   // AnimationEntry.Id
    public string    ElementId    { get; }
    public string    PropertyPath { get; }
    public Type      ValueType    => typeof(T);
    /// <summary>
    /// Only set by the private constructor used from CaptureCurrent, so it is true only when the
    /// live property had a timeline of type T at capture time, even an empty one.
    /// </summary>
    private readonly bool _preserveEmptyTimeline;
    public ImmutableArray<KeyFrame<T>> KeyFrames { get; }

    /// <summary>Construct an immutable AnimationSnapshot.</summary>
    /// <param name="entryId">AnimationEntry.Id.</param>
    /// <param name="elementId">Element target.</param>
    /// <param name="propertyPath">Property path (e.g. "Opacity").</param>
    /// <param name="keyFrames">Captured key frames (default becomes empty).</param>
    public AnimationSnapshot(string entryId, string elementId, string propertyPath, ImmutableArray<KeyFrame<T>> keyFrames)
    {
        EntryId      = entryId     ?? throw new ArgumentNullException(nameof(entryId));
        ElementId    = elementId   ?? throw new ArgumentNullException(nameof(elementId));
        PropertyPath = propertyPath ?? throw new ArgumentNullException(nameof(propertyPath));
        // A default ImmutableArray would throw on IsEmpty or Length, so it is normalised to Empty
        // here.
        KeyFrames    = keyFrames.IsDefault ? ImmutableArray<KeyFrame<T>>.Empty : keyFrames;
    }

    /// <summary>
    /// Convenience factory: snapshot the entry's timeline using a known
    /// property path and type.
    /// </summary>
    /// <param name="entry">Animation entry holding the timeline.</param>
    /// <param name="propertyPath">Property name.</param>
    /// <param name="timeline">Timeline to copy.</param>
    /// <returns>Immutable snapshot.</returns>
    public static AnimationSnapshot<T> Capture(AnimationEntry entry, string propertyPath, AnimationTimeline<T> timeline)
    {
        return new AnimationSnapshot<T>(entry.Id, entry.ElementId, propertyPath, timeline.KeyFrames);
    }

    /// <summary>
    /// Used only by CaptureCurrent so that an empty captured timeline can be told apart from a
    /// property that had no timeline at all.
    /// </summary>
    private AnimationSnapshot(string entryId, string elementId, string propertyPath,
                              ImmutableArray<KeyFrame<T>> keyFrames, bool preserveEmptyTimeline)
        : this(entryId, elementId, propertyPath, keyFrames)
    {
        _preserveEmptyTimeline = preserveEmptyTimeline;
    }

    // Captures the live timeline for this property. If the property is currently
    // animated with a different value type, this instantiation cannot represent
    // it, so capturing fails instead of restoring with the wrong type later.
    IAnimationSnapshot IAnimationSnapshotSource.CaptureCurrent(SceneAnimationStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        AnimationEntry? entry = FindEntry(store);
        AnimationTimeline<T>? timeline = entry?.GetTimeline<T>(PropertyPath);
        // A null timeline on an existing entry can mean either no timeline or a timeline of
        // another type; the loop below separates the two cases.
        if (entry is not null && timeline is null)
        {
            foreach (KeyValuePair<string, object> liveProperty in entry.KeyFrames)
            {
                if (string.Equals(liveProperty.Key, PropertyPath, StringComparison.Ordinal))
                    throw new InvalidOperationException("Property '" + PropertyPath + "' currently has a different timeline value type.");
            }
        }
        // Falls back to the stored ElementId when the entry no longer exists, so the snapshot
        // still carries an identity and restores as a no-op.
        return new AnimationSnapshot<T>(EntryId, entry?.ElementId ?? ElementId,
            PropertyPath, timeline?.KeyFrames ?? ImmutableArray<KeyFrame<T>>.Empty, timeline is not null);
    }

    /// <summary>
    /// Restore the captured timeline into <paramref name="store"/>. When
    /// the entry has been removed, this is a no-op.
    /// </summary>
    public void Restore(SceneAnimationStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        AnimationEntry? entry = FindEntry(store);
        if (entry is null) return; // entry removed – nothing to restore
        // Empty key frames without the preserve flag mean the property was not animated at
        // capture, so restoring removes the timeline rather than leaving an empty one.
        if (KeyFrames.IsEmpty && !_preserveEmptyTimeline)
        {
            entry.RemoveTimeline(PropertyPath);
            store.InvalidateSchedule();
            return;
        }

        // The schedule is invalidated on both paths after the key frames change.
        AnimationTimeline<T> timeline = entry.GetOrCreateTimeline<T>(PropertyPath);
        timeline.ReplaceAll(KeyFrames);
        store.InvalidateSchedule();
    }

    /// <summary>Returns the live entry in <paramref name="store"/> matching EntryId, or null.</summary>
    private AnimationEntry? FindEntry(SceneAnimationStore store)
    {
        // Linear search by ordinal id; the first match wins if ids repeat.
        for (int i = 0; i < store.Entries.Count; i++)
        {
            if (string.Equals(store.Entries[i].Id, EntryId, StringComparison.Ordinal))
                return store.Entries[i];
        }
        return null;
    }

    /// <summary>No-op — animation snapshots have no native resources.</summary>
    public void Dispose() { }
    

    /// <summary>
    /// Human-readable snapshot description: type name + property path + keyframe count.
    /// </summary>
    public override string ToString() => $"AnimationSnapshot<{typeof(T).Name}>(entry={EntryId} :: {PropertyPath}, {KeyFrames.Length} kfs)";
}
