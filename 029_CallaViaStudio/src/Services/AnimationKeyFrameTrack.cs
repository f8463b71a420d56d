/*
 * Gives callers a non-generic handle on one typed key-frame timeline of an animation entry, with
 * the value type chosen at runtime. Open builds a Track<T> through a generic factory cached per
 * type. The track records the timeline's key frames and version when it is opened. Each edit it
 * makes rebases the expected version, so IsCurrent and Restore can tell its own edits apart from
 * edits made elsewhere or a swapped timeline.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Snapshots;

namespace CallaVia.Studio.Services;

internal abstract class AnimationKeyFrameTrack(AnimationEntry entry, string path)
{
    private sealed class Track<T>(AnimationEntry entry, string path, AnimationTimeline<T> timeline) : AnimationKeyFrameTrack(entry, path)
    {
        private readonly AnimationTimeline<T> _timeline = timeline;
        /// <summary>
        /// Key frames as they were at open time; Move and Restore rebuild from them, and HasChanges
        /// compares against them.
        /// </summary>
        private readonly ImmutableArray<KeyFrame<T>> _before = timeline.KeyFrames;
        /// <summary>
        /// Version the timeline should have if only this track has edited it; every mutating method
        /// resets it after its own edit.
        /// </summary>
        private long _expectedVersion = timeline.Version;

        public override Type ValueType => typeof(T);
        /// <summary>
        /// False when the entry now holds a different timeline object at this path, or when the
        /// timeline was edited outside this track.
        /// </summary>
        public override bool IsCurrent => ReferenceEquals(Entry.GetTimeline<T>(Path), _timeline) && _timeline.Version == _expectedVersion;
        /// <summary>
        /// ImmutableArray inequality compares the underlying arrays by reference, so a new
        /// key-frame array counts as a change even when its frames are equal.
        /// </summary>
        public override bool HasChanges => _before != _timeline.KeyFrames;
        public override int Count => _timeline.Count;
        public override IAnimationSnapshot Before { get; } = AnimationSnapshot<T>.Capture(entry, path, timeline);
        public override IAnimationSnapshot Capture() => AnimationSnapshot<T>.Capture(Entry, Path, _timeline);
        public override object Frame(int index) => _timeline.KeyFrames[index];
        public override object Value(int index) => _timeline.KeyFrames[index].Value!;
        public override TimeSpan Time(int index) => _timeline.KeyFrames[index].KeyTime;
        public override BezierHandles? Handles(int index) => _timeline.KeyFrames[index].BezierHandles;
        public override object Evaluate(TimeSpan time, object fallback) => _timeline.Evaluate(time, (T)fallback)!;
        public override void Upsert(TimeSpan time, object value, object initial)
        {
            // Anchors an empty timeline: keying at 2s on an empty track first adds a linear frame
            // at zero holding initial, giving two frames, while keying at zero adds just the one
            // frame.
            if (_timeline.Count == 0 && time > TimeSpan.Zero) _timeline.Add(new(TimeSpan.Zero, (T)initial, BuiltInEasing.Linear));
            int replace = -1;
            // Scans the whole list, so if several frames share the time, the last of them is the
            // one replaced.
            for (int index = 0; index < _timeline.Count; index++) if (_timeline.KeyFrames[index].KeyTime == time) replace = index;
            // Replacing keeps the existing frame's easing and handles and changes only its value;
            // a newly added frame gets linear easing.
            if (replace >= 0) _timeline.Replace(replace, _timeline.KeyFrames[replace].WithValue((T)value));
            else _timeline.Add(new(time, (T)value, BuiltInEasing.Linear));
            _expectedVersion = _timeline.Version;
        }

        /// <summary>
        /// Rolls back to the opening frames only when nothing outside this track has edited the
        /// timeline since its last edit; otherwise it does nothing.
        /// </summary>
        public override void Restore() { if (_timeline.Version == _expectedVersion) { _timeline.ReplaceAll(_before); _expectedVersion = _timeline.Version; } }

        public override int[] Move(int[] indices, TimeSpan delta)
        {
            var selected = indices.ToHashSet();
            // Always starts from the opening frames, so delta is the total offset since open and
            // repeated calls do not accumulate; indices refer to that opening order. Ties on the
            // new time keep the old order. Example: times 0s,1s,2s with index 0 moved by 1.5s
            // become 1s,1.5s,2s, from old indices 1,0,2.
            var moved = _before.Select((frame, index) => (Frame: selected.Contains(index) ? delta == TimeSpan.Zero ? frame : frame.WithKeyTime(frame.KeyTime + delta) : frame, OldIndex: index)).OrderBy(x => x.Frame.KeyTime).ThenBy(x => x.OldIndex).ToArray();
            // A zero delta puts back the opening frames unchanged.
            _timeline.ReplaceAll(delta == TimeSpan.Zero ? _before : moved.Select(x => x.Frame).ToImmutableArray());
            _expectedVersion = _timeline.Version;
            // Returns where each selected frame landed in the new order; in the example above the
            // result is [1].
            return moved.Select((x, i) => (x.OldIndex, i)).Where(x => selected.Contains(x.OldIndex)).Select(x => x.Item2).ToArray();
        }

        public override void Remove(int[] indices)
        {
            var selected = indices.ToHashSet();
            // Indices refer to the current frame order; duplicate or out-of-range indices match
            // nothing extra.
            _timeline.ReplaceAll([.. _timeline.KeyFrames.Where((_, index) => !selected.Contains(index))]);
            _expectedVersion = _timeline.Version;
        }

        public override void SetEasing(int[] indices, IEasing easing)
        {
            // Easing lives on the frame that ends a segment, so index 0 has no segment before it
            // and is skipped. The Bezier handles on both sides of the segment are cleared. Frames
            // are reread on each pass, so adjacent selected indices see the earlier replacements.
            foreach (int index in indices)
                if (index > 0)
                {
                    var left = _timeline.KeyFrames[index - 1]; var right = _timeline.KeyFrames[index];
                    _timeline.Replace(index - 1, left.WithBezier(left.BezierHandles?.WithoutOut()));
                    _timeline.Replace(index, right.WithEasing(easing).WithBezier(right.BezierHandles?.WithoutIn()));
                }
            _expectedVersion = _timeline.Version;
        }

        public override void ReplaceValue(int index, object value) { _timeline.Replace(index, _timeline.KeyFrames[index].WithValue((T)value)); _expectedVersion = _timeline.Version; }
        public override void SetHandles(int index, BezierHandles? handles) { _timeline.Replace(index, _timeline.KeyFrames[index].WithBezier(handles)); _expectedVersion = _timeline.Version; }

        public override void Paste(IReadOnlyList<(object Frame, TimeSpan Time)> frames)
        {
            var replaceTimes = frames.Select(item => item.Time).ToHashSet();
            // Existing frames at any pasted time are dropped, each pasted frame is retimed and
            // cast to KeyFrame<T>, and the merged list is sorted by time; a frame of another value
            // type makes the cast throw.
            _timeline.ReplaceAll([.. _timeline.KeyFrames.Where(frame => !replaceTimes.Contains(frame.KeyTime)).Concat(frames.Select(item => ((KeyFrame<T>)item.Frame).WithKeyTime(item.Time))).OrderBy(frame => frame.KeyTime)]);
            _expectedVersion = _timeline.Version;
        }
    }

    public AnimationEntry Entry { get; } = entry; public string Path { get; } = path;
    /// <summary>
    /// Reflection closes Create&lt;T&gt; over the runtime type once per type and stores it in
    /// Factories; later opens of that type only invoke the cached method.
    /// </summary>
    public static AnimationKeyFrameTrack? Open(AnimationEntry entry, string path, Type type, bool create = false) => (AnimationKeyFrameTrack?)Factories.GetOrAdd(type, static t => typeof(AnimationKeyFrameTrack).GetMethod(nameof(Create), BindingFlags.Static | BindingFlags.NonPublic)!.MakeGenericMethod(t)).Invoke(null, [entry, path, create]);
    /// <summary>
    /// With create false, a missing timeline gives null; with create true, the entry is asked to
    /// make one.
    /// </summary>
    private static AnimationKeyFrameTrack? Create<T>(AnimationEntry entry, string path, bool create) { var timeline = create ? entry.GetOrCreateTimeline<T>(path) : entry.GetTimeline<T>(path); return timeline is null ? null : new Track<T>(entry, path, timeline); }
    public abstract Type ValueType { get; } public abstract bool IsCurrent { get; } public abstract bool HasChanges { get; } public abstract int Count { get; } public abstract IAnimationSnapshot Before { get; } public abstract IAnimationSnapshot Capture(); public abstract object Frame(int index); public abstract object Value(int index); public abstract TimeSpan Time(int index); public abstract BezierHandles? Handles(int index); public abstract void Restore(); public abstract int[] Move(int[] indices, TimeSpan delta); public abstract void Remove(int[] indices); public abstract void SetEasing(int[] indices, IEasing easing); public abstract void ReplaceValue(int index, object value); public abstract void SetHandles(int index, BezierHandles? handles); public abstract void Paste(IReadOnlyList<(object Frame, TimeSpan Time)> frames); public abstract object Evaluate(TimeSpan time, object fallback); public abstract void Upsert(TimeSpan time, object value, object initial);
    private static readonly ConcurrentDictionary<Type, System.Reflection.MethodInfo> Factories = new();
}
