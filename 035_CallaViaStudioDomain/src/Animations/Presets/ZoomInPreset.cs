/*
 * Entry preset that grows an element from a zero-size point at its centre to its full bounds by
 * animating X, Y, Width and Height between two keyframes.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations.Presets
{
    /// <summary>Увеличение ширины и высоты от нуля из центра.</summary>
    public sealed class ZoomInPreset : IAnimationPreset
    {
        public string Id => "zoom.in";
        public string DisplayName => "Увеличение";
        public AnimationPresetKind Kind => AnimationPresetKind.Entry;
        public bool AppliesTo(ElementType type) => true;

        public void Build(
            SceneElement element,
            TimeSpan duration,
            AnimationPresetApplyContext apply,
            Rect2D? boundsOverride = null)
        {
            var bounds = boundsOverride ?? element.Bounds;
            // Example: bounds (100, 50, 200, 80) give the centre (200, 90).
            double cx = bounds.X + bounds.Width * 0.5;
            double cy = bounds.Y + bounds.Height * 0.5;

            // BackOut is passed to ResolveEasing as the default.
            var easing = apply.ResolveEasing(BuiltInEasing.BackOut);
            // All four tracks share times and easing, so at any progress q the centre X + Width/2
            // stays at 200 − 100q + 100q = 200 for that example.
            apply.AddKeyFrame("Bounds.X", new KeyFrame<double>(TimeSpan.Zero, cx, easing));
            apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(TimeSpan.Zero, cy, easing));
            apply.AddKeyFrame("Bounds.Width", new KeyFrame<double>(TimeSpan.Zero, 0, easing));
            apply.AddKeyFrame("Bounds.Height", new KeyFrame<double>(TimeSpan.Zero, 0, easing));
            apply.AddKeyFrame("Bounds.X", new KeyFrame<double>(duration, bounds.X, easing));
            apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(duration, bounds.Y, easing));
            apply.AddKeyFrame("Bounds.Width", new KeyFrame<double>(duration, bounds.Width, easing));
            apply.AddKeyFrame("Bounds.Height", new KeyFrame<double>(duration, bounds.Height, easing));
        }
    }
}
