/*
 * Holds one rectangular area of one PDF page, checked once at construction so later code can trust
 * path, page and region.
 */
namespace CallaVia.Studio.Domain.Elements;

public sealed record PdfFragmentSource
{
    public PdfFragmentSource(string path, int page, Rect2D region)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Page numbers start at 1.
        if (page < 1) throw new ArgumentOutOfRangeException(nameof(page));
        // The region must be finite, start at or above 0, have a positive size, and end at or
        // below 1.
        if (!double.IsFinite(region.X) || !double.IsFinite(region.Y) ||
            !double.IsFinite(region.Width) || !double.IsFinite(region.Height) ||
            region.X < 0 || region.Y < 0 || region.Width <= 0 || region.Height <= 0 ||
            region.Right > 1 || region.Bottom > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(region));
        }

        Path = path;
        Page = page;
        Region = region;
    }

    public string Path { get; }

    public int Page { get; }

    public Rect2D Region { get; }
}
