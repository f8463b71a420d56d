/*
 * Holds a value that is either fixed or driven by an optional timeline, and GetValueAt picks
 * between the two.
 */
using System;

namespace CallaVia.Studio.Domain.Animations;

public sealed class Animatable<T>
{
    public T BaseValue { get; set; }
    public AnimationTimeline<T>? Timeline { get; set; }

    public Animatable() : this(default!) { }

    public Animatable(T baseValue)
    {
        BaseValue = baseValue;
    }

    /// <summary>
    /// A null or empty timeline both count as not animated, so GetValueAt then returns BaseValue.
    /// </summary>
    public bool IsAnimated => Timeline is { IsEmpty: false };

    public T GetValueAt(TimeSpan time)
    {
        if (!IsAnimated)
            return BaseValue;

        return Timeline!.Evaluate(time, BaseValue);
    }

    public AnimationTimeline<T> EnsureTimeline()
    {
        return Timeline ??= new AnimationTimeline<T>();
    }

    public void RemoveTimeline()
    {
        Timeline = null;
    }
}
