/*
 * Raised when a receiver for a named NDI source can't be set up; it keeps the source name and the
 * failure kind and builds its message from them. Because it derives from
 * InvalidOperationException, handlers for that type also catch it.
 */
using System;

namespace CallaVia.Studio.Ndi;

public sealed class NdiReceiverInitializationException : InvalidOperationException
{
    public NdiReceiverInitializationException(string sourceName, NdiReceiverInitializationFailure failure, Exception? innerException = null)
        : base(CreateMessage(sourceName, failure), innerException)
    {
        SourceName = sourceName;
        Failure = failure;
    }

    public string SourceName { get; }

    public NdiReceiverInitializationFailure Failure { get; }

    /// <summary>
    /// For source "Cam1" with NativeCreateReturnedNull, the message is "NDI receiver initialization
    /// failed for 'Cam1': native create returned null."; any other failure value falls to the
    /// generic message.
    /// </summary>
    private static string CreateMessage(string sourceName, NdiReceiverInitializationFailure failure)
    {
        return failure switch
        {
            NdiReceiverInitializationFailure.NativeCreateReturnedNull => $"NDI receiver initialization failed for '{sourceName}': native create returned null.",
            NdiReceiverInitializationFailure.ReceiveThreadStartFailed => $"NDI receiver initialization failed for '{sourceName}': receive thread did not start.",
            _ => $"NDI receiver initialization failed for '{sourceName}'."
        };
    }
}
