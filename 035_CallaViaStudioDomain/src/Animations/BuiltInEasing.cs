/*
 * Wraps each EasingType value in one shared, immutable IEasing object whose Ease call forwards to
 * Easing.Apply with the stored type. The private constructor means the static fields are the only
 * instances, and For maps an enum value back to its field, so callers holding an EasingType can
 * get the matching object without allocating.
 */
using System;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// Built-in easings are concrete singletons that delegate to <see cref="Easing"/>.
/// They are first-class members of the open <see cref="IEasing"/> contract.
/// </summary>
public sealed class BuiltInEasing : IEasing
{
    /// <summary>
    /// One preallocated instance per enum member; For returns these same references, so two lookups
    /// for the same listed type yield the same object.
    /// </summary>
    public static readonly BuiltInEasing Linear = new(EasingType.Linear);
    public static readonly BuiltInEasing SmoothStep = new(EasingType.SmoothStep);
    public static readonly BuiltInEasing CubicIn = new(EasingType.CubicIn);
    public static readonly BuiltInEasing CubicOut = new(EasingType.CubicOut);
    public static readonly BuiltInEasing CubicInOut = new(EasingType.CubicInOut);
    public static readonly BuiltInEasing SineIn = new(EasingType.SineIn);
    public static readonly BuiltInEasing SineOut = new(EasingType.SineOut);
    public static readonly BuiltInEasing SineInOut = new(EasingType.SineInOut);
    public static readonly BuiltInEasing QuadraticIn = new(EasingType.QuadraticIn);
    public static readonly BuiltInEasing QuadraticOut = new(EasingType.QuadraticOut);
    public static readonly BuiltInEasing QuadraticInOut = new(EasingType.QuadraticInOut);
    public static readonly BuiltInEasing ExponentialIn = new(EasingType.ExponentialIn);
    public static readonly BuiltInEasing ExponentialOut = new(EasingType.ExponentialOut);
    public static readonly BuiltInEasing ExponentialInOut = new(EasingType.ExponentialInOut);
    public static readonly BuiltInEasing BackOut = new(EasingType.BackOut);
    public static readonly BuiltInEasing BounceOut = new(EasingType.BounceOut);
    public static readonly BuiltInEasing ElasticOut = new(EasingType.ElasticOut);
    public static readonly BuiltInEasing CssEase = new(EasingType.CssEase);

    public EasingType Type { get; }

    /// <summary>
    /// Private so no code outside the class can create instances beyond the static fields.
    /// </summary>
    private BuiltInEasing(EasingType type)
    {
        Type = type;
    }

    /// <summary>
    /// Ease adds no clamping or validation; progress goes to Easing.Apply unchanged, so
    /// out-of-range input gets whatever the chosen curve formula produces.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Ease(float progress) => Easing.Apply(Type, progress);

    /// <summary>
    /// Any value not listed, such as an integer cast to EasingType outside the enum's members,
    /// resolves to Linear rather than throwing.
    /// </summary>
    public static BuiltInEasing For(EasingType type) => type switch
    {
        EasingType.Linear => Linear,
        EasingType.SmoothStep => SmoothStep,
        EasingType.CubicIn => CubicIn,
        EasingType.CubicOut => CubicOut,
        EasingType.CubicInOut => CubicInOut,
        EasingType.SineIn => SineIn,
        EasingType.SineOut => SineOut,
        EasingType.SineInOut => SineInOut,
        EasingType.QuadraticIn => QuadraticIn,
        EasingType.QuadraticOut => QuadraticOut,
        EasingType.QuadraticInOut => QuadraticInOut,
        EasingType.ExponentialIn => ExponentialIn,
        EasingType.ExponentialOut => ExponentialOut,
        EasingType.ExponentialInOut => ExponentialInOut,
        EasingType.BackOut => BackOut,
        EasingType.BounceOut => BounceOut,
        EasingType.ElasticOut => ElasticOut,
        EasingType.CssEase => CssEase,
        _ => Linear
    };
}
