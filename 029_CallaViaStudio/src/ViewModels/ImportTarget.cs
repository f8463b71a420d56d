using CallaVia.Studio.Models;

namespace CallaVia.Studio.ViewModels;

/// <summary>Where imported slides should be placed when appendable mode resolves.</summary>
internal readonly record struct ImportPlacement(
    SlideInsertPosition Position,
    Guid? AnchorSceneId = null,
    bool IntoNewPresentation = false)
{
    /// <summary>
    /// Slides go at the end of a freshly created presentation, so no anchor scene is needed.
    /// </summary>
    public static ImportPlacement NewPresentation => new(SlideInsertPosition.End, IntoNewPresentation: true);
}

/// <summary>Resolved target for a composition import.</summary>
internal readonly record struct ImportTarget(
    PresentationDocumentSession Document,
    ImportPlacement Placement,
    bool CreatedForImport);
