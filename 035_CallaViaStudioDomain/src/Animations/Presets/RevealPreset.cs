/*
 * Builds a wipe reveal by animating four clip edges, either horizontally or, with fadeAndMove,
 * vertically together with an opacity fade and a one-height shift of Bounds.Y. Kind decides the
 * direction: Entry goes from hidden to shown, Exit from shown to hidden, and Emphasis from shown
 * to hidden at the midpoint and back. Clipping is switched on at time zero and off at the end.
 */
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Animations.Presets
{
    /// <summary>Клипование по оси X/Y; без сдвига — проявление слева, со сдвигом и затуханием — сверху.</summary>
    public sealed class RevealPreset : IAnimationPreset
    {
        private readonly bool _fadeAndMove;
        private readonly string _id;

        /// <summary>
        /// Undefined enum values are rejected, and any defined kind other than Entry or Exit takes
        /// the emphasis ID.
        /// </summary>
        public RevealPreset(AnimationPresetKind kind, bool fadeAndMove = false)
        {
            if (!Enum.IsDefined(kind))
                throw new ArgumentOutOfRangeException(nameof(kind));
            Kind = kind;
            _fadeAndMove = fadeAndMove;
            _id = !fadeAndMove
                ? kind switch
                {
                    AnimationPresetKind.Entry => "reveal.in",
                    AnimationPresetKind.Exit => "reveal.out",
                    _ => "reveal.emphasis"
                }
                : kind switch
                {
                    AnimationPresetKind.Entry => "fade-move.in",
                    AnimationPresetKind.Exit => "fade-move.out",
                    _ => "fade-move.emphasis"
                };
        }

        public string Id => _id;
        public string DisplayName => _fadeAndMove ? "Проявление сверху" : "Проявление слева";
        public AnimationPresetKind Kind { get; }
        public bool AppliesTo(ElementType type) => true;

        /// <summary>
        /// Cubic Bézier control points (0.75, 0, 0.75, 0.9), substituted for the default CssEase
        /// only on exits.
        /// </summary>
        private static readonly SplineEasing ReversedCssEase = new(0.75f, 0f, 0.75f, 0.9f);

        public void Build(
            SceneElement element,
            TimeSpan duration,
            AnimationPresetApplyContext apply,
            Rect2D? boundsOverride = null)
        {
            var easing = apply.ResolveEasing(BuiltInEasing.For(EasingType.CssEase));
            void Add(string path, float shown, float hidden)
            {
                apply.AddKeyFrame(path, new KeyFrame<float>(TimeSpan.Zero,
                    Kind == AnimationPresetKind.Entry ? hidden : shown, easing));
                if (Kind == AnimationPresetKind.Emphasis)
                {
                    // The midpoint uses integer tick division, e.g. 1 s (10,000,000 ticks) gives
                    // 0.5 s, and odd counts round down.
                    apply.AddKeyFrame(path, new KeyFrame<float>(
                        TimeSpan.FromTicks(duration.Ticks / 2L), hidden, easing));
                }
                apply.AddKeyFrame(path, new KeyFrame<float>(duration,
                    Kind == AnimationPresetKind.Exit ? hidden : shown, easing));
            }

            // Add captures easing as a variable, so this reassignment affects every later Add
            // call; it applies only when the resolved easing is still the built-in CssEase.
            if (Kind == AnimationPresetKind.Exit && easing is BuiltInEasing { Type: EasingType.CssEase })
                easing = ReversedCssEase;

            // Hold easing makes the flag switch rather than blend.
            apply.AddKeyFrame("Clip.Enabled", new KeyFrame<bool>(TimeSpan.Zero, true, HoldEasing.Instance));
            apply.AddKeyFrame("Clip.Enabled", new KeyFrame<bool>(duration, false, HoldEasing.Instance));

            // When shown, every edge sits just outside 0..1 (-0.1 to 1.1). When hidden without
            // fadeAndMove, Right moves onto Left at -0.1; with it, Top moves onto Bottom at 1.1.
            Add("Clip.Left", -0.1f, -0.1f);
            Add("Clip.Top", -0.1f, _fadeAndMove ? 1.1f : -0.1f);
            Add("Clip.Right", 1.1f, _fadeAndMove ? 1.1f : -0.1f);
            Add("Clip.Bottom", 1.1f, 1.1f);

            if (_fadeAndMove)
            {
                var b = boundsOverride ?? element.Bounds;
                Add("Opacity", element.Opacity, 0f);
                // Example: Y = 200 and Height = 50 give shifted = 150, so Entry moves 150→200,
                // Exit 200→150 and Emphasis 200→150→200.
                var shown = b.Y;
                var shifted = b.Y - b.Height;
                double start = Kind == AnimationPresetKind.Entry ? shifted : shown;
                double end = Kind == AnimationPresetKind.Exit ? shifted : shown;
                apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(TimeSpan.Zero, start, easing));
                if (Kind == AnimationPresetKind.Emphasis)
                {
                    apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(TimeSpan.FromTicks(duration.Ticks / 2L), shifted, easing));
                }
                apply.AddKeyFrame("Bounds.Y", new KeyFrame<double>(duration, end, easing));
            }
            else if (Kind == AnimationPresetKind.Exit)
            {
                // Without fadeAndMove, exits keep the element's opacity and drop it to 0 at the
                // end with hold easing instead of fading.
                apply.AddKeyFrame("Opacity", new KeyFrame<float>(TimeSpan.Zero, element.Opacity, HoldEasing.Instance));
                apply.AddKeyFrame("Opacity", new KeyFrame<float>(duration, 0f, HoldEasing.Instance));
            }
        }
    }
}
