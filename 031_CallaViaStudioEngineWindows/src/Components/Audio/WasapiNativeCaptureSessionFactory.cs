/*
 * Opens native capture sessions through a shared instance, handing each session the shared stop,
 * generation and evidence objects.
 */
using System.Threading;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

internal sealed class WasapiNativeCaptureSessionFactory : IWasapiNativeCaptureSessionFactory
{
    internal static WasapiNativeCaptureSessionFactory Instance { get; } = new();

    /// <summary>
    /// Passes every argument straight through to WasapiNativeCaptureSession.Open.
    /// </summary>
    public IWasapiNativeCaptureSession Open(
        AudioEndpointIdentity identity,
        EventWaitHandle stopEvent,
        WasapiGenerationCounter generationCounter,
        WasapiNativeCaptureEvidenceAccumulator nativeEvidence)
        => WasapiNativeCaptureSession.Open(identity, stopEvent, generationCounter, nativeEvidence);
}
