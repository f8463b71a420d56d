/*
 * A COM-visible callback object that the driver calls when the input format changes and when a
 * frame arrives. Each call forwards the driver's raw arguments to the owning source, together with
 * the session fixed at construction, so the owner always receives the session that the callback
 * belongs to. The owner's int return goes back to the driver unchanged as the HRESULT.
 */
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using CallaVia.Studio.Camera.Windows.DeckLink.Interop;

namespace CallaVia.Studio.Camera.Windows.DeckLink;

/// <summary>
/// Реализация IDeckLinkInputCallback для драйвера: пересылает уведомления источнику
/// вместе с сессией записи, к которой привязан этот callback.
/// </summary>
[GeneratedComClass]
[SupportedOSPlatform("windows")]
internal sealed partial class DeckLinkInputCallbackSink(DeckLinkVideoSource owner, DeckLinkCaptureSession session) : IDeckLinkInputCallback
{
    int IDeckLinkInputCallback.VideoInputFormatChanged(
        BMDVideoInputFormatChangedEvents notificationEvents,
        nint newDisplayMode,
        BMDDetectedVideoInputFormatFlags detectedSignalFlags)
        => owner.OnFormatChanged(session, notificationEvents, newDisplayMode, detectedSignalFlags);

    /// <summary>
    /// The frame and audio arrive as raw pointers and are passed through without wrapping.
    /// </summary>
    int IDeckLinkInputCallback.VideoInputFrameArrived(nint videoFrame, nint audioPacket)
        => owner.OnFrameArrived(session, videoFrame, audioPacket);
}
