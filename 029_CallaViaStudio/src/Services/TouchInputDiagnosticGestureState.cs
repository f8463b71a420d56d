/*
 * Two immutable types carry touch input diagnostics. A value record holds one snapshot per pointer
 * event, with canvas size, routing flags, pointer identity, coordinates and gesture state. An
 * event-args class reports a finished capture by file path, event count and truncation flag.
 */
using System;

namespace CallaVia.Studio.Services;

/// <summary>
/// As a readonly record struct it compares by value, and its nullable doubles and timestamp let a
/// snapshot leave out readings it lacks.
/// </summary>
internal readonly record struct TouchInputDiagnosticEvent(
    string Origin,
    string CanvasInstance,
    double CanvasWidth,
    double CanvasHeight,
    bool StudioInputRoutingEnabled,
    bool BoardInputRoutingEnabled,
    bool CalibrationTransformValid,
    string Phase,
    ulong? SourceTimestamp,
    long PointerId,
    string PointerType,
    string DeviceSessionId,
    string PersistentDeviceId,
    string Role,
    string AssignmentStatus,
    double? LocalX,
    double? LocalY,
    double? ScreenX,
    double? ScreenY,
    double? MappedX,
    double? MappedY,
    double? Pressure,
    int GestureContactCount,
    bool GestureArmed,
    bool GestureCompleteChord,
    bool GestureInvalidated,
    bool GestureMovementWithinTolerance,
    string GestureInvalidationReason,
    double? MillisecondsSinceFirstContact,
    double? MillisecondsSinceCompleteChord,
    bool GestureCandidateClaimed,
    int MultiTouchCount,
    int OwnedPointerCount,
    int RejectedPointerCount,
    string Note);

/// <summary>
/// All three values are set once in the constructor and can't change afterwards.
/// </summary>
internal sealed class TouchInputDiagnosticCaptureCompletedEventArgs : EventArgs
{
    internal TouchInputDiagnosticCaptureCompletedEventArgs(
        string filePath,
        int eventCount,
        bool wasTruncated)
    {
        FilePath = filePath;
        EventCount = eventCount;
        WasTruncated = wasTruncated;
    }

    internal string FilePath { get; }
    internal int EventCount { get; }
    internal bool WasTruncated { get; }
}
