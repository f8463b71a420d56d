/*
 * Runs bounded, time-limited watches that record property-change events from up to eight resolved
 * Avalonia nodes into a per-watch ring buffer, which callers start, poll and stop by watch id.
 * Start runs on the UI thread and does the following in order: registers the watch, resolves and
 * checks each node, and attaches handlers to the nodes, their windows and their visual ancestors
 * (guards). It then revalidates each node and only then arms a one-shot timer. Handlers, the
 * timer, Poll, Stop and retirement all lead to End, which marks the watch ended under _gate and
 * then, outside the lock, drains the timer and removes handlers on the UI thread. Only after both
 * finish does CompleteLocked move a started watch from the live table into a completed table of at
 * most 16.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

/// <summary>
/// resolve maps a node id to an object, and allowed gates access. A watch stays valid only while
/// allowed() returns true and generation() still equals the value read when its Start began.
/// </summary>
internal sealed class McpUiWatchService(
    Func<string, AvaloniaObject?> resolve,
    Func<bool> allowed,
    Func<long> generation) : IDisposable
{
    /// <summary>
    /// Guards both tables and all mutable Watch fields; Watch.Ended is also read without it through
    /// Volatile.Read for quick exits.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Holds each registered watch from Start until both timer drain and UI cleanup have finished,
    /// ended ones included; Start refuses a ninth entry.
    /// </summary>
    private readonly Dictionary<string, Watch> _live = new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps ended watches that had been fully started, so Poll and Stop still find them;
    /// _completedOrder records insertion order so the oldest is evicted first.
    /// </summary>
    private readonly Dictionary<string, Watch> _completed = new(StringComparer.Ordinal);
    private readonly Queue<string> _completedOrder = [];
    private bool _disposed;

    /// <summary>
    /// Counts ended watches still waiting for cleanup as well as active ones.
    /// </summary>
    internal int HeldCount
    {
        get
        {
            lock (_gate)
            {
                return _live.Count;
            }
        }
    }

    internal int CompletedCount
    {
        get
        {
            lock (_gate)
            {
                return _completed.Count;
            }
        }
    }

    /// <summary>
    /// Ended watches stay in _live until their timer is drained and their handlers are removed, so
    /// this counts watches whose cleanup is unfinished or has failed.
    /// </summary>
    internal int PendingCleanupCount
    {
        get
        {
            lock (_gate)
            {
                var count = 0;
                foreach (var watch in _live.Values)
                {
                    if (watch.Ended)
                    {
                        count++;
                    }
                }

                return count;
            }
        }
    }

    internal McpUiDiagnosticsResult Start(
        string[] nodeIds,
        string[]? properties,
        int durationMs,
        int capacity,
        CancellationToken cancellationToken)
    {
        // Node resolution and handler attachment must happen on the UI thread; VerifyAccess throws
        // on any other thread.
        Dispatcher.UIThread.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        if (!ValidStart(nodeIds, properties, durationMs, capacity))
        {
            return Error("UI_WATCH_INVALID_ARGUMENT");
        }

        // Works on a copy, so later changes to the caller's array cannot alter the ids used for
        // resolution and revalidation.
        var requested = (string[])nodeIds.Clone();
        // A null set means every property name is recorded.
        HashSet<string>? propertySet = properties is null
            ? null
            : new HashSet<string>(properties, StringComparer.Ordinal);
        Watch? watch = null;
        try
        {
            // No watch or subscription can exist before this successful entry fence.
            if (!McpAvalonia12Diagnostics.IsSupported)
            {
                return Error("UI_WATCH_START_FAILED");
            }

            // Read before allowed(); CheckStartAccess compares later readings with this value, so
            // a generation change at any point during Start retires it.
            var entryGeneration = generation();
            if (!allowed())
            {
                return Error("UI_WATCH_ACCESS_RETIRED");
            }

            // The Watch constructor creates its timer disarmed, so nothing can fire until the
            // Change call below.
            watch = new Watch(this, requested.Length, propertySet, capacity, entryGeneration);
            string? capacityError = null;
            // Ended watches still awaiting cleanup count towards the limit of 8, so a new Start
            // gets UI_WATCH_LIMIT until one of them completes.
            lock (_gate)
            {
                if (_disposed)
                {
                    capacityError = "UI_WATCH_ACCESS_RETIRED";
                }
                else if (_live.Count >= 8)
                {
                    capacityError = "UI_WATCH_LIMIT";
                }
                else
                {
                    _live.Add(watch.Id, watch);
                }
            }

            // The rejected watch was never added to _live, so End is not needed and disposing the
            // idle timer is the only cleanup.
            if (capacityError is not null)
            {
                watch.Timer!.Dispose();
                return Error(capacityError);
            }

            // Access is rechecked around each resolve call and before the subscription is built,
            // so retirement, a generation change or cancellation during resolution aborts the
            // start. The Subscription constructor can also throw UI_WATCH_LIMIT for a name longer
            // than 256 characters.
            for (var index = 0; index < requested.Length; index++)
            {
                CheckStartAccess(watch, cancellationToken);
                var node = resolve(requested[index]);
                CheckStartAccess(watch, cancellationToken);
                if (McpUiPropertyReader.Protected(node))
                {
                    throw new StartException("UI_WATCH_PROTECTED");
                }

                CheckStartAccess(watch, cancellationToken);
                var subscription = new Subscription(this, watch, requested[index], node!);
                // The slot is filled only if no End from another thread, such as RetireAll, has
                // already ended the watch.
                lock (_gate)
                {
                    if (watch.Ended)
                    {
                        throw new StartException("UI_WATCH_ACCESS_RETIRED");
                    }

                    watch.Targets[index] = subscription;
                }
            }

            // Handlers are attached only after every Targets slot is filled, so the guard walk can
            // skip ancestors that are themselves targets.
            foreach (var subscription in watch.Targets)
            {
                CheckStartAccess(watch, cancellationToken);
                subscription!.Subscribe();
                SubscribeAncestorGuards(watch, subscription, cancellationToken);
            }

            // Revalidate after all handlers.
            foreach (var subscription in watch.Targets)
            {
                CheckStartAccess(watch, cancellationToken);
                // The handlers must sit on the very instance the id resolves to now; an id that
                // began resolving to a different node after the first lookup fails the start.
                var node = resolve(subscription!.NodeId);
                CheckStartAccess(watch, cancellationToken);
                if (!subscription.Node.TryGetTarget(out var subscribed) || !ReferenceEquals(subscribed, node))
                {
                    throw new StartException("UI_WATCH_START_FAILED");
                }

                if (McpUiPropertyReader.Protected(node))
                {
                    throw new StartException("UI_WATCH_PROTECTED");
                }

                CheckStartAccess(watch, cancellationToken);
            }

            // The deadline is kept in Stopwatch ticks. For example, 1500 ms at a Frequency of
            // 10,000,000 gives 15,000,000 ticks. The product is computed as long, so 60,000 ms
            // cannot overflow.
            var deadline = Stopwatch.GetTimestamp() + durationMs * Stopwatch.Frequency / 1000L;
            // Wall-clock time reported to callers only; expiry is decided by Deadline.
            var expiresAt = DateTimeOffset.UtcNow.AddMilliseconds(durationMs);
            Snapshot snapshot;
            lock (_gate)
            {
                if (watch.Ended || _disposed)
                {
                    throw new StartException("UI_WATCH_ACCESS_RETIRED");
                }

                // Setting Active under the lock is what lets PropertyChanged start recording, so
                // changes raised earlier in Start are ignored. Published marks the watch to be
                // kept in _completed after it ends; failed starts never set it.
                watch.Deadline = deadline;
                watch.ExpiresAt = expiresAt;
                watch.Active = true;
                watch.Timer!.Change(durationMs, Timeout.Infinite);
                watch.Published = true;
                // An after value of 0 and a limit of 0 yield an empty event list and a latest
                // sequence of 0.
                snapshot = SnapshotLocked(watch, 0, 0);
            }

            // Cancellation here lands in the filtered catch below, which ends the now active watch
            // before rethrowing.
            cancellationToken.ThrowIfCancellationRequested();
            return Result(snapshot);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            if (watch is not null)
            {
                End(watch, "start_cancelled");
            }

            throw;
        }
        catch (StartException exception)
        {
            if (watch is not null)
            {
                End(watch, "start_failed");
            }

            return Error(exception.Code);
        }
        catch (Exception)
        {
            if (watch is not null)
            {
                End(watch, "start_failed");
            }

            return Error("UI_WATCH_START_FAILED");
        }
    }

    /// <summary>
    /// Returns up to limit events whose sequence is greater than afterSequence, plus cursor and
    /// state fields.
    /// </summary>
    internal McpUiDiagnosticsResult Poll(
        string watchId,
        long afterSequence,
        int limit,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Limit must be 1 to 200. Ids are capped at 64 characters, which is above the 38
        // characters of generated ids.
        if (!ValidId(watchId) || afterSequence < 0 || limit is < 1 or > 200)
        {
            return Error("UI_WATCH_INVALID_ARGUMENT");
        }

        var watch = Find(watchId);
        if (watch is null)
        {
            return Error("UI_WATCH_UNKNOWN");
        }

        // Refresh runs first so that an expired, retired or collected watch is reported as ended,
        // and any failed cleanup is retried, before the snapshot is taken.
        Refresh(watch);
        Snapshot? snapshot = null;
        lock (_gate)
        {
            // A cursor beyond Latest is rejected as an invalid argument; a cursor equal to Latest
            // returns no events.
            if (afterSequence <= watch.Latest)
            {
                snapshot = SnapshotLocked(watch, afterSequence, limit);
            }
        }

        if (snapshot is null)
        {
            return Error("UI_WATCH_INVALID_ARGUMENT");
        }

        cancellationToken.ThrowIfCancellationRequested();
        return Result(snapshot);
    }

    /// <summary>
    /// Ends the watch with reason "stopped"; a watch that has already ended keeps its first reason.
    /// </summary>
    internal McpUiDiagnosticsResult Stop(string watchId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!ValidId(watchId))
        {
            return Error("UI_WATCH_INVALID_ARGUMENT");
        }

        var watch = Find(watchId);
        if (watch is null)
        {
            return Error("UI_WATCH_UNKNOWN");
        }

        Refresh(watch);
        End(watch, "stopped");
        Snapshot snapshot;
        lock (_gate)
        {
            // Passing Latest with a limit of 0 returns status only, with next_sequence equal to
            // Latest.
            snapshot = SnapshotLocked(watch, watch.Latest, 0);
        }

        return Result(snapshot);
    }

    /// <summary>
    /// RetireAll leaves the service usable, while Dispose also sets _disposed so later Starts fail
    /// with UI_WATCH_ACCESS_RETIRED.
    /// </summary>
    internal void RetireAll() => EndAll("access_changed", false);
    public void Dispose() => EndAll("disposed", true);

    /// <summary>
    /// Accepts 1 to 8 distinct ids of 1 to 128 characters, a duration of 1 to 60,000 ms and a
    /// capacity of 1 to 256. When properties are given, there must be 1 to 16 distinct names of 1
    /// to 64 characters; distinctness uses ordinal comparison.
    /// </summary>
    private static bool ValidStart(string[]? ids, string[]? properties, int durationMs, int capacity)
    {
        if (ids is null || ids.Length is < 1 or > 8
            || durationMs is < 1 or > 60_000
            || capacity is < 1 or > 256)
        {
            return false;
        }

        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 128 || !seenIds.Add(id))
            {
                return false;
            }
        }

        if (properties is null)
        {
            return true;
        }

        if (properties.Length is < 1 or > 16)
        {
            return false;
        }

        var seenProperties = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in properties)
        {
            if (string.IsNullOrEmpty(property)
                || property.Length > 64
                || !seenProperties.Add(property))
            {
                return false;
            }
        }

        return true;
    }

    private static bool ValidId(string? id) => id is { Length: > 0 and <= 64 };

    /// <summary>
    /// Walks upward from the parent through at most 31 ancestors for each target. Ancestors already
    /// present as targets or guards are skipped but still count towards the walk. All targets share
    /// the 32-slot Guards array, so filling it fails the start with UI_WATCH_LIMIT. A collected or
    /// non-Visual target gets no guards.
    /// </summary>
    private void SubscribeAncestorGuards(Watch watch, Subscription target, CancellationToken cancellationToken)
    {
        if (!target.Node.TryGetTarget(out var targetNode) || targetNode is not Visual visual)
        {
            return;
        }

        var ancestor = visual.GetVisualParent();
        const int MaxGuards = 32;
        for (var ancestorCount = 1; ancestorCount < MaxGuards && ancestor is not null; ancestorCount++)
        {
            CheckStartAccess(watch, cancellationToken);
            if (ContainsNode(watch.Targets, ancestor) || ContainsNode(watch.Guards, ancestor))
            {
                ancestor = ancestor.GetVisualParent();
                continue;
            }

            // Guards carry an empty node id because they never record events.
            var guard = new Subscription(this, watch, string.Empty, ancestor, isGuard: true);
            lock (_gate)
            {
                if (watch.Ended)
                {
                    throw new StartException("UI_WATCH_ACCESS_RETIRED");
                }

                if (watch.GuardCount == watch.Guards.Length)
                {
                    throw new StartException("UI_WATCH_LIMIT");
                }

                watch.Guards[watch.GuardCount++] = guard;
            }

            // The guard is stored before it subscribes, so CleanupOnUi will always see any handler
            // it attaches.
            guard.Subscribe();
            ancestor = ancestor.GetVisualParent();
        }
    }

    /// <summary>
    /// Matches by reference; null slots and collected nodes never match.
    /// </summary>
    private static bool ContainsNode(Subscription?[] subscriptions, AvaloniaObject node)
    {
        foreach (var subscription in subscriptions)
        {
            if (subscription?.Node.TryGetTarget(out var candidate) == true
                && ReferenceEquals(candidate, node))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Throws StartException when access was withdrawn, the generation moved, the service was
    /// disposed or another thread ended the watch. Cancellation is checked both before and after
    /// the access callbacks run.
    /// </summary>
    private void CheckStartAccess(Watch watch, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!allowed() || generation() != watch.Generation)
        {
            throw new StartException("UI_WATCH_ACCESS_RETIRED");
        }

        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_disposed || watch.Ended)
            {
                throw new StartException("UI_WATCH_ACCESS_RETIRED");
            }
        }
    }

    private Watch? Find(string id)
    {
        lock (_gate)
        {
            // The live table wins over the completed table for the same id.
            return _live.GetValueOrDefault(id) ?? _completed.GetValueOrDefault(id);
        }
    }

    /// <summary>
    /// Turns conditions found by polling into an End. It checks, in order, for an already ended
    /// watch, changed access, expiry, a collected target or window, and a collected guard, and
    /// stops at the first one found.
    /// </summary>
    private void Refresh(Watch watch)
    {
        if (Volatile.Read(in watch.Ended))
        {
            // An ended watch passes through End again with its stored reason. EndLocked keeps that
            // reason but queues UI cleanup again when an earlier attempt failed or could not be
            // posted.
            End(watch, watch.EndReason!);
            return;
        }

        try
        {
            if (!allowed() || generation() != watch.Generation)
            {
                End(watch, "access_changed");
                return;
            }
        }
        catch (Exception)
        {
            // An exception from the access callbacks ends the watch instead of escaping to the
            // caller.
            End(watch, "access_check_failed");
            return;
        }

        bool expired;
        lock (_gate)
        {
            // Active is false until Start finishes and Deadline is still 0, so an unfinished start
            // is never treated as expired here.
            expired = watch.Active && Stopwatch.GetTimestamp() >= watch.Deadline;
        }

        if (expired)
        {
            End(watch, "expired");
            return;
        }

        foreach (var subscription in watch.Targets)
        {
            if (subscription is null)
            {
                continue;
            }

            if (!subscription.Node.TryGetTarget(out _))
            {
                End(watch, "target_collected");
                return;
            }

            // Window is null for nodes whose top level is not a Window; only a reference that
            // existed and was then collected ends the watch.
            var window = subscription.Window;
            if (window is not null && !window.TryGetTarget(out _))
            {
                End(watch, "root_collected");
                return;
            }
        }

        foreach (var guard in watch.Guards)
        {
            if (guard is not null && !guard.Node.TryGetTarget(out _))
            {
                End(watch, "ancestor_collected");
                return;
            }
        }
    }

    /// <summary>
    /// Called from handlers on targets and guards. It first checks for structural and protection
    /// changes that end the watch, and only for targets then records the change in the ring.
    /// </summary>
    private void PropertyChanged(
        Watch watch,
        Subscription subscription,
        object? sender,
        AvaloniaPropertyChangedEventArgs args)
    {
        if (Volatile.Read(in watch.Ended))
        {
            return;
        }

        var property = args.Property;
        if (McpUiNodeRegistry.InvalidatesContainerIdentity(sender, property))
        {
            End(watch, "container_changed");
            return;
        }

        // These two properties are the closed protection-source set.
        if (property == StyledElement.NameProperty
            || property == TextBox.PasswordCharProperty)
        {
            End(watch, "protection_changed");
            return;
        }

        // Any parent change on a target or guard ends the watch, since the subscribed ancestor
        // chain would no longer match the visual tree.
        if (property == Visual.VisualParentProperty)
        {
            End(watch, "parent_changed");
            return;
        }

        // Guards end the watch on the changes above, but they never record events or run the
        // access check.
        if (subscription.IsGuard)
        {
            return;
        }

        try
        {
            if (!allowed() || generation() != watch.Generation)
            {
                End(watch, "access_changed");
                return;
            }
        }
        catch (Exception)
        {
            End(watch, "access_check_failed");
            return;
        }

        var name = property.Name;
        // Filtering comes before the scope-name check, so changes to unwatched properties skip the
        // walk over all subscriptions.
        if (watch.Properties is not null && !watch.Properties.Contains(name))
        {
            return;
        }

        // A name on any target or guard that is no longer the same string instance captured when
        // its subscription was built ends the watch, even when the text is equal.
        if (!ScopeNamesUnchanged(watch.Targets) || !ScopeNamesUnchanged(watch.Guards))
        {
            End(watch, "protection_changed");
            return;
        }

        var expired = false;
        lock (_gate)
        {
            // Changes raised before activation or after End are dropped.
            if (watch.Ended || !watch.Active)
            {
                return;
            }

            // A change arriving past the deadline ends the watch instead of being recorded, even
            // if the timer has not fired yet.
            if (Stopwatch.GetTimestamp() >= watch.Deadline)
            {
                expired = true;
            }
            else
            {
                // For example, a capacity-3 ring holding sequences 1 to 3 with Head 0 writes at
                // (0+3)%3 = 0; being full, Head moves to 1 and Dropped becomes 1. Reading from
                // Head then gives sequences 2, 3 and 4.
                var index = (watch.Head + watch.Count) % watch.Ring.Length;
                if (watch.Count == watch.Ring.Length)
                {
                    watch.Head = (watch.Head + 1) % watch.Ring.Length;
                    watch.Dropped++;
                }
                else
                {
                    watch.Count++;
                }

                watch.Ring[index] = new EventSlot(
                    ++watch.Latest,
                    DateTimeOffset.UtcNow,
                    subscription.NodeId,
                    name);
            }
        }

        if (expired)
        {
            End(watch, "expired");
        }
    }

    /// <summary>
    /// Returns true when every non-null entry keeps its captured name.
    /// </summary>
    private static bool ScopeNamesUnchanged(Subscription?[] subscriptions)
    {
        foreach (var subscription in subscriptions)
        {
            if (subscription is not null && !subscription.ScopeNameUnchanged())
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Timer callback on a thread-pool thread; it ends the watch as expired once Deadline is
    /// reached.
    /// </summary>
    private void OnTimer(Watch watch)
    {
        if (Volatile.Read(in watch.Ended))
        {
            return;
        }

        lock (_gate)
        {
            if (watch.Ended)
            {
                return;
            }

            var remainingTicks = watch.Deadline - Stopwatch.GetTimestamp();
            if (remainingTicks > 0)
            {
                // An early firing re-arms for the remaining time, rounded up to whole milliseconds
                // with a minimum of 1. For example, 2,500 ticks at 10,000,000 per second is 0.25
                // ms, which gives 1 ms.
                var dueMs = (int)Math.Max(1, Math.Ceiling(
                    remainingTicks * 1000d / Stopwatch.Frequency));
                watch.Timer!.Change(dueMs, Timeout.Infinite);
                return;
            }
        }

        End(watch, "expired");
    }

    /// <summary>
    /// Ends are collected while enumerating _live under the lock and finished afterwards. Finishing
    /// can reach CompleteLocked, which removes entries from _live, and that must not happen during
    /// the enumeration.
    /// </summary>
    private void EndAll(string reason, bool disposing)
    {
        var ended = new List<EndWork>(8);
        lock (_gate)
        {
            if (disposing)
            {
                _disposed = true;
            }

            foreach (var watch in _live.Values)
            {
                ended.Add(EndLocked(watch, reason));
            }
        }

        foreach (var work in ended)
        {
            FinishEnd(work);
        }
    }

    /// <summary>
    /// Can be called repeatedly and from any thread. The state change happens under the lock; timer
    /// disposal and handler removal happen after it.
    /// </summary>
    private void End(Watch watch, string reason)
    {
        EndWork work;
        lock (_gate)
        {
            work = EndLocked(watch, reason);
        }

        FinishEnd(work);
    }

    /// <summary>
    /// Only the first call records the reason and publishes Ended through Volatile.Write for
    /// unlocked readers. It also takes the timer out of the watch, so exactly one caller disposes
    /// it. UI cleanup is requested only when it has not succeeded and is not already queued.
    /// </summary>
    private static EndWork EndLocked(Watch watch, string reason)
    {
        Timer? timer = null;
        if (!watch.Ended)
        {
            watch.EndReason = reason;
            watch.Active = false;
            Volatile.Write(ref watch.Ended, true);
            timer = watch.Timer;
            watch.Timer = null;
        }

        var queueCleanup = !watch.UiCleaned && !watch.CleanupQueued;
        if (queueCleanup)
        {
            watch.CleanupQueued = true;
        }

        return new EndWork(watch, timer, queueCleanup);
    }

    private void FinishEnd(EndWork work)
    {
        var timer = work.Timer;
        if (timer is not null)
        {
            try
            {
                // The returned task completes once pending callbacks finish. When it is still
                // pending, for example when End runs inside this timer's own callback, the drain
                // is awaited in the background.
                var dispose = timer.DisposeAsync();
                if (dispose.IsCompletedSuccessfully)
                {
                    dispose.GetAwaiter().GetResult();
                    TimerDrained(work.Watch);
                }
                else
                {
                    _ = DrainTimerAsync(work.Watch, dispose);
                }
            }
            catch (Exception)
            {
                lock (_gate)
                {
                    // TimerDrained never becomes true after this, so the watch stays in _live and
                    // counts in PendingCleanupCount.
                    work.Watch.CleanupIssue = "timer_drain_failed";
                }
            }
        }

        if (!work.Cleanup)
        {
            return;
        }

        // On the UI thread, cleanup runs inline; from other threads it is posted.
        if (Dispatcher.UIThread.CheckAccess())
        {
            CleanupOnUi(work.Watch);
            return;
        }

        // The cleanup delegate is already allocated with the watch.
        try
        {
            Dispatcher.UIThread.Post(work.Watch.CleanupAction);
        }
        catch (Exception)
        {
            lock (_gate)
            {
                // Clearing CleanupQueued lets a later Refresh from Poll or Stop post the cleanup
                // again.
                work.Watch.CleanupQueued = false;
                work.Watch.CleanupIssue = "ui_cleanup_not_queued";
            }
        }
    }

    private async Task DrainTimerAsync(Watch watch, ValueTask drain)
    {
        try
        {
            await drain.ConfigureAwait(false);
            TimerDrained(watch);
        }
        catch (Exception)
        {
            lock (_gate)
            {
                watch.CleanupIssue = "timer_drain_failed";
            }
        }
    }

    /// <summary>
    /// Completion also needs UI cleanup, so whichever of the two finishes last moves the watch out
    /// of _live.
    /// </summary>
    private void TimerDrained(Watch watch)
    {
        lock (_gate)
        {
            watch.TimerDrained = true;
            CompleteLocked(watch);
        }
    }

    /// <summary>
    /// Attempts every target and guard even after one fails to unsubscribe.
    /// </summary>
    private void CleanupOnUi(Watch watch)
    {
        Dispatcher.UIThread.VerifyAccess();
        var clean = true;
        foreach (var subscription in watch.Targets)
        {
            if (subscription is not null && !subscription.Unsubscribe())
            {
                clean = false;
            }
        }

        foreach (var guard in watch.Guards)
        {
            if (guard is not null && !guard.Unsubscribe())
            {
                clean = false;
            }
        }

        lock (_gate)
        {
            // CleanupQueued is cleared even on failure so Refresh can queue cleanup again;
            // UiCleaned stays false, which keeps the watch live.
            watch.CleanupQueued = false;
            watch.UiCleaned = clean;
            if (!clean)
            {
                watch.CleanupIssue = "ui_unsubscribe_failed";
            }

            CompleteLocked(watch);
        }
    }

    /// <summary>
    /// Requires Ended, UiCleaned and TimerDrained, and removes only this same instance from _live.
    /// Unpublished watches are dropped. Otherwise the oldest entries are evicted until fewer than
    /// 16 remain, so at most 16 are kept.
    /// </summary>
    private void CompleteLocked(Watch watch)
    {
        if (!watch.Ended || !watch.UiCleaned || !watch.TimerDrained
            || !_live.TryGetValue(watch.Id, out var current)
            || !ReferenceEquals(current, watch))
        {
            return;
        }

        _live.Remove(watch.Id);
        if (!watch.Published)
        {
            return;
        }

        while (_completed.Count >= 16 && _completedOrder.TryDequeue(out var old))
        {
            _completed.Remove(old);
        }

        _completed.Add(watch.Id, watch);
        _completedOrder.Enqueue(watch.Id);
    }

    private static Snapshot SnapshotLocked(Watch watch, long after, int limit)
    {
        // The oldest retained sequence; for an empty ring it is Latest+1, which makes the
        // available range empty.
        var first = watch.Count == 0 ? watch.Latest + 1 : watch.Ring[watch.Head].Sequence;
        // For example, a capacity-4 ring after events 1 to 6 has Count 4, Latest 6 and first 3.
        // With after 0 and limit 10, availableAfter is 2 and available is 4, so events 3 to 6 are
        // returned, next is 6, CursorGap is true and HasMore is false. With after 4 and limit 1,
        // only event 5 is returned and HasMore is true.
        var availableAfter = Math.Max(after, first - 1);
        var available = (int)Math.Min(
            watch.Count,
            Math.Max(0, watch.Latest - availableAfter));
        var events = new EventSlot[Math.Min(limit, available)];
        var next = after;
        for (var index = 0; index < events.Length; index++)
        {
            var sequence = Math.Max(after + 1, first) + index;
            // The sequence minus first is the offset from Head, wrapped around the ring length.
            var at = (watch.Head + (int)(sequence - first)) % watch.Ring.Length;
            events[index] = watch.Ring[at];
            next = events[index].Sequence;
        }

        // When no events are returned, next stays equal to after. PendingCleanup is true for an
        // ended watch whose handlers or timer have not been released yet.
        return new Snapshot(
            watch.Id,
            watch.Ended ? "ended" : "active",
            watch.EndReason,
            events,
            first,
            watch.Latest,
            next,
            watch.Dropped,
            after < first - 1,
            watch.Latest > next,
            watch.Ended && (!watch.UiCleaned || !watch.TimerDrained),
            watch.TimerDrained,
            watch.ExpiresAt,
            watch.CleanupIssue);
    }

    /// <summary>
    /// Builds the response outside the lock from the copied snapshot. Property names are cut to 64
    /// characters before McpUiSafeValue.Text is applied.
    /// </summary>
    private static McpUiDiagnosticsResult Result(Snapshot snapshot)
    {
        var values = new object[snapshot.Events.Length];
        for (var index = 0; index < values.Length; index++)
        {
            var slot = snapshot.Events[index];
            var name = slot.PropertyName.Length > 64
                ? slot.PropertyName[..64]
                : slot.PropertyName;
            values[index] = new
            {
                sequence = slot.Sequence,
                timestamp_utc = slot.TimestampUtc,
                node_id = slot.NodeId,
                property = McpUiSafeValue.Text(name),
                event_type = "property_changed",
            };
        }

        return McpUiDiagnosticsResult.Success(new
        {
            watch_id = snapshot.WatchId,
            state = snapshot.State,
            end_reason = snapshot.EndReason,
            events = values,
            first_available_sequence = snapshot.FirstAvailableSequence,
            latest_sequence = snapshot.LatestSequence,
            next_sequence = snapshot.NextSequence,
            dropped = snapshot.Dropped,
            cursor_gap = snapshot.CursorGap,
            has_more = snapshot.HasMore,
            pending_cleanup = snapshot.PendingCleanup,
            timer_drained = snapshot.TimerDrained,
            expires_at_utc = snapshot.ExpiresAtUtc,
            cleanup_issue = snapshot.CleanupIssue,
            value_approximate = false,
            exact = true,
        });
    }

    /// <summary>
    /// Every error shares one message, and only the code tells them apart.
    /// </summary>
    private static McpUiDiagnosticsResult Error(string code) => McpUiDiagnosticsResult.Error(
        code,
        "The property watch request could not be completed. Check current watch identity, bounds, permissions and pending cleanup.");

    /// <summary>
    /// Thrown only along Start's path, including Subscription construction and Subscribe; Start's
    /// catch turns the code into an error result after ending the watch.
    /// </summary>
    private sealed class StartException(string code) : Exception
    {
        internal string Code { get; } = code;
    }

    /// <summary>
    /// One recorded change. Sequences start at 1 and rise by one per recorded change within a
    /// watch, including changes later overwritten in the ring.
    /// </summary>
    private readonly record struct EventSlot(
        long Sequence,
        DateTimeOffset TimestampUtc,
        string NodeId,
        string PropertyName);

    /// <summary>
    /// Carries the decisions made under the lock to FinishEnd, which acts on them after the lock is
    /// released.
    /// </summary>
    private readonly record struct EndWork(Watch Watch, Timer? Timer, bool Cleanup);

    /// <summary>
    /// Copied under the lock so that the response can be built without holding it.
    /// </summary>
    private sealed record Snapshot(
        string WatchId,
        string State,
        string? EndReason,
        EventSlot[] Events,
        long FirstAvailableSequence,
        long LatestSequence,
        long NextSequence,
        long Dropped,
        bool CursorGap,
        bool HasMore,
        bool PendingCleanup,
        bool TimerDrained,
        DateTimeOffset ExpiresAtUtc,
        string? CleanupIssue);

    /// <summary>
    /// Per-watch state; its mutable fields are changed only under the owner's _gate, apart from the
    /// volatile reads of Ended.
    /// </summary>
    private sealed class Watch
    {
        internal Watch(
            McpUiWatchService owner,
            int targets,
            HashSet<string>? properties,
            int capacity,
            long generation)
        {
            // The "N" format yields 32 hex digits, so ids are 38 characters long.
            Id = "watch:" + Guid.NewGuid().ToString("N");
            Targets = new Subscription?[targets];
            // Fixed at 32 slots, shared by the ancestors of all targets.
            Guards = new Subscription?[32];
            Properties = properties;
            Ring = new EventSlot[capacity];
            Generation = generation;
            // Created once, so FinishEnd can post cleanup for this watch without building a new
            // delegate.
            CleanupAction = () => owner.CleanupOnUi(this);
            // The static callback receives the owner and the watch through the state tuple.
            // Infinite due and period values leave the timer disarmed until Start calls Change.
            Timer = new Timer(static state =>
            {
                var (watchService, target) = ((McpUiWatchService Owner, Watch Watch))state!;
                watchService.OnTimer(target);
            }, (owner, this), Timeout.Infinite, Timeout.Infinite);
        }

        internal string Id { get; }
        internal Subscription?[] Targets { get; }
        internal Subscription?[] Guards { get; }
        internal HashSet<string>? Properties { get; }
        internal EventSlot[] Ring { get; }
        internal long Generation { get; }
        internal Action CleanupAction { get; }
        /// <summary>
        /// Set to null by EndLocked once the timer has been handed off for disposal.
        /// </summary>
        internal Timer? Timer;
        internal bool Active;
        internal bool Published;
        internal bool Ended;
        internal bool UiCleaned;
        internal bool TimerDrained;
        internal bool CleanupQueued;
        internal string? CleanupIssue;
        internal string? EndReason;
        /// <summary>
        /// Head is the ring index of the oldest event, and Count is the number of events held.
        /// </summary>
        internal int Head;
        internal int GuardCount;
        internal int Count;
        /// <summary>
        /// Latest is the last assigned sequence, 0 before any event; Dropped counts events
        /// overwritten when the ring was full.
        /// </summary>
        internal long Latest;
        internal long Dropped;
        /// <summary>
        /// Measured in Stopwatch ticks; it stays 0 until Start activates the watch.
        /// </summary>
        internal long Deadline;
        internal DateTimeOffset ExpiresAt;
    }

    /// <summary>
    /// Manages one node's handlers: PropertyChanged, detach for visuals, and Closed on its Window.
    /// The node and window are held weakly, so Refresh can detect when either has been collected.
    /// </summary>
    private sealed class Subscription(
        McpUiWatchService owner,
        Watch watch,
        string nodeId,
        AvaloniaObject node,
        bool isGuard = false)
    {
        /// <summary>
        /// Captured at construction; a name over 256 characters throws UI_WATCH_LIMIT and fails the
        /// start.
        /// </summary>
        private string? _originalName = CaptureName(node);
        private bool _propertySubscribed;
        private bool _detachSubscribed;
        private bool _closedSubscribed;

        internal string NodeId { get; } = nodeId;
        internal bool IsGuard { get; } = isGuard;
        internal WeakReference<AvaloniaObject> Node { get; } = new(node);
        /// <summary>
        /// Set only when the node's top level at construction is a Window; otherwise it stays null
        /// and no Closed handler is attached.
        /// </summary>
        internal WeakReference<Window>? Window { get; } = node is Visual visual
            && TopLevel.GetTopLevel(visual) is Window root
            ? new WeakReference<Window>(root)
            : null;

        private static string? CaptureName(AvaloniaObject target)
        {
            var name = (target as StyledElement)?.Name;
            return name?.Length > 256 ? throw new StartException("UI_WATCH_LIMIT") : name;
        }

        /// <summary>
        /// A collected node or one that is not a StyledElement counts as unchanged; a live name is
        /// compared with the captured one by reference.
        /// </summary>
        internal bool ScopeNameUnchanged() => !Node.TryGetTarget(out var target)
            || target is not StyledElement styled
            || ReferenceEquals(styled.Name, _originalName);

        /// <summary>
        /// Throws UI_WATCH_START_FAILED if the node has been collected. Each flag is set right
        /// after its handler is attached, so Unsubscribe removes only what was actually attached.
        /// </summary>
        internal void Subscribe()
        {
            Dispatcher.UIThread.VerifyAccess();
            if (!Node.TryGetTarget(out var target))
            {
                throw new StartException("UI_WATCH_START_FAILED");
            }

            target.PropertyChanged += OnPropertyChanged;
            _propertySubscribed = true;
            if (target is Visual visual)
            {
                visual.DetachedFromVisualTree += OnDetached;
                _detachSubscribed = true;
            }

            if (Window is not null && Window.TryGetTarget(out var window))
            {
                window.Closed += OnClosed;
                _closedSubscribed = true;
            }
        }

        internal bool Unsubscribe()
        {
            Dispatcher.UIThread.VerifyAccess();
            // The local named clean is set when a removal throws, which makes the method return
            // false. The matching flag also stays true, because its reset follows the removal.
            var clean = false;
            if (Node.TryGetTarget(out var target))
            {
                try
                {
                    if (_propertySubscribed)
                    {
                        target.PropertyChanged -= OnPropertyChanged;
                        _propertySubscribed = false;
                    }
                }
                catch (Exception)
                {
                    clean = true;
                }

                try
                {
                    if (_detachSubscribed && target is Visual visual)
                    {
                        visual.DetachedFromVisualTree -= OnDetached;
                        _detachSubscribed = false;
                    }
                }
                catch (Exception)
                {
                    clean = true;
                }
            }
            else
            {
                // The weak reference already proved this target is unreachable.
                // Keeping a stale flag would make every later best-effort ended
                // snapshot look uncleaned even though there is nothing to remove.
                _propertySubscribed = false;
                _detachSubscribed = false;
            }

            if (Window is not null && Window.TryGetTarget(out var window))
            {
                try
                {
                    if (_closedSubscribed)
                    {
                        window.Closed -= OnClosed;
                        _closedSubscribed = false;
                    }
                }
                catch (Exception)
                {
                    clean = true;
                }
            }
            else
            {
                // A collected window needs no handler removal.
                _closedSubscribed = false;
            }

            // Releases the captured name; ScopeNameUnchanged now compares a live name against
            // null.
            _originalName = null;
            return !clean && !_propertySubscribed && !_detachSubscribed && !_closedSubscribed;
        }

        private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
        {
            owner.PropertyChanged(watch, this, sender, args);
        }

        private void OnDetached(object? sender, VisualTreeAttachmentEventArgs args)
        {
            // Detaching any target or guard from the visual tree ends the watch.
            owner.End(watch, "detached");
        }

        private void OnClosed(object? sender, EventArgs args)
        {
            // Closing the window that was the node's top level ends the watch.
            owner.End(watch, "window_closed");
        }
    }
}
