/*
 * Exit preset that slides an element from its bounds to one full width or height plus 100 units
 * beyond the edge named by the direction. Only the X or Y track is written, so the other
 * coordinate and the size stay as they are.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations.Presets
{
    /// <summary>Слайд с направлением выключения.</summary>
    public sealed class SlideOutPreset : IAnimationPreset
    {
        private readonly SlideDirection _direction;

        public SlideOutPreset(SlideDirection direction)
        {
            _direction = direction;
        }

        /// <summary>
        /// The ID comes from the enum name, e.g. SlideDirection.Top gives "slide.out.top".
        /// </summary>
        public string Id => "slide.out." + _direction.ToString().ToLowerInvariant();
        public string DisplayName => _direction switch
        {
            SlideDirection.Top => "Вверх",
            SlideDirection.Bottom => "Вниз",
            SlideDirection.Left => "Влево",
            SlideDirection.Right => "Вправо",
            _ => "Слайд"
        };
        public AnimationPresetKind Kind => AnimationPresetKind.Exit;
        public bool AppliesTo(ElementType type) => true;

        public void Build(
            SceneElement element,
            TimeSpan duration,
            AnimationPresetApplyContext apply,
            Rect2D? boundsOverride = null)
        {
            // A stored anchor rectangle takes precedence over the element's current bounds.
            var bounds = boundsOverride ?? element.Bounds;
            // CubicIn is passed to ResolveEasing as the default.
            var easing = apply.ResolveEasing(BuiltInEasing.CubicIn);
            // A direction outside the four cases adds no keyframes.
            switch (_direction)
            {
                case SlideDirection.Top:
                    apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(TimeSpan.Zero, bounds.Y, easing));
                    apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(duration, bounds.Y - bounds.Height - 100, easing));
                    break;
                case SlideDirection.Bottom:
                    apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(TimeSpan.Zero, bounds.Y, easing));
                    // Example: Y = 200 and Height = 50 end at 200 + 50 + 100 = 350.
                    apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(duration, bounds.Y + bounds.Height + 100, easing));
                    break;
                case SlideDirection.Left:
                    apply.AddKeyFrame("Bounds.X", new KeyFrame<double>(TimeSpan.Zero, bounds.X, easing));
                    apply.AddKeyFrame("Bounds.X", new KeyFrame<double>(duration, bounds.X - bounds.Width - 100, easing));
                    break;
                case SlideDirection.Right:
                    apply.AddKeyFrame("Bounds.X", new KeyFrame<double>(TimeSpan.Zero, bounds.X, easing));
                    // Example: X = 300 and Width = 120 end at 300 + 120 + 100 = 520.
                    apply.AddKeyFrame("Bounds.X", new KeyFrame<double>(duration, bounds.X + bounds.Width + 100, easing));
                    break;
            }
        }
    }
}
