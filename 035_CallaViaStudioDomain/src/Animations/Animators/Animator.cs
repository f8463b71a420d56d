namespace CallaVia.Studio.Domain.Animations.Animators
{
    /// <summary>
    /// Аниматор задает функцию интерполяции для значения типа <typeparamref name="T"/>.
    /// </summary>
    public abstract class Animator<T>
    {
        /// <summary>
        /// Вычисляет значение конкретного свойства в точке между кадрами анимации.
        /// </summary>
        /// <param name="progress">Прогресс от 0.0 до 1.0.</param>
        /// <param name="from">Значение в начале кадра.</param>
        /// <param name="to">Значение в конце кадра.</param>
        /// <returns>Интерполированный результат.</returns>
        public abstract T Interpolate(float progress, T from, T to);
    }
}
