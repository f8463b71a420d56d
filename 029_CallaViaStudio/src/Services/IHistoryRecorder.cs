using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

/// <summary>
/// Records individual element property changes by observing element property
/// change notifications. Instead of requiring explicit execute-then-undo
/// history patterns in every caller, the recorder automatically captures
/// before/after property snapshots and creates commands on a burst window flush.
/// </summary>
public interface IHistoryRecorder : IDisposable
{
    /// <summary>
    /// Attaches to all elements in a project. Any currently attached project is
    /// detached first. The recorder suppresses any pending changes from the
    /// previous project before subscribing to the new one.
    /// </summary>
    void AttachProject(Project project);

    /// <summary>
    /// Attaches to all elements in a single scene. Additive to any
    /// currently attached scenes.
    /// </summary>
    void AttachScene(Scene scene);

    /// <summary>
    /// Suppresses history recording. The returned handle re-enables
    /// recording when disposed.
    /// </summary>
    IDisposable Suppress();

    /// <summary>
    /// Flushes any pending changes immediately, creating commands and
    /// pushing them to the undo manager. Called on focus loss or app deactivate.
    /// </summary>
    void Flush();

    /// <summary>
    /// Marks existing element shadows without creating a history command.
    /// Broad resource renames use this to avoid expanding into one command per
    /// element after their own replacement commands have run.
    /// </summary>
    void RefreshShadows(IEnumerable<SceneElement> elements);

    /// <summary>
    /// Adds related elements to the element pending in the current burst. The pending element's
    /// snapshot continues to participate in its existing minimal diff.
    /// </summary>
    void IncludeElementsInPendingChange(
        SceneElement source,
        IEnumerable<SceneElement> relatedElements);
}
