namespace CallaVia.Studio.Engine.Rendering;

/// <summary>
/// Visible pages rasterise ahead of background ones.
/// </summary>
internal enum PdfRasterPriority
{
    Background,
    Visible,
    Export
}
