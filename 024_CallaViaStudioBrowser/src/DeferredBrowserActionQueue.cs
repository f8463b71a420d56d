/*
 * Holds at most one pending navigation and one pending script for a browser page, keeping only the
 * latest of each, and runs them once the document is ready. Drain runs callbacks outside the lock
 * and stops after a navigation, which stays in flight until CompleteNavigation. Generation numbers
 * let callers check that a finished navigation is still the latest before publishing its address.
 * Clear bumps a lifecycle epoch and waits for any running drain, so a drain started earlier stops
 * and restores nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace CallaVia.Studio.Browser;
internal sealed class DeferredBrowserActionQueue
{
    private readonly Lock _gate = new Lock();

    /// <summary>
    /// Latest URL not yet handed to the navigate callback; a new request overwrites an older one.
    /// </summary>
    private string? _pendingNavigation;

    /// <summary>
    /// Generation of the pending URL; zero means none is pending.
    /// </summary>
    private long _pendingNavigationGeneration;

    private string? _pendingScript;

    /// <summary>
    /// Set when Drain takes a navigation, and cleared by CompleteNavigation, Clear,
    /// DiscardPendingActions or a failed navigate; while it is set, Drain does nothing.
    /// </summary>
    private bool _navigationInFlight;

    private long _navigationInFlightGeneration;

    private bool _drainInProgress;

    /// <summary>
    /// True while Clear waits for a running drain; queueing is ignored and Drain does nothing until
    /// it is lowered.
    /// </summary>
    private bool _clearInProgress;

    private int _lifecycleEpoch;

    /// <summary>
    /// Last generation issued by QueueNavigation; nothing here resets or lowers it.
    /// </summary>
    private long _navigationGeneration;

    private TaskCompletionSource? _drainCompletion;

    internal long QueueNavigation(string url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url, "url");
        using (_gate.EnterScope())
        {
            // During Clear the URL is dropped and the current generation is returned unchanged.
            if (_clearInProgress)
            {
                return _navigationGeneration;
            }
            _pendingNavigation = url;
            // Example: with the counter at 4, the pending generation and the counter both become
            // 5, and 5 is returned.
            long generation = (_pendingNavigationGeneration = _navigationGeneration + 1);
            _navigationGeneration = generation;
            return _navigationGeneration;
        }
    }

    internal void QueueScript(string script)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(script, "script");
        using Lock.Scope scope = _gate.EnterScope();
        if (!_clearInProgress)
        {
            _pendingScript = script;
        }
    }

    internal DeferredBrowserActionKind Drain(bool isDocumentReady, Action<string> navigate, Action<string> executeScript)
    {
        ArgumentNullException.ThrowIfNull(navigate, "navigate");
        ArgumentNullException.ThrowIfNull(executeScript, "executeScript");
        if (!isDocumentReady)
        {
            // Before the document is ready nothing runs, and queued actions stay pending.
            return DeferredBrowserActionKind.None;
        }
        DeferredBrowserActionKind kind;
        string action;
        int lifecycleEpoch;
        using (_gate.EnterScope())
        {
            // Only one drain runs at a time, and none while a navigation is in flight or Clear is
            // waiting.
            if (_clearInProgress || _drainInProgress || _navigationInFlight || !TryTakeNextActionUnderLock(out kind, out action))
            {
                return DeferredBrowserActionKind.None;
            }
            _drainInProgress = true;
            // Asynchronous continuations keep code awaiting this completion from running inline on
            // the draining thread.
            _drainCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The epoch is captured so that a Clear during the callbacks can be detected
            // afterwards.
            lifecycleEpoch = _lifecycleEpoch;
        }
        DeferredBrowserActionKind result = DeferredBrowserActionKind.None;
        try
        {
            TaskCompletionSource? drainCompletion;
            do
            {
                // Callbacks run without the lock held, so other threads can queue actions
                // meanwhile.
                if (kind == DeferredBrowserActionKind.Navigation)
                {
                    navigate(action);
                }
                else
                {
                    executeScript(action);
                }
                result = kind;
                using Lock.Scope scope = _gate.EnterScope();
                // The loop ends after a navigation, after Clear has started, or when nothing is
                // left. Otherwise it continues with a script or navigation queued during the
                // callback.
                drainCompletion = ((lifecycleEpoch != _lifecycleEpoch || _clearInProgress || kind == DeferredBrowserActionKind.Navigation || !TryTakeNextActionUnderLock(out kind, out action)) ? CompleteDrainUnderLock() : null);
            }
            while (drainCompletion == null);
            // The completion is signalled after the lock scope has ended.
            drainCompletion!.TrySetResult();
            return result;
        }
        catch
        {
            TaskCompletionSource? drainCompletion;
            using (Lock.Scope scope = _gate.EnterScope())
            {
                // A failed action is put back only if no Clear intervened, and only if no newer
                // action of the same kind was queued meanwhile.
                if (lifecycleEpoch == _lifecycleEpoch && !_clearInProgress)
                {
                    RestoreActionAfterFailureUnderLock(kind, action);
                }
                drainCompletion = CompleteDrainUnderLock();
            }
            drainCompletion?.TrySetResult();
            throw;
        }
    }

    internal long CompleteNavigation()
    {
        using Lock.Scope scope = _gate.EnterScope();
        // Returns the in-flight generation, or the latest issued one if nothing is in flight, for
        // example after Clear reset the flag.
        long result = (_navigationInFlight ? _navigationInFlightGeneration : _navigationGeneration);
        _navigationInFlight = false;
        _navigationInFlightGeneration = 0L;
        return result;
    }

    internal bool CanPublishAddress(long completedGeneration)
    {
        using Lock.Scope scope = _gate.EnterScope();
        if (!_clearInProgress && !_navigationInFlight && _pendingNavigation == null)
        {
            // Example: a completion for generation 5 returns false once 6 has been issued.
            return completedGeneration == _navigationGeneration;
        }
        return false;
    }

    internal bool CanPublishCurrentAddress()
    {
        using Lock.Scope scope = _gate.EnterScope();
        if (!_clearInProgress && !_navigationInFlight)
        {
            return _pendingNavigation == null;
        }
        return false;
    }

    internal void Clear()
    {
        Task? task;
        using (Lock.Scope scope = _gate.EnterScope())
        {
            _clearInProgress = true;
            _lifecycleEpoch++;
            _pendingNavigation = null;
            _pendingNavigationGeneration = 0L;
            _pendingScript = null;
            _navigationInFlight = false;
            _navigationInFlightGeneration = 0L;
            // The task is read under the lock but waited on outside it, because the draining
            // thread needs the lock to finish.
            task = _drainCompletion?.Task;
        }
        task?.GetAwaiter().GetResult();
        using Lock.Scope scope2 = _gate.EnterScope();
        // Queueing stays disabled until the drain has finished and the state has been reset once
        // more.
        _pendingNavigation = null;
        _pendingNavigationGeneration = 0L;
        _pendingScript = null;
        _navigationInFlight = false;
        _navigationInFlightGeneration = 0L;
        _clearInProgress = false;
    }

    internal void DiscardPendingActions()
    {
        using Lock.Scope scope = _gate.EnterScope();
        // Unlike Clear, this neither bumps the epoch nor waits, so a drain already running
        // continues and may still restore a failed action.
        _pendingNavigation = null;
        _pendingNavigationGeneration = 0L;
        _pendingScript = null;
        _navigationInFlight = false;
        _navigationInFlightGeneration = 0L;
    }

    /// <summary>
    /// A navigation wins over a script. Taking one marks it in flight with its generation, which
    /// blocks further drains until CompleteNavigation.
    /// </summary>
    private bool TryTakeNextActionUnderLock(out DeferredBrowserActionKind kind, out string action)
    {
        if (_pendingNavigation != null)
        {
            kind = DeferredBrowserActionKind.Navigation;
            action = _pendingNavigation;
            _pendingNavigation = null;
            _navigationInFlight = true;
            _navigationInFlightGeneration = _pendingNavigationGeneration;
            _pendingNavigationGeneration = 0L;
            return true;
        }
        if (_pendingScript != null)
        {
            kind = DeferredBrowserActionKind.Script;
            action = _pendingScript;
            _pendingScript = null;
            return true;
        }
        kind = DeferredBrowserActionKind.None;
        action = string.Empty;
        return false;
    }

    private void RestoreActionAfterFailureUnderLock(DeferredBrowserActionKind kind, string action)
    {
        if (kind == DeferredBrowserActionKind.Navigation)
        {
            if (_pendingNavigation == null)
            {
                _pendingNavigation = action;
                // The restored navigation keeps its original generation rather than a new one.
                _pendingNavigationGeneration = _navigationInFlightGeneration;
            }
            _navigationInFlight = false;
            _navigationInFlightGeneration = 0L;
        }
        else if (_pendingScript == null)
        {
            _pendingScript = action;
        }
    }

    /// <summary>
    /// Lowers the drain flag and returns the completion for the caller to signal outside the lock,
    /// or null if none was set.
    /// </summary>
    private TaskCompletionSource? CompleteDrainUnderLock()
    {
        _drainInProgress = false;
        TaskCompletionSource? drainCompletion = _drainCompletion;
        _drainCompletion = null;
        return drainCompletion;
    }
}
