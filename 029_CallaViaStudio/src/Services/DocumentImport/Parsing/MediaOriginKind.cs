namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Origin kind of an imported media resource.
/// </summary>
public enum MediaOriginKind
{
    /// <summary>User-uploaded media.</summary>
    Upload,

    /// <summary>Stock media from a catalog.</summary>
    Stock,

    /// <summary>AI generated media.</summary>
    AiGenerated,

    /// <summary>AI analog (image-to-image) result.</summary>
    AiAnalog,

    /// <summary>Formula rendered from LaTeX.</summary>
    Formula,

    /// <summary>Imported slide background.</summary>
    SlideBackground,

    /// <summary>Media made by rasterizing an imported source element.</summary>
    RasterizedImport
}
