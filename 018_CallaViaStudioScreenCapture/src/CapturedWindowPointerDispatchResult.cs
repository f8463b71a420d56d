/*
 * Holds an immutable result of three values, all set only by the constructor: a success flag, a
 * failure kind and a native error code.
 */
namespace CallaVia.Studio.ScreenCapture;

public readonly record struct CapturedWindowPointerDispatchResult
{
    public CapturedWindowPointerDispatchResult(
        bool succeeded,
        CapturedWindowPointerDispatchFailure failure,
        int nativeError)
    {
        Succeeded = succeeded;
        Failure = failure;
        NativeError = nativeError;
    }

    public bool Succeeded { get; }
    public CapturedWindowPointerDispatchFailure Failure { get; }
    public int NativeError { get; }
}
