/*
 * Describes one row of the animation timeline and reads its key frames through a delegate given at
 * construction, so each ReadKeyFrames call returns the current data. ForProperty builds a row for
 * one animated property of an entry and reads the typed timeline through reflection. ForMaster
 * builds a row whose items are the scene's master triggers. Both kinds of row produce
 * TimelineKeyFrameSnapshot values with index, time and easing data.
 */
using System.Reflection;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Controls.Animation.Timeline;

/// <summary>Timeline track projection.</summary>
public sealed class TimelineTrack
{
    /// <summary>
    /// Called on every ReadKeyFrames call; nothing is cached.
    /// </summary>
    private readonly Func<IReadOnlyList<TimelineKeyFrameSnapshot>> _readKeyFrames;

    public string DisplayName { get; }

    public string? ElementId { get; }

    public AnimationEntry? Entry { get; }

    public string? PropertyPath { get; }

    public AnimationPhase Phase { get; }

    public string PropertyDisplayName { get; }

    public string PhaseAndPropertyLabel { get; }

    public Type? ValueType { get; }

    /// <summary>
    /// A track without an element id is treated as the master trigger row.
    /// </summary>
    public bool IsMasterTrack => ElementId is null;

    public TimelineTrack(
        string displayName,
        string? elementId,
        AnimationEntry? entry,
        string? propertyPath,
        Type? valueType,
        Func<IReadOnlyList<TimelineKeyFrameSnapshot>> readKeyFrames,
        AnimationPhase phase = default,
        string? propertyDisplayName = null)
    {
        DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
        ElementId = elementId;
        Entry = entry;
        PropertyPath = propertyPath;
        ValueType = valueType;
        Phase = phase;
        PropertyDisplayName = propertyDisplayName ?? string.Empty;
        // The default phase gives an empty label, so rows built without a phase show no phase or
        // property caption.
        PhaseAndPropertyLabel = phase == default(AnimationPhase)
            ? string.Empty
            : $"{AnimationLocalization.PhaseDisplayName(phase)} · {PropertyDisplayName}";
        _readKeyFrames = readKeyFrames ?? throw new ArgumentNullException(nameof(readKeyFrames));
    }

    public IReadOnlyList<TimelineKeyFrameSnapshot> ReadKeyFrames() => _readKeyFrames();

    public static TimelineTrack ForProperty(
        Scene scene,
        AnimationEntry entry,
        string propertyPath,
        Type valueType,
        string displayName)
    {
        // An unlisted effective kind throws, and the exception reports the entry's Kind rather
        // than its effective kind.
        var phase = entry.EffectiveKind switch
        {
            AnimationPresetKind.Entry => AnimationPhase.Entry,
            AnimationPresetKind.Exit => AnimationPhase.Exit,
            AnimationPresetKind.Emphasis => AnimationPhase.Emphasis,
            _ => throw new ArgumentOutOfRangeException(nameof(entry), entry.Kind, null)
        };
        var propertyDisplayName = AnimationLocalization.PropertyDisplayName(propertyPath);
        return new TimelineTrack(
            displayName,
            entry.ElementId,
            entry,
            propertyPath,
            valueType,
            () =>
            {
                // GetTimeline is generic over the value type, which is only known here as a Type.
                // It is closed with MakeGenericMethod and invoked through reflection on each read.
                var getTimeline = typeof(AnimationEntry).GetMethod(nameof(AnimationEntry.GetTimeline))!;
                var generic = getTimeline.MakeGenericMethod(valueType);
                var timeline = generic.Invoke(entry, [propertyPath]);
                if (timeline is null) return [];

                var timelineType = timeline.GetType();
                var keyFrames = timelineType.GetProperty("KeyFrames")!.GetValue(timeline);
                if (keyFrames is null) return [];

                // The key frames are read through a public Length property and an int indexer. A
                // missing member throws when the frames are read, not when the track is built.
                var length = (int)keyFrames.GetType().GetProperty("Length")!.GetValue(keyFrames)!;
                var getItem = keyFrames.GetType().GetMethod("get_Item", BindingFlags.Instance | BindingFlags.Public, [typeof(int)])!;
                var result = new TimelineKeyFrameSnapshot[length];
                for (var i = 0; i < length; i++)
                {
                    var kf = getItem.Invoke(keyFrames, [i])!;
                    var keyTime = (TimeSpan)kf.GetType().GetProperty("KeyTime")!.GetValue(kf)!;
                    var handles = kf.GetType().GetProperty("BezierHandles")!.GetValue(kf);
                    // Only a boxed BezierHandles value counts as handles, and HasBezier follows
                    // whether any were found.
                    var bezier = handles is BezierHandles h ? (BezierHandles?)h : null;
                    var easing = kf.GetType().GetProperty("Easing")!.GetValue(kf) as IEasing;
                    result[i] = new TimelineKeyFrameSnapshot(i, keyTime, bezier is not null, easing, bezier);
                }
                return result;
            },
            phase,
            propertyDisplayName);
    }

    private static Domain.Elements.SceneElement? FindElement(Scene scene, string elementId)
    {
        for (var i = 0; i < scene.Elements.Count; i++)
            if (scene.Elements[i].Id == elementId) return scene.Elements[i];
        return null;
    }

    /// <summary>
    /// Each trigger's position becomes the snapshot index and its time becomes the key time. Master
    /// items carry no easing or Bezier data.
    /// </summary>
    public static TimelineTrack ForMaster(Scene scene) =>
        new(
            "Мастер · триггеры",
            null,
            null,
            null,
            null,
            () => scene.AnimationStore.Master.Triggers.Select(
                (t, i) => new TimelineKeyFrameSnapshot(i, t.Time, false, null, null)).ToArray());
}

public readonly record struct TimelineKeyFrameSnapshot(
    int Index,
    TimeSpan KeyTime,
    bool HasBezier,
    IEasing? Easing,
    BezierHandles? Handles);
