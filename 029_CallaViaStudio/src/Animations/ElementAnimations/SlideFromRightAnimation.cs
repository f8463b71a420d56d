namespace CallaVia.Studio.Animations.ElementAnimations;

/// <summary>
/// 从右侧滑入动画
/// </summary>
public class SlideFromRightAnimation : SlideFromBottomAnimation
{
}
