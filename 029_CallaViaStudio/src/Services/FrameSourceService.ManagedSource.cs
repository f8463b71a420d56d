/*
 * Supplies small lease and request types for FrameSourceService, plus the async-start admission
 * and retirement bookkeeping of ManagedSource. Each source start claims a numbered generation
 * under _asyncGate. The Decide… and TryBegin… methods choose whether to claim, report an already
 * published source, queue a retry or refuse. Workers re-check their generation before running or
 * committing, and every claim ends in exactly one Complete… call, which decrements the in-flight
 * count and wakes WaitForRetirementAsync. Cancellable starts keep one StartCancellation per
 * generation, and binding a newer generation cancels the previous one.
 */
using System.Collections.Concurrent;
using Avalonia.Threading;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Effects;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Effects.Maxine;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.ScreenCapture;
using CallaVia.Studio.Ndi;
using CallaVia.Studio.WebRtc;
using CallaVia.Studio.Browser;
using CallaVia.Studio.Services.Alice;
using CallaVia.Studio.Services.CameraSources;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services;

public sealed partial class FrameSourceService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
    internal sealed partial class HeadlessCaptureSource
        : IScreenCaptureSource,
          ICaptureRouteTelemetrySource,
          IDmaBufFrameSourceProvider,
          IIosurfaceFrameSourceProvider,
          ICapturedWindowInputTargetSource,
          ICapturedWindowInputTargetSelector,
          ICapturedWindowInputSink,
          ICapturedWindowPointerInputSink,
          IDisposable
    {
        private sealed partial class CaptureRetirementScope
        {
            internal CaptureRetirementScope? Parent { get; }
        }

        /// <summary>
        /// Disposing calls ExitInputCall on the owner. A null owner, including one from
        /// default(InputCallLease), makes Dispose do nothing.
        /// </summary>
        private readonly struct InputCallLease(HeadlessCaptureSource? owner) : IDisposable
        {
            public void Dispose()
            {
                owner?.ExitInputCall();
            }
        }
    }

    private sealed class CalibrationCameraPreviewLease : IDisposable
    {
        private CameraSourceActivityLease? _showingLease;
        private Action? _releaseSource;

        public CalibrationCameraPreviewLease(CameraSourceActivityLease showingLease, Action releaseSource)
        {
            _showingLease = showingLease ?? throw new ArgumentNullException(nameof(showingLease));
            _releaseSource = releaseSource ?? throw new ArgumentNullException(nameof(releaseSource));
        }

        public void Dispose()
        {
            // Exchanging each field with null lets only the first of repeated or concurrent
            // Dispose calls receive the lease and the callback, so each is released once.
            var lease = Interlocked.Exchange(ref _showingLease, null);
            var release = Interlocked.Exchange(ref _releaseSource, null);
            // The showing lease is disposed first, and the finally block still invokes the release
            // callback if that disposal throws.
            try { lease?.Dispose(); }
            finally { release?.Invoke(); }
        }
    }

    private sealed record NdiBindingRequest(string SourceName, NdiReceiverConfig Config);

    private sealed record WebRtcSessionClosure(WebRtcSourceProperties Properties, string SessionId);

    private sealed record BrowserStartRequest(string Url, int Width, int Height, int FrameRate, bool UseIsolatedSession);

    private sealed partial class ManagedSource
    {
        public ManagedSource(IDisposable disposable, SourceType type)
        {
            Disposable = disposable;
            Type = type;
        }

        /// <summary>
        /// A non-null Disposable or Provider counts as "published" for the Decide… methods, which
        /// then refuse to claim a new start.
        /// </summary>
        public IDisposable? Disposable;

        public bool BrowserUseIsolatedSession { get; init; }
        public readonly SourceType Type;
        public CaptureRouteSnapshot CaptureRoute;

        public int CaptureRouteGeneration;
        public int CaptureFailedStartGeneration;
        public long NativeCaptureRouteTransition;
        public nint PendingWindowHandle;
        public IMediaSource? Provider;
        public Action? OnUnsubscribe;
        public (IElementProperties Properties, Action Handler)? ChangedHandler;
        public (SceneElement Element, Action<SceneElement, string?> Handler)? ElementChangedHandler;
        public (BrowserProperties Properties, Action<BrowserNavAction> Handler)? BrowserNavigationHandler;
        public (WebRtcSourceProperties Properties, System.ComponentModel.PropertyChangedEventHandler Handler)? WebRtcRuntimeHandler;
        /// <summary>
        /// Setting this closes start admission, because CanAdmitAsyncStartUnderLock checks it.
        /// </summary>
        public volatile bool Cancelled;
        /// <summary>
        /// Guards every counter, set and dictionary below, as well as the admission checks on
        /// Provider and Disposable.
        /// </summary>
        private readonly Lock _asyncGate = new();
        private readonly HashSet<Task> _ownedAsyncTasks = [];
        /// <summary>
        /// Any task in this set that has not completed successfully closes admission. A faulted or
        /// cancelled task never becomes successful, so it keeps admission closed for good.
        /// </summary>
        private readonly HashSet<Task> _constructionCleanups = [];
        private readonly List<Exception> _ownedTaskFailures = [];
        private readonly List<IDisposable> _retainedTeardowns = [];
        private readonly List<IDisposable> _terminalTransferEscrow = [];

        /// <summary>
        /// Keyed by reference identity, so teardown objects that override Equals still get separate
        /// entries. Any entry closes admission, and retirement rethrows the stored exceptions.
        /// </summary>
        private readonly Dictionary<IDisposable, Exception> _permanentTeardownFailures =
            new(ReferenceEqualityComparer.Instance);
        private Task _serializedLifecycleTail = Task.CompletedTask;
        /// <summary>
        /// One-shot signal that a waiter creates lazily and NotifyOwnedTasksChanged completes and
        /// clears. Each wait round therefore gets a fresh signal.
        /// </summary>
        private TaskCompletionSource? _ownedTasksChanged;
        /// <summary>
        /// Counts every claim not yet completed, including superseded and invalidated ones, so
        /// retirement waits for orphaned workers too.
        /// </summary>
        private int _asyncStartsInFlight;
        /// <summary>
        /// Holds 1 while the newest generation's worker is still running, and 0 otherwise.
        /// </summary>
        private int _currentAsyncStartInFlight;

        // Distinct cancel source per in-flight start generation.
        private readonly Dictionary<int, StartCancellation> _startCancellations = [];
        /// <summary>
        /// Generations are pre-incremented from 0, so 0 here means that no cancellable start is
        /// bound.
        /// </summary>
        private int _cancellableAsyncStartGeneration;
        private int _asyncStartGeneration;
        private int _exclusiveAsyncStart;
        private int _exclusiveAsyncStartGeneration;
        /// <summary>
        /// Set to 1 when a Decide… call finds a start already running.
        /// CompleteFailedAsyncStartAndRetainRetry reads it to tell the failing worker to retry.
        /// </summary>
        private int _retryAfterCurrentStart;
        private bool _terminalTeardown;

        public long DetectedResourceVersion;

        public string NativeModelPath = string.Empty;

        public bool NativeModelPending;

        public string? NativeModelError;

        public string? NativeModelTextureError;

        /// <summary>
        /// Claims a non-exclusive generation without checking admission, so the count goes up
        /// regardless. Each call must be matched by one CompleteAsyncStart or
        /// CompleteCancellableAsyncStart.
        /// </summary>
        public int BeginAsyncStart()
        {
            using (_asyncGate.EnterScope())
                return ClaimAsyncStartUnderLock(exclusive: false);
        }

        public (int Generation, CancellationToken Cancellation) BeginCancellableAsyncStart()
        {
            int generation = BeginAsyncStart();
            return (generation, BindAsyncStartCancellation(generation));
        }

        /// <summary>
        /// Releases the cancellation before completing, so the entry is removed before the
        /// in-flight count drops.
        /// </summary>
        public void CompleteCancellableAsyncStart(int generation)
        {
            ReleaseAsyncStartCancellation(generation);
            CompleteAsyncStart(generation);
        }

        /// <summary>
        /// Registers cancellation for exactly one still-current generation.
        /// </summary>
        public CancellationToken BindAsyncStartCancellation(int generation)
        {
            StartCancellation? previous = null;
            CancellationToken token;
            using (_asyncGate.EnterScope())
            {
                // A closed or superseded generation gets an already-cancelled token and no entry.
                // Its later ReleaseAsyncStartCancellation then finds nothing and returns.
                if (!CanAdmitAsyncStartUnderLock() || _asyncStartGeneration != generation)
                    return new CancellationToken(canceled: true);

                // The previous entry's in-flight cancel count is raised under the gate, so its
                // Release cannot dispose the source before CancelStart below runs. Example:
                // binding 3, then 4, gives entry 3 a count of 1, adds entry 4, and cancels 3.
                _startCancellations.TryGetValue(_cancellableAsyncStartGeneration, out previous);
                if (previous != null)
                    ++previous.CancellationsInFlight;
                var cancellation = new StartCancellation();
                // Dictionary.Add throws if the same generation is bound twice.
                _startCancellations.Add(generation, cancellation);
                _cancellableAsyncStartGeneration = generation;
                token = cancellation.Source.Token;
            }

            // Cancelling runs registered callbacks synchronously, so doing it after leaving the
            // gate keeps those callbacks from running while the gate is held.
            if (previous != null)
                CancelStart(previous);
            return token;
        }

        /// <summary>
        /// Marks the worker done and disposes the source only when no cancel is in progress.
        /// Otherwise the last CancelStart disposes it. The current marker is cleared only if it
        /// still names this generation.
        /// </summary>
        public void ReleaseAsyncStartCancellation(int generation)
        {
            bool dispose;
            StartCancellation? cancellation;
            using (_asyncGate.EnterScope())
            {
                if (!_startCancellations.Remove(generation, out cancellation))
                    return;
                cancellation.WorkerCompleted = true;
                dispose = cancellation.CancellationsInFlight == 0;
                if (_cancellableAsyncStartGeneration == generation)
                    _cancellableAsyncStartGeneration = 0;
            }

            if (dispose)
                cancellation.Source.Dispose();
        }

        /// <summary>
        /// Cancels the bound start without claiming a new one. Zeroing the marker makes repeat
        /// calls no-ops until another generation binds.
        /// </summary>
        public void CancelCancellableAsyncStart()
        {
            StartCancellation cancellation;
            using (_asyncGate.EnterScope())
            {
                if (!_startCancellations.TryGetValue(_cancellableAsyncStartGeneration, out cancellation!))
                    return;
                ++cancellation.CancellationsInFlight;
                _cancellableAsyncStartGeneration = 0;
            }

            CancelStart(cancellation);
        }

        /// <summary>
        /// An AggregateException from cancellation callbacks is logged rather than rethrown.
        /// Whichever of CancelStart and Release finishes last disposes the source.
        /// </summary>
        private void CancelStart(StartCancellation cancellation)
        {
            bool dispose;
            try
            {
                cancellation.Source.Cancel();
            }
            catch (AggregateException ex)
            {
                DiagnosticsLogger.Error(nameof(ManagedSource),
                    $"Source-start cancellation callback failed; ownership and worker drain remain active: {ex}");
            }
            finally
            {
                using (_asyncGate.EnterScope())
                {
                    --cancellation.CancellationsInFlight;
                    dispose = cancellation.WorkerCompleted && cancellation.CancellationsInFlight == 0;
                }
                if (dispose)
                    cancellation.Source.Dispose();
            }
        }

        /// <summary>
        /// Checks in this order: closed admission, then published source, then busy, then claim.
        /// Busy also covers an exclusive start that was superseded but not yet completed, because
        /// its flag clears only when its own generation completes. The reported source is
        /// Disposable, which is null if only Provider is set.
        /// </summary>
        public AsyncStartAdmission DecideExclusiveAsyncStart(out IDisposable? publishedSource,
            out int generation)
        {
            using (_asyncGate.EnterScope())
            {
                publishedSource = null;
                if (!CanAdmitAsyncStartUnderLock())
                {
                    _retryAfterCurrentStart = 0;
                    generation = 0;
                    return AsyncStartAdmission.Terminal;
                }
                if (Provider != null || Disposable != null)
                {
                    _retryAfterCurrentStart = 0;
                    publishedSource = Disposable;
                    generation = 0;
                    return AsyncStartAdmission.Published;
                }
                if (_exclusiveAsyncStart != 0 || _currentAsyncStartInFlight != 0)
                {
                    _retryAfterCurrentStart = 1;
                    generation = 0;
                    return AsyncStartAdmission.RetryQueued;
                }

                _retryAfterCurrentStart = 0;
                generation = ClaimAsyncStartUnderLock(exclusive: true);
                return AsyncStartAdmission.StartClaimed;
            }
        }

        /// <summary>
        /// Claims a new generation whatever the publish or in-flight state, and leaves the retry
        /// flag alone. An older worker then fails its generation checks.
        /// </summary>
        public bool TryBeginSupersedingAsyncStart(out int generation)
        {
            using (_asyncGate.EnterScope())
            {
                if (!CanAdmitAsyncStartUnderLock())
                {
                    generation = 0;
                    return false;
                }

                generation = ClaimAsyncStartUnderLock(exclusive: false);
                return true;
            }
        }

        /// <summary>
        /// Like DecideExclusiveAsyncStart, except it waits only for the current start and ignores
        /// an unfinished exclusive one.
        /// </summary>
        public AsyncStartAdmission DecidePublishedOrBeginAsyncStart(out IDisposable? publishedSource,
            out int generation)
        {
            using (_asyncGate.EnterScope())
            {
                publishedSource = null;
                if (!CanAdmitAsyncStartUnderLock())
                {
                    _retryAfterCurrentStart = 0;
                    generation = 0;
                    return AsyncStartAdmission.Terminal;
                }
                if (Provider != null || Disposable != null)
                {
                    _retryAfterCurrentStart = 0;
                    publishedSource = Disposable;
                    generation = 0;
                    return AsyncStartAdmission.Published;
                }
                if (_currentAsyncStartInFlight != 0)
                {
                    _retryAfterCurrentStart = 1;
                    generation = 0;
                    return AsyncStartAdmission.RetryQueued;
                }

                _retryAfterCurrentStart = 0;
                generation = ClaimAsyncStartUnderLock(exclusive: false);
                return AsyncStartAdmission.StartClaimed;
            }
        }

        /// <summary>
        /// Lets a failed worker replace itself. If failedGeneration is still the newest, a new
        /// generation is claimed even while its flag is set. Example: failed 5 while 5 is current
        /// claims 6. Failed 5 while 6 runs queues a retry.
        /// </summary>
        public AsyncStartAdmission DecideScreenRetryAfterFailure(int failedGeneration,
            out IDisposable? publishedSource, out int generation)
        {
            using (_asyncGate.EnterScope())
            {
                publishedSource = null;
                if (!CanAdmitAsyncStartUnderLock())
                {
                    _retryAfterCurrentStart = 0;
                    generation = 0;
                    return AsyncStartAdmission.Terminal;
                }
                if (Provider != null || Disposable != null)
                {
                    _retryAfterCurrentStart = 0;
                    publishedSource = Disposable;
                    generation = 0;
                    return AsyncStartAdmission.Published;
                }
                if (_asyncStartGeneration != failedGeneration && _currentAsyncStartInFlight != 0)
                {
                    _retryAfterCurrentStart = 1;
                    generation = 0;
                    return AsyncStartAdmission.RetryQueued;
                }

                _retryAfterCurrentStart = 0;
                generation = ClaimAsyncStartUnderLock(exclusive: false);
                return AsyncStartAdmission.StartClaimed;
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, requireUnpublished adds the condition that
        /// neither Provider nor Disposable is set.
        /// </summary>
        public bool CanRunClaimedAsyncStart(int generation, bool requireUnpublished)
        {
            using (_asyncGate.EnterScope())
                return CanAdmitAsyncStartUnderLock()
                    && _asyncStartGeneration == generation
                    && _currentAsyncStartInFlight != 0
                    && (!requireUnpublished || Provider == null && Disposable == null);
        }

        /// <summary>
        /// Ignores the in-flight flag, so this stays true after the start completes, until another
        /// claim or invalidation.
        /// </summary>
        public bool IsCurrentAsyncStart(int generation)
        {
            using (_asyncGate.EnterScope())
                return CanAdmitAsyncStartUnderLock() && _asyncStartGeneration == generation;
        }

        /// <summary>
        /// The commit callback runs through RunOwnedCallback while the gate is held, so no claim or
        /// invalidation can interleave. The result also requires that admission is still open and
        /// the generation unchanged after the callback.
        /// </summary>
        public bool TryCommitAsyncStart(int generation, Func<bool> commit)
        {
            ArgumentNullException.ThrowIfNull(commit);
            using (_asyncGate.EnterScope())
            {
                if (!CanAdmitAsyncStartUnderLock() || _asyncStartGeneration != generation
                    || _currentAsyncStartInFlight == 0)
                    return false;

                bool committed = false;
                RunOwnedCallback(() => committed = commit());
                return committed && CanAdmitAsyncStartUnderLock() && _asyncStartGeneration == generation;
            }
        }

        /// <summary>
        /// Invalidates publication to an in-flight source start without admitting a
        /// new one.
        /// </summary>
        public void InvalidateAsyncStartGeneration()
        {
            using (_asyncGate.EnterScope())
            {
                ++_asyncStartGeneration;
                _currentAsyncStartInFlight = 0;
            }
        }

        /// <summary>
        /// More completions than claims throws InvalidOperationException.
        /// </summary>
        public void CompleteAsyncStart(int generation)
        {
            using (_asyncGate.EnterScope())
                CompleteAsyncStartUnderLock(generation);
        }

        /// <summary>
        /// Returns true only for the newest generation with admission open and both Provider and
        /// Disposable set. Superseded generations leave the retry flag untouched.
        /// </summary>
        public bool CompleteSuccessfulAsyncStart(int generation)
        {
            using (_asyncGate.EnterScope())
            {
                bool current = _asyncStartGeneration == generation;
                CompleteAsyncStartUnderLock(generation);
                if (!current)
                    return false;

                _retryAfterCurrentStart = 0;
                return CanAdmitAsyncStartUnderLock()
                    && Provider is not null && Disposable is not null;
            }
        }

        /// <summary>
        /// Returns true when the caller should retry: it is the newest generation, a retry was
        /// queued, and admission is open. The flag is not cleared on true, and the next Decide…
        /// call resets it.
        /// </summary>
        public bool CompleteFailedAsyncStartAndRetainRetry(int generation)
        {
            using (_asyncGate.EnterScope())
            {
                bool current = _asyncStartGeneration == generation;
                CompleteAsyncStartUnderLock(generation);
                if (!current || _retryAfterCurrentStart == 0)
                    return false;
                if (!CanAdmitAsyncStartUnderLock())
                {
                    _retryAfterCurrentStart = 0;
                    return false;
                }

                return true;
            }
        }

        private bool CanAdmitAsyncStartUnderLock() =>
            !Cancelled && !_terminalTeardown && _permanentTeardownFailures.Count == 0
                && _constructionCleanups.All(task => task.IsCompletedSuccessfully);

        /// <summary>
        /// Example: generation 4 with two starts in flight becomes generation 5 with three. Pruning
        /// removes only cleanups that completed successfully.
        /// </summary>
        private int ClaimAsyncStartUnderLock(bool exclusive)
        {
            ++_asyncStartsInFlight;
            _constructionCleanups.RemoveWhere(task => task.IsCompletedSuccessfully);
            int generation = ++_asyncStartGeneration;
            _currentAsyncStartInFlight = 1;
            if (exclusive)
            {
                _exclusiveAsyncStart = 1;
                _exclusiveAsyncStartGeneration = generation;
            }

            return generation;
        }

        /// <summary>
        /// Clears the exclusive flag only for the exclusive generation, and the current flag only
        /// when this is still the newest generation.
        /// </summary>
        private void CompleteAsyncStartUnderLock(int generation)
        {
            if (_exclusiveAsyncStartGeneration == generation)
            {
                _exclusiveAsyncStartGeneration = 0;
                _exclusiveAsyncStart = 0;
            }
            if (_asyncStartGeneration == generation)
                _currentAsyncStartInFlight = 0;
            int remaining = --_asyncStartsInFlight;
            if (remaining < 0)
                throw new InvalidOperationException("Async source start completed without matching ownership.");
            NotifyOwnedTasksChanged();
        }

        /// <summary>
        /// Clearing the field before completing it forces later waiters to create a new signal and
        /// re-check state.
        /// </summary>
        private void NotifyOwnedTasksChanged()
        {
            var changed = _ownedTasksChanged;
            _ownedTasksChanged = null;
            changed?.TrySetResult();
        }

        /// <summary>
        /// Allowed only after terminal teardown has closed admission. Loops until no starts or
        /// owned tasks remain, then throws an AggregateException of recorded task and teardown
        /// failures, if any.
        /// </summary>
        internal async Task WaitForRetirementAsync()
        {
            for (;;)
            {
                Task wait;
                using (_asyncGate.EnterScope())
                {
                    if (!_terminalTeardown)
                        throw new InvalidOperationException(
                            "Source retirement requires closed start admission.");
                    if (_asyncStartsInFlight == 0 && _ownedAsyncTasks.Count == 0)
                    {
                        var exceptions = _ownedTaskFailures.Concat(_permanentTeardownFailures.Values).ToArray();
                        if (exceptions.Length != 0)
                            throw new AggregateException("Source retirement failed.", exceptions);
                        break;
                    }

                    // Created under the gate, so a completion after this check finds and completes
                    // it. RunContinuationsAsynchronously keeps the waiter's continuation from
                    // running inline while the notifier holds the gate.
                    wait = (_ownedTasksChanged ??= new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously)).Task;
                }

                await wait.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Queues the action on the default scheduler with no cancellation and DenyChildAttach.
        /// TrackOwnedTask registers the task, and WaitForRetirementAsync waits while owned tasks
        /// remain.
        /// </summary>
        public void RunOwnedAsync(Action action)
        {
            ArgumentNullException.ThrowIfNull(action);
            var task = Task.Factory.StartNew(
                () => RunOwnedCallback(action),
                CancellationToken.None,
                TaskCreationOptions.DenyChildAttach,
                TaskScheduler.Default);
            TrackOwnedTask(task);
        }
    }
}
