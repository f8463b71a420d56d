/*
 * Merges per-application WASAPI captures into one system-wide audio stream and publishes it to any
 * number of bounded consumers. A background loop reconciles the captured set every 250 ms. Each
 * pass reads the session and process catalogs, adds a scene item backed by a Child for each newly
 * selected root process, and retires children whose process exited, changed identity or stopped
 * capturing. Emit, the sink registered with the mix driver, scales the mixed program buffer by
 * Volume and pushes it to every connected consumer and to PacketReady. The consumer array is
 * replaced copy-on-write under _consumerGate, so Emit can read it without locking. The first
 * failure is latched and freezes the reported coverage; Dispose then tears down discovery, driver,
 * children and consumers in that order.
 */
using EngineAudioConsumer = CallaVia.Studio.Engine.Components.Audio.IAudioConsumer;
using EnginePacketConsumer = CallaVia.Studio.Engine.Components.Audio.AudioPacketConsumer;
using System.Linq;
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Components.Audio;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

/// <summary>
/// Continuously merges WASAPI application-session processes into one recording
/// system source. Newly launched processes join while capture continues.
/// </summary>
internal sealed class SystemAudioCaptureSession : IAudioCaptureSession, IAudioPacketConsumerOwner, IAudioOutputSink, IAudioOutputTerminalSink
{
    /// <summary>
    /// Static set of sessions whose cleanup failed, guarded by RetainedGate; RetainOwner adds an
    /// instance, and only a fully successful Dispose removes it, so a failed session stays
    /// reachable.
    /// </summary>
    private static readonly Lock RetainedGate = new();
    private static readonly HashSet<SystemAudioCaptureSession> RetainedOwners = [];
    private readonly SceneAudioMixDriver _driver;
    /// <summary>
    /// Holds the first terminal failure only, set once by CompareExchange; while it is non-null
    /// Emit does nothing and the discovery loop exits.
    /// </summary>
    private ExceptionDispatchInfo? _failure;
    private double _volume;
    private long _sequence;
    /// <summary>
    /// Last scene item id handed out; the increment in Reconcile is checked, so overflow throws
    /// there and is handled like any other failure to capture a process.
    /// </summary>
    private int _nextItemId;
    /// <summary>
    /// 0 while running and 1 once Dispose has begun; IsActive reads it.
    /// </summary>
    private int _closing;
    private int _activeProcessCount;
    /// <summary>
    /// Shared by failed discovery passes and incomplete-coverage passes, and used only to throttle
    /// warnings.
    /// </summary>
    private int _discoveryFailures;
    private bool _disposed;

    /// <summary>Creates and starts an automatically discovered system-audio source.</summary>
    internal SystemAudioCaptureSession(double volume = 1) : this(volume, true) { }

