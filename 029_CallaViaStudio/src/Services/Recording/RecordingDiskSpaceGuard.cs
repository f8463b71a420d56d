using System.Diagnostics.CodeAnalysis;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.Notifications;

namespace CallaVia.Studio.Services.Recording;

/// <summary>
/// Owns the one periodic disk check. Every recording still in its write phase
/// is sampled each period, and is stopped through the engine's normal
/// cancellation before its volume falls below the reserve its own stop drain
/// needs. The monitor is started by the first recording that exists and
/// retires once no writing recording remains.
/// </summary>
internal sealed class RecordingDiskSpaceGuard : IAsyncDisposable
{
    private readonly IRecordingVolumeSpaceReader _volumes;
    private readonly Func<IReadOnlyList<RecordingDiskSpaceTarget>> _activeTargets;
    private readonly Func<RecordingDiskSpaceTarget, Task> _stopTarget;
    private readonly Action<RecordingDiskSpaceSnapshot> _publish;
    private readonly INotificationService? _notifications;
    private readonly Func<long> _nowMs;
    private readonly TimeSpan _interval;

    private CancellationTokenSource? _loopCancellation;
    private Task? _loop;
    private bool _loopRunning;
    private bool _disposed;

    /// <summary>
    /// Volume identities on Windows compare without case, so two spellings of one drive letter
    /// share a single state and reading.
    /// </summary>
    private static StringComparer VolumeComparer =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Identities resolved once per recording, so a Windows mount-point probe
    /// happens per output rather than per period. Forgotten with the recording.
    /// </summary>
    private readonly Dictionary<int, string?> _targetVolumes = new();

    /// <summary>
    /// Keyed by volume identity, not by recording: several recordings on one volume share one rate
    /// tracker, one reserve and one announcement level.
    /// </summary>
    private readonly Dictionary<string, VolumeState> _volumeStates = new(VolumeComparer);

    /// <summary>
    /// One in-flight settlement per stopped recording, awaited by whoever
    /// stops it afterwards.
    /// </summary>
    private readonly Dictionary<int, Task> _stops = new();

    /// <summary>
    /// Recordings already told why they were stopped, so a stop that outlives
    /// the recording it named is not announced again.
    /// </summary>
    private readonly HashSet<int> _stopAnnounced = new();

    private readonly Lock _loopLock = new();

