/*
 * A single background thread mixes the scene once per 10 ms window and hands the result to every
 * registered sink and monitor. Registration and stop calls edit the lease lists under _gate, and
 * the loop copies those lists under the same lock before each window, so a change takes effect at
 * the next tick. Each Tick runs under _tickLock, which lets DrainInFlightTicks wait for the window
 * in progress. When no sink, monitor or meter demand remains, the loop parks on _wake until a
 * registration or new meter demand signals it. Dispose sets the disposed flag, wakes and joins the
 * thread, then disposes the mixer.
 */
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Drives one scene's <see cref="AudioMixer"/> on a 10 ms clock and hands every mixed window to the
/// registered sinks and monitors, so each source is consumed exactly once however many outputs
/// listen. The loop runs only while a sink, a monitor or the meters need it.
/// </summary>
internal sealed class SceneAudioMixDriver : IDisposable
{
    /// <summary>
    /// Ten milliseconds in nanoseconds: the mix clock advances by this much per tick, and a sink's
    /// processed-through mark is the window start plus this.
    /// </summary>
    private const long WindowNs = 10_000_000;
    /// <summary>
    /// Shared by all drivers so that Interlocked.Increment gives each driver's journal a distinct
    /// id.
    /// </summary>
    private static int s_nextDriverId;

    private readonly AudioMixer _mixer;
    private readonly AudioDiagnosticsJournal _journal = new(Interlocked.Increment(ref s_nextDriverId));
    /// <summary>
    /// Guards both lease lists, _thread, _metersDemand and _disposed.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Held for the whole of each Tick and kept apart from _gate, so registering or stopping never
    /// waits for a mix to finish.
    /// </summary>
    private readonly Lock _tickLock = new();
    private readonly List<OutputSinkLease<IAudioOutputSink>> _sinks = [];
    private readonly List<OutputSinkLease<IAudioPlaybackDevice>> _monitors = [];
    private readonly AutoResetEvent _wake = new(false);
    private Thread? _thread;
    private bool _metersDemand;
    private bool _disposed;

    internal SceneAudioMixDriver(RecordingScene scene, bool sourceSubmix)
    {
        _mixer = new AudioMixer(scene, 48000, 2, 1, outputLimiter: false, sourceSubmix);
    }

    internal OutputSinkLease<IAudioOutputSink> RegisterAudioSink(
        IAudioOutputSink sink, string? routeId = null,
        OutputMediaAdmissionGate? mediaAdmission = null, OutputRuntimeMetricsSession? runtimeMetrics = null)
        => RegisterAudioSinks([new AudioSinkRegistration(sink, routeId, mediaAdmission, runtimeMetrics)])[0];