    private readonly RecordingScene _scene = new() { ProgramLimiterEnabled = false };
    private readonly CancellationTokenSource _stop = new();
    private readonly Lock _consumerGate = new();
    private readonly Lock _disposeGate = new();
    /// <summary>
    /// _children is keyed by PID, while _retryAfter is keyed by the whole process value and maps it
    /// to a monotonic-nanosecond deadline before the next attempt.
    /// </summary>
    private readonly Dictionary<int, Child> _children = [];
    private readonly Dictionary<ApplicationAudioProcess, long> _retryAfter = [];
    private Task _discovery = Task.CompletedTask;
    private EnginePacketConsumer[] _consumers = [];
    /// <summary>
    /// Reused output buffer of 960 floats, which is 480 stereo frames or 10 ms at 48000 Hz; a
    /// program buffer longer than this throws in Emit and becomes a terminal failure.
    /// </summary>
    private readonly float[] _scaled = new float[960];
    /// <summary>
    /// Placeholder coverage with the first flag false and empty lists, reported until the first
    /// Reconcile pass completes.
    /// </summary>
    private SystemAudioCaptureCoverage _coverage = new(false, [], [], 0, null);
    /// <summary>
    /// Once set, Coverage returns this value instead of _coverage, so the reported state stays as
    /// it was at the moment of failure.
    /// </summary>
    private SystemAudioCaptureCoverage? _terminalCoverage;
    private long _incompleteCoverageObservations;
    /// <summary>
    /// Creates an instance; with <paramref name="startCapture"/> false it stays
    /// inert and discovery is not started.
    /// </summary>
    internal SystemAudioCaptureSession(double volume, bool startCapture)
    {
        // The volume is validated first, so an invalid value throws before the driver is created.
        Volume = volume;
        _driver = new SceneAudioMixDriver(_scene, true);
        // An inert instance still owns a driver, so Dispose works the same on both paths.
        if (!startCapture) return;
        try
        {
            _driver.RegisterAudioSink(this, "system-application-submix");
            _discovery = Task.Run(DiscoverAsync);
        }
        catch
        {
            // Dispose cancels discovery and releases the driver before the original exception is
            // rethrown.
            Dispose();
            throw;
        }
    }
    /// <summary>The operating-system source represented by this mix.</summary>
    public AudioEndpointIdentity Identity => AudioEndpointIdentity.SystemExcludingSelf;
    /// <summary>Whether background discovery is still active.</summary>
    public bool IsActive => Volatile.Read(ref _closing) == 0;
    /// <summary>Number of application processes currently captured.</summary>
    internal int ActiveProcessCount => Volatile.Read(ref _activeProcessCount);
    /// <summary>Latest process coverage and bounded discovery status.</summary>
    internal SystemAudioCaptureCoverage Coverage =>
        Volatile.Read(ref _terminalCoverage) ?? Volatile.Read(ref _coverage);
    /// <summary>Count of coverage observations that reported discovery or source issues.</summary>
    internal long IncompleteCoverageObservations
        => Interlocked.Read(ref _incompleteCoverageObservations);

    /// <summary>Atomic diagnostics from the same mixer that builds system packets.</summary>
    internal SystemAudioCaptureMixEvidence? CaptureMixDiagnostics()
    {
        var diagnostics = _driver.CaptureDiagnostics(false);
        var frame = diagnostics.Latest;
        // Returns null until the driver has recorded at least one frame.
        if (frame is null) return null;
        return new(
            MonotonicClock.NowNs,
            frame.CapturedAtNs,
            diagnostics.LoopActive,
            diagnostics.DroppedBatches,
            diagnostics.DroppedSourceObservations,
            frame.Program,
            frame.Sources);
    }
    /// <summary>Raised after each packet is distributed to consumers.</summary>
    internal event AudioPacketReadyHandler? PacketReady;
    /// <summary>
    /// Both members read the latched failure; ThrowIfCaptureFaulted rethrows it with its original
    /// stack trace.
    /// </summary>
    bool IAudioPacketConsumerOwner.HasCaptureFailure =>
        Volatile.Read(ref _failure) is not null;
    void IAudioPacketConsumerOwner.ThrowIfCaptureFaulted() =>
        Volatile.Read(ref _failure)?.Throw();

    /// <summary>Linear output gain; negative, non-finite or out-of-range values are rejected.</summary>
    public double Volume
    {
        get => Volatile.Read(ref _volume);
        set
        {
            // Accepts finite values from 0 up to float.MaxValue, so the float cast in Emit stays
            // finite: 2.0 passes, while -0.1, NaN and 1e40 throw.
            if (!double.IsFinite(value) || value is < 0 or > float.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(value));
            Volatile.Write(ref _volume, value);
        }
    }

