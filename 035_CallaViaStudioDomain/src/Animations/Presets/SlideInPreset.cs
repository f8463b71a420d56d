/*
 * Entry preset that slides an element onto its bounds along one axis, starting one full width or
 * height plus 100 units beyond the edge named by the direction. Only the X or Y track is written,
 * so the other coordinate and the size are untouched.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations.Presets
{
    /// <summary>Слайд с направлением включения.</summary>
    public sealed class SlideInPreset : IAnimationPreset
    {
        private readonly SlideDirection _direction;

        public SlideInPreset(SlideDirection direction)
        {
            _direction = direction;
        }

        /// <summary>
        /// The ID comes from the enum name, e.g. SlideDirection.Left gives "slide.in.left".
        /// </summary>
        public string Id => "slide.in." + _direction.ToString().ToLowerInvariant();
        public string DisplayName => _direction switch
        {
            SlideDirection.Top => "Сверху",
            SlideDirection.Bottom => "Снизу",
            SlideDirection.Left => "Слева",
            SlideDirection.Right => "Справа",
            _ => "Слайд"
        };
        public AnimationPresetKind Kind => AnimationPresetKind.Entry;
        public bool AppliesTo(ElementType type) => true;

        public void Build(
            SceneElement element,
            TimeSpan duration,
            AnimationPresetApplyContext apply,
            Rect2D? boundsOverride = null)
        {
            // A stored anchor rectangle takes precedence over the element's current bounds.
            var bounds = boundsOverride ?? element.Bounds;
            // CubicOut is passed to ResolveEasing as the default.
            var easing = apply.ResolveEasing(BuiltInEasing.CubicOut);
            // A direction outside the four cases produces no keyframes.
            switch (_direction)
            {
                case SlideDirection.Top:
                    // Example: Y = 200 and Height = 50 start at 200 − 50 − 100 = 50 and end at
                    // 200.
                    apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(TimeSpan.Zero, bounds.Y - bounds.Height - 100, easing));
                    apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(duration, bounds.Y, easing));
                    break;
                case SlideDirection.Bottom:
                    apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(TimeSpan.Zero, bounds.Y + bounds.Height + 100, easing));
                    apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(duration, bounds.Y, easing));
                    break;
                case SlideDirection.Left:
                    // Example: X = 300 and Width = 120 start at 300 − 120 − 100 = 80 and end at
                    // 300.
                    apply.AddKeyFrame("Bounds.X", new KeyFrame<double>(TimeSpan.Zero, bounds.X - bounds.Width - 100, easing));
                    apply.AddKeyFrame("Bounds.X", new KeyFrame<double>(duration, bounds.X, easing));
                    break;
                case SlideDirection.Right:
                    apply.AddKeyFrame("Bounds.X", new KeyFrame<double>(TimeSpan.Zero, bounds.X + bounds.Width + 100, easing));
                    apply.AddKeyFrame("Bounds.X", new KeyFrame<double>(duration, bounds.X, easing));
                    break;
            }
        }
    }
}
