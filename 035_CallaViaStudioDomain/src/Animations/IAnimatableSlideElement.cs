/*
 * Marks a slide element whose animation metadata can be read and replaced.
 */
using CallaVia.Studio.Domain.Interfaces;

namespace CallaVia.Studio.Domain.Animations;

public interface IAnimatableSlideElement : ISlideElement
{
    ElementAnimationMetadata AnimationMetadata { get; set; }
}
