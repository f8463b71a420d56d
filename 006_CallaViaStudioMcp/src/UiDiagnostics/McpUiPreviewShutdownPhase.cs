namespace CallaVia.Studio.Mcp.UiDiagnostics;

/// <summary>
/// Monotonic native cleanup phases reported by the preview backend.
/// </summary>
public enum McpUiPreviewShutdownPhase
{
    /// <summary>
    /// Members are listed in cleanup order, and the summary calls them monotonic, so new phases
    /// must keep that order.
    /// </summary>
    None,
    BackendDisposeStarted,
    BackendDisposed,
    LoadDrained,
    QueriesDrained,
    CaptureDrained,
    WatchesDrained,
    WindowClosed,
    UiCleanupComplete,
    UiCleanupIncomplete,
    HostStopStarted,
    HostStopped,
    HostDisposed
}
