/*
 * Builds entrance animation settings and assigns them to slide elements, either one at a time or
 * across a sequence in which each element's delay and order grow with its position. Named presets
 * choose the animation type, duration and spacing for a sequence. The mixed preset rotates through
 * four animation types instead. Elements that don't support animation are skipped without error,
 * but they still take up a position in a sequence.
 */
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace CallaVia.Studio.Helpers;

/// <summary>
/// 元素动画辅助类，用于配置和管理元素动画
/// </summary>
public static class ElementAnimationHelper
{
    /// <summary>
    /// 设置元素的入场动画
    /// </summary>
    /// <param name="element">要设置动画的元素</param>
    /// <param name="animationType">动画类型</param>
    /// <param name="duration">动画时长（毫秒）</param>
    /// <param name="delay">延迟时间（毫秒）</param>
    /// <param name="order">动画顺序</param>
    /// <param name="isEnabled">是否启用动画</param>
    public static void SetElementAnimation(ISlideElement element, 
        ElementAnimationType animationType = ElementAnimationType.FadeIn,
        int duration = 300, 
        int delay = 0, 
        int order = 0,
        bool isEnabled = true)
    {
        // Replaces the whole metadata object instead of editing it; an element without animation
        // support is left untouched.
        if (element is IAnimatableSlideElement animatableElement)
        {
            animatableElement.AnimationMetadata = new ElementAnimationMetadata
            {
                AnimationType = animationType,
                Duration = duration,
                Delay = delay,
                Order = order,
                IsEnabled = isEnabled
            };
        }
    }

    /// <summary>
    /// 获取元素的动画设置
    /// </summary>
    /// <param name="element">元素</param>
    /// <returns>动画设置，如果元素不支持动画则返回null</returns>
    public static ElementAnimationMetadata? GetElementAnimation(ISlideElement element)
    {
        if (element is IAnimatableSlideElement animatableElement)
        {
            return animatableElement.AnimationMetadata;
        }
        return null;
    }

    /// <summary>
    /// 为多个元素设置顺序动画
    /// </summary>
    /// <param name="elements">元素集合</param>
    /// <param name="animationType">动画类型</param>
    /// <param name="duration">每个动画时长（毫秒）</param>
    /// <param name="delayBetweenElements">元素间延迟（毫秒）</param>
    public static void SetSequentialAnimations(IEnumerable<ISlideElement> elements,
        ElementAnimationType animationType = ElementAnimationType.FadeIn,
        int duration = 300,
        int delayBetweenElements = 100)
    {
        // The counter advances for every element, animatable or not, so each delay stays tied to
        // its position: with 100 ms spacing the third element starts at 200 ms with order 2.
        int order = 0;
        foreach (var element in elements)
        {
            SetElementAnimation(element, animationType, duration, order * delayBetweenElements, order);
            order++;
        }
    }

    /// <summary>
    /// 应用预设动画配置
    /// </summary>
    /// <param name="elements">元素集合</param>
    /// <param name="presetName">预设名称</param>
    public static void ApplyAnimationPreset(IEnumerable<ISlideElement> elements, string presetName)
    {
        // Matching ignores case, so "Fade" and "FADE" select the same preset.
        switch (presetName.ToLower())
        {
            case "fade":
                SetSequentialAnimations(elements, ElementAnimationType.FadeIn, 250, 100);
                break;
                
            case "slide":
                SetSequentialAnimations(elements, ElementAnimationType.SlideInFromLeft, 300, 150);
                break;
                
            case "scale":
                SetSequentialAnimations(elements, ElementAnimationType.Scale, 400, 120);
                break;
                
            case "mixed":
                ApplyMixedAnimations(elements);
                break;
                
            default:
                // Any other name falls back to FadeIn, 300 ms each, started 100 ms apart.
                SetSequentialAnimations(elements);
                break;
        }
    }

    /// <summary>
    /// 应用混合动画效果
    /// </summary>
    private static void ApplyMixedAnimations(IEnumerable<ISlideElement> elements)
    {
        // The sequence is materialised once so that Count and indexing can be used in the loop.
        var elementList = elements.ToList();
        var animations = new[]
        {
            ElementAnimationType.FadeIn,
            ElementAnimationType.SlideInFromLeft,
            ElementAnimationType.Scale,
            ElementAnimationType.SlideInFromBottom
        };

        for (int i = 0; i < elementList.Count; i++)
        {
            // Types repeat every four elements: the fifth element (i = 4) gets FadeIn again, with
            // a 480 ms delay and order 4.
            var animationType = animations[i % animations.Length];
            SetElementAnimation(elementList[i], animationType, 300, i * 120, i);
        }
    }
}
