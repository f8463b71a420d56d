using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// The one audio clock of a scene: every 10 ms it mixes the scene once and hands the mix to each
/// registered sink and to the monitor device, so every source is consumed exactly once however many
/// outputs listen. The mix thread runs only while a sink, a monitor or meter demand exists.
/// A source-submix driver mixes the sources alone, without the program limiter.
/// </summary>
internal sealed class SceneAudioMixDriver : IDisposable
{
    private static readonly AudioDiagnosticsRegistry s_diagnostics = new();

    private readonly AudioMixer _mixer;
    private readonly int _diagnosticsId;
    private readonly AudioDiagnosticsJournal _journal;
    private long _monitorWriteFailures;
    private readonly Lock _gate = new();
    // Held for the length of one tick; DrainInFlightTicks passes it once the tick in flight ends.
    private readonly Lock _tickGate = new();
    private readonly List<OutputSinkLease<IAudioOutputSink>> _sinks = [];
    private OutputSinkLease<IAudioPlaybackDevice>? _monitor;
    private bool _metersDemand;
    private bool _disposed;
    private Thread? _thread;
    private CancellationTokenSource? _loopCancellation;
    private int _mixThreadId;

    internal SceneAudioMixDriver(RecordingScene scene, bool sourceSubmix)
    {
        ArgumentNullException.ThrowIfNull(scene);
        _mixer = new AudioMixer(scene, 48_000, 2, 1, outputLimiter: !sourceSubmix, sourceSubmix);
        (_diagnosticsId, _journal) = s_diagnostics.Register();
    }

    /// <summary>The mix as the driver last published it: program, sources and loop health.</summary>
    internal AudioDiagnosticsSnapshot CaptureDiagnostics(bool includeHistory) =>
        _journal.CaptureSnapshot(MonotonicClock.NowNs, includeHistory);

    internal AudioMixer Mixer => _mixer;

    internal bool IsRunning
    {
        get { using var _ = _gate.EnterScope(); return _thread is not null; }
    }

