/*
 * Names the three property keys of a PDF page element, in place of the base image keys.
 */
namespace CallaVia.Studio.Domain.Elements;

public sealed class PdfPageProperties : ImageProperties
{
    private static readonly string[] _pdfResourceKeys =
    {
        "imagePath",
        "sourcePdfPath",
        "pdfFragmentSourcePath"
    };

    public override IReadOnlyList<string> ResourcePropertyKeys => _pdfResourceKeys;
}
