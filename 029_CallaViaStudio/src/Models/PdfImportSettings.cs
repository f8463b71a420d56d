using CallaVia.Studio.Domain;

namespace CallaVia.Studio.Models;

/// <summary>
/// Contains the parameters specifying how a PDF should be imported.
/// </summary>
public class PdfImportSettings
{
    /// <summary>
    /// Gets or sets the 1-based number of the first page to import.
    /// </summary>
    public int FirstPage { get; set; } = 1;

    /// <summary>
    /// Gets or sets the 1-based inclusive last page to import, or null to import through the end.
    /// </summary>
    public int? LastPage { get; set; }

    /// <summary>
    /// Gets or sets where the imported document pages are placed.
    /// </summary>
    public DocumentImportDestination Destination
    {
        get => field;
        set
        {
            // Rejects enum values cast from out-of-range integers, for example from persisted
            // settings.
            if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value));
            field = value;
        }
    }

    public SlideInsertPosition InsertPosition
    {
        get => field;
        set
        {
            if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value));
            field = value;
        }
    }

    /// <summary>
    /// Gets or sets the destination width and height used only by presentation preparation.
    /// </summary>
    public Size2D TargetCanvasSize { get; set; } = new(1920, 1080);

    PdfImportMode _importMode;

    /// <summary>
    /// Gets or sets the mode used to render each PDF page.
    /// </summary>
    public PdfImportMode ImportMode
    {
        get => _importMode;
        set => _importMode = value;
    }

    /// <summary>
    /// Gets or sets the positioning of the imported slide area within the main canvas bounds.
    /// </summary>
    public PdfPagePosition Position { get; set; }

    /// <summary>
    /// Gets or sets the explicit container size percentage as a percentage of canvas width.
    /// Allowed range is (0, 100]. Null uses the per-position default (Full=100%, Left/Right=50%).
    /// </summary>
    public double? ContainerSizePercent
    {
        get => field;
        set
        {
            // Null is allowed and means the per-position default; NaN and infinities are rejected
            // along with values outside (0, 100].
            if (value is { } percent && (!double.IsFinite(percent) || percent <= 0 || percent > 100))
                throw new ArgumentOutOfRangeException(nameof(value));
            field = value;
        }
    }

    /// <summary>
    /// Computes the canvas-coordinate rectangle of the contained area based on the recipe
    /// and the target canvas size. Used identically by import, preview, and template apply.
    /// </summary>
    /// <param name="canvas">Target canvas size in logical pixels.</param>
    /// <returns>The rectangle in canvas coordinates that contains the imported slide.</returns>
    public Rect2D GetContainerBounds(Size2D canvas)
    {
        if (!Enum.IsDefined(Position))
            throw new InvalidOperationException("Unknown document alignment.");
        if (!double.IsFinite(canvas.Width) || !double.IsFinite(canvas.Height)
            || canvas.Width <= 0 || canvas.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(canvas));
        // Null percent uses 100 for the default position and 50 for all others; for example a 1920
        // wide canvas with Right and no percent gives width 960 at x 960.
        var width = canvas.Width * (ContainerSizePercent ?? (Position == default(PdfPagePosition) ? 100 : 50)) / 100;
        // Any position other than Left or Right is centered; at 100 percent width x is always 0.
        var x = Position switch
        {
            PdfPagePosition.Left => 0d,
            PdfPagePosition.Right => canvas.Width - width,
            _ => (canvas.Width - width) / 2
        };
        // The container always spans the full canvas height; only width and horizontal offset
        // vary.
        return new Rect2D(x, 0, width, canvas.Height);
    }

    /// <summary>
    /// Gets or sets the stretching mode for each rendered page image.
    /// </summary>
    public Avalonia.Media.Stretch StretchMode { get; set; } = Avalonia.Media.Stretch.Uniform;

    /// <summary>
    /// Gets or sets whether all imported pages should be grouped together.
    /// </summary>
    public bool GroupPages { get; set; } = false;

    /// <summary>
    /// Gets or sets the base Z-index applied to the imported pages.
    /// </summary>
    public int ZIndex { get; set; } = 0;

    /// <summary>
    /// Gets or sets the opacity of the imported pages (0.0 - 1.0).
    /// </summary>
    public double Opacity { get; set; } = 1.0;

    /// <summary>
    /// Gets or sets the render resolution of the PDF pages in dots per inch.
    /// </summary>
    public int Dpi { get; set; } = 200;

    public int? TransitionType {
        get => field;
        set {
            // Null means no transition type; otherwise only 0 through 5 are accepted.
            if (value is < 0 or > 5) throw new ArgumentOutOfRangeException(nameof(value));
            field = value;
        }
    }
}
