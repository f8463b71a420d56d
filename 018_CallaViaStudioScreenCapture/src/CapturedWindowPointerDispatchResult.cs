namespace CallaVia.Studio.ScreenCapture;

/// <summary>
/// Outcome of one pointer dispatch; on failure, Failure and NativeError give the reason.
/// </summary>
public readonly record struct CapturedWindowPointerDispatchResult(
    bool Succeeded,
    CapturedWindowPointerDispatchFailure Failure,
    int NativeError);
