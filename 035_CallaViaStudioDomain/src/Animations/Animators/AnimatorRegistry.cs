/*
 * Maps each supported value type to one shared animator instance, built once in the static
 * constructor and frozen for fast lookups. Get<T> returns the registered animator or falls back to
 * step switching, and HasInterpolator reports only the types that really blend between keyframes.
 */
using System.Collections.Frozen;

namespace CallaVia.Studio.Domain.Animations.Animators
{
    /// <summary>
    /// Реестр примитивных анимеров. Статический FrozenDictionary обеспечивает максимальную скорость доступа в Hot Path.
    /// </summary>
    public static class AnimatorRegistry
    {
        private static readonly FrozenDictionary<Type, object> _animators;

        static AnimatorRegistry()
        {
            _animators = new Dictionary<Type, object>
            {
                [typeof(float)] = FloatAnimator.Instance,
                [typeof(double)] = DoubleAnimator.Instance,
                [typeof(byte)] = ByteAnimator.Instance,
                [typeof(int)] = Int32Animator.Instance,
                [typeof(long)] = Int64Animator.Instance,
                [typeof(Vector2D)] = Vector2DAnimator.Instance,
                [typeof(Point2D)] = Point2DAnimator.Instance,
                [typeof(Size2D)] = Size2DAnimator.Instance,
                [typeof(Rect2D)] = Rect2DAnimator.Instance,
                [typeof(ColorRgba)] = ColorRgbaAnimator.Instance,
                [typeof(bool)] = StepAnimator<bool>.Instance,
                [typeof(string)] = StepAnimator<string>.Instance
            }.ToFrozenDictionary();
        }

        /// <summary>
        /// Находит аниматор для типа.
        /// </summary>
        public static Animator<T> Get<T>()
        {
            // The key is typeof(T), and each registered instance derives from Animator of its own
            // key type, so this cast holds.
            if (_animators.TryGetValue(typeof(T), out var animator))
                return (Animator<T>)animator;

            // Unregistered types, such as enums or other structs, still animate, jumping to the
            // target value only once progress reaches 1.
            return StepAnimator<T>.Instance;
        }

        /// <summary>
        /// Определяет наличие механизма интерполяции для указанного типа.
        /// </summary>
        public static bool HasInterpolator(Type t) =>
            _animators.ContainsKey(t) && t != typeof(bool) && t != typeof(string);
    }
}
