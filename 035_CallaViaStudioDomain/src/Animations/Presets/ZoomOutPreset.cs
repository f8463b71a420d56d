/*
 * Exit preset that shrinks an element from its full bounds to a zero-size point at its centre by
 * animating X, Y, Width and Height between two keyframes.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations.Presets
{
    /// <summary>Уменьшение ширины и высоты в ноль до центра.</summary>
    public sealed class ZoomOutPreset : IAnimationPreset
    {
        public string Id => "zoom.out";
        public string DisplayName => "Уменьшение";
        public AnimationPresetKind Kind => AnimationPresetKind.Exit;
        public bool AppliesTo(ElementType type) => true;

        public void Build(
            SceneElement element,
            TimeSpan duration,
            AnimationPresetApplyContext apply,
            Rect2D? boundsOverride = null)
        {
            var bounds = boundsOverride ?? element.Bounds;
            // Example: bounds (100, 50, 200, 80) collapse towards (200, 90) with width and height
            // 0.
            double cx = bounds.X + bounds.Width * 0.5;
            double cy = bounds.Y + bounds.Height * 0.5;

            // CubicIn is passed to ResolveEasing as the default.
            var easing = apply.ResolveEasing(BuiltInEasing.CubicIn);
            apply.AddKeyFrame("Bounds.X", new KeyFrame<double>(TimeSpan.Zero, bounds.X, easing));
            apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(TimeSpan.Zero, bounds.Y, easing));
            apply.AddKeyFrame("Bounds.Width", new KeyFrame<double>(TimeSpan.Zero, bounds.Width, easing));
            apply.AddKeyFrame("Bounds.Height", new KeyFrame<double>(TimeSpan.Zero, bounds.Height, easing));
            // The four tracks share times and easing, so the rectangle stays centred on that point
            // while it shrinks.
            apply.AddKeyFrame("Bounds.X", new KeyFrame<double>(duration, cx, easing));
            apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(duration, cy, easing));
            apply.AddKeyFrame("Bounds.Width", new KeyFrame<double>(duration, 0, easing));
            apply.AddKeyFrame("Bounds.Height", new KeyFrame<double>(duration, 0, easing));
        }
    }
}