    internal RecordingDiskSpaceGuard(
        IRecordingVolumeSpaceReader volumes,
        Func<IReadOnlyList<RecordingDiskSpaceTarget>> activeTargets,
        Func<RecordingDiskSpaceTarget, Task> stopTarget,
        Action<RecordingDiskSpaceSnapshot> publish,
        INotificationService? notifications,
        Func<long>? nowMs = null,
        TimeSpan? interval = null)
    {
        _volumes = volumes ?? throw new ArgumentNullException(nameof(volumes));
        _activeTargets = activeTargets ?? throw new ArgumentNullException(nameof(activeTargets));
        _stopTarget = stopTarget ?? throw new ArgumentNullException(nameof(stopTarget));
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));
        _notifications = notifications;
        _nowMs = nowMs ?? (() => Environment.TickCount64);
        _interval = interval ?? RecordingDiskSpacePolicy.CheckInterval;
    }

    /// <summary>
    /// Starts the periodic loop when a recording has begun writing and none
    /// already runs. Called at every transition that can add a writing
    /// recording, including transitions the manager cannot observe.
    /// </summary>
    internal void OnTargetsChanged()
    {
        using (_loopLock.EnterScope())
        {
            if (_disposed || _loopRunning)
                return;

            _loopRunning = true;
            // A loop that retired on its own leaves its source behind; it is disposed only here,
            // when a new loop takes its place.
            _loopCancellation?.Dispose();
            _loopCancellation = new CancellationTokenSource();
            var token = _loopCancellation.Token;
            // The loop observes only this token, so a later OnTargetsChanged never cancels a
            // running loop; it finds _loopRunning set and returns.
            _loop = Task.Run(() => RunAsync(token), CancellationToken.None);
        }
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            using var timer = new PeriodicTimer(_interval);
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                // The retire decision is taken again under the lock, because a recording may have
                // started between Check and here; OnTargetsChanged, which runs under the same
                // lock, would otherwise see _loopRunning still true and start no loop.
                if (!Check())
                {
                    using (_loopLock.EnterScope())
                    {
                        if (token.IsCancellationRequested || _activeTargets().Count == 0)
                        {
                            _loopRunning = false;
                            return;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Shutdown or service disposal.
        }
        catch (Exception ex)
        {
            // Without the monitor a recording would be allowed to fill its disk,
            // which is the failure it exists to prevent: it must not die silently.
            DiagnosticsLogger.Error(
                nameof(RecordingDiskSpaceGuard),
                $"Disk-space monitoring stopped by an unexpected failure: {ex}");
        }
        finally
        {
            using (_loopLock.EnterScope())
            {
                // Cleared on every exit, including a crash, so the next OnTargetsChanged can start
                // a fresh loop.
                _loopRunning = false;
            }
        }
    }

    /// <summary>
    /// Reads every watched volume once and acts on the result. Returns whether
    /// recordings remain writing, so the loop retires once the last one ends.
    /// Exposed for offline tests, which drive it directly.
    /// </summary>
    /// <remarks>
    /// The error handling is deliberately narrow rather than broad. Each volume's
    /// read is caught separately so one unreadable volume leaves the others
    /// watched, and anything else is left to propagate so the loop logs it.
    /// </remarks>
    [SuppressMessage(
        "Major Code Smell",
        "S3267:Loops should be simplified with LINQ expressions",
        Justification = "The body tracks time between reads, reports only on a level transition, and publishes the strictest reading found - per-iteration state that has no direct LINQ form.")]
    internal bool Check()
    {
        var targets = _activeTargets();
        var now = _nowMs();

        // Runs before the empty case so that every per-recording cache is cleared once the last
        // recording ends.
        ForgetEndedTargets(targets);

        if (targets.Count == 0)
        {
            _volumeStates.Clear();
            _publish(RecordingDiskSpaceSnapshot.Idle);
            return false;
        }

        var byVolume = new Dictionary<string, List<RecordingDiskSpaceTarget>>(VolumeComparer);
        string? unmonitoredPath = null;
        foreach (var target in targets)
        {
            var volume = ResolveVolume(target);
            if (volume is null)
            {
                // Only the first unresolvable path is kept; the snapshot carries one example path,
                // not a list.
                unmonitoredPath ??= target.Path;
                continue;
            }

            if (!byVolume.TryGetValue(volume, out var onVolume))
                byVolume[volume] = onVolume = new List<RecordingDiskSpaceTarget>();
            onVolume.Add(target);
        }

        // Runs after grouping, so a volume whose last recording ended loses its rate history and
        // announcement level, and a later recording on it starts fresh.
        ForgetEndedVolumes(byVolume);

        // The strictest reading among the watched volumes becomes "the
        // recording's disk space". Every volume is still checked: a recording
        // on an unwatched volume is reported, never silently ignored.
        RecordingDiskSpaceSnapshot? strictest = null;
        foreach (var (volume, onVolume) in byVolume)
        {
            var reading = CheckVolume(volume, onVolume, now);
            if (reading is null)
            {
                unmonitoredPath ??= onVolume[0].Path;
                continue;
            }

            if (strictest is null || IsTighter(reading.Value, strictest.Value))
                strictest = reading;
        }

        // With every volume unreadable the result is Idle carrying only UnmonitoredPath, so the
        // path is still reported.
        _publish((strictest ?? RecordingDiskSpaceSnapshot.Idle) with { UnmonitoredPath = unmonitoredPath });
        return true;
    }

    /// <summary>
    /// Reads, records and acts on one volume. Returns <see langword="null"/>
    /// when the volume cannot be read, so its recordings are reported as
    /// unmonitored instead of being assumed safe.
    /// </summary>
    private RecordingDiskSpaceSnapshot? CheckVolume(string volume, List<RecordingDiskSpaceTarget> onVolume, long now)
    {
        if (!_volumeStates.TryGetValue(volume, out var state))
            _volumeStates[volume] = state = new VolumeState();

        long freeBytes;
        try
        {
            freeBytes = _volumes.GetAvailableFreeSpace(volume);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Logged once: the period keeps running, and without a watch on
            // this volume a lost mount must not cost more than attention.
            if (!state.ReadFailureReported)
            {
                state.ReadFailureReported = true;
                DiagnosticsLogger.Warn(
                    nameof(RecordingDiskSpaceGuard),
                    $"Free space of {volume} could not be read; its recordings are not watched: {ex.Message}");
            }
            return null;
        }

        // Reset after a successful read, so a volume that drops out again is logged again.
        state.ReadFailureReported = false;
        state.Tracker.Add(now, freeBytes);
        var rate = state.Tracker.BytesPerSecond;

        // The reserve grows with the number of recordings on the volume: 3 files with an unknown
        // rate give 150 MiB.
        var reserve = RecordingDiskSpacePolicy.StopReserve(onVolume.Count, rate);
        var level = RecordingDiskSpacePolicy.Classify(freeBytes, reserve, rate);
        var remaining = RecordingDiskSpacePolicy.Remaining(freeBytes, reserve, rate);
        var reading = new RecordingDiskSpaceSnapshot(
            IsMonitoring: true, level, volume, freeBytes, rate, remaining, UnmonitoredPath: null);

        if (level != state.LoggedLevel)
        {
            state.LoggedLevel = level;
            DiagnosticsLogger.Log(
                nameof(RecordingDiskSpaceGuard),
                $"{volume}: {level}, free {freeBytes} B, reserve {reserve} B, rate {rate?.ToString("F0") ?? "unknown"} B/s, " +
                $"recordings {onVolume.Count}");
        }

        // Exhausted always stops, and is never gated by AnnouncedLevel, so a recording that
        // survived an earlier stop attempt is retried each period.
        if (level == RecordingDiskSpaceLevel.Exhausted)
        {
            StopRecordings(volume, onVolume, reading);
        }
        else if (level >= RecordingDiskSpaceLevel.Warning && level > state.AnnouncedLevel)
        {
            state.AnnouncedLevel = level;
            _notifications?.ShowWarning(RecordingDiskSpaceText.LowTitle(level), RecordingDiskSpaceText.LowMessage(reading));
        }

        return reading;
    }

    /// <summary>
    /// Stops every recording on a volume that reached its reserve. Stops are
    /// started fire-and-forget through the manager; the in-flight task is kept
    /// so a concurrent stop of the same recording awaits it rather than
    /// issuing a second one.
    /// </summary>
    private void StopRecordings(string volume, List<RecordingDiskSpaceTarget> onVolume, RecordingDiskSpaceSnapshot reading)
    {
        foreach (var target in onVolume)
        {
            // A stop still running is not issued twice; a completed one that left the recording
            // active is issued again.
            if (_stops.TryGetValue(target.Key, out var inFlight) && !inFlight.IsCompleted)
                continue;

            if (_stopAnnounced.Add(target.Key))
            {
                DiagnosticsLogger.Warn(
                    nameof(RecordingDiskSpaceGuard),
                    $"Stopping recording {target.Key} ('{target.Path}'): {volume} has {reading.FreeBytes} B free, " +
                    $"rate {reading.BytesPerSecond?.ToString("F0") ?? "unknown"} B/s");
                _notifications?.ShowError(
                    RecordingDiskSpaceText.StoppedTitle(),
                    RecordingDiskSpaceText.StoppedMessage(volume, target.Path));
            }

            // The stored task never faults, because StopAsync logs every failure itself.
            _stops[target.Key] = StopAsync(target);
        }
    }

    private async Task StopAsync(RecordingDiskSpaceTarget target)
    {
        try
        {
            await _stopTarget(target).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(
                nameof(RecordingDiskSpaceGuard),
                $"Stopping recording {target.Key} for lack of disk space failed: {ex}");
        }
    }

    /// <summary>
    /// Resolves and remembers a recording's volume. An unresolvable file falls
    /// back to its directory's volume, and to none when even that cannot be
    /// named; either way the file keeps being watched at whatever accuracy
    /// the fallback gives.
    /// </summary>
    private string? ResolveVolume(RecordingDiskSpaceTarget target)
    {
        // A cached null is also returned, so a path that failed to resolve is neither probed nor
        // logged again.
        if (_targetVolumes.TryGetValue(target.Key, out var known))
            return known;

        string? volume;
        try
        {
            volume = _volumes.ResolveVolumeIdentity(target.Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            volume = null;
            DiagnosticsLogger.Warn(
                nameof(RecordingDiskSpaceGuard),
                $"Volume of recording {target.Key} ('{target.Path}') could not be resolved; free space is not " +
                $"watched and the recording will not be stopped before the disk fills: {ex.Message}");
        }

        _targetVolumes[target.Key] = volume;
        return volume;
    }

    private void ForgetEndedTargets(IReadOnlyList<RecordingDiskSpaceTarget> targets)
    {
        var alive = new HashSet<int>();
        foreach (var target in targets)
            alive.Add(target.Key);

        foreach (var key in new List<int>(_targetVolumes.Keys))
        {
            if (!alive.Contains(key))
                _targetVolumes.Remove(key);
        }

        foreach (var key in new List<int>(_stops.Keys))
        {
            // A stop still in flight is kept after its recording leaves the list, so whoever stops
            // it later can still await it.
            if (!alive.Contains(key) && _stops[key].IsCompleted)
                _stops.Remove(key);
        }

        _stopAnnounced.IntersectWith(alive);
    }

    private void ForgetEndedVolumes(Dictionary<string, List<RecordingDiskSpaceTarget>> byVolume)
    {
        foreach (var volume in new List<string>(_volumeStates.Keys))
        {
            if (!byVolume.ContainsKey(volume))
                _volumeStates.Remove(volume);
        }
    }

    /// <summary>
    /// "The recording's disk space" is the watched volume nearest its reserve.
    /// A volume's reading is never compared with another volume's free bytes.
    /// </summary>
    private static bool IsTighter(RecordingDiskSpaceSnapshot candidate, RecordingDiskSpaceSnapshot current)
    {
        if (candidate.Level != current.Level)
            return candidate.Level > current.Level;

        // An unknown remaining time counts as the most remaining, so a volume with a measured rate
        // wins a tie at the same level.
        var candidateRemaining = candidate.Remaining ?? TimeSpan.MaxValue;
        var currentRemaining = current.Remaining ?? TimeSpan.MaxValue;
        if (candidateRemaining != currentRemaining)
            return candidateRemaining < currentRemaining;

        return candidate.FreeBytes < current.FreeBytes;
    }

    public async ValueTask DisposeAsync()
    {
        Task? loop;
        using (_loopLock.EnterScope())
        {
            if (_disposed)
                return;
            _disposed = true;

            // Cancelled under the lock, so no new loop can start after disposal; the loop is
            // awaited outside it, because its finally takes the lock.
            _loopCancellation?.Cancel();
            loop = _loop;
        }

        if (loop is not null)
            await loop.ConfigureAwait(false);
        // Disposed only after the loop has finished, so the token is never used after its source
        // is disposed.
        _loopCancellation?.Dispose();
    }

    private sealed class VolumeState
    {
        internal RecordingVolumeSpaceTracker Tracker { get; } = new();
        internal RecordingDiskSpaceLevel LoggedLevel { get; set; }

        /// <summary>
        /// <see cref="RecordingDiskSpaceLevel.Normal"/> until the volume has
        /// been announced once, so steady recovery is silent.
        /// </summary>
        internal RecordingDiskSpaceLevel AnnouncedLevel { get; set; } = RecordingDiskSpaceLevel.Normal;

        /// <summary>
        /// A demountable volume is logged once; the monitoring period keeps
        /// running, and the recording is the visible report.
        /// </summary>
        internal bool ReadFailureReported { get; set; }
    }
}
