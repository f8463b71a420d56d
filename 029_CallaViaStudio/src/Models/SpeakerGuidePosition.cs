/*
 * Speaker guide placement: none, left, center or right; None is the default.
 */
namespace CallaVia.Studio.Models;

public enum SpeakerGuidePosition
{
    None,
    Left,
    Center,
    Right
}
