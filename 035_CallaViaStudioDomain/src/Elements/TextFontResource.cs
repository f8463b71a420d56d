/*
 * Identifies a font file by family, weight, italic flag and path.
 */
namespace CallaVia.Studio.Domain.Elements;

public sealed record TextFontResource(string Family, int Weight, bool Italic, string Path);
