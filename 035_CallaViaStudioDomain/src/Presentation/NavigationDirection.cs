/*
 * Names two navigation directions; Forward aliases Next, sharing value 1.
 */
namespace CallaVia.Studio.Domain.Presentation;

public enum NavigationDirection
{
    Previous = 0,
    Next = 1,
    Forward = Next,
}
