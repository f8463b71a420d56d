using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

/// <summary>
/// What "clear annotations" removes: the ink and shapes the drawing tools put on a slide.
/// </summary>
internal static class StudioAnnotationPolicy
{
    internal static bool IsAnnotation(SceneElement element) => element.Type is
        ElementType.Stroke or ElementType.Arrow or ElementType.Line or ElementType.Rectangle or ElementType.Circle;
}
