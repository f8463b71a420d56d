namespace CallaVia.Studio.ScreenCapture;

/// <summary>
/// Wheel, key and text dispatch counters plus the most recent failure kind and native error code.
/// </summary>
public readonly record struct CapturedWindowInputTelemetrySnapshot(
    long AdmittedCount,
    long RejectedCount,
    long PostFailedCount,
    long ReleaseAttemptedCount,
    long ReleaseFailedCount,
    CapturedWindowInputDispatchFailure LastFailure,
    int LastNativeError);
