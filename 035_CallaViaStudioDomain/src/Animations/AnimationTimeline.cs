/*
 * Stores a time-sorted array of key frames for one value type and computes the value at any time.
 * Every edit builds a new array, publishes it with a volatile write and then bumps a version
 * counter. Readers take one volatile read and work on that array only, so playback can hold a
 * shared snapshot while editing continues. Evaluate clamps to the end frames, finds the
 * surrounding pair by binary search and blends them with easing, or with a Bezier curve when a
 * handle side is enabled. Retimed builds a rescaled copy.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using CallaVia.Studio.Domain.Animations.Animators;

namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// 属性动画的运行时时间线数据，存储排序的关键帧并负责评估。
/// 纯数据储存：所有关键帧的增删改通过方法或属性完成，不暴露原始数组。
/// </summary>
public sealed class AnimationTimeline<T> : IAnimationTimeline, IAnimationTimelineSnapshotSource, IAnimationTimelineTimingEditor
{
    /// <summary>
    /// Resolved once per closed type T, so all timelines of the same T share this animator.
    /// </summary>
    private static readonly Animator<T> _animator = AnimatorRegistry.Get<T>();
    /// <summary>
    /// Tells EvaluateBezier whether T can be blended at all; when it is false the Bezier path steps
    /// instead of curving.
    /// </summary>
    private static readonly bool _isInterpolated = AnimatorRegistry.HasInterpolator(typeof(T));

    /// <summary>
    /// Never written in place: each edit swaps in a new array, which lets snapshots and KeyFrames
    /// share it without copying.
    /// </summary>
    private KeyFrame<T>[] _keyFrames = [];
    private long _version;

    /// <summary>
    /// 返回供播放线程使用的只读快照（共享当前关键帧数组）。
    /// </summary>
    object IAnimationTimelineSnapshotSource.CaptureForPlayback()
    {
        // The copy shares the array reference but starts at version zero. Later edits replace the
        // field rather than change the array, so they do not reach the copy.
        return new AnimationTimeline<T> { _keyFrames = Volatile.Read(ref _keyFrames) };
    }

    /// <summary>
    /// 只读视图，引用发布后立即快照，编辑线程的后续写操作不会影响已发布的结果。
    /// </summary>
    public ImmutableArray<KeyFrame<T>> KeyFrames =>
        ImmutableCollectionsMarshal.AsImmutableArray(Volatile.Read(ref _keyFrames));

    /// <summary>
    /// 每次 KeyFrames 集合修改自增1。播放线程据此判断编译缓存是否需要重建。
    /// </summary>
    public long Version => Volatile.Read(ref _version);

    /// <summary>
    /// 关键帧集合是否为空。
    /// </summary>
    public bool IsEmpty => Volatile.Read(ref _keyFrames).Length == 0;

    /// <summary>
    /// 关键帧数量。
    /// </summary>
    public int Count => Volatile.Read(ref _keyFrames).Length;

    /// <summary>
    /// 最后一帧的关键时间，无帧时返回 TimeSpan.Zero。
    /// </summary>
    public TimeSpan LastKeyTime
    {
        get
        {
            var kfs = Volatile.Read(ref _keyFrames);
            return kfs.Length > 0 ? kfs[^1].KeyTime : TimeSpan.Zero;
        }
    }

    /// <summary>
    /// 计算给定时间对应的动画值。
    /// </summary>
    /// <param name="time">待评估时刻。</param>
    /// <param name="fallback">无关键帧时的静态回退值。</param>
    public T Evaluate(TimeSpan time, T fallback)
    {
        // One volatile read, so every check below sees the same array even if an edit is published
        // meanwhile.
        var kfs = ImmutableCollectionsMarshal.AsImmutableArray(Volatile.Read(ref _keyFrames));
        if (kfs.IsEmpty)
        {
            return fallback;
        }

        if (kfs.Length == 1)
        {
            return kfs[0].Value;
        }

        if (time <= kfs[0].KeyTime)
        {
            return kfs[0].Value;
        }

        if (time >= kfs[^1].KeyTime)
        {
            return kfs[^1].Value;
        }

        // The upper bound is the first frame later than time. Because time lies strictly inside
        // the range, nextIdx is at least 1 and prev.KeyTime <= time < next.KeyTime.
        int nextIdx = FindUpperBoundIndex(kfs, time);
        var prev = kfs[nextIdx - 1];
        var next = kfs[nextIdx];

        long duration = (next.KeyTime - prev.KeyTime).Ticks;
        if (duration <= 0)
        {
            return next.Value;
        }

        // Example: with frames at 0 s and 2 s, a time of 0.5 s gives 0.25.
        float linearProgress = (float)((time - prev.KeyTime).Ticks / (double)duration);

        // If either enabled handle side touches the segment, the whole segment uses the Bezier
        // curve and easing is ignored.
        if (prev.BezierHandles?.UseOut == true || next.BezierHandles?.UseIn == true)
        {
            return EvaluateBezier(kfs, nextIdx, time, linearProgress);
        }

        // The easing of the destination frame shapes the segment that leads into it.
        float easedProgress = next.Easing.Ease(linearProgress);
        return _animator.Interpolate(easedProgress, prev.Value, next.Value);
    }

    private T EvaluateBezier(ImmutableArray<KeyFrame<T>> kfs, int nextIdx, TimeSpan time, float linearProgress)
    {
        var prev = kfs[nextIdx - 1];
        var next = kfs[nextIdx];

        // 值域不可插值时贝塞尔无法应用，保持前一帧的值直到到达下一帧
        if (!_isInterpolated)
        {
            return linearProgress >= 1f ? next.Value : prev.Value;
        }

        double tPrev = prev.KeyTime.TotalSeconds;
        double tNext = next.KeyTime.TotalSeconds;
        double timeSec = time.TotalSeconds;

        var outH = prev.BezierHandles?.UseOut == true ? prev.BezierHandles.Value.Out : BezierTangent.Auto;
        var inH = next.BezierHandles?.UseIn == true ? next.BezierHandles.Value.In : BezierTangent.Auto;
        double dt = tNext - tPrev;
        // Handle times are seconds relative to their own frame: out reaches forward from prev and
        // in reaches back from next. Auto handles use one third of the span.
        double c1x = outH.IsAuto ? dt / 3.0 : outH.DeltaTime;
        double c2x = inH.IsAuto ? -dt / 3.0 : inH.DeltaTime;
        double c1 = tPrev + c1x;
        double c2 = tNext + c2x;

        // 控制点时间限制在两帧之间，保证时间轴单调
        if (c1 < tPrev) c1 = tPrev;
        if (c1 > tNext) c1 = tNext;
        if (c2 < tPrev) c2 = tPrev;
        if (c2 > tNext) c2 = tNext;
        // u is the curve parameter at which the time curve reaches timeSec.
        double u = CubicBezier.SolveU(tPrev, c1, c2, tNext, timeSec);

        const double start = 0.0;
        const double end = 1.0;
        // The value curve runs from 0 to 1 and becomes the progress for Interpolate. The in value
        // is offset from 1, so its DeltaValue is relative to the next frame. When both sides are
        // auto, the controls 0 and 1 flatten the curve at both frames.
        double c1v = outH.IsAuto ? 0 : outH.DeltaValue;
        double c2v = inH.IsAuto ? 1 : 1.0 + inH.DeltaValue;
        var rawY = CubicBezier.Evaluate(start, c1v, c2v, end, u);

        // Control values outside 0..1 can push rawY past the ends, so the progress may overshoot.
        return _animator.Interpolate((float)rawY, prev.Value, next.Value);
    }

    /// <summary>
    /// 添加关键帧并保持 KeyFrames 按 KeyTime 升序。
    /// 同一 KeyTime 的帧按插入顺序排列（新帧在后）。
    /// </summary>
    public int Add(KeyFrame<T> keyFrame)
    {
        ArgumentNullException.ThrowIfNull(keyFrame);
        var kfs = ImmutableCollectionsMarshal.AsImmutableArray(_keyFrames);
        // The upper bound puts the new frame after any frames with the same time: for times
        // [0,1,1,3], a new frame at 1 gets index 3.
        int insertIndex = FindInsertIndex(kfs, keyFrame.KeyTime);
        var next = kfs.Insert(insertIndex, keyFrame);
        // Publish first and then bump Version, so playback notices the change and rebuilds its
        // cache.
        Volatile.Write(ref _keyFrames, ImmutableCollectionsMarshal.AsArray(next)!);
        Interlocked.Increment(ref _version);
        return insertIndex;
    }

    /// <summary>
    /// 按索引移除关键帧。
    /// </summary>
    public void RemoveAt(int index)
    {
        var kfs = ImmutableCollectionsMarshal.AsImmutableArray(_keyFrames);
        // An out-of-range index throws inside ImmutableArray before anything is published, which
        // leaves the timeline unchanged.
        var next = kfs.RemoveAt(index);
        Volatile.Write(ref _keyFrames, ImmutableCollectionsMarshal.AsArray(next)!);
        Interlocked.Increment(ref _version);
    }

    /// <summary>
    /// 按索引替换关键帧。
    /// </summary>
    public void Replace(int index, KeyFrame<T> keyFrame)
    {
        ArgumentNullException.ThrowIfNull(keyFrame);
        var kfs = ImmutableCollectionsMarshal.AsImmutableArray(_keyFrames);
        // The frame stays at its index, so callers keep its KeyTime consistent with the neighbours
        // or use Move to change the time.
        var next = kfs.SetItem(index, keyFrame);
        Volatile.Write(ref _keyFrames, ImmutableCollectionsMarshal.AsArray(next)!);
        Interlocked.Increment(ref _version);
    }

    /// <summary>
    /// 将指定关键帧移动到新时间位置并保持顺序。
    /// </summary>
    public int Move(int index, TimeSpan newKeyTime)
    {
        var kfs = ImmutableCollectionsMarshal.AsImmutableArray(_keyFrames);
        var moved = kfs[index].WithKeyTime(newKeyTime);
        // Removing first keeps the moved frame out of the search. For times [0,1,2], moving index
        // 0 to 1.5 searches [1,2], inserts at 1 and returns 1.
        var list = kfs.RemoveAt(index);
        int insertIndex = FindInsertIndex(list, newKeyTime);
        var next = list.Insert(insertIndex, moved);
        Volatile.Write(ref _keyFrames, ImmutableCollectionsMarshal.AsArray(next)!);
        Interlocked.Increment(ref _version);
        return insertIndex;
    }

    /// <summary>
    /// 整体替换关键帧集合（保持排序由调用方保证）。
    /// </summary>
    public void ReplaceAll(ImmutableArray<KeyFrame<T>> snapshot)
    {
        // A default or empty ImmutableArray is stored as an empty array, so length checks never
        // meet a null. Otherwise the snapshot's backing array is used directly.
        Volatile.Write(ref _keyFrames, snapshot.IsDefaultOrEmpty ? [] : ImmutableCollectionsMarshal.AsArray(snapshot)!);
        Interlocked.Increment(ref _version);
    }

    /// <summary>
    /// 清空所有关键帧。
    /// </summary>
    public void Clear()
    {
        // Clearing an empty timeline does not bump the version, so playback caches are not rebuilt
        // for no change.
        if (_keyFrames.Length == 0)
        {
            return;
        }
        Volatile.Write(ref _keyFrames, []);
        Interlocked.Increment(ref _version);
    }

    private static int FindUpperBoundIndex(ImmutableArray<KeyFrame<T>> kfs, TimeSpan time)
    {
        int lo = 0, hi = kfs.Length;
        while (lo < hi)
        {
            // The unsigned shift halves the sum correctly even if lo + hi wraps past int.MaxValue.
            int mid = (lo + hi) >>> 1;
            if (kfs[mid].KeyTime <= time) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    private static int FindInsertIndex(ImmutableArray<KeyFrame<T>> kfs, TimeSpan time)
    {
        // 找到第一个 KeyTime > time 的位置（上界）
        return FindUpperBoundIndex(kfs, time);
    }

    /// <summary>
    /// Null when there are no frames.
    /// </summary>
    IEasing? IAnimationTimelineTimingEditor.LastEasing => KeyFrames.LastOrDefault()?.Easing;

    object IAnimationTimelineTimingEditor.Retimed(TimeSpan sourceDuration, TimeSpan targetDuration, IEasing? easing)
    {
        var frames = KeyFrames;
        var kept = new System.Collections.Generic.List<KeyFrame<T>>(frames.Length);
        foreach (var frame in frames)
        {
            // Each time is scaled by target/source in decimal and rounded to whole ticks with
            // banker's rounding. Example: source 4 s and target 2 s move a frame at 3 s to 1.5 s.
            // A non-positive source puts every frame at zero.
            long ticks = sourceDuration.Ticks <= 0
                ? 0
                : (long)decimal.Round((decimal)frame.KeyTime.Ticks / sourceDuration.Ticks * targetDuration.Ticks);
            // The same ratio scales handle times, so 0.5 turns a 0.6 s handle into 0.3 s. The
            // ratio is zero when the source is non-positive.
            double ratio = sourceDuration.Ticks > 0 ? (double)targetDuration.Ticks / sourceDuration.Ticks : 0;
            // easing 为空时保留原缓动与贝塞尔句柄，句柄的时间分量按时长比例缩放；
            // 指定 easing 时替换所有帧的缓动并丢弃句柄。
            var handles = easing is null && frame.BezierHandles is { } h
                ? (BezierHandles?)new BezierHandles(
                    Scale(h.In, ratio), Scale(h.Out, ratio), h.UseIn, h.UseOut)
                : null;
            var rebuilt = new KeyFrame<T>(
                TimeSpan.FromTicks(ticks),
                frame.Value,
                easing ?? frame.Easing,
                handles);
            // 缩放后可能产生相同的关键时间，后到者替换前者
            if (kept.Count > 0 && kept[^1].KeyTime == rebuilt.KeyTime)
            {
                kept[^1] = rebuilt;
            }
            else
            {
                kept.Add(rebuilt);
            }
        }

        // Returns a separate timeline and leaves this one untouched.
        return new AnimationTimeline<T> { _keyFrames = kept.ToArray() };
    }

    /// <summary>
    /// 句柄分量按比值缩放：dt 是秒量级；dv 是值域量级，不缩放。
    /// </summary>
    private static BezierTangent Scale(BezierTangent tangent, double ratio)
    {
        // Auto 句柄无需缩放
        if (tangent.IsAuto) return tangent;
        double scaled = tangent.DeltaTime * ratio;
        // An infinite or NaN product aborts the whole retime. Finite values are clamped to the
        // float range before narrowing.
        if (!double.IsFinite(scaled))
        {
            throw new ArithmeticException("Retimed Bezier handle exceeds the supported range.");
        }
        return new BezierTangent((float)Math.Clamp(scaled, float.MinValue, float.MaxValue), tangent.DeltaValue);
    }
}
