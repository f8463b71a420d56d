/*
 * Horizontal placement of a PDF page: center, left or right; Center is the default.
 */
namespace CallaVia.Studio.Models;

public enum PdfPagePosition
{
    Center,
    Left,
    Right
}
