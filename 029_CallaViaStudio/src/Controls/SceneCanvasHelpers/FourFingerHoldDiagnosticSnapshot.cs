/*
 * Read-only copy of a four-finger hold's state for diagnostics; elapsed times are null until their
 * start timestamp is set.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal readonly record struct FourFingerHoldDiagnosticSnapshot(
    int ContactCount,
    bool IsArmed,
    bool HasCompleteChord,
    bool IsInvalidated,
    bool MovementWithinTolerance,
    string? InvalidationReason,
    double? MillisecondsSinceFirstContact,
    double? MillisecondsSinceCompleteChord);
