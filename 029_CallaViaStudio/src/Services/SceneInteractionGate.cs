namespace CallaVia.Studio.Services;

/// <summary>Coordinates viewport gestures with authoritative document mutations.</summary>
public sealed class SceneInteractionGate
{
    private int _isGestureActive;

    /// <summary>Gets whether a temporary gesture is active.</summary>
    public bool IsGestureActive => Volatile.Read(ref _isGestureActive) != 0;

    /// <summary>Raised when a structural edit is rejected because a gesture is active.</summary>
    public event EventHandler? SceneChangeRejected;

    /// <summary>Updates the temporary gesture state.</summary>
    public void ReportGestureState(bool isActive) =>
        Interlocked.Exchange(ref _isGestureActive, isActive ? 1 : 0);

    /// <summary>Authorizes a scene mutation unless a gesture is active.</summary>
    public bool TryAuthorizeSceneChange()
    {
        // Returns true without raising the event; only rejected edits notify listeners.
        if (!IsGestureActive) return true;
        // The handler runs synchronously on the caller's thread before false is returned.
        SceneChangeRejected?.Invoke(this, EventArgs.Empty);
        return false;
    }
}
