/*
 * Plays per-element entrance animations for a set of slide elements. It hides each animatable
 * element, waits out its metadata Delay, and then runs the animation chosen by
 * ElementAnimationFactory. All elements run concurrently and the method awaits them together.
 * Elements that are not animatable, or whose metadata is disabled, are shown immediately. On
 * cancellation, every pending or running element is forced to fully visible. A separate helper
 * assigns a default animation type, order and staggered delay to elements still carrying the
 * default fade-in settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Interfaces;
using CallaVia.Studio.Interfaces;

namespace CallaVia.Studio.Animations.ElementAnimations;

/// <summary>
/// 独立元素动画控制器 - 管理每个元素的独立动画
/// </summary>
public class IndividualElementAnimationController
{
    /// <summary>
    /// Re-entry guard. A call made while another run is in progress returns immediately without
    /// changing any element.
    /// </summary>
    private bool _isAnimating = false;

    /// <summary>
    /// 为元素序列应用独立动画
    /// </summary>
    /// <param name="elements">元素序列</param>
    /// <param name="cancellationToken">取消令牌</param>
    public async Task AnimateElementsWithIndividualSettings(
        IEnumerable<ISlideElement> elements,
        CancellationToken cancellationToken = default)
    {
        // The flag is reset in the finally block, so an early return or an exception still allows
        // later runs.
        if (_isAnimating) return;
        _isAnimating = true;
        
        try
        {
            if (cancellationToken.IsCancellationRequested) return;

            // 过滤出可动画元素
            var animatableElements = elements
                .OfType<IAnimatableSlideElement>()
                .Where(e => e.AnimationMetadata.IsEnabled)
                .OrderBy(e => e.AnimationMetadata.Order)
                .ThenBy(e => e.AnimationMetadata.Delay);

            // 立即显示所有不在动画列表中的元素
            foreach (var element in elements.Except(animatableElements.Cast<ISlideElement>()))
            {
                // Non-animatable and disabled elements get opacity 1 and IsVisible true right
                // away, so they are never left hidden.
                ShowElementInstantly(element);
            }

            // 准备和启动动画
            var animationTasks = new List<Task>();
            
            // All delayed animations start at once. The sort by Order then Delay only fixes start
            // order; the visible stagger comes from each element's own Delay.
            foreach (var element in animatableElements)
            {
                var metadata = element.AnimationMetadata;
                // The task begins running here; PrepareElementForAnimation executes synchronously
                // before the first await.
                var animationTask = CreateDelayedAnimation(element, metadata, cancellationToken);
                animationTasks.Add(animationTask);
            }

            // 等待所有动画完成
            await Task.WhenAll(animationTasks);
        }
        finally
        {
            // Runs after Task.WhenAll, including when an animation task faulted or was cancelled.
            _isAnimating = false;
        }
    }

    /// <summary>
    /// 创建带延迟的动画任务
    /// </summary>
    private async Task CreateDelayedAnimation(
        IAnimatableSlideElement element,
        ElementAnimationMetadata metadata,
        CancellationToken cancellationToken)
    {
        // 在注册取消前确保元素处于隐藏状态，避免取消时闪现
        PrepareElementForAnimation(element);

        // 取消时立即显示，不等待动画
        using var reg = cancellationToken.Register(() => ShowElementInstantly(element));

        // 延迟
        if (metadata.Delay > 0)
        {
            // A cancelled delay throws TaskCanceledException. The element is shown directly
            // instead of the exception propagating to WhenAll.
            try
            {
                await Task.Delay(metadata.Delay, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                ShowElementInstantly(element);
                return;
            }
        }

        // 执行动画
        var animation = ElementAnimationFactory.Create(metadata.AnimationType);
        
        // 再次检查取消状态
        if (cancellationToken.IsCancellationRequested)
        {
            // Covers cancellation that arrives between the end of the delay and the animation
            // start.
            ShowElementInstantly(element);
            return;
        }

        // The chosen animation resets opacity and visibility itself. If cancelled mid-run, both
        // the registration above and the animation's own handler force the final state.
        await animation.ExecuteAsync(element, metadata.Duration, cancellationToken);
    }

    /// <summary>
    /// 准备元素进行动画（隐藏并确保不可见）
    /// </summary>
    private void PrepareElementForAnimation(ISlideElement element)
    {
        // IsVisible false, not just zero opacity, keeps the element hidden for the whole delay.
        // Element types other than these two are left as they are.
        if (element is Controls.ControlElement controlElement)
        {
            controlElement.Opacity = 0;
            controlElement.IsVisible = false; // 确保不可见
        }
        else if (element is StrokeElement strokeElement)
        {
            strokeElement.Opacity = 0;
            strokeElement.IsVisible = false;
        }
    }

    /// <summary>
    /// 立即显示元素，不等待动画
    /// </summary>
    private void ShowElementInstantly(ISlideElement element)
    {
        if (element is Controls.ControlElement controlElement)
        {
            controlElement.Opacity = 1;
            controlElement.IsVisible = true;
        }
        else if (element is StrokeElement strokeElement)
        {
            strokeElement.Opacity = 1;
            strokeElement.IsVisible = true;
        }
    }

    /// <summary>
    /// 设置默认动画（通过依据元素的列表位置和类型）
    /// </summary>
    /// <param name="elements">元素列表</param>
    /// <param name="defaultType">默认动画类型</param>
    public void SetDefaultAnimationForElements(
        IEnumerable<ISlideElement> elements,
        ElementAnimationType defaultType = ElementAnimationType.SlideFromBottom)
    {
        // Counter advances only for rewritten elements. Object-initializer assignments run in
        // order, so Order takes the old value and Delay the incremented one. The first match gets
        // Order 0 and Delay 100, the second gets Order 1 and Delay 200.
        int order = 0;
        foreach (var element in elements.OfType<IAnimatableSlideElement>())
        {
            // Only elements whose metadata is still FadeIn with Order 0 are rewritten, via a
            // with-copy. Once their type changes, a repeat call skips them, unless defaultType is
            // itself FadeIn.
            if (element.AnimationMetadata.AnimationType == ElementAnimationType.FadeIn &&
                element.AnimationMetadata.Order == 0)
            {
                // 只改变默认的淡入动画的Order为0，表示可以重新设置
                element.AnimationMetadata = element.AnimationMetadata with
                {
                    AnimationType = defaultType,
                    Order = order++,
                    Delay = order * 100 // 每个元素延迟100ms
                };
            }
        }
    }
}
