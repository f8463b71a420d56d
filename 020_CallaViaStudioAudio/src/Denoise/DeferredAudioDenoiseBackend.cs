/*
 * Wraps a denoiser that is built on a thread-pool task, so callers never block on construction.
 * Each generation runs Initialize, which validates and configures a candidate and admits it only
 * if that generation is still current and the wrapper isn't disposed. Until a candidate is
 * admitted, and after a processing failure, ProcessFrame leaves frames untouched. Reset, Dispose
 * and failures hand old instances to ScheduleCleanup, which retires each one on its own task;
 * failed disposals are remembered and retried on later Dispose calls. All shared state is guarded
 * by _gate.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace CallaVia.Studio.Audio.Denoise;

/// <summary>
/// Delays backend construction off the caller's thread. Frames pass through until construction and any
/// mandatory cold warm-up complete. Disposal, cold reset, and generation changes quarantine old work and
/// retire only the backend instance that was fully admitted to that generation.
/// </summary>
public sealed class DeferredAudioDenoiseBackend : IAudioDenoiseBackend, INotifyPropertyChanged
{
    private readonly Lock _gate = new();
    private readonly Func<IAudioDenoiseBackend> _factory;
    private readonly Action<string>? _report;
    private readonly List<Task> _retirementWork = [];
    /// <summary>
    /// Backends with a disposal in flight, compared by reference so one instance is never retired
    /// twice at once.
    /// </summary>
    private readonly HashSet<IAudioDenoiseBackend> _retiring =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Backends whose Dispose threw, mapped to their last error; an entry is cleared when a retry
    /// succeeds.
    /// </summary>
    private readonly Dictionary<IAudioDenoiseBackend, Exception> _failedRetirements =
        new(ReferenceEqualityComparer.Instance);

    private Task _initialization = Task.CompletedTask;
    /// <summary>
    /// Chains every generation's initialization task, so Completion covers earlier generations as
    /// well as the current one.
    /// </summary>
    private Task _work = Task.CompletedTask;
    private IAudioDenoiseBackend? _ready;
    private bool _disposed;
    private bool _loading;
    private string? _failure;
    /// <summary>
    /// Incremented by each new generation and by Dispose; an Initialize whose number no longer
    /// matches discards its result.
    /// </summary>
    private long _generation;
    private string? _retirementFailure;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Task Initialization { get { lock (_gate) return _initialization; } }

    public Task Completion
    {
        get
        {
            lock (_gate)
            {
                PruneRetirementTasks();
                // The snapshot is taken now, so generations started after this call aren't
                // included in the returned task, though retirements queued later still are.
                return AwaitCompletion(_work);
            }
        }
    }

    public string Name { get { lock (_gate) return _ready?.Name ?? (_loading ? "loading" : "unavailable"); } }
    public int ModelSampleRate => NoiseParameters.ModelSampleRate;
    public int FrameSize { get { lock (_gate) return _ready?.FrameSize ?? NoiseParameters.ModelFrameSize; } }
    public int AlgorithmicLatencyFrames { get { lock (_gate) return _ready?.AlgorithmicLatencyFrames ?? 0; } }
    public bool IsReady { get { lock (_gate) return !_disposed && _ready is not null; } }
    public bool IsLoading { get { lock (_gate) return !_disposed && _loading; } }
    public string? FailureReason { get { lock (_gate) return _failure; } }
    public string? RetirementFailureReason { get { lock (_gate) return _retirementFailure; } }

    public DeferredAudioDenoiseBackend(
        Func<IAudioDenoiseBackend> factory, Action<string>? reportFallback = null)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _report = reportFallback;
        lock (_gate)
            StartGeneration();
    }

    private void StartGeneration()
    {
        var generation = ++_generation;
        _loading = true;
        _failure = null;
        _initialization = Task.Run(() => Initialize(generation));
        _work = Task.WhenAll(_work, _initialization);
    }

    private void Initialize(long generation)
    {
        lock (_gate)
        {
            // Skips construction entirely when a newer generation or Dispose has already
            // superseded this one.
            if (_disposed || generation != _generation)
                return;
        }

        IAudioDenoiseBackend? candidate = null;
        Exception? failure = null;
        var notify = false;
        try
        {
            candidate = _factory();
            // Rejects a candidate whose sample rate differs from the model rate, whose frame size
            // isn't positive or exceeds one second of samples, or whose latency is outside 0 to
            // 3360 frames.
            if (candidate.ModelSampleRate != NoiseParameters.ModelSampleRate
                || candidate.FrameSize is <= 0 or > NoiseParameters.ModelSampleRate
                || candidate.AlgorithmicLatencyFrames is < 0 or > 10 * 336)
                throw new NotSupportedException("Unsupported audio denoiser frame format or algorithmic latency.");
            // The inner backend is always prepared for stereo, whatever channel count is later
            // passed to Configure.
            candidate.Configure(2);

            lock (_gate)
            {
                if (!_disposed && generation == _generation)
                {
                    _ready = candidate;
                    // Clearing the local hands ownership to _ready, so the finally block retires
                    // only a candidate that was not admitted.
                    candidate = null;
                    notify = true;
                }
            }
        }
        catch (Exception exception)
        {
            failure = exception;
            lock (_gate)
            {
                // A factory such as AudioDenoiseBackendSelection.Create can fail after its own
                // disposal failed; the backend named in that exception, at any depth, is queued
                // for another retirement attempt.
                foreach (var failedOwner in RetirementOwners(exception))
                    ScheduleCleanup(failedOwner);
            }
        }
        finally
        {
            try
            {
                if (candidate is not null)
                {
                    // The candidate is marked as retiring first, so a concurrent ScheduleCleanup
                    // won't start a second disposal of the same instance; the disposal itself runs
                    // on this thread.
                    lock (_gate)
                        _retiring.Add(candidate);
                    RetireBackend(candidate);
                }
            }
            catch (Exception retirementException)
            {
                failure = failure is null
                    ? retirementException
                    : new AggregateException("Audio denoiser admission and retirement failed", failure, retirementException);
            }

            lock (_gate)
            {
                // A superseded generation leaves the loading and failure state alone, because the
                // newer generation owns them.
                if (!_disposed && generation == _generation)
                {
                    _loading = false;
                    if (failure is not null)
                        _failure = failure.ToString();
                    notify = true;
                }
            }
        }

        if (failure is not null)
            ReportFailure(failure);
        if (notify)
            NotifyStatus();
    }

    public void Configure(int channels)
    {
        // Only validates the count, since the wrapped backend was already configured for two
        // channels.
        if (channels is < 1 or > 2)
            throw new NotSupportedException("Audio denoising supports mono or stereo.");
    }

    public void ProcessFrame(Span<float> monoFrame, int channel)
    {
        Exception? exception = null;
        lock (_gate)
        {
            try
            {
                if (!_disposed)
                    _ready?.ProcessFrame(monoFrame, channel);
            }
            catch (Exception failure)
            {
                // A processing failure drops the backend for good; later frames pass through
                // unchanged, and no new generation is started here.
                var failed = _ready;
                _ready = null;
                _failure = failure.ToString();
                exception = failure;
                if (failed is not null)
                    ScheduleCleanup(failed);
            }
        }

        if (exception is null)
            return;
        ReportFailure(exception);
        NotifyStatus();
    }

    public void Reset()
    {
        Exception? exception = null;
        var notify = false;
        lock (_gate)
        {
            if (_disposed)
                return;
            // A backend marked for cold reset, or one still loading, is replaced by a fresh
            // generation rather than reset in place; an in-flight candidate becomes stale and is
            // retired by its own Initialize.
            if (_loading || _ready is IColdResetAudioDenoiseBackend)
            {
                var previous = _ready;
                _ready = null;
                if (previous is not null)
                    ScheduleCleanup(previous);
                StartGeneration();
                notify = true;
            }
            else
            {
                try
                {
                    // With nothing admitted and nothing loading, as after a failure, this does
                    // nothing.
                    _ready?.Reset();
                }
                catch (Exception failure)
                {
                    var failed = _ready;
                    _ready = null;
                    _failure = failure.ToString();
                    exception = failure;
                    if (failed is not null)
                        ScheduleCleanup(failed);
                    notify = true;
                }
            }
        }

        if (exception is not null)
            ReportFailure(exception);
        if (notify)
            NotifyStatus();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (!_disposed)
            {
                _disposed = true;
                // Invalidating the generation makes any running Initialize retire its candidate
                // instead of admitting it.
                _generation++;
                var ready = _ready;
                _ready = null;
                if (ready is not null)
                    ScheduleCleanup(ready);
            }

            // Runs on every call, so repeating Dispose retries each backend whose earlier disposal
            // threw.
            foreach (var failed in _failedRetirements.Keys.ToArray())
                ScheduleCleanup(failed);
        }
    }

    /// <summary>
    /// Callers must hold _gate, because this mutates _retiring and _retirementWork; a backend that
    /// is already retiring is skipped.
    /// </summary>
    private void ScheduleCleanup(IAudioDenoiseBackend backend)
    {
        if (!_retiring.Add(backend))
            return;

        PruneRetirementTasks();
        _retirementWork.Add(Task.Run(() => RetireBackend(backend)));
    }

    /// <summary>
    /// Walks the exception tree depth-first through AggregateException inner lists and plain
    /// InnerException chains, yielding the owner of each retirement exception it finds. Because
    /// that type is itself an aggregate, its own inner exceptions are searched as well.
    /// </summary>
    private static IEnumerable<IAudioDenoiseBackend> RetirementOwners(Exception failure)
    {
        if (failure is AudioDenoiseBackendRetirementException owned)
            yield return owned.RetirementOwner;

        IEnumerable<Exception> inners = failure is AggregateException aggregate
            ? aggregate.InnerExceptions
            : failure.InnerException is { } innerException
                ? [innerException]
                : [];
        foreach (var inner in inners)
        {
            foreach (var owner in RetirementOwners(inner))
                yield return owner;
        }
    }

    private void RetireBackend(IAudioDenoiseBackend backend)
    {
        try
        {
            backend.Dispose();
            lock (_gate)
            {
                _failedRetirements.Remove(backend);
                UpdateRetirementFailure();
            }
        }
        catch (Exception failure)
        {
            lock (_gate)
            {
                _failedRetirements[backend] = failure;
                UpdateRetirementFailure();
            }

            // The wrapper is handed to the quarantine along with the error, then the exception is
            // rethrown so the retirement task faults or Initialize's finally block records it.
            Core.NativeResourceQuarantine.Retain(this, failure, "AudioDenoise");
            ReportFailure(failure);
            throw;
        }
        finally
        {
            // Removed even on failure, so a later Dispose can schedule this backend again.
            lock (_gate)
                _retiring.Remove(backend);
            NotifyStatus();
        }
    }

    private void UpdateRetirementFailure() =>
        _retirementFailure = _failedRetirements.Count == 0
            ? null
            : string.Join(Environment.NewLine, _failedRetirements.Values.Select(failure => failure.ToString()));

    private void PruneRetirementTasks() =>
        _retirementWork.RemoveAll(task =>
        {
            if (!task.IsCompleted)
                return false;
            // Reading Exception marks a faulted task's error as observed before the task is
            // dropped.
            _ = task.Exception;
            return true;
        });

    private async Task AwaitCompletion(Task work)
    {
        Exception? taskFailure = null;
        try
        {
            await work.ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            taskFailure = failure;
        }

        // Retirements can be queued while this method waits, so the loop keeps draining until a
        // pass finds none pending.
        while (true)
        {
            Task[] pending;
            lock (_gate)
            {
                PruneRetirementTasks();
                pending = _retirementWork.ToArray();
            }

            if (pending.Length == 0)
                break;
            try
            {
                await Task.WhenAll(pending).ConfigureAwait(false);
            }
            catch (Exception failure)
            {
                taskFailure = failure;
            }
        }

        Exception[] retirementFailures;
        lock (_gate)
            retirementFailures = _failedRetirements.Values.ToArray();
        // Recorded disposal failures take precedence over task errors, and they stay recorded
        // until a retry succeeds.
        if (retirementFailures.Length != 0)
            throw new AggregateException(
                "Audio denoiser retirement failed; native ownership retained for Dispose retry",
                retirementFailures);

        if (taskFailure is not null)
            ExceptionDispatchInfo.Capture(taskFailure).Throw();
    }

    /// <summary>
    /// A null property name tells listeners that every property may have changed.
    /// </summary>
    private void NotifyStatus() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

    private void ReportFailure(Exception exception)
    {
        if (_report is not null)
            _report(exception.ToString());
        else
            Trace.TraceWarning($"[AudioDenoise] {exception}");
    }
}
