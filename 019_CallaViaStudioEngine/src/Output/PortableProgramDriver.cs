/*
 * Drives one scene's real-time Program rendering on a single dedicated owner thread, started on
 * first demand, and fans each frame out to encoder output pipelines, per-audience display
 * exporters and encoder preparations. Callers on other threads add registrations to copy-on-write
 * arrays under `_gate`, bump `_wakeVersion` and pulse the monitor. `RunOwnerCore` then runs
 * epochs: one compositor lifetime in which `RunEpoch` initialises new consumers, delivers the slot
 * span it rendered last, retires stopped consumers, applies a pending canvas change, renders a
 * paced frame and publishes it. A canvas change is a handshake between the caller and the owner
 * through three task sources. Cleanup failures quarantine resources and stay recorded, and from
 * then on new registrations are refused.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Runtime.ExceptionServices;

using System.Threading;

using System.Threading.Tasks;

using SkiaSharp;

using CallaVia.Studio.Core.Media;

using CallaVia.Studio.Domain;

using CallaVia.Studio.Domain.Animations;

using CallaVia.Studio.Engine.Compositor;

using CallaVia.Studio.Engine.Diagnostics;

using CallaVia.Studio.Engine.Interfaces;

using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Private real-time owner for one RecordingScene and all of its portable Program outputs.
/// </summary>
internal sealed class PortableProgramDriver : IAsyncDisposable
{
    #region Canvas Transaction
    /// <summary>
    /// The one canvas transaction in flight, or null. While it is set, `HasDemand` stays true and
    /// `ThrowIfCanvasChangePending` refuses new registrations and other canvas changes.
    /// </summary>
    private CanvasRequest? _canvasRequest;
    /// <summary>
    /// True only once no canvas transaction is pending and neither an epoch failure nor a
    /// quarantining cleanup failure is recorded.
    /// </summary>
    internal bool CanvasReconfigurationCleanupConfirmed
    {
        get
        {
            lock (_gate) return _canvasRequest is null && _cleanupFailure is null && _epochFailure is null;
        }
    }

    /// <summary>
    /// Runs a canvas change in three phases. It posts a request and waits for the owner to prepare
    /// the new-size resources (`Prepared`). It then runs `commitSettings` and tells the owner to
    /// commit or roll back (`Decision`). Last, it waits for the owner to dispose the leftovers
    /// (`Completion`). The owner thread blocks on the decision while `commitSettings` runs, so the
    /// callback must not depend on Program rendering. Failures from the callback and from
    /// settlement are reported together.
    /// </summary>
    internal async Task ReconfigureCanvasAsync(int width, int height, Func<Task> commitSettings)
    {
        ValidateGeometry(width, height);
        ArgumentNullException.ThrowIfNull(commitSettings);
        CanvasRequest request;
        Monitor.Enter(_gate);
        try
        {
            ObjectDisposedException.ThrowIf(_shutdown, this);
            // The owner thread prepares and settles the request, so calling from it would wait on
            // itself.
            if (IsOwnerThread) throw new InvalidOperationException("Canvas settings cannot wait on their Program owner.");
            ThrowIfCanvasChangePending();
            // A quarantine or a terminating epoch means no owner can prepare the canvas, so the
            // request is refused up front, with the recorded cause as the inner exception.
            if (_cleanupFailure is not null || _epochFailure is not null)
                throw new InvalidOperationException("The Program owner is not available for reconfiguration.",
                    _cleanupFailure ?? _epochFailure);
            request = new(width, height);
            _canvasRequest = request;
            // Starts the owner thread if none runs. If the start throws, the request is withdrawn
            // so the driver is not left with a transaction that nothing will settle.
            try { _worker ??= DedicatedOutputWorker.Start(RunOwner); }
            catch { _canvasRequest = null; throw; }
            // Bumping the wake version lets a `WaitForWork` that sampled the old value return at
            // once. `PulseAll` wakes an owner already inside `Monitor.Wait`.
            ++_wakeVersion;
            Monitor.PulseAll(_gate);
        }
        finally { Monitor.Exit(_gate); }
        Exception? callbackFailure = null;
        try
        {
            // Faults if the owner fails before or while preparing. The catch below then answers
            // the decision with false.
            await request.Prepared.Task;
            Monitor.Enter(_gate);
            // Marking the request as committing under the gate stops `FailPendingCanvas` from
            // answering the decision itself. From here on, only this method decides.
            try { ObjectDisposedException.ThrowIf(_shutdown, this); request.Committing = true; }
            finally { Monitor.Exit(_gate); }
            // Runs while the owner thread sits blocked in `ApplyPendingCanvas` waiting for the
            // decision.
            await commitSettings();
            request.Decision.TrySetResult(true);
        }
        catch (Exception exception) { callbackFailure = exception; request.Decision.TrySetResult(false); }
        // The filter lets a settlement failure pass through unchanged when the callback succeeded.
        try { await request.Completion.Task; }
        catch (Exception exception) when (callbackFailure is not null)
        {
            // When `Prepared` faulted, `Completion` carries the same exception object, so it is
            // rethrown once with its original stack rather than wrapped twice.
            if (ReferenceEquals(callbackFailure, exception)) ExceptionDispatchInfo.Capture(callbackFailure).Throw();
            throw new AggregateException("Canvas settings and resource settlement failed.",
                callbackFailure, exception);
        }
        // Settlement succeeded but the callback failed: the owner has already restored the old
        // canvas, and only the callback's error is reported.
        if (callbackFailure is not null) ExceptionDispatchInfo.Capture(callbackFailure).Throw();
    }

    private void ThrowIfCanvasChangePending()
    {
        if (_canvasRequest is not null) throw new InvalidOperationException("A Program canvas transaction is active.");
    }

    /// <summary>
    /// Runs on the owner thread. It returns true when there is no request or the request was
    /// settled, and false when some source channel cannot yet reconfigure; the caller then waits
    /// briefly and retries. It throws only when the failure must end the epoch. With no compositor
    /// yet, it performs the handshake alone and, on acceptance, stores the size for the next
    /// `CreateCompositor`.
    /// </summary>
    private bool ApplyPendingCanvas(SkiaGpuCompositor? compositor, DisplayAudienceState[] displays)
    {
        CanvasRequest? request;
        lock (_gate) request = _canvasRequest;
        if (request is null) return true;
        // Every channel is checked before anything is allocated, so a busy channel defers the
        // whole transaction instead of leaving half-prepared exchanges.
        foreach (Registration registration in Snapshot())
        {
            OutputPipeline.PortableProgramChannel? channel = registration.Channel;
            if (channel is not null && !channel.CanReconfigureSource) return false;
        }
        var primary = (SkiaGpuCompositor.CanvasExchange?)null;
        var sourceExchanges = new List<OutputPipeline.PortableProgramChannel.SourceExchange>();
        var displayChannels = new List<(DisplayAudienceState State, SkiaProgramFrameChannel Channel)>();
        var driverChannels = new List<SkiaProgramFrameChannel>();
        Exception? failure = null;
        bool accepted = false;
        try
        {
            lock (_gate) ObjectDisposedException.ThrowIf(_shutdown, this);
            if (compositor is not null)
            {
                // The exchange keeps the old canvas so it can be put back by `Restore` in the
                // finally block if the caller declines.
                primary = compositor.PrepareCanvas(request.Width, request.Height);
                primary.Apply();
                // Renders one frame at the new size, so source channels and display processors are
                // prepared from real content. Previews are rendered only for audiences that have
                // an exporter.
                compositor.SetAnimationContext(AnimationClock.BuildFrameContext());
                (Exception? programException, Exception? previewException) = compositor.CompositeProgramFrame(
                    displays.Any(state => state.Audience == SceneRenderAudience.OperatorPreview && state.Exporter is not null),
                    displays.Any(state => state.Audience == SceneRenderAudience.BroadcasterSceneDisplay && state.Exporter is not null));
                // A render failure here aborts the transaction; the finally block then rolls back
                // the primary canvas.
                if (programException is not null) throw programException;
                if (previewException is not null) throw previewException;
                compositor.RetainProgramFrame();
                SKImage frame = compositor.GetRetainedProgramFrame();
                foreach (Registration registration in Snapshot())
                {
                    OutputPipeline.PortableProgramChannel? channel = registration.Channel;
                    if (channel is not null) sourceExchanges.Add(channel.PrepareSourceExchange(frame));
                }
                foreach (DisplayAudienceState state in displays)
                {
                    // Audiences with no exporter, or with one draining, get no processor. Each
                    // processor keeps the display's existing size and adapts the new canvas frame
                    // to it.
                    if (state.Exporter is null || state.Closing) continue;
                    SkiaProgramFrameChannel channel = compositor.CreateDisplayFrameChannel(state.Width, state.Height);
                    displayChannels.Add((state, channel));
                    channel.PrepareImage(compositor.GetProgramDisplayFrame());
                }
            }
            // Unblocks the caller. The next line blocks this owner thread synchronously until the
            // caller answers, so no frames are rendered meanwhile.
            request.Prepared.TrySetResult();
            accepted = request.Decision.Task.GetAwaiter().GetResult();
            if (accepted)
            {
                // Exchanges are committed here and still disposed in the finally block, which
                // releases whatever each exchange kept for a rollback.
                foreach (OutputPipeline.PortableProgramChannel.SourceExchange exchange in sourceExchanges) exchange.Commit();
                foreach ((DisplayAudienceState state, SkiaProgramFrameChannel channel) in displayChannels)
                {
                    // Swaps the new processor into the audience and keeps the replaced one to
                    // dispose, so an audience is never left without its processor.
                    SkiaProgramFrameChannel? old = state.Processing;
                    state.Processing = channel;
                    if (old is not null) driverChannels.Add(old);
                }
                // Cleared so the finally block does not dispose the processors that were just
                // installed.
                displayChannels.Clear();
                // The stored canvas size changes only on acceptance; a declined request leaves the
                // prior size for later compositors.
                lock (_gate) { _width = request.Width; _height = request.Height; }
            }
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            try
            {
                // A failure that needs quarantine skips the ordinary disposal by jumping straight
                // into the catch below, where every resource is retained instead.
                if (failure is not null && CompositorResourceQuarantine.RequiresQuarantine(failure)) ExceptionDispatchInfo.Capture(failure).Throw();
                foreach (OutputPipeline.PortableProgramChannel.SourceExchange exchange in sourceExchanges) exchange.Dispose();
                foreach ((_, SkiaProgramFrameChannel channel) in displayChannels) channel.Dispose();
                foreach (SkiaProgramFrameChannel channel in driverChannels) channel.Dispose();
                // A declined or failed transaction puts the old canvas back before its exchange is
                // disposed.
                if (!accepted) primary?.Restore();
                primary?.Dispose();
            }
            catch (Exception cleanupException)
            {
                // Wraps the failures into one cleanup exception. If the quarantine rethrow above
                // is what landed here, the same exception object is kept rather than wrapped
                // around itself.
                failure = failure is null
                    ? new CompositorRenderCleanupException(cleanupException)
                    : ReferenceEquals(failure, cleanupException)
                        ? failure
                        : new CompositorRenderCleanupException(failure, cleanupException);
                // The first cleanup failure sticks. It quarantines the driver: registrations are
                // refused and `HasUnretiredOwners` stays true.
                lock (_gate) _cleanupFailure ??= failure;
                CompositorResourceQuarantine.Retain(
                    new object?[] { primary, sourceExchanges, displayChannels, driverChannels, compositor }, failure);
            }
            lock (_gate)
            {
                // The epoch must end when the failure came after acceptance (state is now partly
                // committed), needs quarantine, or comes with a recorded cleanup failure. Any
                // other failure only fails this caller, and rendering continues.
                if (failure is not null &&
                    (accepted || CompositorResourceQuarantine.RequiresQuarantine(failure) || _cleanupFailure is not null))
                    _epochFailure = failure;
                // The request is cleared in every outcome, and the wake lets a waiting owner or
                // registrar see the change.
                _canvasRequest = null;
                ++_wakeVersion;
                Monitor.PulseAll(_gate);
            }
            if (failure is null) request.Completion.TrySetResult();
            else { request.Prepared.TrySetException(failure); request.Completion.TrySetException(failure); }
        }
        // Throws out of `RunEpoch` under the same conditions that set `_epochFailure` above, so
        // the epoch's catch path takes over.
        if (failure is not null && (accepted ||
            CompositorResourceQuarantine.RequiresQuarantine(failure) || _cleanupFailure is not null))
            ExceptionDispatchInfo.Capture(failure).Throw();
        return true;
    }

    /// <summary>
    /// Called with `_gate` held, or takes it again, since the lock is re-entrant. It releases any
    /// caller of `ReconfigureCanvasAsync` with the failure. When that caller is already committing,
    /// the decision is left to it.
    /// </summary>
    private void FailPendingCanvas(Exception failure)
    {
        lock (_gate)
        {
            CanvasRequest? request = _canvasRequest;
            if (request is null) return;
            request.Prepared.TrySetException(failure);
            if (!request.Committing) request.Decision.TrySetResult(false);
            request.Completion.TrySetException(failure);
            _canvasRequest = null;
        }
    }
    #endregion

    /// <summary>
    /// One canvas change. Its three sources run continuations asynchronously, so completing them
    /// under `_gate` or on the owner thread does not run the caller's code inline there.
    /// </summary>
    private sealed class CanvasRequest(int width, int height)
    {
        internal readonly int Width = width;
        internal readonly int Height = height;
        internal readonly TaskCompletionSource Prepared = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal readonly TaskCompletionSource<bool> Decision = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal readonly TaskCompletionSource Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set once the caller has passed phase one and is running its settings callback.
        /// </summary>
        internal bool Committing;
    }

    /// <summary>
    /// A delivery gathered in the first pass over registrations, then delivered in a second, so
    /// every channel sharing a conversion has joined its group before any delivery runs.
    /// </summary>
    private readonly record struct PendingDelivery(Registration Registration, OutputPipeline.PortableProgramChannel Channel,
        ProgramFrameSpan Span, long CaptureTimestampNs, PortableProgramConversionShares.Group? Share);

    /// <summary>
    /// Guards the registration arrays, failure fields, flags, canvas request and wake version. It
    /// is also the monitor the owner waits on.
    /// </summary>
    private readonly object _gate = new();
    private readonly RecordingScene _scene;
    /// <summary>
    /// Copy-on-write: each change installs a new array, so a snapshot can be iterated outside the
    /// lock.
    /// </summary>
    private Registration[] _registrations = Array.Empty<Registration>();
    private readonly PortableProgramConversionShares _conversionShares = new();
    private readonly ICompositorBackendFactory? _factory;
    private readonly int _fps;
    private Task? _worker;
    private TaskCompletionSource? _disposeCompletion;
    /// <summary>
    /// `_epochFailure` is set while an epoch is failing, and cleared when the epoch finishes unless
    /// the owner thread itself dies. `_cleanupFailure` sticks once set.
    /// `_completedShutdownFailures` collects completed display cleanups seen after shutdown, so
    /// disposal can report them.
    /// </summary>
    private Exception? _epochFailure, _cleanupFailure; private List<ProgramDisplayCleanupCompletedException>? _completedShutdownFailures;
    private bool _shutdown;
    /// <summary>
    /// True from compositor creation until an epoch ends with its resources released. It stays true
    /// when resources were quarantined.
    /// </summary>
    private bool _hasNativeOwner;
    private int _width;
    private int _height;
    private Size2D? _sceneSize;
    private DisplayRegistration[] _displays = Array.Empty<DisplayRegistration>();
    private OutputColorPlan _colorPlan;
    /// <summary>
    /// Held as an int so it can be read and written with `Volatile`; the render loop reads it
    /// without the lock.
    /// </summary>
    private int _previewEditingCalloutAnchor = (int)CallaVia.Studio.Domain.Elements.GeometricCalloutAnchor.BottomRight;
    private long _renderedFrames;
    private string? _previewEditingElementId;
    /// <summary>
    /// Incremented on every wake. `WaitForWork` compares it with a sampled value, so a wake that
    /// arrives before the wait begins is not lost.
    /// </summary>
    private long _wakeVersion;
    /// <summary>
    /// Zero whenever no owner thread is running.
    /// </summary>
    private int _ownerThreadId;
    private EncoderPreparationRegistration[] _preparations = Array.Empty<EncoderPreparationRegistration>();

    internal PortableProgramDriver(RecordingScene scene, int width, int height, int fps,
        ICompositorBackendFactory? factory = null, Size2D? sceneSize = null, OutputColorPlan? colorPlan = null)
    {
        _scene = scene ?? throw new ArgumentNullException(nameof(scene));
        ValidateGeometry(width, height); ArgumentOutOfRangeException.ThrowIfNegativeOrZero(fps);
        _width = width; _height = height; _fps = fps; _factory = factory; _sceneSize = sceneSize;
        // Without a colour plan, the one resolved from null is used.
        _colorPlan = colorPlan ?? OutputColorPlan.Resolve(null);
        // The clock is reset for each new compositor session and advanced by the number of slots
        // each rendered frame consumed.
        AnimationClock = new OutputAnimationClock(fps);
    }

    internal OutputAnimationClock AnimationClock { get; }
    internal long RenderedFrameCount => Interlocked.Read(ref _renderedFrames);
    internal int OutstandingSharedFrames => _conversionShares.OutstandingFrames;
    internal bool IsOwnerThread =>
        Volatile.Read(ref _ownerThreadId) == Environment.CurrentManagedThreadId;
    /// <summary>
    /// Counts anything that still holds or awaits Program resources: live consumers, a native
    /// owner, a pending canvas change, a quarantine, or shared frames still held by conversions.
    /// </summary>
    internal bool HasUnretiredOwners
    {
        get
        {
            lock (_gate)
                return _registrations.Length != 0 || _displays.Length != 0 || _preparations.Length != 0 || _hasNativeOwner ||
                       _canvasRequest is not null || _cleanupFailure is not null || _conversionShares.OutstandingFrames != 0;
        }
    }

    /// <summary>
    /// Reports an animation context only while a compositor exists, nothing has failed, and at
    /// least one admitted, unstopped output or one ready, unstopped display is consuming frames.
    /// </summary>
    internal bool TryGetActiveAnimationContext(out SceneItemRenderContext context)
    {
        lock (_gate)
        {
            context = default;
            if (_shutdown || !_hasNativeOwner || _epochFailure is not null || _cleanupFailure is not null) return false;
            foreach (Registration registration in _registrations)
                if (registration.AdmittedAtNs > 0 && !registration.StopRequested)
                {
                    context = AnimationClock.BuildFrameContext();
                    return true;
                }
            foreach (DisplayRegistration display in _displays)
                if (display.Ready.IsCompletedSuccessfully && !display.StopRequested)
                {
                    context = AnimationClock.BuildFrameContext();
                    return true;
                }
            return false;
        }
    }

    /// <summary>
    /// A synchronous change that is allowed only while nothing is registered and no compositor
    /// exists. The new size takes effect when the next `CreateCompositor` reads it. A null colour
    /// plan keeps the current one.
    /// </summary>
    internal void ReconfigureCanvas(int width, int height, Size2D? sceneSize, OutputColorPlan? colorPlan = null)
    {
        ValidateGeometry(width, height);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_shutdown, this); ThrowIfCanvasChangePending();
            if (_registrations.Length != 0 || _displays.Length != 0 || _preparations.Length != 0 || _hasNativeOwner)
                throw new InvalidOperationException("Portable Program reconfiguration requires drained outputs, displays and encoder preparations, and no native owner.");
            _width = width; _height = height; _sceneSize = sceneSize;
            if (colorPlan is not null) _colorPlan = colorPlan;
        }
    }

    /// <summary>
    /// Every output must share the driver's scene, and its rate may not exceed the fixed Program
    /// rate, because frames are produced only at `_fps`.
    /// </summary>
    internal void ValidateConfiguration(RecordingScene scene, CompositorConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (!ReferenceEquals(scene, _scene)) throw new ArgumentException("All Program outputs must use the driver's scene.", nameof(scene));
        ValidateGeometry(config.Width, config.Height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(config.Fps);
        if (config.Fps > _fps) throw new ArgumentException("Output FPS cannot exceed the fixed Program rate.", nameof(config));
    }

    /// <summary>
    /// Both sides must be positive and even. OR-ing them and testing bit 0 catches either side
    /// being odd. The checked product verifies that an RGBA byte count fits in an int: for example,
    /// 32768 × 32768 × 4 = 4,294,967,296 throws `OverflowException`.
    /// </summary>
    private static void ValidateGeometry(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width); ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        if (((width | height) & 1) != 0) throw new ArgumentException("Portable Program dimensions must be even.");
        checked { _ = width * height * 4; }
    }

    /// <summary>
    /// Adds an output pipeline. The owner completes `ready` only after the pipeline's channel has
    /// been initialised on the owner thread, which is why this call is refused on that thread. It
    /// is also refused during a canvas change, a quarantine or a terminating epoch.
    /// </summary>
    internal Registration Register(OutputPipeline pipeline, CancellationToken token,
        TaskCompletionSource ready)
    {
        Registration? registration = null;
        try
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_shutdown, this);
                ThrowIfCanvasChangePending();
                if (IsOwnerThread) throw new InvalidOperationException("Synchronous output startup cannot wait on its own Program render thread.");
                Exception? cleanupFailure = _cleanupFailure;
                if (cleanupFailure is not null) throw new InvalidOperationException("The portable graphics owner is quarantined.", cleanupFailure);
                Exception? epochFailure = _epochFailure;
                if (epochFailure is not null) throw new InvalidOperationException("The portable graphics epoch is terminating.", epochFailure);
                registration = new Registration(this, pipeline, token, ready);
                Registration[] old = _registrations;
                _registrations = [.. old, registration];
                // If the owner thread cannot be started, the array is rolled back so no
                // registration exists without an owner to serve it.
                try { _worker ??= DedicatedOutputWorker.Start(RunOwner); }
                catch { _registrations = old; throw; }
                ++_wakeVersion;
                Monitor.PulseAll(_gate);
                return registration;
            }
        }
        catch { registration?.ReleaseCancellation(); throw; }
    }

    internal void Wake()
    {
        lock (_gate) { ++_wakeVersion; Monitor.PulseAll(_gate); }
    }

    /// <summary>
    /// Returns the current array reference; the arrays are never mutated in place.
    /// </summary>
    private Registration[] Snapshot() { lock (_gate) return _registrations; }
    /// <summary>
    /// Removing a registration that is no longer present throws rather than silently shrinking the
    /// array.
    /// </summary>
    private void Remove(Registration registration)
    {
        lock (_gate)
        {
            int index = Array.IndexOf(_registrations, registration);
            if (index < 0) throw new InvalidOperationException("A Program registration was retired twice.");
            var next = new Registration[_registrations.Length - 1];
            Array.Copy(_registrations, 0, next, 0, index);
            Array.Copy(_registrations, index + 1, next, index, next.Length - index);
            _registrations = next;
        }
    }

    /// <summary>
    /// Records the thread id for `IsOwnerThread` checks and clears it on exit, so later calls from
    /// this pooled thread are not mistaken for the owner.
    /// </summary>
    private void RunOwner()
    {
        Volatile.Write(ref _ownerThreadId, Environment.CurrentManagedThreadId);
        try { RunOwnerCore(); }
        finally { Volatile.Write(ref _ownerThreadId, 0); }
    }

    /// <summary>
    /// Runs epochs until shutdown is requested and no demand remains. After disposal it keeps
    /// running epochs while registrations drain.
    /// </summary>
    private void RunOwnerCore()
    {
        Thread.CurrentThread.Name = "CallaVia-Portable-Program";
        Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
        try
        {
            while (true)
            {
                lock (_gate)
                {
                    while (!HasDemand() && !_shutdown) Monitor.Wait(_gate);
                    if (!HasDemand() && _shutdown) return;
                }
                RunEpoch();
            }
        }
        catch (Exception failure)
        {
            // An exception escaping `RunEpoch` is fatal to the owner. It marks shutdown, takes
            // every registration, completes each with the failure, and waits for preparation users
            // to let go before rethrowing to fault the worker task.
            Registration[] retired;
            DisplayRegistration[] retiredDisplays;
            EncoderPreparationRegistration[] retiredPreparations;
            Exception? cleanupFailure;
            lock (_gate)
            {
                _shutdown = true;
                _epochFailure = failure;
                FailPendingCanvas(failure);
                // If a compositor was still held when the owner died, its resources could not be
                // released, so the failure also becomes the cleanup failure.
                if (_hasNativeOwner) _cleanupFailure ??= failure;
                cleanupFailure = _cleanupFailure;
                retired = _registrations; _registrations = Array.Empty<Registration>();
                retiredDisplays = _displays; _displays = Array.Empty<DisplayRegistration>();
                retiredPreparations = _preparations; _preparations = Array.Empty<EncoderPreparationRegistration>();
            }
            // With a cleanup failure, everything the dead owner touched is retained rather than
            // released.
            if (cleanupFailure is not null)
                CompositorResourceQuarantine.Retain(new object[] { this, retired, retiredDisplays, retiredPreparations }, cleanupFailure);
            foreach (Registration registration in retired) registration.Complete(failure, cleanupFailure);
            foreach (DisplayRegistration display in retiredDisplays) display.Complete(failure);
            // Blocks until each preparation's user releases it, so none is left in use after the
            // owner exits.
            WaitForPreparationUsers(retiredPreparations, failure);
            foreach (EncoderPreparationRegistration preparation in retiredPreparations) preparation.Complete(failure);
            throw;
        }
    }

    /// <summary>
    /// One compositor lifetime. Each pass samples the wake version, initialises new preparations,
    /// outputs and displays, delivers the span rendered last, retires stopped outputs, applies a
    /// canvas change, and either waits or renders one paced frame. The loop ends when demand is
    /// gone or something throws. The finally block closes producers, drains displays and disposes
    /// the compositor. It quarantines everything instead when a failure needs it, and then
    /// completes all retired consumers.
    /// </summary>
    private void RunEpoch()
    {
        SkiaGpuCompositor? compositor = null;
        var retired = new List<Registration>();
        var retiredDisplays = new List<DisplayRegistration>();
        var retiredPreparations = new List<EncoderPreparationRegistration>();
        var programDisplay = new DisplayAudienceState(SceneRenderAudience.ProgramDisplay);
        var operatorPreview = new DisplayAudienceState(SceneRenderAudience.OperatorPreview);
        var broadcasterSceneDisplay = new DisplayAudienceState(SceneRenderAudience.BroadcasterSceneDisplay);
        DisplayAudienceState[] displays = [programDisplay, operatorPreview, broadcasterSceneDisplay];
        // `normalFailure` is set when ordinary disposal must be skipped and resources retained.
        // `epochFailure` is what ended the epoch and is passed on to every consumer.
        Exception? normalFailure = null, epochFailure = null;
        FixedRateFrameScheduler? fixedRate = null;
        ProgramFrameSpan? lastSpan = null;
        var pendingDeliveries = new List<PendingDelivery>();
        PortableProgramConversionShares conversionShares = _conversionShares;
        // `epoch` is the scheduler's start timestamp, `slot` is the next unrendered slot index,
        // and `nextFrame` is the earliest time for the next render.
        long epoch = 0, slot = 0, nextFrame = 0;
        // Counts frames rendered before all video sources had delivered a frame; it caps how long
        // encoders are held back.
        int bootstrapFrames = 0;
        bool primaryReady = false;
        try
        {
            while (HasDemand())
            {
                // Sampled before any work, so a wake during this pass makes the later
                // `WaitForWork` return at once.
                long observedWake; lock (_gate) observedWake = _wakeVersion;
                UpdateEncoderPreparations(ref compositor, retiredPreparations);
                foreach (Registration registration in Snapshot())
                {
                    // Creates a channel only for outputs that still lack one and have not stopped.
                    // Creating the compositor here counts as native ownership.
                    if (registration.Channel is null && !registration.StopRequested)
                    {
                        try
                        {
                            compositor ??= CreateCompositor();
                            registration.Pipeline.SetPortableOwnerThread(Environment.CurrentManagedThreadId);
                            registration.Channel = new OutputPipeline.PortableProgramChannel(registration.Pipeline);
                            registration.Channel.Initialize(compositor);
                            registration.Ready.TrySetResult(); // after exact final encoder attachment
                        }
                        catch (Exception exception) when (compositor is not null &&
                            !CompositorResourceQuarantine.RequiresQuarantine(exception))
                        { registration.Failure = Combine(registration.Failure, exception); registration.StopAt(MonotonicClock.NowNs); }
                    }
                }
                foreach (DisplayAudienceState state in displays)
                    UpdateDisplays(ref compositor, state, retiredDisplays);
                long walltimeCutoff = long.MaxValue;
                // Delivers the slots covered by the previous frame to each channel still marked
                // pending, clipped to its own admission and cutoff.
                if (lastSpan is { } pass)
                {
                    pendingDeliveries.Clear();
                    // Scope one encoder conversion per RGBA image.
                    conversionShares.BeginPass();
                    long captureTimestampNs = MonotonicClock.NowNs;
                    foreach (Registration registration in Snapshot())
                    {
                        OutputPipeline.PortableProgramChannel? cadence = registration.Channel;
                        if (cadence is not { Pending: true }) continue;
                        ProgramFrameSpan? delivery = ClipInterval(pass, registration.AdmittedAtNs, registration.CutoffNs);
                        // No overlap between the span and the output's admitted window, so nothing
                        // is owed and the channel stops waiting.
                        if (delivery is null) { cadence.Pending = false; continue; }
                        // The span ends in the future, so delivery is deferred. The earliest such
                        // end becomes the wait deadline, and this pass does not render a new
                        // frame.
                        if (captureTimestampNs < delivery.Value.EndTimestampNs)
                        {
                            walltimeCutoff = Math.Min(walltimeCutoff, delivery.Value.EndTimestampNs);
                            continue;
                        }
                        PortableProgramConversionShares.Group? conversion =
                            cadence.TryGetConversionKey(out var conversionKey)
                                ? conversionShares.Join(conversionKey) : null;
                        pendingDeliveries.Add(new PendingDelivery(
                            registration, cadence, delivery.Value, captureTimestampNs, conversion));
                    }
                    foreach (PendingDelivery pending in pendingDeliveries)
                    {
                        // A pending delivery implies an earlier render, so the compositor exists.
                        // A failed delivery stops only that output, at the capture time.
                        try { pending.Channel.Deliver(compositor!.GetRetainedProgramFrame(),
                            pending.CaptureTimestampNs, pending.Span, pending.Share); }
                        catch (Exception exception) when (!CompositorResourceQuarantine.RequiresQuarantine(exception))
                        { pending.Channel.Pending = false; pending.Registration.Failure = Combine(pending.Registration.Failure, exception); pending.Registration.StopAt(pending.CaptureTimestampNs); }
                    }
                    pendingDeliveries.Clear();
                    conversionShares.EndPass();
                }
                // An output is retired only once it has stopped, nothing is pending, and its
                // channel agrees it can be released after the producer closes. Otherwise it is
                // retried on the next pass.
                foreach (Registration registration in Snapshot())
                {
                    if (!registration.StopRequested) continue;
                    if (registration.Channel?.Pending == true) continue;
                    if (registration.Channel is { } sourceChannel)
                    {
                        sourceChannel.CloseProducer(registration.Failure);
                        if (!sourceChannel.CanReleaseAfterProducerClose) continue;
                    }
                    registration.Channel?.Dispose(); registration.Channel = null; Remove(registration); retired.Add(registration);
                }
                // A deferred canvas change waits at most 1 ms, or until the delivery deadline, and
                // then re-runs the whole pass.
                if (!ApplyPendingCanvas(compositor, displays))
                {
                    WaitForWork(walltimeCutoff == long.MaxValue
                        ? MonotonicClock.NowNs + 1_000_000L : walltimeCutoff, observedWake);
                    continue;
                }
                Registration[] activeRegistrations = Snapshot();
                DisplayRegistration[] activeDisplays = DisplaySnapshot();
                // Demand may have vanished through retirements in this pass. Breaking here sends
                // the epoch to the finally block, which disposes the compositor.
                if (!HasDemand()) break;
                // Retired consumers are completed outside the lock, and only after a possible
                // canvas change has been settled.
                CompleteRetired(retired, null, null); CompleteRetiredDisplays(retiredDisplays, null);
                CompleteRetiredPreparations(retiredPreparations, null);
                // No new frame is rendered while a delivery is deferred, so `lastSpan` is not
                // replaced before its slots are delivered.
                if (walltimeCutoff != long.MaxValue) { WaitForWork(walltimeCutoff, observedWake); continue; }
                bool programDemand = false;
                // An output counts as demand only once `Activate` has stamped an admission time
                // and no stop has been requested.
                foreach (Registration registration in activeRegistrations) programDemand |= registration.AdmittedAtNs > 0 && !registration.StopRequested;
                bool opDemand = operatorPreview.IsActive(activeDisplays);
                bool projectionDemand = broadcasterSceneDisplay.IsActive(activeDisplays);
                bool anyDisplay = programDisplay.IsActive(activeDisplays) | opDemand | projectionDemand;
                programDemand |= anyDisplay;
                // With no consumer wanting frames, the owner sleeps until a wake.
                if (!programDemand) { WaitForWork(null, observedWake); continue; }
                // Wait for whole-slot cadence.
                if (MonotonicClock.NowNs < nextFrame) { WaitForWork(nextFrame, observedWake); continue; }
                // The scheduler and the epoch timestamp are created at the first rendered frame,
                // so slot 0 starts there. The assignment to `epoch` runs only when the scheduler
                // is created.
                fixedRate ??= new FixedRateFrameScheduler(_fps, epoch = MonotonicClock.NowNs, 1_000_000_000L);
                // Covers a single slot at the Program rate `_fps`/1, starting at the next
                // unrendered slot.
                var span = new ProgramFrameSpan(epoch, _fps, 1, slot, 1);
                long frameStart = MonotonicClock.NowNs;
                // An output admitted after this frame started is not eligible yet; it begins with
                // the next frame.
                foreach (Registration registration in activeRegistrations)
                    if (registration.Channel is { } channel)
                        channel.Eligible = registration.AdmittedAtNs > 0 &&
                                           !registration.StopRequested && registration.AdmittedAtNs <= frameStart;
                // One Source clock per render frame, independent of display/encoder FPS.
                compositor!.SetAnimationContext(AnimationClock.BuildFrameContext());
                compositor.SetPreviewEditingElement(Volatile.Read(ref _previewEditingElementId),
                    (CallaVia.Studio.Domain.Elements.GeometricCalloutAnchor)Volatile.Read(ref _previewEditingCalloutAnchor));
                (Exception? programException, Exception? previewException) = compositor.CompositeProgramFrame(
                    renderOperatorPreview: opDemand, renderProjection: projectionDemand);
                // The first render exception fails initialised operator-preview displays and the
                // second fails broadcaster-scene displays. Rendering of the current frame
                // continues after this.
                if (programException is not null || previewException is not null)
                {
                    foreach (DisplayRegistration display in activeDisplays)
                    {
                        Exception? renderFailure = display.Audience switch
                        {
                            SceneRenderAudience.OperatorPreview => programException,
                            SceneRenderAudience.BroadcasterSceneDisplay => previewException,
                            _ => null
                        };
                        if (renderFailure is not null && display.Initialized) display.Fail(renderFailure);
                    }
                }
                Interlocked.Increment(ref _renderedFrames);
                // Encoders wait until every video item has a frame, or until the bootstrap limit
                // of max(30, (fps+1)/2) frames is reached. At 60 fps the limit is 30, and with the
                // post-increment the 31st unready frame sets the flag. At 120 fps the limit is 60.
                // Displays are fed meanwhile.
                if (!primaryReady)
                {
                    primaryReady = SourcesReady() || bootstrapFrames++ >= Math.Max(30, (_fps + 1) / 2);
                }
                bool needsProgramFrame = primaryReady || anyDisplay;
                // The frame is retained only when encoders or displays will read it.
                if (needsProgramFrame) compositor.RetainProgramFrame();
                if (primaryReady)
                {
                    foreach (Registration registration in activeRegistrations)
                    {
                        if (registration.Channel is not { Eligible: true } channel) continue;
                        // The boundary is captured before publishing. A failure stops that output
                        // alone.
                        channel.CaptureBoundary();
                        try { channel.PublishCurrent(compositor.GetRetainedProgramFrame(),
                            MonotonicClock.NowNs, span); }
                        catch (Exception exception) when (!CompositorResourceQuarantine.RequiresQuarantine(exception))
                        { registration.Failure = Combine(registration.Failure, exception); registration.StopAt(MonotonicClock.NowNs); }
                    }
                }
                if (anyDisplay)
                    foreach (DisplayAudienceState state in displays)
                        PublishDisplay(compositor, activeDisplays, state, frameStart);
                long cadenceTimestampNs = MonotonicClock.NowNs;
                // The scheduler reports how many whole slots this frame consumed (more than one
                // after falling behind) and when the next one is due.
                RenderFramePacingDecision decision = fixedRate.CompleteFrame(cadenceTimestampNs);
                nextFrame = decision.NextFrameTimestamp;
                // Current deadline may advance by many whole slots after catch-up.
                lastSpan = new ProgramFrameSpan(epoch, _fps, 1, slot, decision.FrameCount);
                slot = checked(slot + decision.FrameCount);
                AnimationClock.AdvanceFrames(decision.FrameCount);
                // Each output advances through the exact slots it owned.
                foreach (Registration registration in activeRegistrations)
                    if (registration.Channel is { Eligible: true } channel) channel.ReportRender(decision);
                MetricsExporter.LastCompositeMs = (cadenceTimestampNs - frameStart) / 1_000_000.0;
            }
        }
        catch (Exception exception)
        {
            // Recording the failure under the gate makes registrars refuse new work until the
            // epoch finishes, and releases a pending canvas caller.
            epochFailure = exception;
            lock (_gate) { _epochFailure = exception; FailPendingCanvas(exception); }
            // Failures that need quarantine skip ordinary disposal; everything is retained further
            // down.
            if (CompositorResourceQuarantine.RequiresQuarantine(exception)) normalFailure = exception;
        }
        finally
        {
            // Stops scene item removals from reaching a compositor that is about to be disposed or
            // retained.
            if (compositor is not null) _scene.ItemRemoved -= compositor.EvictItemCaches;
            // Ends a conversion pass that may have been cut short by an exception.
            conversionShares.EndPass();
            Registration[] epochRegistrations = Snapshot();
            DisplayRegistration[] epochDisplays = DisplaySnapshot();
            EncoderPreparationRegistration[] epochPreparations = PreparationSnapshot();
            foreach (Registration registration in epochRegistrations)
            {
                registration.Channel?.CloseProducer(epochFailure ?? registration.Failure);
                // Publishing has stopped; native post-roll must not keep Driver.Dispose waiting.
                if (epochFailure is not null) registration.Pipeline.RequestStopFromProgramOwner();
            }
            // A failed epoch stops every display and, when preparations exist, fails them and
            // waits for their users before cleanup goes on.
            if (epochFailure is not null)
            {
                foreach (DisplayRegistration display in epochDisplays) display.Stop();
                if (epochPreparations.Length != 0)
                    DrainFailedEpochPreparationUsers(epochRegistrations, retired, epochPreparations, ref epochFailure, ref normalFailure);
            }
            if (normalFailure is null)
            {
                Exception? cleanupFailure = null;
                try
                {
                    // Blocks until every display exporter has drained before its resources are
                    // disposed. Cleanups that completed with an error are collected separately.
                    DrainDisplayExporters(displays, ref cleanupFailure);
                    foreach (Registration registration in epochRegistrations)
                    { registration.Channel?.Dispose(); registration.Channel = null; }
                    // A full-epoch failure invalidates preparations too.
                    if (epochFailure is not null)
                        foreach (EncoderPreparationRegistration preparation in epochPreparations) preparation.DisposePreparation();
                    compositor?.Dispose();
                    // A display cleanup that completed with an error does not quarantine, but it
                    // is passed on to the consumers.
                    if (cleanupFailure is not null) epochFailure = Combine(epochFailure, cleanupFailure);
                }
                catch (Exception exception)
                {
                    // Any other disposal failure turns into a quarantine of everything this epoch
                    // held.
                    normalFailure = Combine(cleanupFailure, exception);
                    epochFailure = Combine(epochFailure, normalFailure);
                }
            }
            if (normalFailure is not null)
                CompositorResourceQuarantine.Retain(
                    new object[] { compositor, displays, epochRegistrations, epochDisplays, epochPreparations,
                        retired.ToArray(), retiredDisplays.ToArray(), retiredPreparations.ToArray() },
                normalFailure);
            lock (_gate)
            {
                // The first quarantine cause sticks. A retained compositor keeps `_hasNativeOwner`
                // true, which blocks `ReconfigureCanvas`.
                _cleanupFailure ??= normalFailure;
                _hasNativeOwner = normalFailure != null;
                // After a failure, every consumer still registered is swept into the retired
                // lists, so none carries over into the next epoch.
                if (epochFailure is not null)
                {
                    foreach (Registration registration in _registrations) if (!retired.Contains(registration)) retired.Add(registration);
                    _registrations = Array.Empty<Registration>();
                    foreach (DisplayRegistration display in _displays) if (!retiredDisplays.Contains(display)) retiredDisplays.Add(display);
                    _displays = Array.Empty<DisplayRegistration>();
                    foreach (EncoderPreparationRegistration preparation in _preparations) if (!retiredPreparations.Contains(preparation)) retiredPreparations.Add(preparation);
                    _preparations = Array.Empty<EncoderPreparationRegistration>();
                }
                if (epochFailure is not null) FailPendingCanvas(epochFailure);
                // Clearing the epoch failure lets new registrations in, unless a cleanup failure
                // was recorded.
                _epochFailure = null;
            }
            // Completion runs outside the lock, because it runs caller-facing task continuations
            // and pipeline callbacks.
            CompleteRetired(retired, epochFailure, normalFailure);
            CompleteRetiredDisplays(retiredDisplays, epochFailure);
            CompleteRetiredPreparations(retiredPreparations, epochFailure);
        }
    }

    /// <summary>
    /// Reads the scene under its render-read scope. A video item whose frame version is still 0 has
    /// produced no frame yet.
    /// </summary>
    private bool SourcesReady()
    {
        using RecordingScene.RenderReadScope _ = _scene.BeginRenderRead();
        foreach (SceneItem item in _scene.GetSnapshot()) if (item.Video is { FrameVersion: 0 }) return false;
        return true;
    }

    /// <summary>
    /// Returns at once if a wake arrived after `observedWake` was sampled. Null waits until pulsed.
    /// A deadline is rounded up to whole milliseconds with a 1 ms minimum: 1,500,000 ns remaining
    /// waits (1,500,000 + 999,999) / 1,000,000 = 2 ms. A deadline already past does not wait at
    /// all.
    /// </summary>
    private void WaitForWork(long? timestampNs, long observedWake)
    {
        lock (_gate)
        {
            if (_wakeVersion != observedWake) return;
            if (timestampNs is not { } requested) { Monitor.Wait(_gate); return; }
            long remaining = requested - MonotonicClock.NowNs;
            if (remaining > 0) Monitor.Wait(_gate, (int)Math.Clamp((remaining + 999_999) / 1_000_000, 1, int.MaxValue));
        }
    }

    /// <summary>
    /// Narrows a span to the slots an output owns: from the first slot whose start is at or after
    /// admission to the first slot at or after the cutoff. Example: epoch 0 at 30 fps, slots 10 to
    /// 13 (EndSlot 13), admitted at 350 ms → ceil(10.5) = 11 → slots 11 and 12. An output never
    /// admitted (0), or an empty overlap, gives null.
    /// </summary>
    internal static ProgramFrameSpan? ClipInterval(ProgramFrameSpan span, long admittedAtNs, long cutoffNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(span.RateNumerator);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(span.RateDenominator);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(span.SlotCount);
        if (admittedAtNs <= 0) return null;
        long first = Math.Max(span.FirstSlot, SlotAtCeil(admittedAtNs, span));
        // `long.MaxValue` means no cutoff, so the span keeps its own end.
        long end = cutoffNs == long.MaxValue ? span.EndSlot : Math.Min(span.EndSlot, SlotAtCeil(cutoffNs, span));
        return first >= end ? null : new ProgramFrameSpan(
            span.EpochTimestampNs, span.RateNumerator, span.RateDenominator, first, end - first);
    }

    /// <summary>
    /// Computes ceil((timestamp − epoch) × numerator / (1e9 × denominator)) in Int128, so large
    /// intervals cannot overflow before the division. For example, 350,000,000 ns at 30/1 gives
    /// 10.5, rounded up to slot 11. Timestamps at or before the epoch map to slot 0.
    /// </summary>
    private static long SlotAtCeil(long timestamp, ProgramFrameSpan span)
    {
        if (timestamp <= span.EpochTimestampNs) return 0;
        Int128 numerator = (Int128)(timestamp - span.EpochTimestampNs) * span.RateNumerator;
        Int128 denominator = (Int128)1_000_000_000 * span.RateDenominator;
        return checked((long)((numerator + denominator - 1) / denominator));
    }

    /// <summary>
    /// A first failure is kept as it is; any later one is paired with it in one
    /// `AggregateException`.
    /// </summary>
    private static Exception? Combine(Exception? prior, Exception next)
        => prior is null ? next : new AggregateException("Portable Program operation and cleanup failed.", prior, next);

    private static void CompleteRetired(List<Registration> retired, Exception? failure, Exception? cleanupFailure)
    {
        foreach (Registration registration in retired) registration.Complete(failure, cleanupFailure);
        retired.Clear();
    }

    /// <summary>
    /// Idempotent: later calls return the first call's task. It stops every output at the current
    /// time, stops displays, cancels unfinished preparations and wakes the owner. The task
    /// completes after the owner thread exits and reports any worker failure, or else any cleanup
    /// failure.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Registration[] registrations; DisplayRegistration[] displays; EncoderPreparationRegistration[] preparations;
        Task? worker;
        TaskCompletionSource completion;
        lock (_gate)
        {
            if (_disposeCompletion is not null) return new(_disposeCompletion.Task);
            _shutdown = true;
            completion = _disposeCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            registrations = _registrations;
            displays = _displays;
            preparations = _preparations;
            worker = _worker;
        }
        long now = MonotonicClock.NowNs;
        foreach (Registration registration in registrations)
        {
            registration.StopAt(now);
            registration.Pipeline.RequestStopFromProgramOwner();
        }
        foreach (DisplayRegistration display in displays) display.Stop();
        foreach (EncoderPreparationRegistration preparation in preparations) preparation.CancelPending();
        Wake();
        // Not awaited; it completes `completion` itself when the owner thread ends.
        JoinOwnerAsync(worker, completion);
        return new(completion.Task);
    }

    /// <summary>
    /// A faulted worker faults the disposal. Otherwise a cleanup failure and every completed
    /// display cleanup recorded after shutdown are reported, with duplicates skipped.
    /// </summary>
    private async Task JoinOwnerAsync(Task? worker, TaskCompletionSource completion)
    {
        try
        {
            if (worker is not null) await worker.ConfigureAwait(false);
            Exception? cleanupFailure;
            lock (_gate)
            {
                cleanupFailure = _cleanupFailure;
                if (_completedShutdownFailures is not null)
                    foreach (ProgramDisplayCleanupCompletedException failure in _completedShutdownFailures)
                        if (!ContainsFailure(cleanupFailure, failure)) cleanupFailure = Combine(cleanupFailure, failure);
            }
            if (cleanupFailure is not null) ExceptionDispatchInfo.Capture(cleanupFailure).Throw();
            completion.TrySetResult();
        }
        catch (Exception exception) { completion.TrySetException(exception); }
    }

    /// <summary>
    /// Searches nested aggregates by reference, so a failure already folded into the cleanup
    /// failure is not added again.
    /// </summary>
    private static bool ContainsFailure(Exception? failure, Exception candidate)
    {
        if (ReferenceEquals(failure, candidate)) return true;
        if (failure is AggregateException aggregate)
            foreach (Exception inner in aggregate.InnerExceptions)
                if (ContainsFailure(inner, candidate)) return true;
        return false;
    }


    internal DisplayRegistration RegisterOperatorDisplay(string? editingElementId) =>
        RegisterOperatorDisplay(editingElementId, CallaVia.Studio.Domain.Elements.GeometricCalloutAnchor.BottomRight);

    /// <summary>
    /// Holds `_gate` across the registration (the lock is re-entrant) so the editing focus is
    /// published together with the new display. A null element resets the anchor to the enum's
    /// default value.
    /// </summary>
    internal DisplayRegistration RegisterOperatorDisplay(string? editingElementId,
        CallaVia.Studio.Domain.Elements.GeometricCalloutAnchor editingCalloutAnchor)
    {
        lock (_gate)
        {
            DisplayRegistration display = RegisterDisplay(audience: SceneRenderAudience.OperatorPreview);
            Volatile.Write(ref _previewEditingElementId, editingElementId);
            Volatile.Write(ref _previewEditingCalloutAnchor,
                editingElementId is null ? (int)default(CallaVia.Studio.Domain.Elements.GeometricCalloutAnchor)
                    : (int)editingCalloutAnchor);
            return display;
        }
    }

    /// <summary>
    /// Adds a display for one of the three audiences. The `Ready` task completes when the owner
    /// attaches the audience's shared exporter. It is refused on the owner thread, during a canvas
    /// change, a quarantine or a terminating epoch.
    /// </summary>
    internal DisplayRegistration RegisterDisplay(CancellationToken token = default,
        SceneRenderAudience audience = SceneRenderAudience.ProgramDisplay)
    {
        if (audience is not (SceneRenderAudience.ProgramDisplay or SceneRenderAudience.OperatorPreview
            or SceneRenderAudience.BroadcasterSceneDisplay))
            throw new ArgumentOutOfRangeException(nameof(audience), audience, "Unknown Program display audience.");
        DisplayRegistration? display = null;
        try
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_shutdown, this);
                ThrowIfCanvasChangePending();
                if (IsOwnerThread) throw new InvalidOperationException("Display startup cannot wait on its own Program render thread.");
                Exception? cleanupFailure = _cleanupFailure;
                if (cleanupFailure is not null) throw new InvalidOperationException("The portable graphics owner is quarantined.", cleanupFailure);
                Exception? epochFailure = _epochFailure;
                if (epochFailure is not null) throw new InvalidOperationException("The portable graphics epoch is terminating.", epochFailure);
                display = new DisplayRegistration(this, token, audience);
                DisplayRegistration[] old = _displays; _displays = [.. old, display];
                try { _worker ??= DedicatedOutputWorker.Start(RunOwner); }
                catch { _displays = old; throw; }
                ++_wakeVersion; Monitor.PulseAll(_gate); return display;
            }
        }
        catch { display?.ReleaseCancellation(); throw; }
    }

    private DisplayRegistration[] DisplaySnapshot() { lock (_gate) return _displays; }
    /// <summary>
    /// Removing a display that is no longer present throws rather than silently shrinking the
    /// array.
    /// </summary>
    private void RemoveDisplay(DisplayRegistration display)
    {
        lock (_gate)
        {
            int index = Array.IndexOf(_displays, display);
            if (index < 0) throw new InvalidOperationException("A Program display was retired twice.");
            var next = new DisplayRegistration[_displays.Length - 1];
            Array.Copy(_displays, 0, next, 0, index);
            Array.Copy(_displays, index + 1, next, index, next.Length - index);
            _displays = next;
        }
    }

    /// <summary>
    /// Marks native ownership before building, so a failure mid-construction still counts as a held
    /// compositor. It reads the size, scene size and colour plan together under the lock. The
    /// factory may supply no backend.
    /// </summary>
    private SkiaGpuCompositor CreateCompositor()
    {
        int width, height; Size2D? sceneSize; OutputColorPlan colorPlan;
        lock (_gate) { _hasNativeOwner = true; width = _width; height = _height; sceneSize = _sceneSize; colorPlan = _colorPlan; }
        // Each new compositor starts the animation clock from zero.
        AnimationClock.ResetForNewSession();
        ICompositorBackend? backend = _factory?.TryCreate(width, height);
        var compositor = new SkiaGpuCompositor(_scene, width, height, backend, sceneSize, colorPlan);
        // Unsubscribed in `RunEpoch`'s finally block.
        _scene.ItemRemoved += compositor.EvictItemCaches;
        return compositor;
    }

    /// <summary>
    /// Maintains one exporter per audience. New displays attach to it, created on first need at the
    /// current canvas size. When no active display remains, admission closes and the exporter
    /// drains over later passes. The drain check runs before and after, so an exporter that drains
    /// at once is finished in the same pass.
    /// </summary>
    private void UpdateDisplays(ref SkiaGpuCompositor? compositor, DisplayAudienceState state,
        List<DisplayRegistration> retired)
    {
        CompleteDisplayDrain(state, retired);
        if (!state.Closing)
        {
            foreach (DisplayRegistration display in DisplaySnapshot())
            {
                if (display.Audience != state.Audience || display.Initialized || display.StopRequested) continue;
                try
                {
                    compositor ??= CreateCompositor();
                    if (state.Exporter is null)
                    {
                        state.Exporter = compositor.CreateProgramDisplayExporter(Wake);
                        state.Width = compositor.CanvasWidth; state.Height = compositor.CanvasHeight;
                    }
                    display.Initialize(state.Exporter);
                }
                catch (Exception exception) when (compositor is not null &&
                    !CompositorResourceQuarantine.RequiresQuarantine(exception))
                { display.Fail(exception); }
            }
            if (state.Exporter is not null && !HasActiveDisplay(DisplaySnapshot(), state.Audience))
            {
                // A failed admission close is wrapped in the exception type the owner uses for
                // retained display owners.
                try { state.Exporter.CloseAdmission(); } catch (Exception exception)
                { throw new DmaBufGpuCompletionException("Program display admission cleanup failed; its owner is retained.", exception); }
                state.Closing = true;
            }
            else RetireStoppedDisplays(state.Audience, retired);
        }
        CompleteDisplayDrain(state, retired);
    }

    /// <summary>
    /// Does nothing unless the audience is closing. An exporter that has not drained is checked
    /// again on a later pass. A `ProgramDisplayCleanupCompletedException` from disposal counts as
    /// finished cleanup: it is recorded and fails the stopped displays of that audience. The
    /// audience is then reset and its stopped displays retired.
    /// </summary>
    private void CompleteDisplayDrain(DisplayAudienceState state, List<DisplayRegistration> retired)
    {
        if (state.Exporter is null || !state.Closing) return;
        ProgramDisplayCleanupCompletedException? completionFailure = null;
        try
        {
            if (!state.Exporter.IsDrained) return;
            try { state.Exporter.Dispose(); }
            catch (ProgramDisplayCleanupCompletedException exception)
            { completionFailure = exception; RecordCompletedDisplayCleanup(exception); }
        }
        catch (Exception exception)
        { throw new DmaBufGpuCompletionException("Program display drain or disposal failed; its owner is retained.", exception); }
        state.Exporter = null;
        state.Processing?.Dispose(); state.Processing = null;
        state.Closing = false;
        if (completionFailure is not null)
            foreach (DisplayRegistration display in DisplaySnapshot())
                if (display.Audience == state.Audience && display.Initialized && display.StopRequested)
                    display.Fail(completionFailure);
        RetireStoppedDisplays(state.Audience, retired);
    }

    /// <summary>
    /// Retires every stopped display of the audience, whether or not it ever initialised.
    /// </summary>
    private void RetireStoppedDisplays(SceneRenderAudience audience, List<DisplayRegistration> retired)
    {
        foreach (DisplayRegistration display in DisplaySnapshot())
            if (display.Audience == audience && display.StopRequested)
            {
                RemoveDisplay(display);
                retired.Add(display);
            }
    }

    private static bool HasActiveDisplay(DisplayRegistration[] displays, SceneRenderAudience audience)
    {
        foreach (DisplayRegistration display in displays)
            if (display.Audience == audience && display.Initialized && !display.StopRequested) return true;
        return false;
    }

    /// <summary>
    /// Chooses the frame for the audience. A processor installed by a canvas change adapts it to
    /// the display's size. A published frame is announced to the exporter. A failure fails every
    /// initialised display of that audience but does not stop rendering.
    /// </summary>
    private static void PublishDisplay(SkiaGpuCompositor compositor, DisplayRegistration[] displays,
        DisplayAudienceState state, long presentationTimestampNs)
    {
        if (!state.IsActive(displays)) return;
        try
        {
            SKImage input = state.Audience switch
            {
                SceneRenderAudience.OperatorPreview => compositor.GetOperatorPreviewFrame(),
                SceneRenderAudience.BroadcasterSceneDisplay => compositor.GetProjectionDisplayFrame(),
                _ => compositor.GetProgramDisplayFrame(),
            };
            SKImage image = state.Processing?.PrepareImage(input) ?? input;
            if (state.Exporter!.TryPublish(image, presentationTimestampNs)) state.Exporter.NotifyFrameAvailable();
        }
        catch (Exception exception) when (!CompositorResourceQuarantine.RequiresQuarantine(exception))
        {
            foreach (DisplayRegistration display in displays)
                if (display.Audience == state.Audience && display.Initialized) display.Fail(exception);
        }
    }

    /// <summary>
    /// Blocking end-of-epoch drain. It closes admission everywhere first, then waits on each
    /// exporter. The exporters were created with `Wake` as their callback, which ends each
    /// `WaitForWork`. Disposal errors that report completed cleanup are gathered into
    /// `completedFailure`; any other error is wrapped as a retained-owner failure.
    /// </summary>
    private void DrainDisplayExporters(DisplayAudienceState[] states, ref Exception? completedFailure)
    {
        try
        {
            foreach (DisplayAudienceState state in states)
                if (state.Exporter is not null && !state.Closing)
                {
                    state.Exporter.CloseAdmission();
                    state.Closing = true;
                }
            foreach (DisplayAudienceState state in states)
                if (state.Exporter is not null)
                {
                    while (true)
                    {
                        long observedWake;
                        lock (_gate) observedWake = _wakeVersion;
                        if (state.Exporter.IsDrained) break;
                        WaitForWork(null, observedWake);
                    }
                    try { state.Exporter.Dispose(); }
                    catch (ProgramDisplayCleanupCompletedException exception)
                    { completedFailure = Combine(completedFailure, exception); RecordCompletedDisplayCleanup(exception); }
                    state.Exporter = null;
                    state.Processing?.Dispose(); state.Processing = null;
                    state.Closing = false;
                }
        }
        catch (Exception exception)
        { throw new DmaBufGpuCompletionException("Final Program display admission, drain or disposal failed; its owner is retained.", exception); }
    }
    /// <summary>
    /// Recorded only after shutdown, for `JoinOwnerAsync` to report. Before shutdown the error
    /// reaches the affected displays instead.
    /// </summary>
    private void RecordCompletedDisplayCleanup(ProgramDisplayCleanupCompletedException failure)
    {
        lock (_gate) if (_shutdown) (_completedShutdownFailures ??= []).Add(failure);
    }

    private static void CompleteRetiredDisplays(List<DisplayRegistration> retired, Exception? failure)
    {
        foreach (DisplayRegistration display in retired) display.Complete(failure);
        retired.Clear();
    }

    /// <summary>
    /// Adds an encoder preparation at its own size. Its colour plan must match the compositor's
    /// scene input. `Ready` completes once the owner has prepared it. It is refused on the owner
    /// thread and during a canvas change, a quarantine or a terminating epoch.
    /// </summary>
    internal EncoderPreparationRegistration RegisterEncoderPreparation(
        int width, int height, ProgramEncoderPreparationFactory prepare, CancellationToken token = default,
        OutputColorPlan? colorPlan = null)
    {
        ArgumentNullException.ThrowIfNull(prepare);
        ValidateGeometry(width, height);
        OutputColorPlan plan = colorPlan ?? OutputColorPlan.Resolve(null);
        EncoderPreparationRegistration? registration = null;
        try
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_shutdown, this);
                ThrowIfCanvasChangePending();
                // The project and compositor must share one exact colour topology.
                plan.ValidateSceneInput(_colorPlan);
                if (IsOwnerThread) throw new InvalidOperationException("Encoder preparation cannot wait on its own Program render thread.");
                Exception? cleanupFailure = _cleanupFailure;
                if (cleanupFailure is not null) throw new InvalidOperationException("The portable graphics owner is quarantined.", cleanupFailure);
                Exception? epochFailure = _epochFailure;
                if (epochFailure is not null) throw new InvalidOperationException("The portable graphics epoch is terminating.", epochFailure);
                registration = new EncoderPreparationRegistration(this, width, height, prepare, token, plan);
                EncoderPreparationRegistration[] old = _preparations;
                _preparations = [.. old, registration];
                try { _worker ??= DedicatedOutputWorker.Start(RunOwner); }
                catch { _preparations = old; throw; }
                ++_wakeVersion; Monitor.PulseAll(_gate); return registration;
            }
        }
        catch { registration?.ReleaseCancellation(); throw; }
    }

    private EncoderPreparationRegistration[] PreparationSnapshot()
    {
        lock (_gate) return _preparations;
    }
    /// <summary>
    /// A pending canvas request counts as demand, so the owner runs an epoch even with no consumers
    /// and can settle the request without a compositor.
    /// </summary>
    private bool HasDemand()
    {
        lock (_gate) return _registrations.Length != 0 || _displays.Length != 0 || _preparations.Length != 0 ||
                            _canvasRequest is not null;
    }
    /// <summary>
    /// Prepares new registrations, creating the compositor if needed. It disposes, on this thread,
    /// every registration whose release was requested, including one released while it was being
    /// initialised, and then retires it.
    /// </summary>
    private void UpdateEncoderPreparations(ref SkiaGpuCompositor? compositor,
        List<EncoderPreparationRegistration> retired)
    {
        foreach (EncoderPreparationRegistration registration in PreparationSnapshot())
        {
            if (!registration.Initialized && !registration.ReleaseRequested)
            {
                try
                {
                    compositor ??= CreateCompositor();
                    registration.Initialize(compositor.PrepareEncoder(
                        registration.Width, registration.Height, registration.Prepare, registration.ColorPlan));
                }
                catch (Exception exception) when (compositor is not null &&
                    !CompositorResourceQuarantine.RequiresQuarantine(exception))
                { registration.FailPending(exception); }
            }
            if (!registration.ReleaseRequested) continue;
            registration.DisposePreparation();
            lock (_gate)
            {
                int index = Array.IndexOf(_preparations, registration);
                // Removing a preparation that is no longer present throws rather than silently
                // shrinking the array.
                if (index < 0) throw new InvalidOperationException("An encoder preparation was retired twice.");
                var next = new EncoderPreparationRegistration[_preparations.Length - 1];
                Array.Copy(_preparations, 0, next, 0, index);
                Array.Copy(_preparations, index + 1, next, index, next.Length - index);
                _preparations = next;
            }
            retired.Add(registration);
        }
    }
    /// <summary>
    /// Fails every unfinished preparation, then blocks the owner until each has been released. A
    /// preparation already handed out is released only when its user calls `DisposeAsync`.
    /// </summary>
    private void WaitForPreparationUsers(EncoderPreparationRegistration[] registrations, Exception failure)
    {
        foreach (EncoderPreparationRegistration registration in registrations) registration.FailPending(failure);
        foreach (EncoderPreparationRegistration registration in registrations)
            lock (_gate) while (!registration.ReleaseRequested) Monitor.Wait(_gate);
    }
    /// <summary>
    /// Used when a failed epoch still holds preparations. Channels are disposed first, unless
    /// resources are being retained. All outputs are completed with the failure before the owner
    /// blocks waiting for preparation users. A disposal error here becomes the cleanup failure,
    /// which makes the epoch quarantine.
    /// </summary>
    private void DrainFailedEpochPreparationUsers(Registration[] remaining, List<Registration> retired,
        EncoderPreparationRegistration[] preparations, ref Exception failure, ref Exception? cleanupFailure)
    {
        foreach (EncoderPreparationRegistration preparation in preparations) preparation.FailPending(failure);
        if (cleanupFailure is null)
        {
            try { foreach (Registration registration in remaining) { registration.Channel?.Dispose(); registration.Channel = null; } }
            catch (Exception exception)
            {
                cleanupFailure = exception;
                failure = Combine(failure, exception)!;
            }
        }
        lock (_gate)
        {
            foreach (Registration registration in _registrations) if (!retired.Contains(registration)) retired.Add(registration);
            _registrations = Array.Empty<Registration>();
        }
        CompleteRetired(retired, failure, cleanupFailure);
        WaitForPreparationUsers(preparations, failure);
    }
    private static void CompleteRetiredPreparations(List<EncoderPreparationRegistration> retired, Exception? failure)
    {
        foreach (EncoderPreparationRegistration registration in retired) registration.Complete(failure);
        retired.Clear();
    }

    #region Sources
    /// <summary>
    /// One output's admission window. The admission time is 0 until `Activate`, and the cutoff is
    /// `long.MaxValue` until a stop. Both are read without the lock by the owner's slot clipping.
    /// </summary>
    internal sealed class Registration
    {
        private readonly PortableProgramDriver _driver;
        private readonly CancellationToken _token;
        private readonly CancellationTokenRegistration _cancellation;
        private long _admittedAtNs;
        internal readonly OutputPipeline Pipeline;
        internal readonly TaskCompletionSource Ready;
        internal OutputPipeline.PortableProgramChannel? Channel;
        internal Exception? Failure;
        private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private long _cutoffNs = long.MaxValue;
        internal Registration(PortableProgramDriver driver, OutputPipeline pipeline,
            CancellationToken token, TaskCompletionSource ready)
        {
            _driver = driver; Pipeline = pipeline; Ready = ready; _token = token;
            // Cancellation stops the output at the moment it fires. The registration is released
            // in `Complete` or when `Register` fails.
            _cancellation = token.UnsafeRegister(static state =>
            {
                var registration = (Registration)state!;
                registration.StopAt(MonotonicClock.NowNs);
            }, this);
        }
        internal Task Completion => _completion.Task;
        internal long AdmittedAtNs => Volatile.Read(ref _admittedAtNs);
        internal long CutoffNs => Volatile.Read(ref _cutoffNs);
        internal bool StopRequested => CutoffNs != long.MaxValue;
        /// <summary>
        /// The first activation sets the admission time; later calls keep it. Activating after a
        /// stop throws.
        /// </summary>
        internal void Activate()
        {
            if (StopRequested) throw new InvalidOperationException("Portable video admission was closed before activation.");
            Interlocked.CompareExchange(ref _admittedAtNs, MonotonicClock.NowNs, 0);
            _driver.Wake();
        }
        /// <summary>
        /// The cutoff can only move earlier: stopping at 500 and then asking for 700 keeps 500,
        /// while 400 lowers it. The compare-exchange loop retries when another thread changed the
        /// value in between.
        /// </summary>
        internal void StopAt(long cutoffNs)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(cutoffNs);
            long observed = Volatile.Read(ref _cutoffNs);
            while (cutoffNs < observed)
            {
                long previous = Interlocked.CompareExchange(ref _cutoffNs, cutoffNs, observed);
                if (previous == observed) break;
                observed = previous;
            }
            _driver.Wake();
        }
        internal void ReleaseCancellation() => _cancellation.Dispose();
        /// <summary>
        /// Stops the output, merges its own failure with the epoch's, and passes the cleanup
        /// failure to the pipeline. If `Ready` was never completed, it faults with the failure,
        /// with cancellation, or with a startup error. Completion follows, then failure reporting,
        /// and last the owner thread id is cleared.
        /// </summary>
        internal void Complete(Exception? epochFailure, Exception? cleanupFailure)
        {
            StopAt(MonotonicClock.NowNs);
            Exception? failure = Failure is null ? epochFailure
                : epochFailure is null ? Failure : Combine(Failure, epochFailure);
            Pipeline.SetPortableCleanupFailure(cleanupFailure);
            ReleaseCancellation();
            Ready.TrySetException(failure ?? (_token.IsCancellationRequested
                ? new OperationCanceledException(_token)
                : new InvalidOperationException("The portable channel stopped before startup completed.")));
            if (failure is null) _completion.TrySetResult();
            else _completion.TrySetException(failure);
            if (failure is not null) Pipeline.ReportPortableFailure(failure);
            Pipeline.SetPortableOwnerThread(0);
        }
    }

    // Owned only by the Program thread; audiences and channels remain independent.
    private sealed class DisplayAudienceState(SceneRenderAudience audience)
    {
        internal readonly SceneRenderAudience Audience = audience;
        /// <summary>
        /// Shared by every display of the audience for the life of one exporter.
        /// </summary>
        internal IProgramDisplayExporter? Exporter;
        /// <summary>
        /// Installed by an accepted canvas change, to adapt new-size frames to this audience's
        /// existing size.
        /// </summary>
        internal SkiaProgramFrameChannel? Processing;
        /// <summary>
        /// The canvas size at the time the exporter was created.
        /// </summary>
        internal int Width, Height;
        /// <summary>
        /// Admission is closed and the exporter is draining; no displays attach until the drain
        /// finishes.
        /// </summary>
        internal bool Closing;
        internal bool IsActive(DisplayRegistration[] displays) =>
            !Closing && Exporter is not null && HasActiveDisplay(displays, Audience);
    }
    internal sealed class DisplayRegistration : IAsyncDisposable
    {
        private readonly PortableProgramDriver _driver;
        private readonly CancellationToken _token;
        private readonly CancellationTokenRegistration _cancellation;
        /// <summary>
        /// Set to 1 once, through `Interlocked`, by `Stop`.
        /// </summary>
        private int _stopped;
        private Exception? _failure;
        /// <summary>
        /// Kept so a caller can tell that a `NotSupportedException` was this display's own startup
        /// refusal.
        /// </summary>
        private NotSupportedException? _completedStartupRefusal;
        internal readonly SceneRenderAudience Audience;
        /// <summary>
        /// Written on the owner thread when the exporter attaches.
        /// </summary>
        internal bool Initialized;
        // Only an operator display can publish this focus.
        internal void SetPreviewEditingElement(string? elementId) =>
            SetPreviewEditingElement(elementId, CallaVia.Studio.Domain.Elements.GeometricCalloutAnchor.BottomRight);
        /// <summary>
        /// Ignored after this display stops or the driver shuts down. The wake makes the owner pass
        /// the new focus to the compositor on its next frame.
        /// </summary>
        internal void SetPreviewEditingElement(string? elementId,
            CallaVia.Studio.Domain.Elements.GeometricCalloutAnchor calloutAnchor)
        {
            if (Audience != SceneRenderAudience.OperatorPreview)
                throw new InvalidOperationException("Only an operator display can change the preview editing element.");
            lock (_driver._gate)
            {
                if (StopRequested || _driver._shutdown) return;
                Volatile.Write(ref _driver._previewEditingElementId, elementId);
                Volatile.Write(ref _driver._previewEditingCalloutAnchor,
                    elementId is null ? (int)default(CallaVia.Studio.Domain.Elements.GeometricCalloutAnchor) : (int)calloutAnchor);
            }
            _driver.Wake();
        }
        private readonly TaskCompletionSource<IProgramDisplayExporter> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal DisplayRegistration(PortableProgramDriver driver, CancellationToken token, SceneRenderAudience audience)
        {
            _driver = driver; _token = token; Audience = audience;
            _cancellation = token.UnsafeRegister(static state =>
            {
                var display = (DisplayRegistration)state!;
                display.Stop();
            }, this);
        }
        internal Task<IProgramDisplayExporter> Ready => _ready.Task;
        internal Task Completion => _completion.Task;
        internal bool StopRequested => Volatile.Read(ref _stopped) != 0;
        internal bool IsCompletedStartupRefusal(Exception failure) =>
            Completion.IsCompleted && ReferenceEquals(Volatile.Read(ref _completedStartupRefusal), failure);
        /// <summary>
        /// A display stopped before attachment is not initialised, so it never reports ready.
        /// </summary>
        internal void Initialize(IProgramDisplayExporter exporter)
        {
            if (StopRequested) return;
            Initialized = true;
            _ready.TrySetResult(exporter);
        }
        /// <summary>
        /// Accumulates failures and stops the display; the owner retires it on a later pass.
        /// </summary>
        internal void Fail(Exception failure) { _failure = _failure is null ? failure : Combine(_failure, failure); Stop(); }
        internal void Stop() { Interlocked.Exchange(ref _stopped, 1); _driver.Wake(); }
        internal void ReleaseCancellation() => _cancellation.Dispose();
        internal void Complete(Exception? epochFailure)
        {
            Stop(); ReleaseCancellation();
            Exception? failure = _failure is null ? epochFailure : epochFailure is null ? _failure : Combine(_failure, epochFailure);
            // A startup refusal is remembered only when the display never initialised, no epoch
            // failure occurred, and its own failure is a `NotSupportedException`.
            if (!Initialized && epochFailure is null && _failure is NotSupportedException refusal) Volatile.Write(ref _completedStartupRefusal, refusal);
            if (failure is not null) { _ready.TrySetException(failure); _completion.TrySetException(failure); return; }
            // With no failure, a display that never became ready reports cancellation if its token
            // fired, and otherwise an early-stop error. Its completion still succeeds.
            if (_token.IsCancellationRequested) _ready.TrySetCanceled(_token);
            else _ready.TrySetException(new InvalidOperationException("The Program display stopped before readiness."));
            _completion.TrySetResult();
        }
        /// <summary>
        /// Requests a stop; the returned task completes when the owner has retired the display.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            Stop();
            return new(_completion.Task);
        }
    }

    internal sealed class EncoderPreparationRegistration : IAsyncDisposable
    {
        private readonly PortableProgramDriver _driver;
        private readonly CancellationToken _token;
        private readonly CancellationTokenRegistration _cancellation;
        /// <summary>
        /// Set to 1 on release, cancellation or failure; the owner disposes and retires the
        /// registration once it sees it.
        /// </summary>
        private int _released;
        private IProgramEncoderPreparation? _preparation;
        private Exception? _failure;
        internal readonly int Width, Height;
        internal readonly OutputColorPlan ColorPlan;
        internal readonly ProgramEncoderPreparationFactory Prepare;
        internal bool Initialized;
        private readonly TaskCompletionSource<IProgramEncoderPreparation> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal EncoderPreparationRegistration(PortableProgramDriver driver, int width, int height,
            ProgramEncoderPreparationFactory prepare, CancellationToken token, OutputColorPlan colorPlan)
        {
            _driver = driver; Width = width; Height = height; Prepare = prepare; ColorPlan = colorPlan; _token = token;
            _cancellation = token.UnsafeRegister(static state =>
            {
                var registration = (EncoderPreparationRegistration)state!;
                registration.CancelPending();
            }, this);
        }
        internal Task<IProgramEncoderPreparation> Ready => _ready.Task;
        internal Task Completion => _completion.Task;
        internal bool ReleaseRequested => Volatile.Read(ref _released) != 0;
        /// <summary>
        /// Checking the release flag under the gate means a preparation released during
        /// initialisation is never handed to its user. The owner disposes it later in the same
        /// pass.
        /// </summary>
        internal void Initialize(IProgramEncoderPreparation preparation)
        {
            _preparation = preparation; Initialized = true;
            // Holding the driver gate closes the release/initialization handoff race.
            lock (_driver._gate) if (!ReleaseRequested) _ready.TrySetResult(preparation);
        }
        /// <summary>
        /// Only affects a preparation not yet handed out: it cancels or disposes `Ready` and marks
        /// the registration for release. A preparation already delivered waits for `DisposeAsync`.
        /// </summary>
        internal void CancelPending()
        {
            lock (_driver._gate)
            {
                if (!_ready.Task.IsCompletedSuccessfully)
                {
                    if (_token.IsCancellationRequested) _ready.TrySetCanceled(_token);
                    else _ready.TrySetException(new ObjectDisposedException(nameof(PortableProgramDriver)));
                    Volatile.Write(ref _released, 1);
                }
            }
            _driver.Wake();
        }
        /// <summary>
        /// Keeps the first failure. An undelivered preparation is faulted and marked for release; a
        /// delivered one waits for its user.
        /// </summary>
        internal void FailPending(Exception failure)
        {
            lock (_driver._gate)
            {
                _failure ??= failure;
                if (!_ready.Task.IsCompletedSuccessfully) { _ready.TrySetException(failure); Volatile.Write(ref _released, 1); }
            }
            _driver.Wake();
        }
        /// <summary>
        /// Disposal is allowed only on the owner thread, because the preparation belongs to that
        /// thread's compositor. Errors are wrapped as cleanup failures.
        /// </summary>
        internal void DisposePreparation()
        {
            if (!_driver.IsOwnerThread)
                throw new InvalidOperationException("Encoder preparations must be released on their Program render owner.");
            try { _preparation?.Dispose(); _preparation = null; }
            catch (Exception exception) { throw new CompositorRenderCleanupException(exception); }
        }
        internal void ReleaseCancellation() => _cancellation.Dispose();
        internal void Complete(Exception? epochFailure)
        {
            ReleaseCancellation();
            // An epoch failure that is the same object as this registration's own failure is not
            // wrapped twice.
            Exception? failure = _failure is null ? epochFailure
                : epochFailure is null || ReferenceEquals(_failure, epochFailure) ? _failure : Combine(_failure, epochFailure);
            _ready.TrySetException(failure ?? new InvalidOperationException("Encoder preparation ended before readiness."));
            if (failure is null) _completion.TrySetResult();
            else _completion.TrySetException(failure);
        }
        /// <summary>
        /// Marks the preparation released under the gate and wakes the owner. The task completes
        /// when the owner has disposed and retired it.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            lock (_driver._gate) Volatile.Write(ref _released, 1);
            _driver.Wake();
            return new(_completion.Task);
        }
    }
    #endregion
}
