/*
 * Declares a preview pixel probe with three hooks: a render completing on the compositor device, a
 * texture being staged with its image id, target revision and size, and a frame receipt. Enums
 * name the receipt kinds, discard reasons and render-frame allocation stages. Several enum members
 * are aliases that reuse an earlier member's value. For example, FrameDiscarded equals Discarded,
 * and Enum.ToString may return either name.
 */
using System.Runtime.CompilerServices;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Windows.Components;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CallaVia.Studio.Engine.Windows.Diagnostics;

internal enum PreviewPixelProbeReceiptKind
{
    Published,
    ExternalUpdateCompleted,
    Discarded,
    ExternalUpdateFaulted,
    ExternalUpdateCanceled,
    // Names the app's preview swapchain uses for the same outcomes.
    FrameDiscarded = Discarded,
    CompositionCompleted = ExternalUpdateCompleted,
    Faulted = ExternalUpdateFaulted,
    Canceled = ExternalUpdateCanceled,
}

internal enum PreviewPixelProbeDiscardReason
{
    None,
    OwnerDisposed,
    PoolBackpressure,
    KeyedMutexTimeout,
    SynchronizationFailed,
    StageFailed,
    PublicationAbandoned,
    ExternalPresentDeadline,
    PublicationFailed,
    AcquireFailure,
    RenderFailure,
    ConsumerFailure,
    UnpublishedUpdateFailure,
    Exception,
    // Names the app's preview swapchain uses for the same reasons.
    OwnerClosed = OwnerDisposed,
    ExternalPresentDeadlineExceeded = ExternalPresentDeadline,
}

internal enum RenderFrameAllocationStage
{
    AfterPollAndJournal,
    AfterRenderReadAndDrain,
    AfterPrepassAndSnapshot,
    AfterDeviceBeginFrame,
    AfterRenderItems,
    AfterPreparation,
    AfterCoreReturn,
    AfterPreviewAndTrim,
    AfterFlushSubmitted,
    AfterCachePublish,
    // The names the calibration tick capture uses for the same stages.
    AfterCameraReadSelectionAndDrain = AfterRenderReadAndDrain,
    AfterFxPrepassAndSnapshot = AfterPrepassAndSnapshot,
    AfterItemTraversalAndPrepared = AfterRenderItems,
    AfterCameraStatusAndPreparation = AfterPreparation,
    AfterCompositorCoreReturn = AfterCoreReturn,
    AfterPreviewIncludingStateTrim = AfterPreviewAndTrim,
    AfterCacheProofPublication = AfterCachePublish,
}

/// <summary>
/// Three values, matching by name the three methods of IPreviewPixelProbe.
/// </summary>
internal enum PreviewPixelProbeHookKind
{
    Render,
    Stage,
    Receipt,
}

internal interface IPreviewPixelProbe
{
    void RenderCompleted(
        D3D11CompositorDevice device,
        in PreviewFrameIdentity identity,
        bool cameraComplete);

    void StageCompleted(
        ID3D11DeviceContext context,
        ID3D11Texture2D texture,
        in PreviewFrameIdentity identity,
        long imageId,
        long targetRevision,
        int width,
        int height);

    void FrameReceipt(in PreviewPixelProbeReceipt receipt);
}
