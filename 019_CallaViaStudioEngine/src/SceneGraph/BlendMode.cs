/*
 * Blend modes available for compositing in the scene graph.
 */
namespace CallaVia.Studio.Engine.SceneGraph;

public enum BlendMode
{
    Normal,
    Additive,
    Multiply,
    Screen,
    Overlay
}
