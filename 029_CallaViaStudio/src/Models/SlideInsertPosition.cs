/*
 * Where inserted slides go: after the current slide, at the end, or at the beginning.
 */
namespace CallaVia.Studio.Models;

public enum SlideInsertPosition
{
    AfterCurrentSlide,
    End,
    Beginning
}
