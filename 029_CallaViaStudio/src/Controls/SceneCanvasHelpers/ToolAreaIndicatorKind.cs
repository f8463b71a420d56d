/*
 * Kinds of tool area indicator; Drawing is the zero default.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

enum ToolAreaIndicatorKind
{
    Drawing,
    VectorEraser,
    Deletion,
    Eraser,
    Brush,
    RecentDetail
}
