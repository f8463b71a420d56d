/*
 * Pairs an animation restart mode with a label that DisplayName returns unchanged.
 */
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.ViewModels.Animation;

public sealed record AnimationRestartOption(AnimationRestartMode Mode, string Label)
{
    public string DisplayName => Label;
}
