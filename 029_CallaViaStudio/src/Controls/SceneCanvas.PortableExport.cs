using Avalonia.Threading;

namespace CallaVia.Studio.Controls;

public sealed partial class SceneCanvas
{
    /// <summary>The preview host the canvas publishes its scene to.</summary>
    internal ScenePreviewControl? Target => _scenePreview;

    /// <summary>
    /// True while the CPU/GPU pixel demand the canvas last applied still matches the compositor's
    /// current preview device.
    /// </summary>
    internal bool IsDeviceCurrent =>
        _lastGpuPreviewActive is not { } applied || applied == IsGpuPreviewActive();

    private bool IsGpuPreviewActive() =>
        GetCompositor()?.HasGpuPreview == true || _scenePreview?.IsPortablePreviewReady == true;

    /// <summary>
    /// Stops publishing the canvas to its preview host; a detached canvas cannot be suspended.
    /// </summary>
    internal bool SuspendDrawableSurfaceProducers()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_domainBindingsDetached) return false;
        _portablePreviewSuspensionCount++;
        CancelPendingPortablePreview();
        return true;
    }

    internal void ResumeDrawableSurfaceProducers() => ResumePortablePreview();

    /// <summary>
    /// Re-applies the pixel demand of the current preview device after a recording released it.
    /// </summary>
    internal bool TryRecoverDeviceLossAfterRecordingLease()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_domainBindingsDetached) return false;
        ApplyPreviewCpuPixelDemand(IsGpuPreviewActive());
        InvalidateVisual();
        return true;
    }

    /// <summary>The next frame re-reads the preview device and re-applies its pixel demand.</summary>
    internal void PrepareDeviceLossRecovery()
    {
        Dispatcher.UIThread.VerifyAccess();
        _lastGpuPreviewActive = null;
        InvalidateVisual();
    }

    internal void DrainDeferredResources()
    {
        Dispatcher.UIThread.VerifyAccess();
        _sceneDrawOp?.DrainDeferredResources();
        _scenePreview?.DrainDeferredResources();
    }
}
