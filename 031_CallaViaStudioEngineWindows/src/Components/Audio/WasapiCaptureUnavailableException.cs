/*
 * Carries the endpoint identity, failure reason and HRESULT of a capture failure; the provider
 * uses Reason to choose between fatal and recoverable handling.
 */
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

internal sealed class WasapiCaptureUnavailableException : Exception
{
    internal WasapiCaptureUnavailableException(
        AudioEndpointIdentity identity,
        WasapiCaptureFailureReason reason,
        int hResult,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Identity = identity;
        Reason = reason;
        // Replaces the base HResult with the supplied code, which the provider logs in
        // hexadecimal.
        HResult = hResult;
    }

    internal AudioEndpointIdentity Identity { get; }

    internal WasapiCaptureFailureReason Reason { get; }
}
