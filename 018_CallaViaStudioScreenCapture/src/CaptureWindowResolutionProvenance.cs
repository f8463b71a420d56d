namespace CallaVia.Studio.ScreenCapture;

/// <summary>Provenance for a Windows window selected before a monitor-backend session became active.</summary>
public enum CaptureWindowResolutionProvenance
{
    /// <summary>
    /// Values are explicit and stable; a persisted or reported number must keep meaning the same
    /// provenance.
    /// </summary>
    Unavailable = 0,
    Unspecified = 1,
    DefaultSelection = 2,
    ExactPersistedKey = 3,
    UnresolvedPersistedKey = 4,
    SameProcessFallback = 5,
    ExplicitUserSelection = 6,
    ExplicitCaptureSelection = 7,
    DesiredObservation = 8,
    ActiveFallback = 9,
}
