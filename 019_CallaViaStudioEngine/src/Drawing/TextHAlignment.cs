/*
 * Three horizontal alignment choices for text: left, center or right.
 */
using SkiaSharp;

namespace CallaVia.Studio.Engine.Drawing;

public enum TextHAlignment
{
    Left,
    Center,
    Right
}
