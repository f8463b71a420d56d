/*
 * Reasons receiver setup fails: null native create or thread start failure.
 */
namespace CallaVia.Studio.Ndi;

public enum NdiReceiverInitializationFailure
{
    NativeCreateReturnedNull = 0,
    ReceiveThreadStartFailed = 1
}