    /// <summary>Leases come back in registration order and join the mix on the same window.</summary>
    internal OutputSinkLease<IAudioOutputSink>[] RegisterAudioSinks(IReadOnlyList<AudioSinkRegistration> registrations)
    {
        ArgumentNullException.ThrowIfNull(registrations);
        // Leases are built before the lock is taken, so a null sink anywhere in the batch throws
        // before any lease is added.
        var leases = new OutputSinkLease<IAudioOutputSink>[registrations.Count];
        for (var i = 0; i < leases.Length; i++)
        {
            var r = registrations[i];
            ArgumentNullException.ThrowIfNull(r.Sink);
            leases[i] = new OutputSinkLease<IAudioOutputSink>(
                r.Label ?? r.Sink.GetType().Name, r.Sink, null, r.MediaAdmission, r.RuntimeMetrics);
        }
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The whole batch is added under one lock, so the loop's next snapshot holds all of
            // these leases or none of them.
            _sinks.AddRange(leases);
            EnsureLoopLocked();
        }
        return leases;
    }

    internal OutputSinkLease<IAudioPlaybackDevice> RegisterAudioMonitor(IAudioPlaybackDevice playback)
    {
        var lease = new OutputSinkLease<IAudioPlaybackDevice>("audio-monitor", playback);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _monitors.Add(lease);
            EnsureLoopLocked();
        }
        return lease;
    }

    internal OutputSinkLeaseStopResult StopAudioSink(OutputSinkLease<IAudioOutputSink> lease, TimeSpan timeout)
    {
        // Removing the lease first keeps it out of later snapshots, but a window that already
        // copied the list may still emit to it.
        lock (_gate) _sinks.Remove(lease);
        return lease.Stop(timeout);
    }

    /// <summary>
    /// Keeps the sink in the mix until it has processed media through <paramref name="cutoffTimestampNs"/>
    /// (or <paramref name="timeout"/> passes), then stops it.
    /// </summary>
    internal async Task<OutputSinkLeaseStopResult> StopAudioSinkAtCutoffAsync(
        OutputSinkLease<IAudioOutputSink> lease, long cutoffTimestampNs, TimeSpan timeout)
    {
        // A cutoff of zero or less skips the wait and stops the sink at once.
        if (cutoffTimestampNs > 0)
        {
            // A timeout or an InvalidOperationException is swallowed, so the sink is stopped
            // either way.
            try { await lease.WaitForProcessedMediaThroughAsync(cutoffTimestampNs).WaitAsync(timeout).ConfigureAwait(false); }
            catch (TimeoutException) { }
            catch (InvalidOperationException) { }
        }
        return StopAudioSink(lease, timeout);
    }

    internal OutputSinkLeaseStopResult StopAudioMonitor(OutputSinkLease<IAudioPlaybackDevice> lease, TimeSpan timeout)
    {
        lock (_gate) _monitors.Remove(lease);
        return lease.Stop(timeout);
    }

    /// <summary>Meters need the mix even when no output listens.</summary>
    internal void SetMetersDemand(bool demand)
    {
        lock (_gate)
        {
            _metersDemand = demand;
            // Clearing the demand does not stop the loop here; the loop notices at its next demand
            // check and goes idle.
            if (demand && !_disposed) EnsureLoopLocked();
        }
    }

    /// <summary>Returns once the window being mixed, if any, has been handed to every sink.</summary>
    internal void DrainInFlightTicks()
    {
        // Entering and at once leaving the tick lock can only succeed after any Tick currently
        // running has finished.
        using (_tickLock.EnterScope()) { }
    }

    internal AudioDiagnosticsSnapshot CaptureDiagnostics(bool includeHistory)
        => _journal.CaptureSnapshot(MonotonicClock.NowNs, includeHistory);

    private bool HasDemandLocked() => _sinks.Count > 0 || _monitors.Count > 0 || _metersDemand;

    private void EnsureLoopLocked()
    {
        // The thread is created once, on first demand; later calls only signal _wake.
        if (_thread is null)
        {
            _thread = new Thread(RunLoop) { IsBackground = true, Name = "SceneAudioMixDriver" };
            _thread.Start();
        }
        // An AutoResetEvent keeps the signal when the loop is not yet waiting, so a registration
        // made just before WaitOne is not lost.
        _wake.Set();
    }

    private void RunLoop()
    {
        while (true)
        {
            bool idle;
            lock (_gate)
            {
                if (_disposed) return;
                idle = !HasDemandLocked();
            }
            if (idle) { _wake.WaitOne(); continue; }

            _journal.BeginLoop();
            _mixer.BeginReaderEpoch();
            // Each time demand resumes, the window clock restarts from now.
            var next = MonotonicClock.NowNs;
            while (true)
            {
                OutputSinkLease<IAudioOutputSink>[] sinks;
                OutputSinkLease<IAudioPlaybackDevice>[] monitors;
                lock (_gate)
                {
                    if (_disposed || !HasDemandLocked()) break;
                    // Copies let Tick run without holding _gate.
                    sinks = [.. _sinks];
                    monitors = [.. _monitors];
                }
                using (_tickLock.EnterScope()) Tick(next, sinks, monitors);
                next += WindowNs;
                // For example, a tick that took 3 ms leaves next 7 ms ahead, so the loop sleeps 7
                // ms. A lag of up to 100 ms skips the sleep so later windows catch up.
                var waitMs = (next - MonotonicClock.NowNs) / 1_000_000;
                // After a stall the clock restarts from now instead of mixing a backlog.
                if (waitMs < -100) next = MonotonicClock.NowNs;
                else if (waitMs > 0) Thread.Sleep((int)waitMs);
            }
            _journal.EndLoop();
        }
    }

    private void Tick(
        long outputTimestampNs,
        OutputSinkLease<IAudioOutputSink>[] sinks,
        OutputSinkLease<IAudioPlaybackDevice>[] monitors)
    {
        // The scene is mixed once per window, before any output reads it, so every sink in this
        // window sees the same mixer state.
        _mixer.MixAllTracks(outputTimestampNs);
        foreach (var lease in sinks)
        {
            // A sink that refuses the window is skipped and misses it.
            if (!lease.TryAcquireMedia(outputTimestampNs)) continue;
            try
            {
                lease.Sink.Emit(_mixer, outputTimestampNs);
                // The processed-through mark moves only after Emit succeeds; a throwing sink keeps
                // its earlier mark.
                lease.PublishProcessedMediaThrough(outputTimestampNs + WindowNs);
            }
            catch (Exception ex)
            {
                lease.ReportMediaProcessingFailure(ex);
                if (lease.Sink is IAudioOutputTerminalSink terminal) terminal.ReportTerminalFailure(ex);
                DiagnosticsLogger.Error(nameof(SceneAudioMixDriver), ex);
            }
            finally { lease.Release(); }
        }

        var monitorRegistered = monitors.Length > 0;
        long writeFailures = 0;
        foreach (var lease in monitors)
        {
            if (!lease.TryAcquire()) continue;
            // Monitors receive the mixer's LastMonitorFrame instead of the mixer itself.
            try { lease.Sink.WriteSamples(_mixer.LastMonitorFrame); }
            catch (Exception ex)
            {
                writeFailures++;
                DiagnosticsLogger.Error(nameof(SceneAudioMixDriver), ex);
            }
            finally { lease.Release(); }
        }

        // The flag is true when this window's snapshot held at least one sink.
        var program = _mixer.CaptureProgramDiagnostics(sinks.Length > 0);
        var monitor = new AudioMonitorDiagnostics(monitorRegistered, null, writeFailures, 0, false);
        LoudnessReading loudness = default;
        _journal.TryPublish(outputTimestampNs, in program, in monitor, in loudness,
            _mixer.CaptureSourceDiagnostics(), _mixer.CaptureBusDiagnostics());
    }

    public void Dispose()
    {
        OutputSinkLease<IAudioOutputSink>[] sinks;
        OutputSinkLease<IAudioPlaybackDevice>[] monitors;
        Thread? thread;
        lock (_gate)
        {
            if (_disposed) return;
            // Once the flag is set, registration throws and the loop exits at its next check.
            _disposed = true;
            sinks = [.. _sinks];
            monitors = [.. _monitors];
            _sinks.Clear();
            _monitors.Clear();
            thread = _thread;
        }
        // Wakes an idle loop so it sees the flag and returns.
        _wake.Set();
        foreach (var lease in sinks) lease.StopAccepting();
        foreach (var lease in monitors) lease.StopAccepting();
        // The join is skipped when Dispose runs on the loop thread itself, since a thread joining
        // itself would never return.
        if (thread is not null && thread != Thread.CurrentThread) thread.Join();
        _journal.EndLoop();
        // Reached only after the loop thread has ended, unless Dispose runs on that thread.
        _mixer.Dispose();
        _wake.Dispose();
    }
}
