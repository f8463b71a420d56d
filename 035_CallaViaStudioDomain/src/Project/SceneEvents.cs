namespace CallaVia.Studio.Domain.Project;

/// <summary>
/// Represents a scene navigation during playback.
/// </summary>
public class SceneNavigationEvent : EventArgs
{
    /// <summary>The scene index before navigation.</summary>
    public int PreviousIndex { get; init; }
    /// <summary>The scene index after navigation.</summary>
    public int CurrentIndex { get; init; }
    /// <summary>Direction of the scene change.</summary>
    public NavigationDirection Direction { get; init; }
    /// <summary>How the current scene was reached.</summary>
    public NavigationKind Kind { get; init; }
}
