/*
 * Feeds rendered scene frames into an Avalonia composition surface through a small pool of
 * Direct3D 11 images shared with the compositor. A producer calls TryStageFrame to pick or create
 * an image, lock it, draw the scene into it through the supplied delegate and hand it to the
 * consumer side, then passes the returned image to PublishStagedFrame or DiscardStagedFrame.
 * Images move between a pending list and a staged set under one lock, and every image that leaves
 * the pool goes to asynchronous retirement, whose tasks DisposeAsync awaits. Target size changes
 * arrive without the lock through a replaced record, and the first consumer failure closes frame
 * admission for good.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

using System;
using System.Collections.Generic;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using System.Diagnostics;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Vortice.Direct3D11;

internal sealed class D3D11PreviewSwapchain : IAsyncDisposable, IPreviewFramePublicationBackend<PreviewFrameSource, D3D11PreviewSwapchainImage>
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ICompositionGpuInterop _interop;
    private readonly CompositionDrawingSurface _target;
    /// <summary>
    /// Images not held by the producer. They may still be waiting on a present, so
    /// FindReadyOrCreateImage checks each one before reuse. Published images return here.
    /// </summary>
    private readonly List<D3D11PreviewSwapchainImage> _pendingImages = new();
    /// <summary>
    /// Images that TryStageFrame has locked and drawn into but that have not yet been published or
    /// discarded. Removing an image from this set is what lets only one of PublishStagedFrame or
    /// DiscardStagedFrame act on it.
    /// </summary>
    private readonly HashSet<D3D11PreviewSwapchainImage> _stagedImages = new();
    /// <summary>
    /// Retirement tasks still running. They are pruned as they complete and handed to
    /// DisposeCoreAsync so that disposal waits for them.
    /// </summary>
    private readonly List<Task> _retiringTasks = new();
    private readonly Action<D3D11PreviewSwapchain, string, Exception>? _consumerFailure;
    private readonly Lock _lock = new();
    private readonly PreviewFrameTraceTelemetry _frameTrace = new();
    private readonly PreviewProducerStageTelemetry _producerStageTelemetry;
    private readonly PreviewExternalImageWaitTelemetry _externalPresentTelemetry;
    private readonly PreviewImportedImageDisposeTelemetry _importedImageDisposeTelemetry;
    private readonly PreviewNativeRetirementBudget _retirementBudget = new();
    private readonly PreviewPixelProbeRegistration? _pixelProbe;
    private readonly Action<ID3D11Texture2D, ID3D11RenderTargetView, int, int> _stageFrame;
    /// <summary>
    /// Replaced as a whole, never mutated, so one read gives a matching size and revision.
    /// </summary>
    private TargetPublication _targetPublication;
    /// <summary>
    /// Set to 1 by the first ReportConsumerFailure. An int is used so Interlocked.CompareExchange
    /// can flip it exactly once.
    /// </summary>
    private int _consumerFailed;
    private bool _disposed;
    private bool _initialized;
    private Task? _disposeTask;
    private int _frameCount;
    private int _lastPublishedWidth;
    private int _lastPublishedHeight;
    private long _imageCreateCount;
    /// <summary>
    /// These drop counters are incremented under _lock and read with Interlocked.Read in the
    /// telemetry snapshot.
    /// </summary>
    private long _poolBackpressureDrops;
    private long _keyedMutexTimeoutDrops;
    private long _externalPresentDeadlineDrops;

    /// <summary>
    /// Cap on pending, staged and still-retiring images together. FindReadyOrCreateImage stops
    /// creating images once the sum reaches it.
    /// </summary>
    internal const int MaximumRetainedImageCount = 5;

    public D3D11PreviewSwapchain(
        ID3D11Device device,
        ID3D11DeviceContext context,
        ICompositionGpuInterop interop,
        CompositionDrawingSurface target,
        PreviewProducerStageTelemetry producerStageTelemetry,
        PreviewExternalImageWaitTelemetry externalPresentTelemetry,
        PreviewImportedImageDisposeTelemetry importedImageDisposeTelemetry,
        Action<ID3D11Texture2D, ID3D11RenderTargetView, int, int> stageFrame,
        int width,
        int height,
        PreviewPixelProbeRegistration? pixelProbe = null,
        Action<D3D11PreviewSwapchain, string, Exception>? consumerFailure = null)
    {
        // The device, context, interop and target arguments are stored without checks. Only the
        // delegate, the telemetry objects and the size are validated.
        ArgumentNullException.ThrowIfNull(stageFrame);
        ArgumentNullException.ThrowIfNull(producerStageTelemetry);
        ArgumentNullException.ThrowIfNull(externalPresentTelemetry);
        ArgumentNullException.ThrowIfNull(importedImageDisposeTelemetry);
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }
        _device = device;
        _context = context;
        _interop = interop;
        _target = target;
        _producerStageTelemetry = producerStageTelemetry;
        _externalPresentTelemetry = externalPresentTelemetry;
        _importedImageDisposeTelemetry = importedImageDisposeTelemetry;
        _stageFrame = stageFrame;
        _pixelProbe = pixelProbe;
        _consumerFailure = consumerFailure;
        // The first publication starts at revision 0. Each size change made by UpdateTargetSize
        // raises the revision by one.
        _targetPublication = new TargetPublication(PackSize(width, height), 0);
    }

    /// <summary>
    /// Must run before TryStageFrame. Until it does, every frame is discarded as OwnerClosed.
    /// Repeat calls return early, so the pool is seeded only once.
    /// </summary>
    internal void InitializeImages()
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_initialized)
            {
                return;
            }
            UnpackSize(_targetPublication.Size, out var width, out var height);
            // Seeds three images at the starting size. Further images are created on demand up to
            // MaximumRetainedImageCount.
            for (var index = 0; index < 3; index++)
            {
                _pendingImages.Add(CreateImage(width, height));
            }
            _initialized = true;
        }
    }

    /// <summary>
    /// Images already in the pool keep their old size. FindReadyOrCreateImage retires them once
    /// their present is done and creates images at the new size.
    /// </summary>
    public void UpdateTargetSize(int width, int height)
    {
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }
        var size = PackSize(width, height);
        while (true)
        {
            var current = Volatile.Read(in _targetPublication);
            // When the size has not changed, the method returns without raising the revision. For
            // example, asking for 800x600 twice leaves the revision where it was.
            if (current.Size == size)
            {
                return;
            }
            // The with expression makes a new record instance, so the CompareExchange below can
            // tell a stale read from the current one by reference. Example: current is 800x600 at
            // revision 2 and the call asks for 1024x768, so next is 1024x768 at revision 3.
            var next = current with
            {
                Size = size,
                Revision = checked(current.Revision + 1)
            };
            // Resize is rare. Aggregate target publication into one word so
            // the hot path cannot observe a torn width/height/revision triple.
            if (ReferenceEquals(
                Interlocked.CompareExchange(ref _targetPublication, next, current),
                current))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Returns true with a staged image that the caller must later pass to PublishStagedFrame or
    /// DiscardStagedFrame. It returns false when the frame is dropped, and it throws when acquiring
    /// or drawing fails, after retiring the image. Each dropped frame is recorded through
    /// RecordFrameDiscard.
    /// </summary>
    public bool TryStageFrame(
        PreviewFrameSource source,
        out D3D11PreviewSwapchainImage? image)
    {
        var sceneRt = source.Texture;
        ArgumentNullException.ThrowIfNull(sceneRt);
        image = null;
        lock (_lock)
        {
            // The target is read once and used for the size, the revision and the discard
            // receipts, so one frame never mixes two publications.
            var target = Volatile.Read(in _targetPublication);
            if (_disposed || !_initialized || Volatile.Read(ref _consumerFailed) != 0)
            {
                RecordFrameDiscard(in source, null, target, PreviewPixelProbeDiscardReason.OwnerClosed);
                return false;
            }
            var observationStart = Stopwatch.GetTimestamp();
            // Deadlines are refreshed before the check below, so a present that has just gone
            // overdue blocks this frame.
            ObserveExternalPresentWaits(observationStart);
            if (_externalPresentTelemetry.HasActiveDeadlineExceeded)
            {
                ReportExternalPresentDeadline();
                RecordFrameDiscard(in source, null, target, PreviewPixelProbeDiscardReason.ExternalPresentDeadlineExceeded);
                return false;
            }
            UnpackSize(target.Size, out var width, out var height);
            var selected = FindReadyOrCreateImage(width, height);
            if (selected is null)
            {
                ReportPoolBackpressure();
                RecordFrameDiscard(in source, null, target, PreviewPixelProbeDiscardReason.PoolBackpressure);
                return false;
            }

            // The image moves into the staged set before the acquire. Each failure path below must
            // therefore move it back or remove it.
            _pendingImages.Remove(selected);
            _stagedImages.Add(selected);
            var acquireStart = Stopwatch.GetTimestamp();
            // A zero timeout makes this a non-blocking try. If the consumer still holds the image,
            // the frame is dropped rather than stalling the caller.
            var acquireResult = selected.AcquireForProducer(0);
            // The code treats this result as a wait timeout. The image is still usable, so it goes
            // back to the pending list instead of being retired.
            if (acquireResult == 0x00000102)
            {
                _producerStageTelemetry.Record(
                    PreviewProducerStageOutcome.WaitTimeout,
                    Stopwatch.GetTimestamp() - acquireStart);
                _stagedImages.Remove(selected);
                _pendingImages.Add(selected);
                ReportKeyedMutexTimeout();
                RecordFrameDiscard(in source, selected, target, PreviewPixelProbeDiscardReason.KeyedMutexTimeout);
                return false;
            }
            if (acquireResult != 0)
            {
                _producerStageTelemetry.Record(
                    PreviewProducerStageOutcome.Failed,
                    Stopwatch.GetTimestamp() - acquireStart);
                _stagedImages.Remove(selected);
                RecordFrameDiscard(
                    in source,
                    selected,
                    target,
                    PreviewPixelProbeDiscardReason.AcquireFailure,
                    acquireResult);
                // Any other non-zero result counts as a hard failure. The image leaves the pool
                // and is retired, and the error reaches the caller as an exception.
                selected.ReleaseAbandonedProducerOwnership(acquireResult);
                RetireImageAsyncSafe(selected);
                throw new PreviewGpuSynchronizationException(
                    "AcquireSync",
                    acquireResult);
            }

            try
            {
                // The delegate draws the scene into the selected image's render target at the
                // unpacked target size.
                _stageFrame(sceneRt, selected.RenderTargetView, width, height);
                selected.ObserveStagePixels(_context, source.Identity, target.Revision);
                // The flush comes before ReleaseToConsumer, so the drawing commands are submitted
                // before the image is handed to the consumer side.
                _context.Flush();
                selected.ReleaseToConsumer();
                selected.CaptureStageTrace(source.Identity, target.Revision);
                _producerStageTelemetry.Record(
                    PreviewProducerStageOutcome.Succeeded,
                    Stopwatch.GetTimestamp() - acquireStart);
                image = selected;
                return true;
            }
            catch (Exception exception)
            {
                RecordFrameDiscard(
                    in source,
                    selected,
                    target,
                    PreviewPixelProbeDiscardReason.Exception,
                    exception.HResult);
                _producerStageTelemetry.Record(
                    PreviewProducerStageOutcome.Failed,
                    Stopwatch.GetTimestamp() - acquireStart);
                // When drawing fails after a successful acquire, the producer write is cancelled
                // before retirement. The exception is then rethrown to the caller.
                selected.CancelProducerWrite();
                _stagedImages.Remove(selected);
                RetireImageAsyncSafe(selected);
                throw;
            }
        }
    }

    public void PublishStagedFrame(D3D11PreviewSwapchainImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        lock (_lock)
        {
            // If the image is not in the staged set, this call does nothing. That covers an image
            // already published, already discarded, or cleared by DisposeAsync.
            if (!_stagedImages.Remove(image))
            {
                return;
            }
            if (_disposed || Volatile.Read(ref _consumerFailed) != 0)
            {
                image.DiscardStageTrace(PreviewPixelProbeDiscardReason.OwnerClosed);
                RetireImageAsyncSafe(image);
                return;
            }
            try
            {
                // A lost GPU interop is turned into a consumer failure. That closes admission, so
                // later TryStageFrame calls are discarded as OwnerClosed.
                if (_interop.IsLost)
                {
                    ReportConsumerFailure(
                        "CompositionGpuInterop.IsLost",
                        new PlatformGraphicsContextLostException());
                    image.DiscardStageTrace(
                        PreviewPixelProbeDiscardReason.ConsumerFailure);
                    RetireImageAsyncSafe(image);
                    return;
                }
                ObserveExternalPresentWaits(Stopwatch.GetTimestamp());
                if (_externalPresentTelemetry.HasActiveDeadlineExceeded)
                {
                    image.DiscardStageTrace(
                        PreviewPixelProbeDiscardReason.ExternalPresentDeadlineExceeded);
                    RetireImageAsyncSafe(image);
                    ReportExternalPresentDeadline();
                    return;
                }
                image.PublishToAvalonia();
                // After publishing, the image goes back to the pending list.
                // FindReadyOrCreateImage reuses it only once its LastPresent has completed and
                // that completion has been observed.
                _pendingImages.Add(image);
                Volatile.Write(ref _lastPublishedWidth, image.Width);
                Volatile.Write(ref _lastPublishedHeight, image.Height);
                ++_frameCount;
            }
            catch (Exception exception)
            {
                image.ObservePublicationFailure(exception);
                image.DiscardStageTrace(
                    PreviewPixelProbeDiscardReason.ConsumerFailure,
                    exception.HResult);
                RetireImageAsyncSafe(image);
                throw;
            }
        }
    }

    /// <summary>
    /// Drops a staged frame whose rendering the caller did not finish. The image is retired rather
    /// than reused.
    /// </summary>
    public void DiscardStagedFrame(D3D11PreviewSwapchainImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        lock (_lock)
        {
            if (!_stagedImages.Remove(image))
            {
                return;
            }
            image.DiscardStageTrace(PreviewPixelProbeDiscardReason.RenderFailure);
            RetireImageAsyncSafe(image);
        }
    }

    /// <summary>
    /// The pending list is walked from the end, so the most recently added images are checked
    /// first. An image is retired and removed when its present completed with a fault or
    /// cancellation, or when its size no longer matches and its present is ready or absent. For
    /// example, with an 800x600 target, a 640x480 image with no present is retired. When two ready
    /// images match the target, the first one found is returned at once. Otherwise a new image is
    /// created, unless the retained count is already at the cap, in which case null is returned.
    /// </summary>
    private D3D11PreviewSwapchainImage? FindReadyOrCreateImage(
        int targetWidth,
        int targetHeight)
    {
        D3D11PreviewSwapchainImage? selected = null;
        var ambiguousReady = false;
        for (var index = _pendingImages.Count - 1; index >= 0; index--)
        {
            var candidate = _pendingImages[index];
            var present = candidate.LastPresent;
            var completionObserved = candidate.IsPresentCompletionObserved;
            var presentReady = present is null ||
                (present.Status == TaskStatus.RanToCompletion && completionObserved);
            var completedNonSuccess =
                completionObserved && (present?.IsFaulted == true || present?.IsCanceled == true);
            var geometryMatches = candidate.Width == targetWidth && candidate.Height == targetHeight;
            if (completedNonSuccess || (!geometryMatches && presentReady))
            {
                RetireImageAsyncSafe(candidate);
                _pendingImages.RemoveAt(index);
            }
            else if (geometryMatches && presentReady)
            {
                if (selected is null)
                {
                    selected = candidate;
                }
                else
                {
                    ambiguousReady = true;
                    // Breaking here leaves older pending images unexamined for this call.
                    break;
                }
            }
        }
        if (ambiguousReady)
        {
            return selected;
        }
        // Example: 3 pending, 1 staged and 1 still retiring makes 5. That reaches
        // MaximumRetainedImageCount, so null is returned and the frame is dropped as pool
        // backpressure.
        if (_pendingImages.Count + _stagedImages.Count + _retirementBudget.RetainedCount >=
            MaximumRetainedImageCount)
        {
            return null;
        }
        return CreateImage(targetWidth, targetHeight);
    }

    private D3D11PreviewSwapchainImage CreateImage(int width, int height)
    {
        var image = new D3D11PreviewSwapchainImage(
            _device,
            _interop,
            _target,
            _externalPresentTelemetry,
            _importedImageDisposeTelemetry,
            _frameTrace,
            width,
            height,
            _pixelProbe,
            ReportConsumerFailure);
        Interlocked.Increment(ref _imageCreateCount);
        return image;
    }

    internal PreviewSwapchainTelemetrySnapshot GetTelemetrySnapshot()
    {
        // The lock is held so the pending list, the staged set and the retirement figures describe
        // one moment in time.
        using var scope = _lock.EnterScope();
        var observationTime = Stopwatch.GetTimestamp();
        ObserveExternalPresentWaits(observationTime);
        var published = Volatile.Read(in _targetPublication);
        UnpackSize(published.Size, out var width, out var height);
        long pendingBytes = 0;
        foreach (var frame in _pendingImages)
        {
            // The byte estimate assumes 4 bytes per pixel. Example: a 1920x1080 image counts
            // 8,294,400 bytes.
            pendingBytes += (long)frame.Width * frame.Height * 4;
        }
        foreach (var frame in _stagedImages)
        {
            pendingBytes += (long)frame.Width * frame.Height * 4;
        }
        var retainedPipelineBytes = _retirementBudget.RetainedBytes;
        // Bytes still held by images in retirement are added, so the total covers the whole pool
        // as well as in-flight disposals.
        pendingBytes += retainedPipelineBytes;
        return new PreviewSwapchainTelemetrySnapshot(
            width,
            height,
            Volatile.Read(in _lastPublishedWidth),
            Volatile.Read(in _lastPublishedHeight),
            published.Revision,
            Interlocked.Read(ref _imageCreateCount),
            _pendingImages.Count,
            _stagedImages.Count,
            _retirementBudget.RetainedCount,
            retainedPipelineBytes,
            pendingBytes,
            _retirementBudget.CompletedCount,
            _retirementBudget.FailureCount,
            Interlocked.Read(ref _poolBackpressureDrops),
            Interlocked.Read(ref _keyedMutexTimeoutDrops),
            Interlocked.Read(ref _externalPresentDeadlineDrops),
            _producerStageTelemetry.Snapshot(),
            _externalPresentTelemetry.Snapshot(observationTime),
            _importedImageDisposeTelemetry.Snapshot())
        {
            FrameTrace = _frameTrace.Snapshot()
        };
    }

    private void ObserveExternalPresentWaits(long observedTimestamp) =>
        _externalPresentTelemetry.ObserveDeadlines(observedTimestamp);

    /// <summary>
    /// Does nothing unless a pixel probe is registered. Receipts made before any image is chosen
    /// carry image id 0.
    /// </summary>
    private void RecordFrameDiscard(
        in PreviewFrameSource source,
        D3D11PreviewSwapchainImage? image,
        TargetPublication target,
        PreviewPixelProbeDiscardReason reason,
        int? failureHResult = null)
    {
        var registration = _pixelProbe;
        if (registration is null)
        {
            return;
        }
        UnpackSize(target.Size, out var width, out var height);
        var receipt = new PreviewPixelProbeReceipt(
            registration.SessionId,
            PreviewPixelProbeReceiptKind.FrameDiscarded,
            source.Identity,
            image?.ImageId ?? 0,
            target.Revision,
            Stopwatch.GetTimestamp(),
            width,
            height,
            false,
            reason,
            failureHResult);
        registration.FrameReceipt(ref receipt);
    }

    /// <summary>
    /// The width goes in the high 32 bits and the height in the low 32. The uint cast stops a
    /// height from spreading sign bits into the width. Example: 1920x1080 packs to (1920 &lt;&lt;
    /// 32) | 1080.
    /// </summary>
    private static long PackSize(int width, int height)
    {
        return ((long)width << 32) | (uint)height;
    }

    /// <summary>
    /// Reverses PackSize: the shift returns the width, and the unchecked cast keeps only the low 32
    /// bits for the height.
    /// </summary>
    private static void UnpackSize(long packed, out int width, out int height)
    {
        width = (int)(packed >> 32);
        height = unchecked((int)packed);
    }

    /// <summary>
    /// Later calls return the same task as the first one. The first call marks the swapchain
    /// disposed, empties both the pending list and the staged set, and starts disposal of every
    /// image they held. It then returns one task that covers those disposals together with any
    /// retirements already running.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        List<D3D11PreviewSwapchainImage> owned;
        List<Task> disposals;
        // EnterScope with an explicit finally is used because the method returns from inside the
        // guarded region.
        var scope = _lock.EnterScope();
        try
        {
            if (_disposeTask is not null)
            {
                return new ValueTask(_disposeTask);
            }
            _disposed = true;
            owned = new List<D3D11PreviewSwapchainImage>(_pendingImages);
            owned.AddRange(_stagedImages);
            _pendingImages.Clear();
            _stagedImages.Clear();
            disposals = new List<Task>(_retiringTasks.Count + owned.Count);
            disposals.AddRange(_retiringTasks);
            _retiringTasks.Clear();

            foreach (var image in owned)
            {
                image.DiscardStageTrace(PreviewPixelProbeDiscardReason.RenderFailure);
                // BeginImageDisposal changes immutable pipeline ownership.
                // Register it under the lifecycle lock so a selection racing with
                // this swapchain's admission shutdown cannot strand a task.
                disposals.Add(BeginImageDisposal(image));
            }
            // The task is stored before the lock is released, so a concurrent second call sees it
            // and does not start a second disposal.
            _disposeTask = DisposeCoreAsync(disposals);
        }
        finally
        {
            scope.Dispose();
        }
        return new ValueTask(_disposeTask);
    }

    /// <summary>
    /// Each task is awaited separately, and failures are only logged. One failed disposal does not
    /// stop the method from waiting for the rest.
    /// </summary>
    private static async Task DisposeCoreAsync(IReadOnlyList<Task> disposals)
    {
        foreach (var disposal in disposals)
        {
            try
            {
                await disposal.ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(nameof(D3D11PreviewSwapchain), exception);
            }
        }
    }

    /// <summary>
    /// Every caller holds _lock, which guards _retiringTasks. Completed tasks are pruned first, so
    /// the list holds only retirements still in progress.
    /// </summary>
    private void RetireImageAsyncSafe(D3D11PreviewSwapchainImage image)
    {
        for (var index = _retiringTasks.Count - 1; index >= 0; index--)
        {
            if (_retiringTasks[index].IsCompleted)
            {
                _retiringTasks.RemoveAt(index);
            }
        }
        _retiringTasks.Add(BeginImageDisposal(image));
    }

    private Task BeginImageDisposal(D3D11PreviewSwapchainImage image)
    {
        // The byte charge is width times height times 4 and overflows loudly because of checked.
        // Example: 1024x768 charges 3,145,728 bytes.
        var retainedBytes = checked((long)image.Width * image.Height * 4);
        return ObserveImageDisposalAsync(image, retainedBytes);
    }

    private async Task ObserveImageDisposalAsync(
        D3D11PreviewSwapchainImage image,
        long retainedBytes)
    {
        try
        {
            // Retain this bounded wrapper until Dispose or deferred native
            // retirement completes.
            await _retirementBudget
                .ObserveAsync(image, retainedBytes)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // A failed retirement is treated as a consumer failure, so the first such error also
            // closes frame admission.
            DiagnosticsLogger.Error(nameof(D3D11PreviewSwapchain), exception);
            ReportConsumerFailure("DisposeImportedImage", exception);
        }
    }

    private void ReportConsumerFailure(
        string operation,
        Exception failure)
    {
        // Only the first failure gets through. Later calls return here without logging or invoking
        // the callback again.
        if (Interlocked.CompareExchange(ref _consumerFailed, 1, 0) != 0)
        {
            return;
        }
        DiagnosticsLogger.Error(
            nameof(D3D11PreviewSwapchain),
            $"Preview consumer failed during {operation}; producer admission closed.");
        DiagnosticsLogger.Error(nameof(D3D11PreviewSwapchain), failure);
        try
        {
            // Exceptions from the callback are logged and swallowed, so a failing handler cannot
            // break the staging or publishing call that reported the failure.
            _consumerFailure?.Invoke(this, operation, failure);
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(D3D11PreviewSwapchain), exception);
        }
    }

    private void ReportPoolBackpressure()
    {
        var count = ++_poolBackpressureDrops;
        // Throttled logging: drops 1, 2 and 3 are logged, then only every 600th, such as 600 and
        // 1200. The counter itself still counts every drop.
        if (count <= 3 || count % 600 == 0)
        {
            DiagnosticsLogger.Warn(
                nameof(D3D11PreviewSwapchain),
                $"Preview frame dropped: immutable image pool is busy " +
                $"(count={count}, pending={_pendingImages.Count}, staged={_stagedImages.Count}).");
        }
    }

    private void ReportKeyedMutexTimeout()
    {
        var count = ++_keyedMutexTimeoutDrops;
        if (count <= 3 || count % 600 == 0)
        {
            DiagnosticsLogger.Warn(
                nameof(D3D11PreviewSwapchain),
                $"Preview frame dropped: keyed mutex was not ready without blocking " +
                $"the compositor (count={count}).");
        }
    }

    private void ReportExternalPresentDeadline()
    {
        var count = ++_externalPresentDeadlineDrops;
        if (count <= 3 || count % 600 == 0)
        {
            DiagnosticsLogger.Warn(
                nameof(D3D11PreviewSwapchain),
                $"Preview frame dropped: Avalonia external-image present " +
                $"exceeded its configured observation deadline " +
                $"(count={count}). The imported texture remains retained.");
        }
    }

    /// <summary>
    /// A reference type, so each published size is a distinct object that CompareExchange in
    /// UpdateTargetSize can compare by identity.
    /// </summary>
    private sealed record TargetPublication(long Size, long Revision);
}
