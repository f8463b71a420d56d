using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Domain.Project;

/// <summary>
/// Event arguments for scene element change notifications.
/// Provides detailed information about the nature of the change.
/// </summary>
public sealed class SceneElementChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the type of change that occurred.
    /// </summary>
    public SceneElementChangeType ChangeType { get; }

    /// <summary>
    /// Gets the collection of elements affected by this change.
    /// </summary>
    /// <remarks>
    /// Changes may affect one or more elements in batch operations.
    /// Use this collection to identify affected elements for targeted
    /// rendering or other operations.
    /// </remarks>
    public IReadOnlyList<SceneElement> AffectedElements { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="SceneElementChangedEventArgs"/> class.
    /// </summary>
    /// <param name="changeType">The type of change that occurred.</param>
    /// <param name="element">The single element that was affected by the change, or null for batch operations.</param>
    public SceneElementChangedEventArgs(SceneElementChangeType changeType, SceneElement? element = null)
    {
        ChangeType = changeType;
        // With no element the list is empty rather than null, so handlers can always enumerate it.
        AffectedElements = element != null
            ? new[] { element }
            : Array.Empty<SceneElement>();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SceneElementChangedEventArgs"/> class for batch operations.
    /// </summary>
    /// <param name="changeType">The type of change that occurred.</param>
    /// <param name="elements">The collection of elements affected by the batch operation.</param>
    public SceneElementChangedEventArgs(
        SceneElementChangeType changeType,
        IEnumerable<SceneElement> elements)
    {
        ChangeType = changeType;
        // The sequence is copied once, so later changes to the source do not alter the event and
        // lazy sources are not re-run.
        AffectedElements = elements.ToList().AsReadOnly();
    }
}
