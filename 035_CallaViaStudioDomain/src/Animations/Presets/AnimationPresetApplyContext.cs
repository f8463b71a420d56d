/*
 * Wraps a caller-supplied key-frame callback with optional overrides for easing, target color and
 * font scale, so a preset's Build can pick its easing and push typed frames without knowing where
 * they are stored.
 */
namespace CallaVia.Studio.Domain.Animations.Presets;

/// <summary>
/// Calculation sink handed to an animation preset.
/// </summary>
public sealed class AnimationPresetApplyContext
{
    private readonly Action<string, Type, object> _addKeyFrame;

    public AnimationPresetApplyContext(
        Action<string, Type, object> addKeyFrame,
        EasingType? easingOverride = null,
        ColorRgba? targetColor = null,
        float? targetFontScale = null)
    {
        // A null callback is rejected here, so AddKeyFrame never calls a null delegate.
        _addKeyFrame = addKeyFrame ?? throw new ArgumentNullException(nameof(addKeyFrame));
        EasingOverride = easingOverride;
        TargetColor = targetColor;
        TargetFontScale = targetFontScale;
    }

    public ColorRgba? TargetColor { get; }
    public float? TargetFontScale { get; }

    public EasingType? EasingOverride { get; }

    /// <summary>
    /// A requested easing replaces whatever default the preset passes; with no override the
    /// preset's own default comes back unchanged.
    /// </summary>
    public IEasing ResolveEasing(IEasing presetDefault) =>
        EasingOverride is { } requested ? BuiltInEasing.For(requested) : presetDefault;

    public void AddKeyFrame<T>(string propertyPath, KeyFrame<T> keyFrame)
    {
        if (propertyPath is null)
        {
            throw new ArgumentNullException(nameof(propertyPath));
        }

        if (keyFrame is null)
        {
            throw new ArgumentNullException(nameof(keyFrame));
        }

        // typeof(T) goes along with the boxed frame so the receiver can tell the value type apart.
        _addKeyFrame(propertyPath, typeof(T), keyFrame);
    }
}
