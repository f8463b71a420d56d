using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Bridge;

/// <summary>
/// Context passed to ISourceAdapter.CreateSceneItem — contains everything needed
/// to construct a SceneItem from a SceneElement and its loaded frame.
/// </summary>
public class SceneItemCreationContext
{
    /// <summary>
    /// Element to build the item from; ItemId and Bounds are also required at creation.
    /// </summary>
    public required SceneElement Element { get; init; }
    public required int ItemId { get; init; }
    public required RectF Bounds { get; init; }
    public RecordingScene? RecordingScene { get; init; }
    /// <summary>
    /// Defaults to 1.0 when the caller sets no scale.
    /// </summary>
    public float RenderScale { get; init; } = 1.0f;
}

/// <summary>
/// Result of ISourceAdapter.CreateSceneItem — holds the created item,
/// an optional IDisposable for resource cleanup, and any event unsubscribers.
/// </summary>
public class SceneItemCreationResult
{
    public required SceneItem Item { get; init; }
    /// <summary>
    /// Optional resource and unsubscribe actions held by the caller for cleanup; either may be null
    /// when there is nothing to release.
    /// </summary>
    public IDisposable? Disposable { get; init; }
    public List<Action>? Unsubscribers { get; init; }
    /// <summary>Optional metadata for callers that need type-specific results.</summary>
    public object? Metadata { get; init; }
}
