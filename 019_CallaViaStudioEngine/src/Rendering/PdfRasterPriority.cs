namespace CallaVia.Studio.Engine.Rendering;

/// <summary>
/// Visible pages rasterise ahead of background ones.
/// </summary>
internal enum PdfRasterPriority
{
    Background,
    Visible,
    // An export render needs the page now, as a visible one does.
    Export = Visible
}
