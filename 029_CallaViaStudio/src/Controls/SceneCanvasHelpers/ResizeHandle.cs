/*
 * The eight resize handles, four corners and four edges, plus None.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

public enum ResizeHandle
{
    None,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    Top,
    Right,
    Bottom,
    Left
}
