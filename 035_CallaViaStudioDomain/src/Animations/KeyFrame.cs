namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// Single keyframe of a property timeline.
///
/// Models the WAAPI snapshot at one offset (§6.4.1): the offset rides on
/// <see cref="KeyTime"/>, the per-keyframe timing function on <see cref="Easing"/>,
/// and any <c>cubic-bezier(x1,y1,x2,y2)</c> control points on the optional
/// <see cref="BezierHandles"/>.
/// </summary>
public sealed class KeyFrame<T>
{
    /// <summary>Absolute time at which this keyframe is anchored.</summary>
    public TimeSpan KeyTime { get; }

    /// <summary>Value held at this keyframe.</summary>
    public T Value { get; }

    /// <summary>
    /// Easing applied to the interpolation stretch leading INTO this frame.
    /// For frame at index i&gt;0 the easing transforms the progress of the
    /// leg [key[i-1].KeyTime, key[i].KeyTime]. Frame 0 carries its easing for completeness only.
    /// </summary>
    public IEasing Easing { get; }

    /// <summary>
    /// Optional <c>cubic-bezier(x1, y1, x2, y2)</c>. When set, takes precedence over
    /// <see cref="Easing"/> for this leg. When <see langword="null"/>, dispatch falls
    /// back to <see cref="Easing"/>.
    /// </summary>
    public BezierHandles? BezierHandles { get; }

    public KeyFrame(TimeSpan keyTime, T value, IEasing easing, BezierHandles? bezierHandles = null)
    {
        KeyTime = keyTime;
        Value = value;
        // A null easing is rejected, so Easing is never null and ToString can call GetType on it.
        Easing = easing ?? throw new ArgumentNullException(nameof(easing));
        BezierHandles = bezierHandles;
    }

    /// <summary>Returns a copy anchored at a new time.</summary>
    public KeyFrame<T> WithKeyTime(TimeSpan newKeyTime)
        => new(newKeyTime, Value, Easing, BezierHandles);

    /// <summary>Returns a copy carrying a new value.</summary>
    public KeyFrame<T> WithValue(T newValue)
        => new(KeyTime, newValue, Easing, BezierHandles);

    /// <summary>
    /// Passing null throws ArgumentNullException through the constructor.
    /// </summary>
    public KeyFrame<T> WithEasing(IEasing newEasing)
        => new(KeyTime, Value, newEasing, BezierHandles);

    /// <summary>
    /// Returns a copy with the bézier sample handles replaced; <see langword="null"/>
    /// drops bézier interpolation in favor of <see cref="Easing"/>.
    /// </summary>
    public KeyFrame<T> WithBezier(BezierHandles? handles)
        => new(KeyTime, Value, Easing, handles);

    public override string ToString()
    {
        // Times are rounded to whole milliseconds for display only.
        return $"KF<{typeof(T).Name}>({KeyTime.TotalMilliseconds:F0}ms, {Value}, {Easing.GetType().Name}{(BezierHandles != null ? "+Bezier" : "")})";
    }
}
