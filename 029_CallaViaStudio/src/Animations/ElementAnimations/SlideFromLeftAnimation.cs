namespace CallaVia.Studio.Animations.ElementAnimations;

/// <summary>
/// 从左侧滑入动画
/// </summary>
public class SlideFromLeftAnimation : SlideFromBottomAnimation
{
}
