/*
 * Integer layer slots for background, content and overlay, in ascending order.
 */
namespace CallaVia.Studio.Engine.SceneGraph;

public static class LayerIndex
{
    public const int Background = 0;
    public const int Content = 1;
    public const int Overlay = 2;
}
