/*
 * Pairs a rendered image with the PDF fragment it shows; a blank path or null source throws.
 */
namespace CallaVia.Studio.Domain.Elements;

public sealed record PdfTextAppearance
{
    public PdfTextAppearance(string imagePath, PdfFragmentSource source)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        ArgumentNullException.ThrowIfNull(source);
        ImagePath = imagePath;
        Source = source;
    }

    public string ImagePath { get; }

    public PdfFragmentSource Source { get; }
}
