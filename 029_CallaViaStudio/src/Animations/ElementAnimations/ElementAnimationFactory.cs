/*
 * Turns an ElementAnimationType into a new IElementAnimation object on every call. Any value the
 * switch does not list falls back to the fade-in animation, so callers always get a usable
 * instance.
 */
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Animations.ElementAnimations;

/// <summary>
/// 元素动画工厂类
/// </summary>
public static class ElementAnimationFactory
{
    /// <summary>
    /// 根据动画类型创建相应的动画实例
    /// </summary>
    /// <param name="type">动画类型</param>
    /// <returns>动画实例</returns>
    public static IElementAnimation Create(ElementAnimationType type)
    {
        // SlideFromLeft and SlideFromRight resolve to classes that derive from
        // SlideFromBottomAnimation and add no members of their own.
        return type switch
        {
            ElementAnimationType.None => new NoAnimation(),
            ElementAnimationType.FadeIn => new FadeInElementAnimation(),
            ElementAnimationType.SlideFromBottom => new SlideFromBottomAnimation(),
            ElementAnimationType.SlideFromLeft => new SlideFromLeftAnimation(),
            ElementAnimationType.SlideFromRight => new SlideFromRightAnimation(),
            ElementAnimationType.ScaleIn => new ScaleInAnimation(),
            _ => new FadeInElementAnimation() // 默认使用淡入
        };
    }
}