    /// <summary>
    /// Connects an independent bounded stream to all current and future
    /// system-output processes.
    /// </summary>
    public EngineAudioConsumer Connect(string consumerName, double bufferSeconds = 2)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(consumerName);
        lock (_consumerGate)
        {
            // Checked under the same lock Dispose takes to invalidate consumers, so a consumer
            // added here is either refused or later invalidated, never missed.
            ObjectDisposedException.ThrowIf(!IsActive, this);
            // Fixed at 48000 Hz stereo to match the timing that Emit stamps on every packet.
            EnginePacketConsumer inner = new(this, consumerName, 48000, 2, bufferSeconds);
            // A new array is built on each change, so Emit's unlocked read always sees a complete
            // array.
            Volatile.Write(ref _consumers,
                [.. Volatile.Read(ref _consumers), inner]);
            return new MixedConsumer(inner);
        }
    }

    void IAudioPacketConsumerOwner.Disconnect(EnginePacketConsumer consumer)
    {
        lock (_consumerGate)
        {
            // Removes by reference; a consumer that is not present leaves the contents unchanged.
            Volatile.Write(ref _consumers, Volatile.Read(ref _consumers)
                .Where(item => !ReferenceEquals(item, consumer)).ToArray());
        }
    }

    /// <summary>Applies output volume and enqueues one packet for live consumers.</summary>
    public void Emit(AudioMixer mixer, long outputTimestampNs)
    {
        if (!IsActive || Volatile.Read(ref _failure) is not null) return;
        try
        {
            var buffer = mixer.GetProgramBuffer();
            // The volume is read once, so every sample in a packet uses the same gain.
            var volume = (float)Volume;
            for (var i = 0; i < buffer.Length; i++) _scaled[i] = buffer[i] * volume;
            // Interleaved stereo samples divided by two give frames: 960 samples give 480 frames.
            var frames = buffer.Length / 2;
            // The sequence is pre-incremented, so the first packet is numbered 1.
            var timing = new AudioPacketTiming(
                ++_sequence, 1, 0, frames, 0, frames, 48000, AudioTimingStatus.Provisional,
                AudioTimestampAuthority.PublicationHandoff, outputTimestampNs,
                MonotonicClock.NowNs, 0, 0, default, 0, 0, default, null, default, 0);
            var consumers = Volatile.Read(ref _consumers);
            foreach (var consumer in consumers)
                consumer.PushPacket(_scaled.AsSpan(0, buffer.Length), timing);
            // Handlers receive the same span after all consumers; its contents are overwritten on
            // the next Emit, so a handler that keeps the data must copy it.
            PacketReady?.Invoke(_scaled.AsSpan(0, buffer.Length), in timing);
        }
        catch (Exception failure)
        {
            // Any exception from scaling, a consumer push or a handler ends the session's output
            // permanently.
            ReportTerminalFailure(failure);
        }
    }

    /// <summary>
    /// Only the first caller records, freezes coverage with the error text and logs; later failures
    /// are dropped silently.
    /// </summary>
    public void ReportTerminalFailure(Exception failure)
    {
        if (Interlocked.CompareExchange(
            ref _failure,
            ExceptionDispatchInfo.Capture(failure),
            null) is null)
        {
            Volatile.Write(ref _terminalCoverage, Coverage with
            {
                DiscoveryError = failure.ToString()
            });
            Interlocked.Increment(ref _incompleteCoverageObservations);
            DiagnosticsLogger.Error(nameof(SystemAudioCaptureSession),
                $"System application mix terminated: {failure}");
        }
    }
    private async Task DiscoverAsync()
    {
        while (!_stop.IsCancellationRequested &&
            Volatile.Read(ref _failure) is null)
        {
            try
            {
                // The returned diagnostics are discarded here.
                _driver.CaptureDiagnostics(false);
                Reconcile();
                await Task.Delay(250, _stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception failure)
            {
                // A failed pass records the error but leaves the existing children capturing.
                Volatile.Write(ref _coverage, Coverage with
                {
                    DiscoveryError = failure.ToString()
                });
                Interlocked.Increment(ref _incompleteCoverageObservations);
                var failures = ++_discoveryFailures;
                // Logs failures 1, 2 and 3, then only every hundredth one (100, 200 and so on).
                if (failures <= 3 || failures % 100 == 0)
                    DiagnosticsLogger.Warn(nameof(SystemAudioCaptureSession),
                        $"Application discovery failed #{failures}; retaining the last capture set: {failure}");
                // Waits again before retrying, so a failing pass cannot spin; cancellation during
                // this wait also ends the loop.
                try { await Task.Delay(250, _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                { break; }
            }
        }
    }
    /// <summary>
    /// Called only from the single discovery task, and Dispose waits for that task to finish, so
    /// _children and _retryAfter need no lock.
    /// </summary>
    private void Reconcile()
    {
        var sessions = ApplicationAudioSessionCatalog.ReadSnapshot();
        var snapshot = ApplicationAudioProcessCatalog.ReadSnapshot();
        // Processes of live children replace any catalog entry with the same PID, so a running
        // capture stays selectable even if the catalog no longer lists it.
        var active = _children.Values
            .Where(child => !child.HasExited)
            .Select(child => child.Process).ToArray();
        var retainedIds = active.Select(process => process.ProcessId).ToHashSet();
        var enumerated = new List<ApplicationAudioProcess>(snapshot.Processes
            .Where(process => !retainedIds.Contains(process.ProcessId)));
        enumerated.AddRange(active);
        // Unreadable entries for PIDs that are already captured are dropped, since those processes
        // are held by a child.
        snapshot = new(
            enumerated,
            snapshot.UnreadableProcesses
                .Where(process => !retainedIds.Contains(process.ProcessId))
                .ToArray());
        var selection = SystemAudioProcessSelection.Create(
            snapshot,
            [.. sessions.ProcessIds, .. retainedIds],
            Environment.ProcessId);
        // ToDictionary throws on duplicate PIDs among the roots, which fails the whole pass into
        // DiscoverAsync's handler.
        var desired = selection.Roots.ToDictionary(process => process.ProcessId);
        // A child is retired when its PID is no longer selected, when the PID now maps to a
        // different process value, or when its capture has stopped.
        var retired = _children.Values
            .Where(child =>
                !desired.TryGetValue(child.Process.ProcessId, out var expected) ||
                expected != child.Process ||
                !child.IsCaptureRunning)
            .ToArray();
        var endedIds = new HashSet<ApplicationAudioProcess>();
        foreach (var child in retired)
            _scene.RemoveItem(child.ItemId);
        if (retired.Length > 0)
        {
            // Retire the PID only after removing its source from every new tick.
            _driver.DrainInFlightTicks();
            foreach (var child in retired)
            {
                // Exited lifetimes are excluded from the reselection below; retired processes that
                // are still running wait 3 seconds (3_000_000_000 ns) before another attempt.
                if (child.HasExited)
                {
                    endedIds.Add(child.Process);
                    DiagnosticsLogger.Log(nameof(SystemAudioCaptureSession),
                        $"Retired ended process lifetime {child.Process.ProcessId}/{child.Process.CreationTimeUtcTicks}; skipping stale discovery root.");
                }
                else _retryAfter[child.Process] = MonotonicClock.NowNs + 3_000_000_000L;
                try
                {
                    child.Dispose();
                }
                catch (Exception failure)
                {
                    // A child cleanup failure is terminal: the child stays in _children, and its
                    // stored failure is thrown again when Dispose reaches it.
                    ReportTerminalFailure(failure);
                    RetainOwner(failure);
                    _stop.Cancel();
                    throw;
                }
                // Removed only after a successful dispose.
                _children.Remove(child.Process.ProcessId);
            }
        }
        if (endedIds.Count > 0)
        {
            // Recomputes the roots with the ended lifetimes excluded, so a stale entry for an
            // exited process is not captured again.
            selection = SystemAudioProcessSelection.Create(
                snapshot,
                [.. sessions.ProcessIds, .. retainedIds],
                Environment.ProcessId,
                endedIds);
        }
        foreach (var process in selection.Roots)
        {
            if (_stop.IsCancellationRequested) break;
            if (Volatile.Read(ref _failure) is not null) break;
            // Skips PIDs kept from the retirement step.
            if (_children.ContainsKey(process.ProcessId)) continue;
            // Skips processes still inside their backoff window.
            if (_retryAfter.TryGetValue(process, out var retry)
                && MonotonicClock.NowNs < retry) continue;
            try
            {
                var candidate = process;
                // The id is committed before the child is built, so an id consumed by a failed
                // attempt is never reused.
                var itemId = checked(_nextItemId + 1);
                _nextItemId = itemId;
                // The Child constructor releases whatever it opened if a later step fails.
                var child = new Child(candidate, itemId);
                try
                {
                    // Including creation ticks keeps the source id distinct when a PID is reused,
                    // as in process-1234-<ticks>.
                    _scene.AddItem(2, new(child.ItemId)
                    {
                        Name = $"Application {process.ProcessId}", Audio = child,
                        AudioSourceId = $"process-{process.ProcessId}-{process.CreationTimeUtcTicks}",
                        AudioTrackMask = 1, Visible = false, AudioFollowsVisibility = false
                    });
                    // Cannot collide, because PIDs already in _children were skipped above.
                    _children.Add(process.ProcessId, child);
                    _retryAfter.Remove(process);
                }
                catch
                {
                    child.Dispose();
                    throw;
                }
            }
            catch (Exception failure)
            {
                // Backoff is keyed by the process value rather than the PID.
                _retryAfter[process] = MonotonicClock.NowNs + 3_000_000_000L;
                DiagnosticsLogger.Warn(nameof(SystemAudioCaptureSession),
                    $"Cannot capture application {process.ProcessId}/{process.CreationTimeUtcTicks}; retry in 3s: {failure}");
            }
        }
        // Drops backoff entries for processes no longer selected, so the dictionary only holds
        // current roots.
        foreach (var process in _retryAfter.Keys.ToArray())
            if (!selection.Roots.Contains(process)) _retryAfter.Remove(process);

        // Incomplete coverage shares the failure counter but is logged only for the first three
        // occurrences.
        if (sessions.Issues.Count > 0 || selection.UnavailableProcessIds.Count > 0)
        {
            var failures = ++_discoveryFailures;
            if (failures <= 3) DiagnosticsLogger.Warn(
                nameof(SystemAudioCaptureSession),
                $"Incomplete system-audio coverage: session issues={sessions.Issues.Count}, " +
                $"unavailable processes={string.Join(',', selection.UnavailableProcessIds)}.");
        }
        Volatile.Write(ref _activeProcessCount, _children.Count);
        // The unavailable list is the selection's unavailable PIDs plus selected roots that are
        // not captured, deduplicated and sorted: unavailable {7} with roots {5,7,9} and only 5
        // captured gives [7,9].
        var coverage = new SystemAudioCaptureCoverage(
            true, [.. _children.Keys.Order()],
            [.. selection.UnavailableProcessIds.Concat(selection.Roots
                .Where(process => !_children.ContainsKey(process.ProcessId))
                .Select(process => process.ProcessId)).Distinct().Order()],
            sessions.Issues.Count, null);
        if (!coverage.IsComplete)
            Interlocked.Increment(ref _incompleteCoverageObservations);
        Volatile.Write(ref _coverage, coverage);
    }

    /// <summary>Stops discovery and releases every child WASAPI capture.</summary>
    public void Dispose()
    {
        // _disposed is set only at the very end, so a Dispose call that threw can be repeated to
        // retry cleanup.
        lock (_disposeGate)
        {
            if (_disposed) return;
            // Closing is marked first, so Emit and Connect stop before anything is torn down.
            Volatile.Write(ref _closing, 1);
            _stop.Cancel();
            // Blocks until discovery finishes, so Reconcile no longer touches _children.
            _discovery.GetAwaiter().GetResult();
            try
            {
                _driver.Dispose();
            }
            catch (Exception driverFailure)
            {
                // A driver failure retains the owner and rethrows before children or consumers are
                // touched.
                RetainOwner(driverFailure);
                throw;
            }
            List<Exception> failures = [];
            // Iterates over a copy because successful children are removed; failed ones stay for a
            // later retry.
            foreach (var child in _children.Values.ToArray())
            {
                try
                {
                    child.Dispose();
                    _children.Remove(child.Process.ProcessId);
                }
                catch (Exception failure)
                {
                    failures.Add(failure);
                }
            }
            // Consumers are invalidated and cleared under the lock that Connect checks.
            lock (_consumerGate)
            {
                foreach (var consumer in _consumers)
                    consumer.InvalidateFromParent();
                Volatile.Write(ref _consumers, []);
            }
            // On any child failure, _stop stays undisposed and _disposed stays false, so a later
            // Dispose can retry.
            if (failures.Count > 0)
            {
                var failure = new AggregateException(
                    "System audio child cleanup failed; owner retained.", failures);
                RetainOwner(failure);
                throw failure;
            }
            _stop.Dispose();
            _disposed = true;
            lock (RetainedGate) RetainedOwners.Remove(this);
        }
    }

    /// <summary>
    /// Repeated calls are harmless because the set ignores duplicates.
    /// </summary>
    private void RetainOwner(Exception failure)
    {
        lock (RetainedGate) RetainedOwners.Add(this);
        DiagnosticsLogger.Error(nameof(SystemAudioCaptureSession),
            $"Capture cleanup incomplete; owner retained: {failure}");
    }

    /// <summary>
    /// One application's capture, exposed as a scene audio source; the binding is used to detect
    /// that the process has exited.
    /// </summary>
    private sealed class Child :
        IAudioBufferedProviderTimestamped, IAudioReadDiscontinuitySource, IAudioProviderContinuationState
    {
        private readonly ApplicationAudioProcessBinding _binding;
        private readonly WasapiAudioProvider _session;
        private readonly EngineAudioConsumer _consumer;
        private bool _closed;
        private ExceptionDispatchInfo? _disposeFailure;
        internal ApplicationAudioProcess Process { get; }
        internal int ItemId { get; }
        /// <summary>
        /// Uses a zero-timeout wait, so checking exit never blocks.
        /// </summary>
        internal bool HasExited => _closed || _binding.WaitOne(0);
        internal bool IsCaptureRunning => _session.IsActive;
        internal Child(ApplicationAudioProcess process, int itemId)
        {
            Process = process;
            ItemId = itemId;
            // Resources are opened as binding, then provider, then consumer, and each failure
            // releases the earlier ones in reverse order.
            _binding = ApplicationAudioProcessBinding.Open(process);
            try
            {
                _session = new WasapiAudioProvider(
                    AudioEndpointIdentity.ForApplicationInstance(
                        process.ExecutablePath, process.ProcessId, process.CreationTimeUtcTicks), 1);
                try
                {
                    _consumer = _session.Connect($"system-process-{process.ProcessId}", 2);
                }
                catch
                {
                    _session.Dispose();
                    throw;
                }
            }
            catch
            {
                _binding.Dispose();
                throw;
            }
        }
        /// <summary>
        /// While suspended, reads return 0 or default without touching the consumer.
        /// </summary>
        public bool IsActive => !IsContinuationSuspended && _consumer.IsActive;
        public bool IsContinuationSuspended => HasExited || !IsCaptureRunning;
        public AudioBufferPositionStatus BufferPositionStatus => AudioBufferPositionStatus.NotApplicable;
        public int ReadSamples(Span<float> samples, int rate, int channels) =>
            IsContinuationSuspended ? 0 : _consumer.ReadSamples(samples, rate, channels);
        public AudioReadResult ReadSamples(Span<float> samples, Span<AudioPacketTiming> packets, int rate, int channels) =>
            IsContinuationSuspended ? default : _consumer.ReadSamples(samples, packets, rate, channels);
        public bool TryConsumeReadDiscontinuity() =>
            ((IAudioReadDiscontinuitySource)_consumer).TryConsumeReadDiscontinuity();
        public void Dispose()
        {
            // A latched cleanup failure is rethrown on every later call.
            _disposeFailure?.Throw();
            if (_closed) return;
            // Marked closed before releasing, so a partial cleanup is not repeated; each release
            // is attempted even if an earlier one fails.
            _closed = true;
            List<Exception> failures = [];
            try { _consumer.Dispose(); }
            catch (Exception failure) { failures.Add(failure); }
            try { _session.Dispose(); }
            catch (Exception failure) { failures.Add(failure); }
            try { _binding.Dispose(); }
            catch (Exception failure) { failures.Add(failure); }
            if (failures.Count > 0)
            {
                _disposeFailure = ExceptionDispatchInfo.Capture(
                    new AggregateException("Application capture cleanup failed.", failures));
                _disposeFailure.Throw();
            }
        }
    }
    /// <summary>
    /// Forwards everything to the inner consumer, except that the packet read result keeps only the
    /// sample and packet counts and resets its third field to default.
    /// </summary>
    private sealed class MixedConsumer(EnginePacketConsumer inner) :
        EngineAudioConsumer, IAudioReadDiscontinuitySource
    {
        public string Name => inner.Name;
        public bool IsActive => inner.IsActive;
        public int ReadSamples(Span<float> samples, int rate, int channels) =>
            inner.ReadSamples(samples, rate, channels);
        public AudioReadResult ReadSamples(
            Span<float> samples,
            Span<AudioPacketTiming> packets,
            int rate,
            int channels)
        {
            var result = inner.ReadSamples(samples, packets, rate, channels);
            return new(
                result.InterleavedSampleCount,
                result.PacketCount,
                default);
        }
        public bool TryConsumeReadDiscontinuity() => inner.TryConsumeReadDiscontinuity();
        public void Dispose() => inner.Dispose();
    }
}
