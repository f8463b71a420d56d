/*
 * Captures a frame lifetime snapshot at a time the caller supplies, and reports whether lifetime
 * diagnostics are complete.
 */
namespace CallaVia.Studio.Camera.Abstractions;

internal interface ICameraFrameLifetimeDiagnosticsSource
{
    CameraFrameLifetimeSnapshot CaptureFrameLifetime(long now);
    bool LifetimeDiagnosticsComplete { get; }
}
