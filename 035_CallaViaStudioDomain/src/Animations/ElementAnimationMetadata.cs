namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// Метаданные анимации элемента
/// </summary>
public record ElementAnimationMetadata
{
    /// <summary>
    /// Тип анимации
    /// </summary>
    public ElementAnimationType AnimationType { get; init; } = ElementAnimationType.FadeIn;
    
    /// <summary>
    /// Длительность анимации в миллисекундах
    /// </summary>
    public int Duration { get; init; } = 300;
    
    /// <summary>
    /// Задержка перед началом анимации
    /// </summary>
    public int Delay { get; init; } = 0;
    
    /// <summary>
    /// Включена ли анимация
    /// </summary>
    public bool IsEnabled { get; init; } = true;

    /// <summary>
    /// Порядок анимации в последовательности элементов
    /// </summary>
    public int Order { get; init; } = 0;
}
