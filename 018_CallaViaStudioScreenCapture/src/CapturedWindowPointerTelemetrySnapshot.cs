/*
 * Immutable record of pointer counts for admitted, rejected, failed-post and release outcomes,
 * plus the last failure kind and native error.
 */
using CallaVia.Studio.Core;

namespace CallaVia.Studio.ScreenCapture;

public readonly record struct CapturedWindowPointerTelemetrySnapshot(
    long AdmittedCount,
    long RejectedCount,
    long PostFailedCount,
    long ReleaseAttemptedCount,
    long ReleaseFailedCount,
    CapturedWindowPointerDispatchFailure LastFailure,
    int LastNativeError);
