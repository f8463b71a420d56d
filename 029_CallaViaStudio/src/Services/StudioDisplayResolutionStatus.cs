namespace CallaVia.Studio.Services;

/// <summary>Outcome of resolving the display used by Studio mode.</summary>
internal enum StudioDisplayResolutionStatus
{
    /// <summary>
    /// Only Available lets Studio mode use the display; every other status is a failure reason.
    /// </summary>
    Available,
    Unassigned,
    Missing,
    Ambiguous,
    InvalidBounds,
    /// <summary>The workstation page's names for the three unavailable states.</summary>
    Disconnected = Missing,
    Duplicate = Ambiguous,
    Invalid = InvalidBounds
}
