/*
 * Keeps native owners whose disposal failed from being lost or disposed twice, and tracks the
 * asynchronous lifecycle work a managed source starts. A process-wide quarantine holds failed
 * owners by identity. It retries ordinary failures on a backoff and keeps terminal ones without
 * ever disposing them again, running each disposal through the owning source's callback context
 * when one is bound. ManagedSource routes UI posts, serialized lifecycle steps and async actions
 * through RunOwnedCallback, and records their tasks and failures under its async gate. Once
 * terminal teardown begins, it moves its retained teardowns into the quarantine. CaptureTeardown
 * and the headless browser wrapper apply the same rules to a published capture and to browser
 * frame hookups.
 */
using System.Runtime.InteropServices;
using Avalonia.Threading;
using CallaVia.Studio.Browser;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.MediaPlayer;
using CallaVia.Studio.Audio;
using CallaVia.Studio.ScreenCapture;
using CallaVia.Studio.Ndi;
using CallaVia.Studio.WebRtc;
using CallaVia.Studio.Engine.Windows;
using CallaVia.Studio.Camera.FFmpeg;
using CallaVia.Studio.MediaPlayer.FFmpeg;
using CallaVia.Studio.Mcp;

namespace CallaVia.Studio.Services;

public sealed partial class FrameSourceService : IDisposable, IAsyncDisposable,
    IActiveDocumentConsumer
{
    /// <summary>
    /// Signals a terminal teardown failure: the owner is retained and is never
    /// disposed again.
    /// </summary>
    internal sealed class TerminalTeardownException(
        string message, Exception innerException)
        : InvalidOperationException(message, innerException);

    /// <summary>
    /// Construction failure that carries the retirement task of its cleanup.
    /// </summary>
    internal sealed class SourceConstructionCleanupException : AggregateException
    {
        /// <summary>
        /// The construction failure comes first and the cleanup failure second among the inner
        /// exceptions, so IsTerminalFailure finds a terminal cleanup failure by walking the
        /// aggregate.
        /// </summary>
        internal SourceConstructionCleanupException(
            Exception constructionFailure, Exception cleanupFailure, Task retirement)
            : base("Source construction and its cleanup failed.", constructionFailure, cleanupFailure)
            => Retirement = retirement;

        /// <summary>
        /// Lets a caller keep observing the cleanup after this exception is caught, for example by
        /// passing it to TrackConstructionCleanup.
        /// </summary>
        internal Task Retirement { get; }
    }

    /// <summary>
    /// Retains owners whose native teardown failed. Retryable owners are released
    /// in the background; terminal owners are never disposed again.
    /// </summary>
    internal static class TerminalTeardownQuarantine
    {
        /// <summary>
        /// Guards Retained only; each retained owner's own state has its own gate.
        /// </summary>
        private static readonly Lock Gate = new();
        /// <summary>
        /// Keyed by reference identity, so an owner that overrides Equals or GetHashCode cannot
        /// collide with another owner's entry. Entries leave only after a confirmed release, so
        /// terminal owners stay here and stay referenced.
        /// </summary>
        private static readonly Dictionary<IDisposable, RetainedOwner> Retained =
            new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Released means the owner's Dispose returned cleanly. Retry means the attempt failed or
        /// another attempt was already running. Terminal means the owner must never be disposed
        /// again.
        /// </summary>
        internal enum TeardownAttempt { Released, Retry, Terminal }

        internal sealed class RetainedOwner
        {
            /// <summary>
            /// Serializes state checks against MarkTerminal; it is never held while the native
            /// Dispose runs.
            /// </summary>
            private readonly Lock _completionGate = new();
            /// <summary>
            /// Continuations run asynchronously, so whoever completes this task does not run
            /// awaiting code while holding _completionGate.
            /// </summary>
            private readonly TaskCompletionSource _completion = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// The source callback wrapper used to run Dispose; it is set once, either at
            /// construction or by BindExecution.
            /// </summary>
            private Action<Action>? _runOwned;
            /// <summary>
            /// The first terminal failure wins; once set, the owner is never disposed again.
            /// </summary>
            private Exception? _terminalFailure;
            /// <summary>
            /// An int so IsReleased can read it with Volatile.Read without taking the gate; it
            /// becomes 1 after a confirmed release.
            /// </summary>
            private int _released;
            /// <summary>
            /// Makes a concurrent TryRelease return Retry instead of disposing the owner twice at
            /// once.
            /// </summary>
            private bool _releaseInProgress;

            internal IDisposable Owner { get; }
            /// <summary>
            /// Read without the gate, so a caller such as the retry loop may see a slightly stale
            /// value.
            /// </summary>
            internal bool IsTerminal =>
                Volatile.Read(ref _terminalFailure) is not null;
            /// <summary>
            /// Both conditions are checked so a released flag never reports true alongside a
            /// terminal failure.
            /// </summary>
            internal bool IsReleased =>
                Volatile.Read(ref _released) != 0 && !IsTerminal;
            /// <summary>
            /// Succeeds on release and fails with the terminal failure otherwise; sources track it
            /// as an owned task.
            /// </summary>
            internal Task Completion => _completion.Task;

            internal RetainedOwner(
                IDisposable owner, Exception? terminalFailure = null,
                Action<Action>? runOwned = null)
            {
                Owner = owner;
                // When no wrapper is passed, the ambient owned execution at construction time
                // supplies its source's RunOwnedCallback, so a later release runs in that source's
                // context.
                ManagedSource? source = FrameSourceService.s_ownedSourceExecution.Value?.Source;
                _runOwned = runOwned ?? (source is not null
                    ? new Action<Action>(source.RunOwnedCallback) : null);
                _terminalFailure = terminalFailure;
                // A terminal owner's completion fails immediately, so trackers see the failure
                // without waiting for any retry.
                if (terminalFailure is not null)
                    _completion.TrySetException(terminalFailure);
            }

            internal void BindExecution(Action<Action> runOwned)
            {
                // Binds only when no wrapper is set yet; the returned value is the wrapper already
                // in place.
                Action<Action>? existing = Interlocked.CompareExchange(
                    ref _runOwned, runOwned, null);
                // Delegates to the same method on the same source compare equal, so rebinding with
                // that source's RunOwnedCallback is accepted, while a different source throws.
                if (existing is not null && !existing.Equals(runOwned))
                {
                    throw new InvalidOperationException(
                        "A retained native owner cannot belong to two managed sources.");
                }
            }

            internal void MarkTerminal(Exception failure)
            {
                using (_completionGate.EnterScope())
                {
                    // Once a release is confirmed the completion has already succeeded and cannot
                    // carry a failure, so marking it terminal is refused.
                    if (_released != 0)
                    {
                        throw new InvalidOperationException(
                            "Confirmed source release cannot be marked as unknown cleanup.",
                            failure);
                    }
                    // Keeps the first failure; the TrySetException below does nothing if the
                    // completion already ended.
                    _terminalFailure ??= failure;
                    _completion.TrySetException(_terminalFailure);
                }
            }

            internal TeardownAttempt TryRelease(out Exception? failure)
            {
                // Set only after Owner.Dispose returns, to tell a native failure apart from one
                // raised after disposal already happened.
                bool nativeReturned = false;
                using (_completionGate.EnterScope())
                {
                    // This first locked phase decides whether to try at all: terminal and released
                    // are final answers, and an attempt already running yields Retry.
                    failure = _terminalFailure;
                    if (failure is not null) return TeardownAttempt.Terminal;
                    if (_released != 0) return TeardownAttempt.Released;
                    if (_releaseInProgress) return TeardownAttempt.Retry;
                    // Claims the attempt; the finally block clears the flag whatever the outcome.
                    _releaseInProgress = true;
                }
                try
                {
                    // Dispose runs outside the gate so a slow or reentrant native call cannot
                    // block MarkTerminal or other callers on _completionGate.
                    Action<Action>? runOwned = Volatile.Read(ref _runOwned);
                    // Without a bound source the owner is disposed on the current thread;
                    // otherwise it is disposed inside that source's owned callback.
                    if (runOwned is null) Dispose();
                    else runOwned(Dispose);
                    void Dispose()
                    {
                        Owner.Dispose();
                        nativeReturned = true;
                    }
                    // Second locked phase: a MarkTerminal that landed while Dispose ran overrides
                    // the clean return, so the completion, which has already failed, is not set to
                    // success.
                    using (_completionGate.EnterScope())
                    {
                        failure = _terminalFailure;
                        if (failure is not null)
                            return TeardownAttempt.Terminal;
                        // Published before the completion so anyone woken by it sees IsReleased as
                        // true.
                        Volatile.Write(ref _released, 1);
                        _completion.TrySetResult();
                        return TeardownAttempt.Released;
                    }
                }
                catch (Exception releaseFailure)
                {
                    failure = releaseFailure;
                    // The owner has already been disposed, so retrying would dispose it twice; the
                    // failure is made terminal instead.
                    if (nativeReturned)
                    {
                        MarkTerminal(releaseFailure);
                        return TeardownAttempt.Terminal;
                    }
                    // A failure raised before Dispose returned is retried unless a
                    // TerminalTeardownException appears anywhere in its chain.
                    if (!IsTerminalFailure(releaseFailure)) return TeardownAttempt.Retry;
                    MarkTerminal(releaseFailure);
                    return TeardownAttempt.Terminal;
                }
                finally
                {
                    // Runs after every return above, including those inside the try.
                    using (_completionGate.EnterScope()) _releaseInProgress = false;
                }
            }
        }

        /// <summary>
        /// Returns the single record for an owner, creating it the first time the owner is seen. A
        /// failure that IsTerminalFailure accepts makes the record terminal at once; any other
        /// failure, or none, puts the owner on the background retry loop.
        /// </summary>
        public static RetainedOwner Retain(
            IDisposable disposable, Exception? failure = null,
            Action<Action>? runOwned = null)
        {
            ArgumentNullException.ThrowIfNull(disposable);
            // Non-terminal failures are dropped here; they only mean that retrying is allowed.
            Exception? terminalFailure = IsTerminalFailure(failure) ? failure : null;
            RetainedOwner retained;
            using (Gate.EnterScope())
            {
                // A repeat call never starts a second retry loop; it can only bind a source or
                // escalate the existing record to terminal.
                if (Retained.TryGetValue(disposable, out RetainedOwner? existing))
                {
                    if (runOwned is not null) existing.BindExecution(runOwned);
                    if (terminalFailure is not null) existing.MarkTerminal(terminalFailure);
                    return existing;
                }
                // Created and added under Gate so two racing calls for one owner share a record.
                retained = new RetainedOwner(disposable, terminalFailure, runOwned);
                Retained.Add(disposable, retained);
            }
            try
            {
                // Logging and starting the loop happen outside Gate, because the loop itself takes
                // Gate when it removes a released owner.
                DiagnosticsLogger.Error("TerminalTeardownQuarantine",
                    $"Terminal teardown owner quarantined: " +
                    $"type={disposable.GetType().FullName}, retry={terminalFailure is null}");
                // The loop is not awaited; its outcome reaches callers only through the record's
                // Completion.
                if (terminalFailure is null) _ = RetryUntilReleasedAsync(retained);
            }
            catch (Exception taskFailure)
            {
                // If logging throws, no loop was started and the owner would wait with no retry,
                // so it is made terminal and its completion fails.
                retained.MarkTerminal(taskFailure);
            }
            return retained;
        }

        /// <summary>
        /// Recognizes a TerminalTeardownException anywhere in a failure tree. Example: an
        /// InvalidOperationException whose InnerException is an AggregateException holding one
        /// TerminalTeardownException returns true, first through the inner chain and then through
        /// the aggregate's members. Null returns false.
        /// </summary>
        internal static bool IsTerminalFailure(Exception? failure)
        {
            if (failure is TerminalTeardownException) return true;
            // An aggregate is judged only by its InnerExceptions, each checked recursively.
            if (failure is AggregateException aggregate)
            {
                foreach (Exception innerFailure in aggregate.InnerExceptions)
                    if (IsTerminalFailure(innerFailure)) return true;
                return false;
            }
            // Other exceptions follow their InnerException chain until it ends.
            return failure?.InnerException is { } inner && IsTerminalFailure(inner);
        }

        private static async Task RetryUntilReleasedAsync(RetainedOwner retained)
        {
            try
            {
                int attempt = 0;
                // Rechecked before each wait, so a MarkTerminal from elsewhere ends the loop.
                while (!retained.IsTerminal)
                {
                    // The delay is 100 ms shifted left by the attempt count, with the count capped
                    // at 4. Attempts 0 to 4 wait 100, 200, 400, 800 and 1600 ms, and every later
                    // attempt waits 1600 ms.
                    await Task.Delay(Math.Min(100 << Math.Min(attempt, 4), 2000))
                        .ConfigureAwait(false);
                    TeardownAttempt result = retained.TryRelease(out Exception? failure);
                    if (result == TeardownAttempt.Released)
                    {
                        // A record made terminal between the release and this check is left in the
                        // dictionary.
                        using (Gate.EnterScope())
                            if (!retained.IsTerminal) Retained.Remove(retained.Owner);
                        return;
                    }
                    attempt++;
                    DiagnosticsLogger.Error("TerminalTeardownQuarantine",
                        $"Terminal teardown retry failed and owner remains quarantined: " +
                        $"type={retained.Owner.GetType().FullName}, attempt={attempt}, " +
                        $"retry={result == TeardownAttempt.Retry}, exception={failure}");
                    // Terminal ends the loop; Retry, including a concurrent attempt in progress,
                    // goes round again with a longer delay.
                    if (result == TeardownAttempt.Terminal) return;
                }
            }
            catch (Exception taskFailure)
            {
                // An unexpected failure in the loop makes the owner terminal, so its Completion
                // does not stay pending.
                retained.MarkTerminal(taskFailure);
            }
        }
    }

    private sealed partial class ManagedSource
    {
        private sealed class StartCancellation
        {
            public readonly CancellationTokenSource Source = new();
            public int CancellationsInFlight;
            public bool WorkerCompleted;
        }

        /// <summary>
        /// Posts the action to the UI thread, or through <paramref name="post"/>,
        /// as an owned callback whose completion is tracked as an owned task.
        /// </summary>
        public void PostOwnedUiCallback(Action action,
            IDisposable? pendingOwner, Action<Action>? post = null)
        {
            ArgumentNullException.ThrowIfNull(action);
            // The pending owner, or this source when none is given, becomes the completion task's
            // AsyncState.
            var completion = new TaskCompletionSource((object?)pendingOwner ?? this,
                TaskCreationOptions.RunContinuationsAsynchronously);
            Exception? registrationFailure = null;
            // The completion is tracked before posting, so it counts as owned work even while the
            // callback waits on the dispatcher.
            try { TrackOwnedTask(completion.Task); }
            catch (Exception failure) { registrationFailure = failure; }
            try
            {
                // Runs an empty owned callback before posting; its failure, like a tracking
                // failure, is carried into the posted callback rather than thrown here.
                RunOwnedCallback(delegate { });
            }
            catch (Exception failure)
            {
                registrationFailure = registrationFailure is null
                    ? failure : new AggregateException(registrationFailure, failure);
            }
            try
            {
                Action p = delegate
                {
                    // A registration failure fails the completion even if the action succeeds, so
                    // it surfaces through the tracked task.
                    Exception? fatal = registrationFailure;
                    try { RunOwnedCallback(action); }
                    catch (Exception failure)
                    {
                        // The action's failure comes first in the aggregate and the registration
                        // failure second.
                        fatal = fatal is not null
                            ? new AggregateException(failure, fatal) : failure;
                    }
                    if (fatal is null) completion.TrySetResult();
                    else completion.TrySetException(fatal);
                };
                // Without a custom poster the callback goes to the Avalonia UI thread.
                if (post is null) Dispatcher.UIThread.Post(p);
                else post(p);
            }
            catch (Exception failure)
            {
                // A post failure is owner-fatal.
                lock (_asyncGate)
                {
                    // A failed post means the callback will not run, so the source enters terminal
                    // teardown and records the post and registration failures before rethrowing.
                    _terminalTeardown = true;
                    _ownedTaskFailures.Add(failure);
                    if (registrationFailure is not null)
                        _ownedTaskFailures.Add(registrationFailure);
                    NotifyOwnedTasksChanged();
                }
                throw;
            }
        }

        /// <summary>
        /// Tracks the retirement task of a failed construction's cleanup as an
        /// owned task.
        /// </summary>
        public void TrackConstructionCleanup(Task retirement)
        {
            using (_asyncGate.EnterScope())
            {
                // Kept in _constructionCleanups apart from general owned tasks; TrackOwnedTask
                // then observes it like any other.
                _constructionCleanups.Add(retirement);
            }
            TrackOwnedTask(retirement);
        }

        /// <summary>
        /// Queues lifecycle work behind earlier serialized lifecycle work. Its task
        /// is retained as an owned task.
        /// </summary>
        public void QueueSerializedLifecycle(Action action)
        {
            ArgumentNullException.ThrowIfNull(action);
            Task task;
            using (_asyncGate.EnterScope())
            {
                // Each step continues the previous tail however that step ended, so a failed or
                // canceled step never stops later ones. The steps run one at a time on the thread
                // pool in call order.
                task = _serializedLifecycleTail.ContinueWith(
                    _ => RunOwnedCallback(action), CancellationToken.None,
                    TaskContinuationOptions.DenyChildAttach,
                    TaskScheduler.Default);
                // Replacing the tail under the same gate that read it keeps two concurrent callers
                // from chaining onto the same predecessor.
                _serializedLifecycleTail = task;
                // Added directly rather than through TrackOwnedTask, so no registration probe runs
                // here; ObserveOwnedTask still records the task's failure and removes it when
                // done.
                _ownedAsyncTasks.Add(task);
            }
            ObserveOwnedTask(task);
        }

        /// <summary>
        /// Runs the action in this source's owned context and tracks its task;
        /// failures are collected as owned task failures.
        /// </summary>
        public void TrackOwnedAsync(Func<Task> action)
        {
            ArgumentNullException.ThrowIfNull(action);
            // The action starts synchronously inside RunOwnedActionAsync with the ambient
            // execution already set.
            TrackOwnedTask(RunOwnedActionAsync(action));
        }

        /// <summary>
        /// Invokes a callback with this source as the current owned execution.
        /// </summary>
        public void RunOwnedCallback(Action action)
        {
            // Calls nest: the previous execution is kept as the parent and restored afterwards, so
            // a callback run inside another source's callback returns to that source.
            OwnedSourceExecution? previous =
                FrameSourceService.s_ownedSourceExecution.Value;
            var execution = new OwnedSourceExecution(this, previous);
            FrameSourceService.s_ownedSourceExecution.Value = execution;
            try
            {
                Exception? failure = null;
                // The failure is caught here and rethrown after the try through
                // ExceptionDispatchInfo, which keeps its original stack trace.
                try { action(); }
                catch (Exception callbackFailure)
                {
                    failure = callbackFailure;
                }
                if (failure is not null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                }
            }
            finally
            {
                // Marks the execution object as ended for anything still holding it, then restores
                // the parent.
                Volatile.Write(ref execution.Active, 0);
                FrameSourceService.s_ownedSourceExecution.Value = previous;
            }
        }

        private async Task RunOwnedActionAsync(Func<Task> action)
        {
            OwnedSourceExecution? prior =
                FrameSourceService.s_ownedSourceExecution.Value;
            var execution = new OwnedSourceExecution(this, prior);
            FrameSourceService.s_ownedSourceExecution.Value = execution;
            // The ambient value is set before action() is called, so the synchronous part of the
            // action sees this source.
            try { await action().ConfigureAwait(false); }
            finally
            {
                Volatile.Write(ref execution.Active, 0);
                FrameSourceService.s_ownedSourceExecution.Value = prior;
            }
        }

        private void TrackOwnedTask(Task task)
        {
            // Order matters: the task is recorded, then observed, then probed, so a probe failure
            // still leaves the task tracked and its completion handled.
            using (_asyncGate.EnterScope()) _ownedAsyncTasks.Add(task);
            ObserveOwnedTask(task);
            // An empty owned callback; its failure is added to the owned task failures and
            // rethrown to the caller.
            try { RunOwnedCallback(delegate { }); }
            catch (Exception registrationFailure)
            {
                lock (_asyncGate)
                {
                    _ownedTaskFailures.Add(registrationFailure);
                    NotifyOwnedTasksChanged();
                }
                throw;
            }
        }

        private void ObserveOwnedTask(Task task)
        {
            // Runs synchronously on the completing thread with the default scheduler, inside this
            // source's owned context, whether the task succeeded, failed or was canceled.
            task.ContinueWith(delegate (Task completed)
            {
                OwnedSourceExecution? previous =
                    FrameSourceService.s_ownedSourceExecution.Value;
                var execution = new OwnedSourceExecution(this, previous);
                FrameSourceService.s_ownedSourceExecution.Value = execution;
                try
                {
                    // Cancellation becomes a TaskCanceledException, so a canceled owned task
                    // counts as a failure; a failed task contributes its AggregateException.
                    Exception? completionFailure = completed.IsCanceled
                        ? new TaskCanceledException(completed) : completed.Exception;
                    try
                    {
                        if (completionFailure is not null)
                            DiagnosticsLogger.Error("ManagedSource",
                                $"Owned lifecycle task failed: type={Type}, exception={completionFailure}");
                    }
                    catch (Exception loggingFailure)
                    {
                        // A logging failure is kept as a failure of its own, combined with any
                        // task failure.
                        completionFailure = completionFailure is null
                            ? loggingFailure
                            : new AggregateException(completionFailure, loggingFailure);
                    }
                    finally
                    {
                        // In finally, so the task always leaves the tracked set and waiters are
                        // notified, even when logging throws.
                        using (_asyncGate.EnterScope())
                        {
                            if (completionFailure is not null)
                                _ownedTaskFailures.Add(completionFailure);
                            _ownedAsyncTasks.Remove(completed);
                            NotifyOwnedTasksChanged();
                        }
                    }
                }
                finally
                {
                    Volatile.Write(ref execution.Active, 0);
                    FrameSourceService.s_ownedSourceExecution.Value = previous;
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // The same probe as in TrackOwnedTask, run after the continuation is attached.
            try { RunOwnedCallback(delegate { }); }
            catch (Exception registrationFailure)
            {
                lock (_asyncGate)
                {
                    _ownedTaskFailures.Add(registrationFailure);
                    NotifyOwnedTasksChanged();
                }
                throw;
            }
        }

        public IMediaSource? TakeProvider()
        {
            // Hands the provider to the caller, who then owns disposing it; later DisposeProvider
            // calls find nothing.
            IMediaSource? provider = Provider; Provider = null; return provider;
        }

        /// <summary>
        /// Retains ownership after a native teardown call has failed. After terminal
        /// teardown or a permanent failure the owner is handed to the quarantine.
        /// </summary>
        public void RetainFailedTeardown(IDisposable disposable)
        {
            ArgumentNullException.ThrowIfNull(disposable);
            bool terminal;
            Exception? permanent;
            using (_asyncGate.EnterScope())
            {
                // Owners already handed to the quarantine are not retained again.
                if (_terminalTransferEscrow.Contains(disposable)) return;
                // Terminal state and a recorded permanent failure each route the owner to the
                // quarantine instead of the retry list.
                terminal = _terminalTeardown;
                _permanentTeardownFailures.TryGetValue(disposable, out permanent);
                // The Contains check keeps an owner from being retained twice.
                if (!terminal && permanent is null && !_retainedTeardowns.Contains(disposable))
                {
                    _retainedTeardowns.Add(disposable);
                }
            }
            // The recorded permanent failure is passed on, so the quarantine makes the owner
            // terminal when that failure is terminal and retries it otherwise; RunOwnedCallback
            // binds the owner to this source.
            if (terminal || permanent is not null)
                TrackOwnedTask(TerminalTeardownQuarantine.Retain(
                    disposable, permanent, RunOwnedCallback).Completion);
        }
        /// <summary>True when a native cleanup failure remains for a later retry.</summary>
        public bool HasRetryableRetainedTeardowns
        {
            get { using (_asyncGate.EnterScope()) return _retainedTeardowns.Count > 0; }
        }

        public bool IsTerminalTeardown
        { get { using (_asyncGate.EnterScope()) return _terminalTeardown; } }

        /// <summary>
        /// Enters terminal teardown as an owned callback and hands retained
        /// teardowns to the quarantine.
        /// </summary>
        public void EnterTerminalTeardown(Exception? failure = null)
            => RunOwnedCallback(() => EnterTerminalTeardownCore(failure));

        private void EnterTerminalTeardownCore(Exception? failure)
        {
            List<IDisposable> pending;
            TaskCompletionSource? serializedDrain = null;
            List<Exception> transferFailures;
            using (_asyncGate.EnterScope())
            {
                // Setting the flag under the gate before taking the snapshot means any later
                // RetainFailedTeardown sends its owner straight to the quarantine.
                _terminalTeardown = true;
                if (failure is not null) _ownedTaskFailures.Add(failure);
                pending = _retainedTeardowns.ToList();
                if (pending.Count > 0)
                {
                    // Created only when there is something to transfer; it stays tracked as an
                    // owned task until every transfer has been tried.
                    serializedDrain = new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    _ownedAsyncTasks.Add(serializedDrain.Task);
                    // Escrow makes RetainFailedTeardown ignore these owners while they move from
                    // the retry list to the quarantine.
                    _terminalTransferEscrow.AddRange(pending);
                    _retainedTeardowns.Clear();
                }
            }
            // With nothing retained, entering terminal teardown only sets the flag and records the
            // failure.
            if (serializedDrain is null) return;
            transferFailures = [];
            try { ObserveOwnedTask(serializedDrain.Task); }
            catch (Exception observeFailure) { transferFailures.Add(observeFailure); }
            foreach (IDisposable disposable in pending)
            {
                try
                {
                    // Passed with no failure, so each owner enters the quarantine's retry loop
                    // bound to this source's callback context.
                    TrackOwnedTask(TerminalTeardownQuarantine.Retain(
                        disposable, runOwned: RunOwnedCallback).Completion);
                    // An owner leaves escrow only after the quarantine holds it.
                    using (_asyncGate.EnterScope()) _terminalTransferEscrow.Remove(disposable);
                }
                catch (Exception transferFailure)
                {
                    // A failed transfer keeps the owner in escrow and records the failure as
                    // permanent, so later DisposeRetainedTeardowns calls report it.
                    transferFailures.Add(transferFailure);
                    using (_asyncGate.EnterScope())
                        _permanentTeardownFailures.TryAdd(disposable, transferFailure);
                }
            }
            // The drain fails with all transfer failures at once, and ObserveOwnedTask then
            // records that failure.
            if (transferFailures.Count == 0) serializedDrain.TrySetResult();
            else serializedDrain.TrySetException(new AggregateException(
                "Terminal ownership transfer failed.", transferFailures));
        }
        /// <summary>
        /// Retries retained native teardown. Terminal failures go to the
        /// quarantine, other failures are retained again; all failures are thrown.
        /// </summary>
        public void DisposeRetainedTeardowns()
        {
            List<IDisposable> pending;
            List<Exception> permanent;
            using (_asyncGate.EnterScope())
            {
                // Snapshot and clear under the gate, so owners retained again during the loop land
                // in a fresh list.
                pending = _retainedTeardowns.ToList();
                _retainedTeardowns.Clear();
                // Previously recorded permanent failures are included in the failures of every
                // call.
                permanent = _permanentTeardownFailures.Values.ToList();
            }
            foreach (IDisposable dispose in pending)
            {
                // Disposed directly on the calling thread, not through RunOwnedCallback.
                try { dispose.Dispose(); }
                catch (Exception retainedFailure)
                {
                    permanent.Add(retainedFailure);
                    // Terminal failures are recorded as permanent and quarantined without retry.
                    // Others go back through RetainFailedTeardown, which retains them again or
                    // quarantines them if terminal teardown has begun.
                    if (TerminalTeardownQuarantine.IsTerminalFailure(retainedFailure))
                    {
                        using (_asyncGate.EnterScope())
                            _permanentTeardownFailures.TryAdd(dispose, retainedFailure);
                        TrackOwnedTask(TerminalTeardownQuarantine.Retain(
                            dispose, retainedFailure, RunOwnedCallback).Completion);
                    }
                    else RetainFailedTeardown(dispose);
                }
            }
            // All collected failures go to ThrowLifecycleFailures after every pending owner has
            // been tried.
            FrameSourceService.ThrowLifecycleFailures(null, permanent, "Retained source teardown");
        }

        public void Unsubscribe()
        {
            // Runtime callbacks are released first; then each stored publisher and handler pair is
            // detached and its field cleared.
            UnsubscribeRuntimeCallbacks();
            {
                // Each block detaches only when a pair is stored, then clears the field.
                if (BrowserNavigationHandler is var (p, h))
                    p.NavActionRequested -= h;
                BrowserNavigationHandler = null;
            }
            {
                if (ChangedHandler is var (source, handler))
                    source.Changed -= handler;
                ChangedHandler = null;
            }
            {
                if (WebRtcRuntimeHandler is var (p, h))
                    p.PropertyChanged -= h;
                WebRtcRuntimeHandler = null;
            }
            {
                if (ElementChangedHandler is var (e, handler))
                    e.ElementChanged -= handler;
                ElementChangedHandler = null;
            }
        }
        /// <summary>Runs and clears the unsubscribe callback.</summary>
        public void UnsubscribeRuntimeCallbacks()
        {
            // The field is cleared after the invocation, so if the callback throws the field still
            // holds it.
            OnUnsubscribe?.Invoke(); OnUnsubscribe = null;
        }

        public void DisposeProviderAndSource()
        {
            // The order is provider, then source disposable, then retained teardowns. A throw
            // stops the sequence and leaves the failing field set, so a later call resumes from
            // there.
            DisposeProvider();
            if (Disposable is not null) { Disposable.Dispose(); Disposable = null; }
            DisposeRetainedTeardowns();
        }

        public void DisposeProvider()
        {
            if (Provider is not { } provider) return;
            provider.Dispose();
            // Cleared only after Dispose returns.
            Provider = null;
        }
    }

    /// <summary>
    /// Withdraws a capture's published media source from its element, then disposes
    /// the provider and the engine.
    /// </summary>
    internal sealed class CaptureTeardown : IDisposable
    {
        /// <summary>
        /// Held for all of Dispose, so concurrent calls run one after another and a second call
        /// finds the fields already cleared.
        /// </summary>
        private readonly Lock _gate = new();
        /// <summary>
        /// Set until withdrawal succeeds; null means the source was already withdrawn.
        /// </summary>
        private SceneElement? _publication;
        private IMediaSource? _provider;
        private IDisposable? _engine;

        public CaptureTeardown(SceneElement element, IMediaSource provider,
            IDisposable engine)
        {
            _publication = element;
            _provider = provider;
            _engine = engine;
        }

        public void Dispose()
        {
            using (_gate.EnterScope())
            {
                if (_publication is { } element && _provider is { } expected)
                {
                    Exception? failure = null;
                    // On the UI thread the withdrawal runs inline; elsewhere the caller blocks
                    // until the UI thread has run it.
                    if (!(Dispatcher.UIThread.CheckAccess()
                        ? element.TryWithdrawMediaSource(expected)
                        : Dispatcher.UIThread.InvokeAsync(
                            () => element.TryWithdrawMediaSource(expected))
                            .GetAwaiter().GetResult()))
                        failure = new InvalidOperationException(
                            "Capture source was republished during consumer withdrawal.");
                    // A failed withdrawal leaves every field set, so the provider and engine stay
                    // alive and a later Dispose tries the withdrawal again.
                    if (failure is not null)
                        throw failure;
                    // Cleared before disposal, so a retry after a provider or engine failure does
                    // not withdraw again.
                    _publication = null;
                }
                // The provider goes before the engine, and each field is cleared only after its
                // Dispose returns.
                _provider?.Dispose();
                _provider = null;
                _engine?.Dispose();
                _engine = null;
            }
        }
    }

    /// <summary>
    /// Exposes a browser engine as an <see cref="IBrowserSource"/> without exposing
    /// the engine itself.
    /// </summary>
    internal sealed partial class HeadlessBrowserSource
        : IBrowserSource, IBrowserInteractive, ICaptureRouteTelemetrySource,
            ICpuFrameRefreshSource, IDmaBufFrameSourceProvider, IDisposable
    {
        public void SetZoomFactor(double factor)
        {
            // Engines without zoom support ignore the call.
            if (_engine is IBrowserZoom zoom) zoom.SetZoomFactor(factor);
        }

        public void SetScrollbarMode(int mode)
        {
            // Engines without scrollbar appearance support ignore the call.
            if (_engine is IBrowserScrollbarAppearance scrollbars)
                scrollbars.SetScrollbarMode(mode);
        }

        private readonly IBrowserEngine _engine;
        private readonly ICaptureRouteTelemetrySource? _routeTelemetry;
        /// <summary>
        /// True while OnFrameReady is hooked to the engine.
        /// </summary>
        private bool _rawFrameWired;
        /// <summary>
        /// Once set, every later subscribe or unsubscribe rethrows this captured terminal failure.
        /// </summary>
        private System.Runtime.ExceptionServices.ExceptionDispatchInfo? _rawFrameCleanupFailure;
        /// <summary>
        /// Non-zero marks this wrapper as disposed, and subscribing then throws
        /// ObjectDisposedException.
        /// </summary>
        private int _disposeState;

        /// <summary>
        /// The subscriber list; the engine hookup exists only while it is non-null.
        /// </summary>
        private event Action<BrowserCpuFrame>? _rawFrameAvailable;
        private event Action<CaptureRouteSnapshot>? _captureRouteChanged;

        public event Action<BrowserCpuFrame>? RawFrameAvailable
        {
            add
            {
                // A null handler is ignored rather than hooking the engine.
                if (value is null) return;
                using (_rawFrameSync.EnterScope())
                {
                    ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);
                    // After a failed unhook the wrapper stays quarantined, so no new subscriber is
                    // accepted.
                    _rawFrameCleanupFailure?.Throw();
                    bool first = _rawFrameAvailable is null;
                    Volatile.Write(ref _rawFrameAvailable, (Action<BrowserCpuFrame>?)
                        Delegate.Combine(_rawFrameAvailable, value));
                    // Only the first subscriber hooks the engine; later ones only join the list.
                    if (!first) return;
                    try
                    {
                        // Set before the hookup so the rollback still tries to unhook if +=
                        // throws.
                        _rawFrameWired = true;
                        _engine.FrameReady += OnFrameReady;
                    }
                    catch (Exception registrationFailure)
                    {
                        // The list held only the new handler, so clearing it undoes this add.
                        Volatile.Write(ref _rawFrameAvailable, null);
                        try { StopRawFrameDeliveryLocked(); }
                        catch (Exception rollbackFailure)
                        {
                            // When the rollback also fails, both failures are thrown together.
                            throw new AggregateException(
                                "Browser CPU frame activation and rollback failed.",
                                registrationFailure, rollbackFailure);
                        }
                        throw;
                    }
                }
            }
            remove
            {
                using (_rawFrameSync.EnterScope())
                {
                    Volatile.Write(ref _rawFrameAvailable, (Action<BrowserCpuFrame>?)
                        Delegate.Remove(_rawFrameAvailable, value));
                    // The last unsubscriber unhooks the engine.
                    if (_rawFrameAvailable is null) StopRawFrameDeliveryLocked();
                }
            }
        }

        /// <summary>
        /// Both callers hold _rawFrameSync when they call this.
        /// </summary>
        private void StopRawFrameDeliveryLocked()
        {
            _rawFrameCleanupFailure?.Throw();
            // Nothing to do when the engine was never hooked.
            if (!_rawFrameWired) return;
            try
            {
                _engine.FrameReady -= OnFrameReady;
                _rawFrameWired = false;
            }
            catch (Exception cleanupFailure)
            {
                // A failed unhook is wrapped as terminal and captured for later rethrows, and the
                // wrapper is quarantined as terminal so it is never disposed again.
                var terminal = new TerminalTeardownException(
                    "Browser CPU readback cleanup failed; exact ownership is retained without retry.",
                    cleanupFailure);
                _rawFrameCleanupFailure = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(terminal);
                TerminalTeardownQuarantine.Retain(this, terminal);
                throw terminal;
            }
        }

        /// <summary>
        /// Forwards the engine's GPU frame callback.
        /// </summary>
        public event Action<nint, int, int>? GpuFrameReady
        {
            // Subscriptions go straight to the engine, so this wrapper keeps no list and the raw
            // frame teardown rules do not apply to them.
            add => _engine.GpuFrameReady += value!;
            remove => _engine.GpuFrameReady -= value!;
        }
    }
}