    internal OutputSinkLease<IAudioOutputSink> RegisterAudioSink(IAudioOutputSink sink, string? routeId = null,
        OutputMediaAdmissionGate? mediaAdmission = null, OutputRuntimeMetricsSession? runtimeMetrics = null)
    {
        ArgumentNullException.ThrowIfNull(sink);
        var lease = new OutputSinkLease<IAudioOutputSink>(
            string.IsNullOrWhiteSpace(routeId) ? sink.GetType().Name : routeId, sink, null, mediaAdmission, runtimeMetrics);
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _sinks.Add(lease);
            EnsureLoopLocked();
        }
        return lease;
    }

    /// <summary>Registers several sinks at once, so they all receive the same first tick; leases in order.</summary>
    internal OutputSinkLease<IAudioOutputSink>[] RegisterAudioSinks(IReadOnlyList<AudioSinkRegistration> registrations)
    {
        ArgumentNullException.ThrowIfNull(registrations);
        var leases = new OutputSinkLease<IAudioOutputSink>[registrations.Count];
        for (var i = 0; i < leases.Length; i++)
        {
            var registration = registrations[i];
            ArgumentNullException.ThrowIfNull(registration.Sink);
            leases[i] = new OutputSinkLease<IAudioOutputSink>(
                string.IsNullOrWhiteSpace(registration.Label) ? registration.Sink.GetType().Name : registration.Label,
                registration.Sink, null, registration.MediaAdmission, registration.RuntimeMetrics);
        }
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _sinks.AddRange(leases);
            if (leases.Length != 0) EnsureLoopLocked();
        }
        return leases;
    }

    /// <summary>
    /// Lets the sink receive audio through the cutoff, then stops it. A cutoff the mix does not
    /// reach within the timeout stops the sink anyway and reports it as late.
    /// </summary>
    internal async Task<OutputSinkLeaseStopResult> StopAudioSinkAtCutoffAsync(
        OutputSinkLease<IAudioOutputSink> lease, long cutoffTimestampNs, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(lease);
        var reached = true;
        if (cutoffTimestampNs > 0)
        {
            try { await lease.WaitForProcessedMediaThroughAsync(cutoffTimestampNs).WaitAsync(timeout).ConfigureAwait(false); }
            catch (TimeoutException) { reached = false; }
        }
        var result = StopAudioSink(lease, timeout);
        return reached ? result : OutputSinkLeaseStopResult.LateSink;
    }

    internal OutputSinkLeaseStopResult StopAudioSink(OutputSinkLease<IAudioOutputSink> lease, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(lease);
        using (_gate.EnterScope())
        {
            _sinks.Remove(lease);
            StopLoopIfIdleLocked();
        }
        return StopLease(lease, timeout);
    }

    /// <summary>The monitor device plays the mix's monitor bus; one device at a time.</summary>
    internal OutputSinkLease<IAudioPlaybackDevice> RegisterAudioMonitor(IAudioPlaybackDevice playback)
    {
        ArgumentNullException.ThrowIfNull(playback);
        var lease = new OutputSinkLease<IAudioPlaybackDevice>("audio-monitor", playback);
        using (_gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_monitor is not null)
                throw new InvalidOperationException("An audio monitor is already registered.");
            _monitor = lease;
            EnsureLoopLocked();
        }
        return lease;
    }

    internal OutputSinkLeaseStopResult StopAudioMonitor(OutputSinkLease<IAudioPlaybackDevice> lease, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(lease);
        using (_gate.EnterScope())
        {
            if (ReferenceEquals(_monitor, lease)) _monitor = null;
            StopLoopIfIdleLocked();
        }
        return StopLease(lease, timeout);
    }

    /// <summary>Meters read the mixer's levels, so a visible meter keeps the mix running.</summary>
    internal void SetMetersDemand(bool demand)
    {
        using var _ = _gate.EnterScope();
        if (_disposed) return;
        _metersDemand = demand;
        if (demand) EnsureLoopLocked();
        else StopLoopIfIdleLocked();
    }

    /// <summary>Waits for the tick in flight, so a source exchanged afterwards is never read by it.</summary>
    internal void DrainInFlightTicks()
    {
        if (Volatile.Read(ref _mixThreadId) == Environment.CurrentManagedThreadId) return;
        _tickGate.Enter();
        _tickGate.Exit();
    }

    public void Dispose()
    {
        Thread? thread;
        OutputSinkLease<IAudioOutputSink>[] sinks;
        OutputSinkLease<IAudioPlaybackDevice>? monitor;
        using (_gate.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
            sinks = [.. _sinks];
            _sinks.Clear();
            monitor = _monitor;
            _monitor = null;
            thread = StopLoopLocked();
        }
        foreach (var lease in sinks) lease.StopAccepting();
        monitor?.StopAccepting();
        if (thread is not null && thread != Thread.CurrentThread) thread.Join();
        s_diagnostics.Unregister(_diagnosticsId);
        _mixer.Dispose();
    }

    private static OutputSinkLeaseStopResult StopLease<TSink>(OutputSinkLease<TSink> lease, TimeSpan timeout)
        where TSink : class => lease.Stop(timeout);

    private void EnsureLoopLocked()
    {
        if (_thread is not null) return;
        var cancellation = new CancellationTokenSource();
        _loopCancellation = cancellation;
        _thread = new Thread(() => MixLoop(cancellation.Token)) { IsBackground = true, Name = "CallaVia-SceneAudioMix" };
        _thread.Start();
    }

    private void StopLoopIfIdleLocked()
    {
        if (_sinks.Count == 0 && _monitor is null && !_metersDemand) StopLoopLocked();
    }

    private Thread? StopLoopLocked()
    {
        var thread = _thread;
        _thread = null;
        _loopCancellation?.Cancel();
        _loopCancellation = null;
        return thread;
    }

    private void MixLoop(CancellationToken ct)
    {
        Volatile.Write(ref _mixThreadId, Environment.CurrentManagedThreadId);
        var clock = new StopwatchAudioMixDeadlineClock();
        var startTimestampNs = MonotonicClock.NowNs;
        var framesPerTick = _mixer.SamplesPerFrame / _mixer.Channels;
        var intervals = 0L;
        _mixer.BeginReaderEpoch();
        _journal.BeginLoop();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                OutputSinkLease<IAudioOutputSink>[] sinks;
                OutputSinkLease<IAudioPlaybackDevice>? monitor;
                using (_gate.EnterScope())
                {
                    sinks = [.. _sinks];
                    monitor = _monitor;
                }
                using (_tickGate.EnterScope())
                {
                    var tickTimestampNs = AudioMixDeadlinePolicy.GetTickTimestampNs(
                        startTimestampNs, intervals, _mixer.SampleRate, framesPerTick);
                    var mixTimestampNs = _mixer.MixAllTracks(tickTimestampNs);
                    _journal.TryPublish(MonotonicClock.NowNs,
                        _mixer.CaptureProgramDiagnostics(_mixer.LastMixHasOutput),
                        new AudioMonitorDiagnostics(monitor is not null, null,
                            Interlocked.Read(ref _monitorWriteFailures), 0, _mixer.ProgramMonitoringBlocked),
                        LoudnessReading.None,
                        _mixer.CaptureSourceDiagnostics(),
                        _mixer.CaptureBusDiagnostics(),
                        _mixer.UnresolvedSendCount);
                    foreach (var lease in sinks) EmitTo(lease, mixTimestampNs);
                    if (monitor is not null && monitor.TryAcquire())
                    {
                        try
                        {
                            var monitorMix = _mixer.LastMonitorFrame;
                            if (!monitorMix.IsEmpty) monitor.Sink.WriteSamples(monitorMix);
                        }
                        catch (Exception error)
                        {
                            Interlocked.Increment(ref _monitorWriteFailures);
                            monitor.StopAccepting();
                            DiagnosticsLogger.Warn(nameof(SceneAudioMixDriver), $"Audio monitor write failed: {error.Message}");
                        }
                        finally { monitor.Release(); }
                    }
                }
                intervals++;
                AudioMixDeadlinePolicy.WaitUntilNextDeadline(clock, intervals, _mixer.SampleRate, framesPerTick, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            _journal.EndLoop();
            Volatile.Write(ref _mixThreadId, 0);
        }
    }

    private void EmitTo(OutputSinkLease<IAudioOutputSink> lease, long mixTimestampNs)
    {
        if (!lease.TryAcquireMedia(mixTimestampNs)) return;
        try
        {
            lease.Sink.Emit(_mixer, mixTimestampNs);
            lease.PublishProcessedMediaThrough(mixTimestampNs);
        }
        catch (Exception error)
        {
            // A failing sink stops receiving; it alone learns of its failure.
            lease.StopAccepting();
            lease.ReportMediaProcessingFailure(error);
            if (lease.Sink is IAudioOutputTerminalSink terminal)
            {
                try { terminal.ReportTerminalFailure(error); }
                catch (Exception report) { DiagnosticsLogger.Error(nameof(SceneAudioMixDriver), report); }
            }
        }
        finally { lease.Release(); }
    }
}
