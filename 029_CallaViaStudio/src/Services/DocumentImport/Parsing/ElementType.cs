namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Imported element kind; mirrors the Scene element types.
/// </summary>
public enum ElementType
{
    /// <summary>Text element.</summary>
    Text,

    /// <summary>Image element (media kind Image).</summary>
    Image,

    /// <summary>Shape element.</summary>
    Shape,

    /// <summary>Video (Media) element.</summary>
    Media,

    /// <summary>Reserved in v4 (Widget). No source format produces it in this iteration.</summary>
    Model3D,

    /// <summary>Reserved in v4 (ScreenCapture). No source format produces it in this iteration.</summary>
    Camera,

    /// <summary>Path element.</summary>
    Path,

    /// <summary>Web browser element.</summary>
    Browser,

    /// <summary>Map element.</summary>
    Map,

    /// <summary>Screen capture element.</summary>
    ScreenCapture,

    /// <summary>Formula element.</summary>
    Formula,

    /// <summary>A freehand stroke: the Path element under the name editor .vlsp files use.</summary>
    Stroke = Path
}
