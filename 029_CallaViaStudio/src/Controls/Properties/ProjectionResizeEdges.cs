/*
 * Bit flags for projection resize edges; corners combine, so Left | Top gives 5.
 */
namespace CallaVia.Studio.Controls.Properties;

[Flags]
enum ProjectionResizeEdges
{
    None = 0,
    Left = 1,
    Right = 2,
    Top = 4,
    Bottom = 8
}
