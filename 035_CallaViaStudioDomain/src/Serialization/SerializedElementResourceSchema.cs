using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// Which property paths of a stored element hold file paths, decided by the element type alone —
/// the same keys the element's properties report — never by the untrusted <c>resourceKeys</c> list
/// in the file.
/// </summary>
public static class SerializedElementResourceSchema
{
    private static readonly string[] s_image = ["imagePath", "pdfFragmentSourcePath"];
    private static readonly string[] s_pdf = ["imagePath", "sourcePdfPath", "pdfFragmentSourcePath"];
    private static readonly string[] s_source = ["sourcePath"];
    private static readonly string[] s_camera = ["effects.lutFilePath", "effects.maskFilePath", "effects.aiBackgroundImagePath"];
    private static readonly string[] s_textAppearance = ["pdfTextImagePath", "pdfFragmentSourcePath"];

    public static IEnumerable<string> GetTrustedResourcePropertyKeys(SceneElementDto element)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (!Enum.TryParse<ElementType>(element.Type, true, out var type))
        {
            return [];
        }

        return type switch
        {
            ElementType.Image or ElementType.Gif => s_image,
            ElementType.Pdf => s_pdf,
            ElementType.Video or ElementType.Audio or ElementType.Model3D or ElementType.NativeModel3D => s_source,
            ElementType.Camera => s_camera,
            ElementType.Text => TextKeys(element),
            _ => [],
        };
    }

    /// <summary>One key per embedded font present (f0, f1, … until the first gap), plus the PDF appearance keys.</summary>
    private static IEnumerable<string> TextKeys(SceneElementDto element)
    {
        var properties = element.Properties as IReadOnlyDictionary<string, object>;
        for (int i = 0; properties is not null; i++)
        {
            var key = $"embeddedFonts.f{i}.path";
            if (!ResourcePropertyPath.TryReadString(properties, key, out _))
            {
                break;
            }

            yield return key;
        }

        foreach (var key in s_textAppearance)
        {
            yield return key;
        }
    }
}
