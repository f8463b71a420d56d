/*
 * Wraps one shared BGRA Direct3D 11 texture that a renderer draws into and Avalonia composition
 * shows, with the two handing it back and forth through a keyed mutex. The producer takes key 0
 * with AcquireForProducer, draws through RenderTargetView and hands the texture over with
 * ReleaseToConsumer, which releases key 1. PublishToAvalonia then asks the composition surface to
 * acquire key 1 and release key 0. Each frame's trace is staged by CaptureStageTrace and then
 * consumed by either PublishToAvalonia or DiscardStageTrace. Present and import completions record
 * telemetry and pixel-probe receipts, and report a consumer failure at most once. DisposeAsync
 * waits for outstanding composition work and disposes the imported image on the UI thread before
 * the native objects, quarantining them if disposal fails.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.Diagnostics;
using CallaVia.Studio.Engine.Output;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal sealed class D3D11PreviewSwapchainImage : IAsyncDisposable
{
    /// <summary>
    /// Shared by all instances; the Interlocked.Increment on the _imageId initializer gives each
    /// image a distinct id, starting at 1.
    /// </summary>
    private static long s_imageId;
    internal const int WaitTimeoutResult = 0x102;
    /// <summary>
    /// ReleaseAbandonedProducerOwnership compares against this value, and any other acquire result
    /// leaves the mutex alone there.
    /// </summary>
    private const int WaitAbandonedResult = 0x00000080;

    private readonly PreviewFrameTraceTelemetry _frameTrace;
    private readonly PreviewPixelProbeRegistration? _pixelProbe;
    private PreviewFrameTraceEvent _traceEvent;
    /// <summary>
    /// Reused every frame; only the first _cameraTraceCount entries hold contributions for the
    /// current staged trace.
    /// </summary>
    private readonly CameraFrameTraceContribution[] _cameraTrace = new CameraFrameTraceContribution[64];
    private int _cameraTraceCount;
    /// <summary>
    /// Set to 1 by CaptureStageTrace and swapped back to 0 by publish or discard, so each staged
    /// trace is closed exactly once.
    /// </summary>
    private int _traceStaged;
    private readonly long _imageId = Interlocked.Increment(ref s_imageId);
    private readonly ICompositionGpuInterop _interop;
    private readonly CompositionDrawingSurface _target;
    private readonly PreviewExternalImageWaitTelemetry _externalPresentTelemetry;
    private readonly PreviewImportedImageDisposeTelemetry _importedImageDisposeTelemetry;
    private readonly ID3D11Texture2D _texture;
    private readonly ID3D11RenderTargetView _renderTargetView;
    private readonly IDXGIKeyedMutex _mutex;
    private readonly nint _sharedHandle;
    private readonly PlatformGraphicsExternalImageProperties _properties;
    /// <summary>
    /// Both delegates are created once here and reused for every completion registration.
    /// </summary>
    private readonly Action _presentCompletionCallback;
    private readonly Action _importCompletionCallback;
    private readonly Action<string, Exception>? _consumerFailure;
    private readonly Lock _disposeLock = new();
    private ICompositionImportedGpuImage? _imported;
    private Task? _lastPresent;
    private Task? _disposeTask;
    /// <summary>
    /// Ticket for the latest present; a default ticket has Generation 0, which the completion
    /// checks treat as nothing published.
    /// </summary>
    private PreviewExternalImageWaitTicket _presentWaitTicket;
    /// <summary>
    /// Identity of the last ticket whose completion was recorded;
    /// IsCurrentPresentCompletionObserved compares it with _presentWaitTicket.
    /// </summary>
    private long _observedPresentTicketIdentity;
    /// <summary>
    /// Written only when a pixel probe exists, so probe completions are recorded only for the
    /// ticket whose publish receipt was sent.
    /// </summary>
    private long _probePublishedTicketIdentity;
    private int _probeCompletionActive;
    /// <summary>
    /// Moves from 0 to 1 once, so at most one consumer failure is logged and forwarded per image.
    /// </summary>
    private int _failureReported;
    /// <summary>
    /// Keeps the first synchronous UpdateWithKeyedMutexAsync exception for later failure checks.
    /// </summary>
    private Exception? _publicationFailure;

    public D3D11PreviewSwapchainImage(
        ID3D11Device device,
        ICompositionGpuInterop interop,
        CompositionDrawingSurface target,
        PreviewExternalImageWaitTelemetry externalPresentTelemetry,
        PreviewImportedImageDisposeTelemetry importedImageDisposeTelemetry,
        PreviewFrameTraceTelemetry frameTrace,
        int width,
        int height,
        PreviewPixelProbeRegistration? pixelProbe = null,
        Action<string, Exception>? consumerFailure = null)
    {
        _interop = interop;
        _target = target;
        _externalPresentTelemetry = externalPresentTelemetry;
        _importedImageDisposeTelemetry = importedImageDisposeTelemetry;
        _frameTrace = frameTrace;
        _pixelProbe = pixelProbe;
        _presentCompletionCallback = ObservePresentCompletion;
        _importCompletionCallback = ObserveConsumerFailure;
        _consumerFailure = consumerFailure;
        Width = width;
        Height = height;
        // Single mip and sample, bindable both as render target and as shader resource.
        // SharedKeyedMutex lets composition open the texture through its shared handle and
        // synchronize on mutex keys.
        _texture = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            MiscFlags = ResourceOptionFlags.SharedKeyedMutex
        });
        // The nested blocks dispose whatever was already created, in reverse order, so a throwing
        // step leaves no texture, view or mutex behind.
        try
        {
            _renderTargetView = device.CreateRenderTargetView(_texture);
            try
            {
                _mutex = _texture.QueryInterface<IDXGIKeyedMutex>();
                try
                {
                    // Only the shared handle is kept from this interface; the interface itself is
                    // released at the end of the block.
                    using var resource = _texture.QueryInterface<IDXGIResource>();
                    _sharedHandle = resource.SharedHandle;
                }
                catch
                {
                    _mutex.Dispose();
                    throw;
                }
            }
            catch
            {
                _renderTargetView.Dispose();
                throw;
            }
        }
        catch
        {
            _texture.Dispose();
            throw;
        }
        // Describes the same size and format as the texture to ImportImage, with rows starting at
        // the top.
        _properties = new PlatformGraphicsExternalImageProperties
        {
            Width = width,
            Height = height,
            Format = PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
            TopLeftOrigin = true
        };
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Written in PublishToAvalonia and read by completion callbacks and disposal, which may run on
    /// other threads.
    /// </summary>
    public Task? LastPresent => Volatile.Read(ref _lastPresent);
    public bool IsPresentCompletionObserved => IsCurrentPresentCompletionObserved();
    public ID3D11RenderTargetView RenderTargetView => _renderTargetView;
    internal long ImageId => _imageId;

    /// <summary>
    /// Key 1 is the key the composition update acquires, so this call is what lets the consumer
    /// read the frame.
    /// </summary>
    public void ReleaseToConsumer() => _mutex.ReleaseSync(1);

    /// <summary>
    /// Takes key 0, which the consumer releases after its update, for drawing the next frame.
    /// Returns the HRESULT: 0 on success, WaitTimeoutResult while the consumer still holds it.
    /// </summary>
    internal unsafe int AcquireForProducer(int timeoutMilliseconds)
    {
        // The wrapper's AcquireSync hides WAIT_TIMEOUT, a success code, so the method is called
        // through its slot in the COM table (IUnknown 3, IDXGIObject 4, IDXGIDeviceSubObject 1).
        var native = _mutex.NativePointer;
        // Slots 0–7 belong to the three base interfaces (3 + 4 + 1 = 8), so slot 8 is AcquireSync.
        // It takes the object, a 64-bit key and a DWORD timeout, and returns the raw HRESULT.
        var acquireSync = (delegate* unmanaged[Stdcall]<nint, ulong, uint, int>)(*(void***)native)[8];
        // A timeout of -1 becomes 0xFFFFFFFF after the uint cast, which Win32 treats as an
        // infinite wait.
        return acquireSync(native, 0, (uint)timeoutMilliseconds);
    }

    /// <summary>
    /// Returns this producer's never-published keyed-mutex ownership to its
    /// immutable acquisition key when rendering fails or its outer drawing scope
    /// closes before <see cref="ReleaseToConsumer"/>. No consumer receives this
    /// image in either state, so preserving the acquisition key would retain
    /// stale ownership.
    /// </summary>
    public void CancelProducerWrite()
    {
        // Releasing key 0 returns the mutex to the key AcquireForProducer waits on, so the next
        // frame can take it.
        try { _mutex.ReleaseSync(0); }
        // A native keyed-mutex failure must not displace the scene or surface error.
        catch (Exception) { }
    }

    /// <summary>
    /// DXGI can acquire a keyed mutex while another process is failing or
    /// terminating, returning <c>WAIT_ABANDONED</c> rather than success. The
    /// producer nevertheless obtained exclusive ownership for this frame, so it
    /// must still perform the matching key-0 release even though the abandoned
    /// state prevents the image from being published.
    /// </summary>
    public void ReleaseAbandonedProducerOwnership(int acquireResult)
    {
        // For other results the producer either does not hold key 0 (for example after a timeout)
        // or is expected to release it another way.
        if (acquireResult != WaitAbandonedResult) return;
        try { _mutex.ReleaseSync(0); }
        catch (Exception) { }
    }

    internal void CaptureStageTrace(in PreviewFrameIdentity identity, long targetRevision)
    {
        // Clears only the slots used by the previous frame before they are refilled.
        _cameraTrace.AsSpan(0, _cameraTraceCount).Clear();
        _cameraTraceCount = 0;
        // With camera timing, the trace is complete only if TryCopyFrameTrace fits every
        // contribution. Without camera timing, it is complete only when no camera was drawn.
        bool complete = identity.CameraTiming.IsSpecified
            ? identity.CameraTiming.TryCopyFrameTrace(_cameraTrace, out _cameraTraceCount,
                out _)
            : identity.CameraDrawCount == 0;
        _traceEvent = new PreviewFrameTraceEvent(identity, _imageId, targetRevision,
            System.Diagnostics.Stopwatch.GetTimestamp(), complete);
        // Marks the trace as staged before it is recorded, so a later publish or discard closes
        // it.
        Volatile.Write(ref _traceStaged, 1);
        _frameTrace.RecordStage(_traceEvent,
            _cameraTrace.AsSpan(0, _cameraTraceCount));
    }

    internal void ObserveStagePixels(
        ID3D11DeviceContext context,
        in PreviewFrameIdentity identity,
        long targetRevision)
    {
        // The probe receives the device context and texture so it can inspect the staged pixels;
        // without a probe nothing happens.
        _pixelProbe?.StageCompleted(
            context, _texture, identity, _imageId, targetRevision, Width, Height);
    }

    private void RecordProbeReceipt(
        in PreviewFrameTraceEvent trace,
        PreviewPixelProbeReceiptKind kind,
        long qpc,
        PreviewPixelProbeDiscardReason reason = PreviewPixelProbeDiscardReason.None,
        int? failureHResult = null)
    {
        // Returns without a receipt when no pixel probe was supplied.
        var probe = _pixelProbe;
        if (probe is null) return;
        var receipt = new PreviewPixelProbeReceipt(
            probe.SessionId,
            kind,
            trace.Frame,
            _imageId,
            trace.TargetRevision,
            qpc,
            Width,
            Height,
            trace.CameraTraceComplete,
            reason,
            failureHResult);
        probe.FrameReceipt(in receipt);
    }

    internal void DiscardStageTrace(
        PreviewPixelProbeDiscardReason reason =
            PreviewPixelProbeDiscardReason.UnpublishedUpdateFailure,
        int? failureHResult = null)
    {
        // Returns when nothing is staged, so a discard after a publish, or a repeated discard,
        // records nothing.
        if (Interlocked.Exchange(ref _traceStaged, 0) == 0) return;
        _frameTrace.RecordDiscard();
        RecordProbeReceipt(
            _traceEvent,
            PreviewPixelProbeReceiptKind.Discarded,
            System.Diagnostics.Stopwatch.GetTimestamp(),
            reason,
            failureHResult);
    }

    public void PublishToAvalonia()
    {
        // The shared handle is imported on the first publish only, and later frames reuse the
        // imported image. Import failures are reported through the completion callback.
        if (_imported is null)
        {
            _imported = _interop.ImportImage(new PlatformHandle(_sharedHandle, "D3D11TextureGlobalSharedHandle"), _properties);
            // ConfigureAwait(false) keeps the callback off the captured synchronization context,
            // and UnsafeOnCompleted does not flow the ExecutionContext.
            _imported.ImportCompleted.ConfigureAwait(false).GetAwaiter().UnsafeOnCompleted(_importCompletionCallback);
        }
        var startedQpc = System.Diagnostics.Stopwatch.GetTimestamp();
        // The ticket is begun before the update call, so a synchronous throw can still be recorded
        // against it as Faulted.
        var ticket = _externalPresentTelemetry.Begin(startedQpc);
        Task update;
        PreviewFrameTraceEvent trace;
        try
        {
            // Composition acquires key 1 and releases key 0 when its update is done, which makes
            // key 0 available to AcquireForProducer again.
            update = _target.UpdateWithKeyedMutexAsync(_imported, 1, 0);
        }
        catch (Exception ex)
        {
            _externalPresentTelemetry.Observe(
                ticket,
                PreviewExternalImageWaitCompletion.Faulted,
                System.Diagnostics.Stopwatch.GetTimestamp());
            // The failure is stored for later checks, and the trace stays staged so a following
            // DiscardStageTrace still records it.
            ObservePublicationFailure(ex);
            throw;
        }
        // The ticket is stored before the volatile write of _lastPresent, so a reader that sees
        // the new task also sees its ticket.
        _presentWaitTicket = ticket;
        Volatile.Write(ref _lastPresent, update);
        trace = _traceEvent with { EventQpc = startedQpc };
        _frameTrace.RecordPublish(trace,
            _cameraTrace.AsSpan(0, _cameraTraceCount));
        // Clearing the staged flag makes a later DiscardStageTrace a no-op for this frame.
        Interlocked.Exchange(ref _traceStaged, 0);
        RecordProbeReceipt(
            trace,
            PreviewPixelProbeReceiptKind.Published,
            startedQpc);
        if (_pixelProbe is not null)
            Volatile.Write(ref _probePublishedTicketIdentity, ticket.Identity);
        // The callback is registered last because it reads the ticket, the trace and the probe
        // identity set above.
        update.ConfigureAwait(false).GetAwaiter().UnsafeOnCompleted(_presentCompletionCallback);
    }

    public ValueTask DisposeAsync()
    {
        // The lock makes every DisposeAsync call share a single disposal task, so teardown runs
        // once.
        lock (_disposeLock)
            return new ValueTask(_disposeTask ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        // A failed present is reported rather than thrown, and its completion is recorded before
        // teardown starts.
        var lastPresent = LastPresent;
        if (lastPresent is not null)
        {
            try { await lastPresent.ConfigureAwait(false); }
            catch (Exception ex) { ObserveConsumerFailure(ex); }
            ObservePresentCompletion();
        }

        if (_imported is { } imported)
        {
            // The import must finish, successfully or not, before the imported image is disposed.
            try { await imported.ImportCompleted.ConfigureAwait(false); }
            catch (Exception ex) { ObserveConsumerFailure(ex); }
        }
        // A canceled or faulted disposal quarantines the image and rethrows, which skips the
        // native disposal below, so the texture, view and mutex stay alive.
        if (_imported is not null)
        {
            var disposeOperation = _importedImageDisposeTelemetry.Begin(
                System.Diagnostics.Stopwatch.GetTimestamp());
            try { await DisposeImportedImageOnUiThreadAsync(_imported).ConfigureAwait(false); }
            catch (OperationCanceledException ex)
            {
                RetainTerminalQuarantine(
                    disposeOperation, PreviewImportedImageDisposeCompletion.Canceled, ex);
                throw;
            }
            catch (Exception ex)
            {
                RetainTerminalQuarantine(
                    disposeOperation, PreviewImportedImageDisposeCompletion.Faulted, ex);
                throw;
            }
            _importedImageDisposeTelemetry.Complete(
                disposeOperation,
                PreviewImportedImageDisposeCompletion.Succeeded,
                System.Diagnostics.Stopwatch.GetTimestamp());
        }
        _imported = null;

        // No consumer keeps either this wrapper or its data when every publication
        // has completed and ownership of the wrapper has been disposed.
        try
        {
            // The view and mutex both refer to the texture, so they are disposed before it.
            _renderTargetView.Dispose();
            _mutex.Dispose();
            _texture.Dispose();
        }
        catch (Exception ex)
        {
            // The size counts 4 bytes per pixel; for example, 1920 × 1080 gives 8,294,400 bytes.
            // The checked long multiply throws instead of wrapping.
            NativeResourceQuarantine.Retain(
                this,
                ex,
                "WindowsPreviewNativeImage",
                checked((long)Width * Height * 4L));
            throw;
        }
    }

    /// <summary>
    /// Disposes the imported image on the Avalonia UI thread; the returned task
    /// completes when that disposal has finished or failed.
    /// </summary>
    private static Task DisposeImportedImageOnUiThreadAsync(ICompositionImportedGpuImage imported)
    {
        ArgumentNullException.ThrowIfNull(imported);
        // On the UI thread the imported image is disposed directly and its task is returned.
        if (Dispatcher.UIThread.CheckAccess())
            return imported.DisposeAsync().AsTask();

        // RunContinuationsAsynchronously keeps awaiters of this task from running inline on the UI
        // thread when it is completed.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The task returned by the posted lambda is not observed, so the core method moves every
        // outcome into completion itself.
        Dispatcher.UIThread.Post(
            () => DisposeImportedImageOnUiThreadCoreAsync(imported, completion));
        return completion.Task;
    }

    private static async Task DisposeImportedImageOnUiThreadCoreAsync(
        ICompositionImportedGpuImage imported,
        TaskCompletionSource completion)
    {
        try { await imported.DisposeAsync(); _ = completion.TrySetResult(); }
        catch (Exception ex) { _ = completion.TrySetException(ex); }
    }

    private void RetainTerminalQuarantine(
        PreviewImportedImageDisposeOperation disposeOperation,
        PreviewImportedImageDisposeCompletion completion,
        Exception failure)
    {
        // Logs the failure, retains the image with its byte size in both quarantine records, and
        // then closes the telemetry operation with the given completion.
        DiagnosticsLogger.Error(nameof(D3D11PreviewSwapchainImage), failure);
        var byteCount = checked((long)Width * Height * 4L);
        NativeResourceQuarantine.Retain(
            this,
            failure,
            "WindowsPreviewImage",
            byteCount);
        _importedImageDisposeTelemetry.RetainTerminalQuarantine(
            disposeOperation,
            this,
            byteCount);
        _importedImageDisposeTelemetry.Complete(
            disposeOperation, completion, System.Diagnostics.Stopwatch.GetTimestamp());
    }

    private void ObservePresentCompletion()
    {
        // Without a probe, completions go straight to the core without the re-entrancy guard.
        if (_pixelProbe is null)
        {
            ObservePresentCompletionCore();
            return;
        }
        // A re-entrant completion is skipped while an observation is already running.
        if (Interlocked.CompareExchange(ref _probeCompletionActive, 1, 0) != 0) return;
        try { ObservePresentCompletionCore(); }
        finally { Volatile.Write(ref _probeCompletionActive, 0); }
    }

    private void ObservePresentCompletionCore()
    {
        var lastPresent = LastPresent;
        var ticket = _presentWaitTicket;
        // Returns while nothing has been published, while the update is still running, or while
        // the ticket is still the default.
        if (lastPresent is null || !lastPresent.IsCompleted || ticket.Generation == 0) return;
        // A failed import or update is reported before telemetry, whatever the observation result.
        ObserveConsumerFailure();
        // With a probe, completions for a ticket other than the one last marked published are
        // ignored.
        if (_pixelProbe is not null
            && ticket.Identity != Volatile.Read(ref _probePublishedTicketIdentity))
        {
            return;
        }
        var trace = _traceEvent;
        // Canceled is checked before faulted, and any other completed state counts as succeeded.
        var completion = lastPresent.IsCanceled
            ? PreviewExternalImageWaitCompletion.Canceled
            : lastPresent.IsFaulted
                ? PreviewExternalImageWaitCompletion.Faulted
                : PreviewExternalImageWaitCompletion.Succeeded;
        var observation = _externalPresentTelemetry.Observe(
            ticket, completion, System.Diagnostics.Stopwatch.GetTimestamp());
        // The frame trace records a completion only for a successful update that the telemetry
        // also counts as completed.
        if (completion == PreviewExternalImageWaitCompletion.Succeeded
            && observation is PreviewExternalImageWaitObservation.Completed
                or PreviewExternalImageWaitObservation.CompletedAfterDeadline
                or PreviewExternalImageWaitObservation.AlreadyCompleted)
        {
            var completedTrace = _traceEvent with
            {
                EventQpc = System.Diagnostics.Stopwatch.GetTimestamp()
            };
            _frameTrace.RecordExternalUpdateCompleted(completedTrace,
                _cameraTrace.AsSpan(0, _cameraTraceCount));
        }
        if (observation is PreviewExternalImageWaitObservation.Completed
            or PreviewExternalImageWaitObservation.CompletedAfterDeadline
            or PreviewExternalImageWaitObservation.AlreadyCompleted)
        {
            var outcome = completion switch
            {
                PreviewExternalImageWaitCompletion.Succeeded =>
                    PreviewPixelProbeReceiptKind.CompositionCompleted,
                PreviewExternalImageWaitCompletion.Canceled =>
                    PreviewPixelProbeReceiptKind.Canceled,
                _ => PreviewPixelProbeReceiptKind.Faulted,
            };
            // For a faulted update, the HResult is taken from the innermost exception inside the
            // task's AggregateException.
            int? failureHResult = lastPresent.IsFaulted
                ? lastPresent.Exception?.GetBaseException().HResult
                : null;
            RecordProbeReceipt(
                trace,
                outcome,
                System.Diagnostics.Stopwatch.GetTimestamp(),
                failureHResult: failureHResult);
        }
        // Every observation except a stale generation marks this ticket as observed.
        if (observation != PreviewExternalImageWaitObservation.StaleGeneration)
            Volatile.Write(ref _observedPresentTicketIdentity, ticket.Identity);
    }

    private void ObserveConsumerFailure()
    {
        ObserveConsumerFailure(null);
    }

    private void ObserveConsumerFailure(Exception? synchronousFailure)
    {
        // Falls back to the stored publication failure when no exception is passed in.
        synchronousFailure ??= Volatile.Read(ref _publicationFailure);
        (string Operation, Exception Failure)? failure =
            PreviewConsumerTaskFailure.Select(_imported?.ImportCompleted, LastPresent);
        // The synchronous failure is used only when the task failures yield nothing and the import
        // is finished or was never started.
        if (failure is null && (_imported?.ImportCompleted.IsCompleted ?? true)
            && synchronousFailure is not null)
        {
            failure = ("UpdateWithKeyedMutexAsync", synchronousFailure);
        }
        if (failure is null
            || Interlocked.CompareExchange(ref _failureReported, 1, 0) != 0) return;

        DiagnosticsLogger.Error(
            nameof(D3D11PreviewSwapchainImage),
            $"Preview image {_imageId} failed during {failure.Value.Operation} " +
            $"({Width}x{Height}).");
        DiagnosticsLogger.Error(nameof(D3D11PreviewSwapchainImage), failure.Value.Failure);
        _consumerFailure?.Invoke(failure.Value.Operation, failure.Value.Failure);
    }

    internal void ObservePublicationFailure(Exception failure)
    {
        // Only the first publication failure is kept; later ones are passed on but not stored.
        Interlocked.CompareExchange(ref _publicationFailure, failure, null);
        ObserveConsumerFailure(failure);
    }

    private bool IsCurrentPresentCompletionObserved()
    {
        // Returns false while a probe observation is still running, so its receipts are not
        // treated as finished.
        if (_pixelProbe is not null
            && Volatile.Read(ref _probeCompletionActive) != 0) return false;
        // With nothing published there is nothing to wait for, so the image counts as observed.
        if (LastPresent is null) return true;
        var ticket = _presentWaitTicket;
        return ticket.Generation != 0
            && Volatile.Read(ref _observedPresentTicketIdentity) == ticket.Identity;
    }
}
