using CallaVia.Studio.Domain.Presentation;

namespace CallaVia.Studio.Animations.SlideTransitions;

/// <summary>
/// Фабрика для создания анимаций перехода между слайдами
/// </summary>
public static class SlideTransitionAnimationFactory
{
    /// <summary>
    /// Создает анимацию перехода по указанному типу.
    /// </summary>
    /// <param name="type">Тип анимации перехода</param>
    /// <returns>Реализация <see cref="ISlideTransitionAnimation"/></returns>
    public static ISlideTransitionAnimation Create(SlideTransitionType type)
    {
        // The switch has no default arm, so a SlideTransitionType value not listed here throws
        // SwitchExpressionException at run time.
        return type switch
        {
            SlideTransitionType.Slide => new SlideAnimation(),
            SlideTransitionType.Fade => new FadeAnimation(),
            SlideTransitionType.Zoom => new ZoomAnimation(),
            SlideTransitionType.Flip => new FlipAnimation()
        };
    }
    /// <summary>
    /// Возвращает список всех доступных типов анимаций перехода между слайдами.
    /// </summary>
    public static IEnumerable<SlideTransitionType> GetAvailableTypes()
    {
        // Must be kept in step with the switch in Create, or a type offered here could fail when
        // it is created.
        return new[]
        {
            SlideTransitionType.Slide,
            SlideTransitionType.Fade,
            SlideTransitionType.Zoom,
            SlideTransitionType.Flip
        };
    }
}
