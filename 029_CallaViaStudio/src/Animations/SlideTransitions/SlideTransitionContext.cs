using Avalonia.Controls;
using CallaVia.Studio.Domain.Presentation;

namespace CallaVia.Studio.Animations.SlideTransitions;

/// <summary>
/// Контекст для анимации перехода между слайдами
/// </summary>
public class SlideTransitionContext
{
    /// <summary>
    /// Текущий слайд
    /// </summary>
    public required UserControl CurrentSlideView { get; init; }
    /// <summary>
    /// Следующий слайд
    /// </summary>
    public required UserControl NextSlideView { get; init; }
    /// <summary>
    /// Предыдущий слайд
    /// </summary>
    public required UserControl PreviousSlideView { get; init; }
    /// <summary>
    /// Контейнер, в котором происходит анимация перехода
    /// </summary>
    public required Canvas Container { get; init; }
    /// <summary>
    /// Ширина контейнера, в котором происходит анимация перехода
    /// </summary>
    public double ContainerWidth => Container.Bounds.Width;
    /// <summary>
    /// Высота контейнера, в котором происходит анимация перехода
    /// </summary>
    public double ContainerHeight => Container.Bounds.Height;
}
