/*
 * This partial class holds the shared state of a capture engine that feeds several outputs
 * (recording, streaming, NDI, projection, virtual cameras) from one compositor service, and it
 * coordinates when their lifecycles may run. Most coordination state sits under _pipelineLock: the
 * output registry, the list of start and stop transactions, the canvas reconfiguration token and
 * the count of transient lifecycle operations. A canvas reconfiguration lease is granted only when
 * nothing else is in flight. While the lease is held, new starts and ordinary transient operations
 * are refused, and cleanup and projection closes wait for the lease's completion task. A spectrum
 * tap on the program mixer stays registered while projection or any audio output sink needs it.
 */
using Avalonia.Threading;
using SkiaSharp;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Bridge;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Windows.Compositor;
using CallaVia.Studio.Services;
using CallaVia.Studio.Ndi;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace CallaVia.Studio.Engine;

/// <summary>
/// Multi-output capture engine — single project, simultaneous Recording+Streaming,
/// all driven from one <see cref="SceneCompositorService"/>.
/// </summary>
public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    /// <summary>
    /// Volatile, so readers on other threads see the latest reference without taking a lock.
    /// </summary>
    private volatile Project? _project;

    private volatile CanvasResolution _canvasResolution;
    /// <summary>
    /// Width and height are read from the current resolution on each access rather than cached.
    /// </summary>
    private int _width => _canvasResolution.Width;
    private int _height => _canvasResolution.Height;

    private readonly RecorderSettings _settings;
    private readonly StreamingSettings _streamingSettings;
    private readonly Action<Action>? _uiDispatch;

    private readonly RecordingScene _scene;
    private readonly SceneCompositorService _compositorService;

    private volatile SceneGraphBridge? _bridge;
    private bool _ownsBridge;

    private readonly ISceneRendererFactory _rendererFactory;
    private readonly ICompositorBackendFactory _compositorBackendFactory;

    private CallaVia.Studio.Engine.Output.PortableProgramDriver? _portableProgramDriver;
    private CallaVia.Studio.Engine.Output.OutputColorPlan? _sceneColorPlan;
    private readonly IVirtualCameraManager _vcamManager;
    /// <summary>
    /// A one-slot semaphore that serializes virtual camera operations; lease acquisition calls
    /// Wait(0) on it, so a held slot makes acquisition fail instead of block.
    /// </summary>
    private readonly SemaphoreSlim _vcamOpLock = new(1, 1);

    private volatile ISceneRenderer? _gpuRenderer;
    private readonly Lock _rendererLock = new();

    // === Multi-output state ===================================================
    private readonly OutputRegistry _registry = new();

    /// <summary>
    /// A non-empty set blocks any canvas reconfiguration that changes the color plan.
    /// </summary>
    private readonly HashSet<OutputPipeline> _audioReadPipelines = [];
    private readonly Lock _pipelineLock = new();
    private readonly Lock _disposeLock = new();
    private Task? _disposeTask;
    private readonly Lock _deferredCleanupLock = new();
    /// <summary>
    /// Any pending deferred cleanup task makes TryAcquireCanvasReconfigurationLease return null.
    /// </summary>
    private readonly HashSet<Task> _deferredCleanupTasks = [];
    /// <summary>
    /// Once set, leases, transient operations and start transactions are all refused.
    /// </summary>
    private bool _engineDisposeRequested;
    /// <summary>
    /// Compared by reference in ReleaseCanvasReconfiguration, so disposing a lease from an earlier
    /// attempt cannot clear a newer reconfiguration.
    /// </summary>
    private object? _canvasReconfigurationToken;
    /// <summary>
    /// Awaited by cleanup and projection-close paths. It is completed while _pipelineLock is held,
    /// so RunContinuationsAsynchronously keeps awaiting continuations from running inline under
    /// that lock.
    /// </summary>
    private TaskCompletionSource? _canvasReconfigurationCompletion;
    /// <summary>
    /// While set, leases and start transactions are refused, but cleanup operations are admitted
    /// even though a token is still held.
    /// </summary>
    private volatile Exception? _canvasReconfigurationFailure;
    /// <summary>
    /// Any nonzero value blocks leases; when the count falls back to zero, _transientLifecycleIdle
    /// is completed.
    /// </summary>
    private int _transientLifecycleOperations;
    /// <summary>
    /// Starts as a completed task, so InitializationPrewarmCompletion reports "done" before any
    /// prewarm is assigned.
    /// </summary>
    private Task? _initializationPrewarmTask = Task.CompletedTask;
    /// <summary>
    /// Must match exactly for a lease: with two entries in _projectionOutputs and the same color
    /// plan, the count must be 2; with a different plan, it must be 0.
    /// </summary>
    private int _pendingProjectionDisposals;
    private readonly ConcurrentQueue<Exception> _projectionRetirementFailures = [];
    /// <summary>
    /// Open start and stop transactions; while the list is non-empty, no canvas lease is granted.
    /// </summary>
    private readonly List<OutputLifecycleTransaction> _outputLifecycleTransactions = [];
    /// <summary>
    /// While true, a canvas reconfiguration that changes the color plan is refused.
    /// </summary>
    private volatile bool _projecting;
    private readonly INdiRuntime _ndiRuntime;
    private readonly INdiOutputSenderFactory _ndiSenderFactory;
    private readonly Lock _ndiLifecycleLock = new();
    /// <summary>
    /// Starting, Stopping and Faulted block every lease; any state other than Stopped also blocks a
    /// color plan change.
    /// </summary>
    private NdiOutputState _ndiOutputState = NdiOutputState.Stopped;
    private NdiStartOperation? _ndiStartOperation;
    private NdiOutputSession? _ndiOutputSession;
    private Task? _ndiStopTask;
    private bool _ndiDisposeRequested;
    private int _nextNdiOutputId;
    /// <summary>
    /// Kept so TryGetLastNdiOutputPumpDiagnostics can answer without a running session.
    /// </summary>
    private NdiOutputPumpDiagnostics? _lastNdiOutputPumpDiagnostics;
    private readonly TerminalFailureSink _ndiTerminalSink = new("NDI");
    // Number of active audio output sinks; while above zero the spectrum tap stays registered.
    private int _audioOutputSinkCount;
    // Projection-side spectrum demand (0/1). While it or any audio output sink is active, a SpectrumTapSink is registered
    // on the program AudioMixDriver and the analyzer is begun; once both drop to zero the tap is released and the analyzer reset.
    private int _projectionSpectrumDemand;
    /// <summary>
    /// Written only under _spectrumTapLock; volatile lets other threads read it without that lock.
    /// </summary>
    private volatile OutputSinkLease<IAudioOutputSink>? _spectrumTapLease;
    private readonly Lock _spectrumTapLock = new();
    private System.Timers.Timer? _propertySyncTimer;
    private System.Timers.Timer? _metricsTimer;

    private readonly Lock _audioLevelTapLock = new();
    private OutputSinkLease<IAudioOutputSink>? _audioLevelTapLease;
    private IAudioOutputSink? _audioLevelTapSink;
    private AudioLevelMonitor? _audioLevelTapMonitor;
    private Task? _audioLevelTapRetirement;
    private int _audioLevelTapRefCount;
    private long _audioLevelTapGeneration;
    private readonly Lock _audioLevelNotificationLock = new();
    /// <summary>
    /// Capacity one with DropOldest, so any number of writers leave at most one pending signal, and
    /// a burst collapses into a single wake-up for the one reader.
    /// </summary>
    private readonly Channel<bool> _audioLevelNotificationSignal = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });
    private readonly Task _audioLevelNotificationWorker;
    /// <summary>
    /// Each thread has its own copy, so a value set on one thread is invisible to others.
    /// </summary>
    [ThreadStatic]
    private static SceneGraphCaptureEngine? s_audioLevelCallbackEngine;
    private AudioLevelNotification? _audioLevelPendingTerminal;
    private AudioLevelNotification? _audioLevelPendingLevel;
    private bool _audioLevelNotificationStopRequested;
    private bool _audioLevelNotificationAbortCurrentPublication;
    private readonly Lock _audioLevelSubscriberLock = new();
    private Action<double>? _audioLevelSubscriberDelegate;
    /// <summary>
    /// An array snapshot of the subscriber delegate, rebuilt under _audioLevelSubscriberLock after
    /// every add or remove; it starts empty.
    /// </summary>
    private Action<double>[] _audioLevelSubscribers = [];
    /// <summary>
    /// Once closed, new subscriptions are logged and ignored, but removals still take effect.
    /// </summary>
    private bool _audioLevelSubscriberRegistrationClosed;
    private readonly TerminalFailureSink _recordingTerminalSink = new("Recording");
    private readonly TerminalFailureSink _streamingTerminalSink = new("Streaming");
    private readonly OutputCompletionSink _recordingCompletionSink = new("Recording");
    private readonly ObserverEventDispatcher _observerEvents = new(nameof(SceneGraphCaptureEngine));
    private readonly IAudioMixerService _audioMixerService;
    private readonly IAudioMixerMasterVolumeNotifier _masterVolumeNotifier;
    private readonly IAudioMixerMasterBus _masterBus;

    private readonly AnimationPlaybackController _playbackController;

    // Audio refs — Recording and Streaming are counted independently.
    private readonly Lock _audioItemsLock = new();
    private readonly List<int> _audioSceneItems = [];
    private int _recordingAudioRefCount;
    private int _streamingAudioRefCount;
    private readonly List<IAudioProvider> _audioSceneConsumers = [];
    private int _liveAudioRefCount;
    private readonly Dictionary<string, SceneItem> _audioItemMap = [];
    /// <summary>
    /// Each projection output is paired with its monitor index and a retirement task.
    /// </summary>
    private readonly List<(int MonitorIndex, D3D11ProjectionOutput Output, Task Retirement)> _projectionOutputs = [];
    private OutputSinkLease<IGpuOutputSink>? _projectionProgramLease;
    private int _nextAudioSceneItemId;

    private volatile int _runtimeAudioTrackCount;

    /// <summary>
    /// While non-null, start transactions and leases are refused, and transient operations are
    /// admitted only for cleanup and only until _gpuRecoveryAdmissionSealed is set.
    /// </summary>
    private GpuRecoveryAdmission? _gpuRecoveryAdmission;
    private TaskCompletionSource? _transientLifecycleIdle;
    private Exception? _gpuRecoveryCleanupFailure;
    private bool _gpuRecoveryAdmissionSealed;

    internal Task? InitializationPrewarmCompletion
    {
        get
        {
            // Read under _pipelineLock, the same lock that guards the engine's other lifecycle
            // fields.
            lock (_pipelineLock)
            {
                return _initializationPrewarmTask;
            }
        }
    }

    /// <summary>
    /// Returns null instead of waiting whenever anything else is in flight. It claims the token
    /// under _pipelineLock first, then checks the virtual camera lock, NDI state and deferred
    /// cleanup, then rechecks disposal. A failure after the claim disposes the lease, and its
    /// callback clears the token and completes any waiters.
    /// </summary>
    internal CanvasReconfigurationLease? TryAcquireCanvasReconfigurationLease(OutputColorPlan? targetColorPlan = null)
    {
        var token = new object();
        var lease = new CanvasReconfigurationLease(
            token,
            () => ReleaseCanvasReconfiguration(token),
            targetColorPlan ?? _sceneColorPlan);

        bool sameColorPlan;
        lock (_pipelineLock)
        {
            // When the plan differs, registered outputs, audio readers, projection, virtual
            // cameras and any NDI state other than Stopped also block the lease.
            sameColorPlan = lease.TargetColorPlan == _sceneColorPlan;
            if (_engineDisposeRequested
                || _canvasReconfigurationToken != null
                || _canvasReconfigurationFailure != null
                || _gpuRecoveryAdmission != null
                || _outputLifecycleTransactions.Count != 0
                || _transientLifecycleOperations != 0
                || (!sameColorPlan && (_registry.Count != 0 || _audioReadPipelines.Count != 0 || _projecting)))
            {
                return null;
            }

            // With the same plan, every open projection output must already be counted as pending
            // disposal; with a new plan, none may be pending.
            var expectedProjectionDisposals = sameColorPlan ? _projectionOutputs.Count : 0;
            if (_pendingProjectionDisposals != expectedProjectionDisposals)
                return null;

            // From here, TryBeginStartTransaction and ordinary transient operations refuse, so
            // nothing new can start while the remaining checks run.
            Volatile.Write(ref _canvasReconfigurationToken, token);
            _canvasReconfigurationCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // It stays false on every early return, so the outer finally disposes the lease, which
        // releases the token claimed above.
        var acquired = false;
        try
        {
            if (!_vcamOpLock.Wait(0))
                return null;
            try
            {
                // With a null manager the count comparison is false, so the absence of a manager
                // does not block the lease.
                if (!sameColorPlan && _vcamManager?.Cameras.Count > 0)
                    return null;

                lock (_ndiLifecycleLock)
                {
                    if (_ndiDisposeRequested
                        || _ndiOutputState is NdiOutputState.Starting or NdiOutputState.Stopping or NdiOutputState.Faulted)
                        return null;
                    if (!sameColorPlan && _ndiOutputState != NdiOutputState.Stopped)
                        return null;
                    if (_ndiStartOperation != null)
                        return null;
                    if (_ndiStopTask is { IsCompleted: false })
                        return null;
                }

                lock (_deferredCleanupLock)
                {
                    if (_deferredCleanupTasks.Count != 0)
                        return null;
                }

                // Disposal may have been requested while the other locks were being taken, so it
                // is checked again before the lease is handed out.
                lock (_pipelineLock)
                {
                    if (_engineDisposeRequested)
                        return null;
                }

                acquired = true;
                return lease;
            }
            finally
            {
                _vcamOpLock.Release();
            }
        }
        finally
        {
            if (!acquired)
                lease.Dispose();
        }
    }

    internal bool CanvasReconfigurationCleanupConfirmed
    {
        get
        {
            lock (_pipelineLock)
            {
                return _canvasReconfigurationToken == null && _canvasReconfigurationFailure == null;
            }
        }
    }

    /// <summary>
    /// It acts only when the token is still current. It then clears the token and completes the
    /// waiters that BeginCleanupAfterCanvasAsync and BeginProjectionCloseOrQueue registered.
    /// </summary>
    private void ReleaseCanvasReconfiguration(object token)
    {
        lock (_pipelineLock)
        {
            if (_canvasReconfigurationToken == token)
            {
                Volatile.Write(ref _canvasReconfigurationToken, null);
                _canvasReconfigurationCompletion?.TrySetResult();
                _canvasReconfigurationCompletion = null;
            }
        }
    }

    /// <summary>
    /// It loops because a new reconfiguration can claim the token between one completion and the
    /// next check. It returns only when no token is held, or a failure is recorded, and then asks
    /// for a cleanup-class transient admission, which can still be null.
    /// </summary>
    private async Task<IDisposable?> BeginCleanupAfterCanvasAsync()
    {
        while (true)
        {
            Task completion;
            lock (_pipelineLock)
            {
                if (_canvasReconfigurationToken == null || _canvasReconfigurationFailure != null)
                    return TryBeginTransientLifecycleOperation(cleanupDuringGpuRecovery: true);
                completion = _canvasReconfigurationCompletion!.Task;
            }
            // Awaited outside the lock; after it resumes, the state is checked again from the top.
            await completion.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A non-blocking version of the same admission: while a reconfiguration is held, it schedules
    /// close to run after that reconfiguration completes and returns null to the caller.
    /// </summary>
    private IDisposable? BeginProjectionCloseOrQueue(Action close)
    {
        Task completion;
        lock (_pipelineLock)
        {
            if (_canvasReconfigurationToken == null || _canvasReconfigurationFailure != null)
                return TryBeginTransientLifecycleOperation(cleanupDuringGpuRecovery: true);
            completion = _canvasReconfigurationCompletion!.Task;
        }
        // The task is discarded; exceptions from close are logged inside
        // ResumeProjectionCloseAsync.
        _ = ResumeProjectionCloseAsync(completion, close);
        return null;
    }

    /// <summary>
    /// Replays a queued projection close once the reconfiguration it waited for has completed;
    /// the close admits itself again, so a newer reconfiguration queues it once more.
    /// </summary>
    private static async Task ResumeProjectionCloseAsync(Task reconfiguration, Action close)
    {
        try
        {
            await reconfiguration.ConfigureAwait(false);
            close();
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(nameof(SceneGraphCaptureEngine), $"Queued projection close failed: {ex}");
        }
    }

    /// <summary>
    /// Ordinary operations are refused while a token, a failure or a recovery admission exists.
    /// Cleanup operations pass a held token only when a failure is also recorded, and pass recovery
    /// only until it is sealed. For example, a token alone refuses both kinds, while a token plus a
    /// failure admits cleanup only.
    /// </summary>
    private IDisposable? TryBeginTransientLifecycleOperation(bool cleanupDuringGpuRecovery = false)
    {
        // Disposing the returned lease calls CompleteTransientLifecycleOperation, so each
        // admission must be disposed exactly once to keep the count balanced.
        var lease = new TransientLifecycleLease(CompleteTransientLifecycleOperation);
        lock (_pipelineLock)
        {
            if (_engineDisposeRequested
                || (_canvasReconfigurationToken != null && (!cleanupDuringGpuRecovery || _canvasReconfigurationFailure == null))
                || (_canvasReconfigurationFailure != null && !cleanupDuringGpuRecovery)
                || (_gpuRecoveryAdmission != null && (!cleanupDuringGpuRecovery || _gpuRecoveryAdmissionSealed)))
            {
                return null;
            }

            // The first concurrent operation creates a fresh idle signal, and the last one to
            // complete sets it.
            if (_transientLifecycleOperations == 0)
                _transientLifecycleIdle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // checked makes overflow throw instead of wrapping to a negative count.
            _transientLifecycleOperations = checked(_transientLifecycleOperations + 1);
        }
        return lease;
    }

    private void CompleteTransientLifecycleOperation()
    {
        lock (_pipelineLock)
        {
            // This relies on the idle source created when the count rose from zero.
            if (--_transientLifecycleOperations == 0)
                _transientLifecycleIdle!.TrySetResult();
        }
    }

    /// <summary>
    /// The transaction is recorded before the output exists. That blocks canvas leases and lets
    /// WaitForStartTransactionsAsync await it. Its OutputId is 0, and it is refused while a
    /// reconfiguration or GPU recovery is active.
    /// </summary>
    private OutputLifecycleTransaction? TryBeginStartTransaction(OutputKind kind, Action? requestStartCancellation = null)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var transaction = new OutputLifecycleTransaction(
            kind, 0, OutputLifecycleOperation.Start, completion.Task, completion, requestStartCancellation);
        lock (_pipelineLock)
        {
            if (_engineDisposeRequested
                || _canvasReconfigurationToken != null
                || _canvasReconfigurationFailure != null
                || _gpuRecoveryAdmission != null)
            {
                return null;
            }
            _outputLifecycleTransactions.Add(transaction);
        }
        return transaction;
    }

    private void CompleteStartTransaction(OutputLifecycleTransaction transaction)
    {
        lock (_pipelineLock)
        {
            _outputLifecycleTransactions.Remove(transaction);
            transaction.CompleteStart();
        }
    }

    /// <summary>
    /// Matches are collected under the lock, and the cancellation callbacks run after the lock is
    /// released. A null kind cancels starts of every kind.
    /// </summary>
    private void RequestStartTransactionCancellation(OutputKind? kind)
    {
        List<OutputLifecycleTransaction>? toCancel = null;
        lock (_pipelineLock)
        {
            for (var i = 0; i < _outputLifecycleTransactions.Count; i++)
            {
                var transaction = _outputLifecycleTransactions[i];
                if (transaction.Operation != OutputLifecycleOperation.Start)
                    continue;
                if (kind.HasValue && transaction.Kind != kind.Value)
                    continue;
                (toCancel ??= []).Add(transaction);
            }
        }

        if (toCancel == null)
            return;

        for (var i = 0; i < toCancel.Count; i++)
            toCancel[i].RequestStartCancellation();
    }

    /// <summary>
    /// It loops because new starts can be added during the await. It returns only when one snapshot
    /// finds no matching start.
    /// </summary>
    private async Task WaitForStartTransactionsAsync(OutputKind? kind)
    {
        while (true)
        {
            List<Task>? pending = null;
            lock (_pipelineLock)
            {
                foreach (var transaction in _outputLifecycleTransactions)
                {
                    if (transaction.Operation != OutputLifecycleOperation.Start)
                        continue;
                    if (kind.HasValue && transaction.Kind != kind.Value)
                        continue;
                    (pending ??= []).Add(transaction.Completion);
                }
            }

            if (pending == null)
                return;

            await Task.WhenAll(pending).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The caller holds _pipelineLock. The transaction's Completion is the instance's
    /// StopCompletion task, which is how CompleteStopTransaction finds it by reference.
    /// </summary>
    private void BeginStopTransactionLocked(OutputInstance instance)
    {
        _outputLifecycleTransactions.Add(new OutputLifecycleTransaction(
            instance.Kind, instance.Id, OutputLifecycleOperation.Stop, instance.StopCompletion.Task, null, null));
    }

    /// <summary>
    /// Removes the matching stop transaction, then completes StopCompletion with success or with
    /// the terminal failure. Task.WhenAll in WaitForStopTransactionsAsync then rethrows that
    /// failure to its awaiters.
    /// </summary>
    private void CompleteStopTransaction(OutputInstance instance, Exception? terminalFailure)
    {
        lock (_pipelineLock)
        {
            _outputLifecycleTransactions.RemoveAll(transaction =>
                transaction.Kind == instance.Kind
                && transaction.OutputId == instance.Id
                && transaction.Operation == OutputLifecycleOperation.Stop
                && ReferenceEquals(transaction.Completion, instance.StopCompletion.Task));

            if (terminalFailure == null)
            {
                instance.StopCompletion.TrySetResult();
                return;
            }
            instance.StopCompletion.TrySetException(terminalFailure);
        }
    }

    /// <summary>
    /// This uses the same snapshot-and-await loop as the start wait, so it returns only when no
    /// matching stop remains.
    /// </summary>
    private async Task WaitForStopTransactionsAsync(OutputKind? kind)
    {
        while (true)
        {
            List<Task>? pending = null;
            lock (_pipelineLock)
            {
                foreach (var transaction in _outputLifecycleTransactions)
                {
                    if (transaction.Operation != OutputLifecycleOperation.Stop)
                        continue;
                    if (kind.HasValue && transaction.Kind != kind.Value)
                        continue;
                    (pending ??= []).Add(transaction.Completion);
                }
            }

            if (pending == null)
                return;

            await Task.WhenAll(pending).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Waits out any canvas reconfiguration, then loops. If the instance is gone, it returns that
    /// id's pending stop completion, if any. A Starting instance is awaited and then checked again.
    /// Otherwise the instance is removed and a stop transaction is opened; that transaction stays
    /// open until CompleteStopTransaction runs.
    /// </summary>
    private async Task<(OutputInstance? instance, Task? stopCompletion)> RemoveInstanceAfterStartSettlesAsync(int id, OutputKind? kind)
    {
        // The admission can be null, for example during disposal; removal still proceeds, and only
        // a non-null admission is disposed.
        var canvasAdmission = await BeginCleanupAfterCanvasAsync().ConfigureAwait(false);
        try
        {
            while (true)
            {
                Task? startCompletion = null;
                OutputInstance? removed = null;
                lock (_pipelineLock)
                {
                    var instance = _registry.FindById(id);
                    if (instance == null)
                    {
                        foreach (var transaction in _outputLifecycleTransactions)
                        {
                            if (transaction.Operation != OutputLifecycleOperation.Stop || transaction.OutputId != id)
                                continue;
                            if (kind.HasValue && transaction.Kind != kind.Value)
                                continue;
                            return (null, transaction.Completion);
                        }
                        return (null, null);
                    }

                    if (kind.HasValue && instance.Kind != kind.Value)
                        return (null, null);

                    if (instance.StartState == OutputStartState.Starting)
                    {
                        // A start that has settled while the state still reads Starting would
                        // otherwise make this loop wait forever, so the instance is removed from
                        // the registry here.
                        if (instance.StartCompletion.Task.IsCompleted)
                        {
                            DiagnosticsLogger.Warn("SceneGraphCaptureEngine",
                                $"Output {instance.Kind}#{id} завис в Starting при завершённой транзакции " +
                                "(сбой abort-компенсатора) — принудительное снятие из реестра.");
                            RemoveOutputInstanceLocked(id, out removed);
                            if (removed != null)
                                BeginStopTransactionLocked(removed);
                            return (removed, null);
                        }
                        startCompletion = instance.StartCompletion.Task;
                    }
                    else
                    {
                        RemoveOutputInstanceLocked(id, out removed);
                        if (removed != null)
                            BeginStopTransactionLocked(removed);
                    }
                }

                if (startCompletion == null)
                    return (removed, null);

                // After the start settles, the loop reads the registry again, because the instance
                // may have been removed or changed state meanwhile.
                await startCompletion.ConfigureAwait(false);
            }
        }
        finally
        {
            canvasAdmission?.Dispose();
        }
    }

    public ISubtitleStreamCapable? GetRecordingSubtitleSink()
    {
        lock (_pipelineLock)
        {
            // This returns the primary recording pipeline's subtitle sink, or null when no
            // recording is registered.
            return _registry.FindPrimary(OutputKind.Recording)?.Pipeline.SubtitleSink;
        }
    }

    private bool HasAnyRecording()
    {
        lock (_pipelineLock)
        {
            return _registry.ContainsKind(OutputKind.Recording);
        }
    }

    private bool HasAnyStreaming()
    {
        lock (_pipelineLock)
        {
            return _registry.ContainsKind(OutputKind.Streaming);
        }
    }

    /// <summary>
    /// This counts only streaming outputs in the running state, whereas HasAnyStreaming counts
    /// every registered one.
    /// </summary>
    private bool HasAnyRunningStreaming()
    {
        lock (_pipelineLock)
        {
            return _registry.ContainsRunningKind(OutputKind.Streaming);
        }
    }

    public event Action? NdiOutputStateChanged;

    internal void SetNdiTerminalFailureHandler(Action<int, Exception> handler)
    {
        _ndiTerminalSink.Set(handler);
    }

    public bool IsNdiOutputRunning
    {
        get
        {
            lock (_ndiLifecycleLock)
            {
                return _ndiOutputState == NdiOutputState.Running;
            }
        }
    }

    /// <summary>
    /// The last diagnostics survive after NDI stops, whereas the current ones are available only
    /// while the state is Running.
    /// </summary>
    internal bool TryGetLastNdiOutputPumpDiagnostics(out NdiOutputPumpDiagnostics diagnostics)
    {
        lock (_ndiLifecycleLock)
        {
            if (_lastNdiOutputPumpDiagnostics is { } last)
            {
                diagnostics = last;
                return true;
            }
            diagnostics = default;
            return false;
        }
    }

    internal bool TryGetCurrentNdiOutputPumpDiagnostics(out NdiOutputPumpDiagnostics diagnostics)
    {
        lock (_ndiLifecycleLock)
        {
            var pump = _ndiOutputSession?.Pump;
            if (_ndiOutputState != NdiOutputState.Running || pump is null)
            {
                diagnostics = default;
                return false;
            }

            var pumpDiagnostics = pump.Diagnostics;
            // Drained means the pump has stopped and every committed frame is accounted for. For
            // example, Committed 100 with 95 consumed, 4 dropped and 1 consume error is drained;
            // with 94 consumed it is not.
            var drained = pumpDiagnostics.State == OutputFramePumpState.Stopped
                && pumpDiagnostics.Committed == pumpDiagnostics.Consumed + pumpDiagnostics.Dropped + pumpDiagnostics.ConsumeErrors;
            diagnostics = new NdiOutputPumpDiagnostics(pumpDiagnostics.Committed, pumpDiagnostics, drained);
            return true;
        }
    }

    public void SetProjectionSpectrumDemand(bool demand)
    {
        var value = demand ? 1 : 0;
        // Exchange returns the previous value, so a repeated call with the same demand changes
        // nothing; only a change from 0 to 1 or from 1 to 0 acts.
        if (Interlocked.Exchange(ref _projectionSpectrumDemand, value) == value)
            return;

        if (demand)
        {
            EnsureSpectrumTap();
            return;
        }
        ReleaseSpectrumTapIfIdle();
    }

    private void DecrementAudioOutputSinkCount()
    {
        // A negative result is only logged, not clamped, so later increments start from the
        // negative value.
        var count = Interlocked.Decrement(ref _audioOutputSinkCount);
        if (count < 0)
        {
            DiagnosticsLogger.Warn("Audio",
                $"_audioOutputSinkCount ушёл в минус ({count}) — double-decrement / missed-increment; spectrum-tap demand рассинхронизирован");
        }
    }

    private void EnsureSpectrumTap()
    {
        // Idempotent under the lock. Without a mix driver, it logs and leaves demand unmet; a
        // later call can retry.
        lock (_spectrumTapLock)
        {
            if (_spectrumTapLease is not null)
                return;

            if (_compositorService?.AudioMixDriver is null)
            {
                DiagnosticsLogger.Warn("Spectrum", "AudioMixDriver unavailable — spectrum tap not registered (overlay spectrum disabled this session)");
                return;
            }

            var tap = new SpectrumTapSink();
            AudioSpectrumAnalyzer.Instance.Begin();
            _spectrumTapLease = _compositorService.AudioMixDriver.RegisterAudioSink(tap, null, null, null);
        }
    }

    private void ReleaseSpectrumTapIfIdle()
    {
        lock (_spectrumTapLock)
        {
            if (_spectrumTapLease is null)
                return;

            // The tap stays while either audio output sinks or projection still need it.
            if (Volatile.Read(ref _audioOutputSinkCount) > 0 || Volatile.Read(ref _projectionSpectrumDemand) != 0)
                return;

            var lease = _spectrumTapLease;
            _spectrumTapLease = null;

            // The lease field is cleared before stopping, so a new tap can register while the old
            // one drains. If the stop times out after two seconds, the analyzer is reset only once
            // that lease has drained. Without a compositor service the comparison is false, and
            // the reset happens at once.
            var stillDraining = _compositorService?.AudioMixDriver.StopAudioSink(lease, TimeSpan.FromSeconds(2))
                == OutputSinkLeaseStopResult.TimedOut;
            if (stillDraining)
            {
                _ = ResetSpectrumAfterDrainAsync(lease);
                return;
            }
            AudioSpectrumAnalyzer.Instance.Reset();
        }
    }

    private static async Task ResetSpectrumAfterDrainAsync(OutputSinkLease<IAudioOutputSink> lease)
    {
        await lease.DrainCompletion.ConfigureAwait(false);
        AudioSpectrumAnalyzer.Instance.Reset();
    }

    public event Action<RecordingStatus>? StatusChanged;
    public event Action<RecordingProgress>? ProgressUpdated;
    public event Action<int, string>? RecordingCompleted;

    /// <summary>
    /// Custom accessors keep the combined delegate and its array snapshot in step under one lock;
    /// null handlers are ignored.
    /// </summary>
    public event Action<double>? AudioLevelUpdated
    {
        add
        {
            if (value == null)
                return;
            lock (_audioLevelSubscriberLock)
            {
                if (_audioLevelSubscriberRegistrationClosed)
                {
                    DiagnosticsLogger.Warn("SceneGraphCaptureEngine", "AudioLevelUpdated subscription ignored after dispatcher shutdown.");
                    return;
                }
                _audioLevelSubscriberDelegate += value;
                RebuildAudioLevelSubscriberSnapshotLocked();
            }
        }
        remove
        {
            if (value == null)
                return;
            lock (_audioLevelSubscriberLock)
            {
                _audioLevelSubscriberDelegate -= value;
                RebuildAudioLevelSubscriberSnapshotLocked();
            }
        }
    }

    public event Action<int, Exception>? RecordingError;
    public event Action<int, Exception>? StreamingError;
}
