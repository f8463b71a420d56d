namespace CallaVia.Studio.ScreenCapture;

/// <summary>
/// Outcome of one wheel, key or text dispatch; PostedCount counts the native messages that were
/// posted before the request finished or failed.
/// </summary>
public readonly record struct CapturedWindowInputDispatchResult
{
    public CapturedWindowInputDispatchResult(
        bool succeeded,
        CapturedWindowInputDispatchFailure failure,
        int nativeError,
        int postedCount)
    {
        Succeeded = succeeded;
        Failure = failure;
        NativeError = nativeError;
        PostedCount = postedCount;
    }

    public bool Succeeded { get; }
    public CapturedWindowInputDispatchFailure Failure { get; }
    public int NativeError { get; }
    public int PostedCount { get; }
}
