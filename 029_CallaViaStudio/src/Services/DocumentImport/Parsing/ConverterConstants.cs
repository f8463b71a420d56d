namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Design-canvas size every imported slide normalizes into.
/// </summary>
internal static class ConverterConstants
{
    /// <summary>
    /// Imported slides are scaled into 1280×720, a 16:9 canvas.
    /// </summary>
    internal const double DesignWidth = 1280;

    internal const double DesignHeight = 720;
}
