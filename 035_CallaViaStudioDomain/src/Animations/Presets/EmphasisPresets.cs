/*
 * Emphasis presets turn an element's current state into key frames pushed through the apply
 * context. Each one resolves its easing through ResolveEasing, so a caller override replaces the
 * preset's default, then adds frames at time zero, sometimes at the midpoint, and at the full
 * duration. Geometric presets use boundsOverride when given and otherwise the element's own
 * bounds. Opacity and color presets start from the element's present value, and the three-frame
 * presets return to their start value at the end. The none preset adds nothing.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations.Presets;

public sealed class ColorEmphasisPreset(ColorEmphasisTarget target) : IAnimationPreset
{
    /// <summary>
    /// Any value not defined in the enum throws at construction, so the switches below only ever
    /// see defined targets.
    /// </summary>
    private readonly ColorEmphasisTarget _target = Enum.IsDefined(target)
        ? target
        : throw new ArgumentOutOfRangeException(nameof(target));

    /// <summary>
    /// Only Fill and Line are matched explicitly; Font falls into the default arm for both Id and
    /// DisplayName.
    /// </summary>
    public string Id { get; } = target switch
    {
        ColorEmphasisTarget.Fill => "fill-color.emphasis",
        ColorEmphasisTarget.Line => "line-color.emphasis",
        _ => "font-color.emphasis"
    };

    public string DisplayName { get; } = target switch
    {
        ColorEmphasisTarget.Fill => "Цвет заливки",
        ColorEmphasisTarget.Line => "Цвет линии",
        _ => "Цвет текста"
    };

    public AnimationPresetKind Kind => AnimationPresetKind.Emphasis;
    /// <summary>
    /// Line and Font both animate the shared Color property; only Fill writes to a separate path.
    /// </summary>
    public string PropertyPath => _target == ColorEmphasisTarget.Fill ? "Properties.Fill" : "Properties.Color";

    /// <summary>
    /// Build checks this first and throws ArgumentException for unsupported types, and the catalog
    /// filters use it to decide which elements are offered the preset.
    /// </summary>
    public bool AppliesTo(ElementType type) => _target switch
    {
        ColorEmphasisTarget.Fill => type is ElementType.Rect or ElementType.Ellipse,
        ColorEmphasisTarget.Line => type is ElementType.Rect or ElementType.Ellipse or ElementType.Line or ElementType.Arrow or ElementType.Triangle,
        _ => type == ElementType.Text
    };

    public void Build(SceneElement element, TimeSpan duration, AnimationPresetApplyContext apply, Rect2D? boundsOverride = null)
    {
        if (!AppliesTo(element.Type))
        {
            throw new ArgumentException("Color effect does not support this element type.", nameof(element));
        }

        // Reads the starting color from the property bag that matches the target; the default arm
        // serves Line and picks stroke or geometric properties by element type.
        var original = _target switch
        {
            ColorEmphasisTarget.Fill => FillOf(element.GetProperties<GeometricProperties>()),
            ColorEmphasisTarget.Font => TextColorOf(element.GetProperties<TextProperties>()),
            _ => element.Type == ElementType.Stroke
                ? StrokeColorOf(element.GetProperties<StrokeProperties>())
                : LineColorOf(element.GetProperties<GeometricProperties>())
        };
        var easing = apply.ResolveEasing(BuiltInEasing.CubicInOut);
        apply.AddKeyFrame(PropertyPath, new KeyFrame<ColorRgba>(TimeSpan.Zero, original, easing));
        // Ends at the context's target color, or at opaque yellow (255, 255, 0, 255) when none is
        // given; both frames share one easing.
        apply.AddKeyFrame(PropertyPath, new KeyFrame<ColorRgba>(duration, apply.TargetColor ?? new(255, 255, 0, 255), easing));
    }

    /// <summary>
    /// Missing fill channels become 0, so an element with no fill starts from fully transparent
    /// black (0, 0, 0, 0).
    /// </summary>
    private static ColorRgba FillOf(GeometricProperties p) =>
        new(p.FillR.GetValueOrDefault(), p.FillG.GetValueOrDefault(), p.FillB.GetValueOrDefault(), p.FillA.GetValueOrDefault());
    private static ColorRgba LineColorOf(GeometricProperties p) => new(p.ColorR, p.ColorG, p.ColorB, p.ColorA);
    private static ColorRgba StrokeColorOf(StrokeProperties p) => new(p.ColorR, p.ColorG, p.ColorB, p.ColorA);
    private static ColorRgba TextColorOf(TextProperties p) => new(p.ColorR, p.ColorG, p.ColorB, p.ColorA);
}

/// <summary>Scale-only effect applied to the text specification; bounds remain unchanged.</summary>
public sealed class FontSizeEmphasisPreset : IAnimationPreset
{
    public string Id => "font-size.emphasis";
    public string DisplayName => "Размер шрифта";
    public AnimationPresetKind Kind => AnimationPresetKind.Emphasis;
    public const string PropertyPath = "Properties.FontScale";
    public const float MinScale = 0.01f;
    public const float MaxScale = 100.0f;

    /// <summary>
    /// Clamps finite values into 0.01 to 100, e.g. 250 becomes 100 and 0 becomes 0.01; NaN or
    /// infinity gives 1.
    /// </summary>
    public static float NormalizeScale(float value) =>
        float.IsFinite(value) ? Math.Clamp(value, MinScale, MaxScale) : 1.0f;

    public bool AppliesTo(ElementType type) => type == ElementType.Text;

    public void Build(SceneElement element, TimeSpan duration, AnimationPresetApplyContext apply, Rect2D? boundsOverride = null)
    {
        if (!AppliesTo(element.Type))
        {
            throw new ArgumentException("Font-size effect requires a text element.", nameof(element));
        }

        // Defaults to 1.5 when the context has no scale; unlike NormalizeScale, an out-of-range or
        // non-finite value throws instead of being clamped.
        var target = apply.TargetFontScale.GetValueOrDefault(1.5f);
        if (!float.IsFinite(target) || target < MinScale || target > MaxScale)
        {
            throw new ArgumentOutOfRangeException(nameof(apply), "Font scale must be between 1% and 10000%.");
        }
        var easing = apply.ResolveEasing(BuiltInEasing.CubicInOut);
        // Always starts from scale 1 whatever the element's size, so the default case runs 1.0 to
        // 1.5.
        apply.AddKeyFrame(PropertyPath, new KeyFrame<float>(TimeSpan.Zero, 1.0f, easing));
        apply.AddKeyFrame(PropertyPath, new KeyFrame<float>(duration, target, easing));
    }
}

public sealed class SpinEmphasisPreset : IAnimationPreset
{
    public string Id => "spin.emphasis";
    public string DisplayName => "Вращение";
    public AnimationPresetKind Kind => AnimationPresetKind.Emphasis;

    public bool AppliesTo(ElementType type) => true;

    public void Build(SceneElement element, TimeSpan duration, AnimationPresetApplyContext apply, Rect2D? boundsOverride = null)
    {
        var easing = apply.ResolveEasing(BuiltInEasing.Linear);
        // One turn over the whole duration, 0 to 360, linear unless the context overrides the
        // easing.
        apply.AddKeyFrame("RotationOffset", new KeyFrame<double>(TimeSpan.Zero, 0.0, easing));
        apply.AddKeyFrame("RotationOffset", new KeyFrame<double>(duration, 360.0, easing));
    }
}

public sealed class GrowShrinkEmphasisPreset : IAnimationPreset
{
    public string Id => "grow-shrink.emphasis";
    public string DisplayName => "Масштабирование";
    public AnimationPresetKind Kind => AnimationPresetKind.Emphasis;

    public bool AppliesTo(ElementType type) => true;

    public void Build(SceneElement element, TimeSpan duration, AnimationPresetApplyContext apply, Rect2D? boundsOverride = null)
    {
        var b = boundsOverride ?? element.Bounds;
        var easing = apply.ResolveEasing(BuiltInEasing.CubicInOut);

        void Add(string path, double start, double end)
        {
            apply.AddKeyFrame(path, new KeyFrame<double>(TimeSpan.Zero, start, easing));
            apply.AddKeyFrame(path, new KeyFrame<double>(duration, end, easing));
        }

        // Grows each side by half while moving the origin back a quarter, which keeps the center
        // fixed: bounds (100, 100, 40, 20) end at (90, 95, 60, 30), center still (120, 110).
        Add("Bounds.X", b.X, b.X - b.Width / 4.0);
        Add("Bounds.Y", b.Y, b.Y - b.Height / 4.0);
        Add("Bounds.Width", b.Width, b.Width * 1.5);
        Add("Bounds.Height", b.Height, b.Height * 1.5);
    }
}

public sealed class TransparencyEmphasisPreset : IAnimationPreset
{
    public string Id => "transparency.emphasis";
    public string DisplayName => "Полупрозрачность";
    public AnimationPresetKind Kind => AnimationPresetKind.Emphasis;

    public bool AppliesTo(ElementType type) => true;

    public void Build(SceneElement element, TimeSpan duration, AnimationPresetApplyContext apply, Rect2D? boundsOverride = null)
    {
        var easing = apply.ResolveEasing(BuiltInEasing.CubicInOut);
        apply.AddKeyFrame("Opacity", new KeyFrame<float>(TimeSpan.Zero, element.Opacity, easing));
        // Ends at half the current opacity, e.g. 0.8 goes to 0.4; an element already at 0 stays at
        // 0.
        apply.AddKeyFrame("Opacity", new KeyFrame<float>(duration, element.Opacity / 2.0f, easing));
    }
}

public sealed class FlashEmphasisPreset : IAnimationPreset
{
    public string Id => "flash.emphasis";
    public string DisplayName => "Мигание";
    public AnimationPresetKind Kind => AnimationPresetKind.Emphasis;

    public bool AppliesTo(ElementType type) => true;

    public void Build(SceneElement element, TimeSpan duration, AnimationPresetApplyContext apply, Rect2D? boundsOverride = null)
    {
        var easing = apply.ResolveEasing(BuiltInEasing.Linear);
        apply.AddKeyFrame("Opacity", new KeyFrame<float>(TimeSpan.Zero, element.Opacity, easing));
        // Integer tick division, so an odd tick count rounds the midpoint down; opacity dips to 0
        // there and then returns to its start.
        apply.AddKeyFrame("Opacity", new KeyFrame<float>(TimeSpan.FromTicks(duration.Ticks / 2), 0.0f, easing));
        apply.AddKeyFrame("Opacity", new KeyFrame<float>(duration, element.Opacity, easing));
    }
}

public sealed class PulseEmphasisPreset : IAnimationPreset
{
    public string Id => "pulse.emphasis";
    public string DisplayName => "Пульсация";
    public AnimationPresetKind Kind => AnimationPresetKind.Emphasis;

    public bool AppliesTo(ElementType type) => true;

    public void Build(SceneElement element, TimeSpan duration, AnimationPresetApplyContext apply, Rect2D? boundsOverride = null)
    {
        var b = boundsOverride ?? element.Bounds;
        var grownWidth = b.Width * 1.1;
        var grownHeight = b.Height * 1.1;
        // Growth is 10% and the origin shifts back by half the growth to keep the center fixed,
        // e.g. width 200 at X 50 becomes 220 at X 40.
        var grownX = b.X - (grownWidth - b.Width) / 2.0;
        var grownY = b.Y - (grownHeight - b.Height) / 2.0;
        var midpoint = TimeSpan.FromTicks(duration.Ticks / 2);
        var easing = apply.ResolveEasing(BuiltInEasing.CubicInOut);

        AddPulse(apply, "Bounds.X", b.X, grownX, duration, midpoint, easing);
        AddPulse(apply, "Bounds.Y", b.Y, grownY, duration, midpoint, easing);
        AddPulse(apply, "Bounds.Width", b.Width, grownWidth, duration, midpoint, easing);
        AddPulse(apply, "Bounds.Height", b.Height, grownHeight, duration, midpoint, easing);
    }

    /// <summary>
    /// Three frames per property: base at zero, emphasized at the midpoint, base again at the end,
    /// so the element finishes at its original bounds.
    /// </summary>
    private static void AddPulse(
        AnimationPresetApplyContext apply,
        string propertyPath,
        double baseValue,
        double emphasizedValue,
        TimeSpan duration,
        TimeSpan midpoint,
        IEasing easing)
    {
        apply.AddKeyFrame(propertyPath, new KeyFrame<double>(TimeSpan.Zero, baseValue, easing));
        apply.AddKeyFrame(propertyPath, new KeyFrame<double>(midpoint, emphasizedValue, easing));
        apply.AddKeyFrame(propertyPath, new KeyFrame<double>(duration, baseValue, easing));
    }
}

public sealed class NoEmphasisPreset : IAnimationPreset
{
    public string Id => "none.emphasis";
    public string DisplayName => "Без";
    public AnimationPresetKind Kind => AnimationPresetKind.Emphasis;

    public bool AppliesTo(ElementType type) => true;

    /// <summary>
    /// Adds no frames, so the element is left exactly as it is.
    /// </summary>
    public void Build(SceneElement element, TimeSpan duration, AnimationPresetApplyContext apply, Rect2D? boundsOverride = null)
    {
    }
}

/// <summary>Shrinks to a point at the object center, then restores the original bounds.</summary>
public sealed class ZoomEmphasisPreset : IAnimationPreset
{
    public string Id => "zoom.emphasis";
    public string DisplayName => "Уменьшение и восстановление";
    public AnimationPresetKind Kind => AnimationPresetKind.Emphasis;

    public bool AppliesTo(ElementType type) => true;

    public void Build(SceneElement element, TimeSpan duration, AnimationPresetApplyContext apply, Rect2D? boundsOverride = null)
    {
        var b = boundsOverride ?? element.Bounds;
        // The default easing is looked up through the CssEase entry rather than a named field.
        var easing = apply.ResolveEasing(BuiltInEasing.For(EasingType.CssEase));
        void Add(string path, double shown, double hidden)
        {
            apply.AddKeyFrame(path, new KeyFrame<double>(TimeSpan.Zero, shown, easing));
            apply.AddKeyFrame(path, new KeyFrame<double>(TimeSpan.FromTicks(duration.Ticks / 2), hidden, easing));
            apply.AddKeyFrame(path, new KeyFrame<double>(duration, shown, easing));
        }
        // At the midpoint X and Y move to the Center point while width and height drop to 0, then
        // all four return to the original bounds at the end.
        Add("Bounds.X", b.X, b.Center.X);
        Add("Bounds.Y", b.Y, b.Center.Y);
        Add("Bounds.Width", b.Width, 0);
        Add("Bounds.Height", b.Height, 0);
    }
}
