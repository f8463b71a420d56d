/*
 * Produces status bar metrics: CPU percentage and frame rate from the differences between
 * successive Read calls, dropped-frame totals of live network outputs, and GPU and RAM percentages
 * pushed by a background monitor. Read stores the current timestamp, frame count and CPU time as
 * the next baseline, so the first call after construction or Reset returns null CPU and FPS. GPU
 * and RAM values arrive through the MetricsUpdated event and reach Read through NaN-marked doubles
 * accessed with Volatile. Start, Reset and Dispose drive the monitor's lifetime.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services;

public sealed class StatusBarMetricsService : IDisposable
{
    /// <summary>
    /// Cumulative frame count; a value below the previous sample skips the FPS calculation for that
    /// call.
    /// </summary>
    private readonly Func<long> _readFrames;
    private readonly TimeProvider _clock;
    private readonly Func<TimeSpan> _readCpu;
    /// <summary>
    /// At least 1, so the CPU percentage never divides by zero.
    /// </summary>
    private readonly int _processorCount;
    private readonly SystemMonitorService? _gpuMonitor;
    /// <summary>
    /// Created lazily by ReadProcessCpu and disposed by Reset.
    /// </summary>
    private Process? _process;
    private long? _previousTimestamp;
    private long _previousFrames;
    private TimeSpan? _previousCpu;
    /// <summary>
    /// Limits the CPU-unavailable warning to one log entry per instance.
    /// </summary>
    private bool _cpuFailureReported;
    private bool _disposed;

    /// <summary>
    /// Samples the compositor's frame count, the process CPU time and a GPU/RAM monitor.
    /// </summary>
    public StatusBarMetricsService(SceneCompositorService compositor)
        : this(
            () => compositor.CompletedFrameCount,
            readCpu: null,
            TimeProvider.System,
            Environment.ProcessorCount,
            new SystemMonitorService(new GpuSystemMetricsSampler(), TimeSpan.FromSeconds(2)))
    {
    }

    // ── Last snapshot published by the GPU monitor. NaN marks a missing value.
    private double _gpuPercent = double.NaN;
    private double _ramPercent = double.NaN;

    /// <summary>
    /// A null readCpu falls back to the current process's total processor time; the monitor event
    /// subscribed here is removed in Dispose.
    /// </summary>
    internal StatusBarMetricsService(
        Func<long> readFrames,
        Func<TimeSpan>? readCpu,
        TimeProvider clock,
        int processorCount,
        SystemMonitorService? gpuMonitor = null)
    {
        _readFrames = readFrames;
        _readCpu = readCpu ?? ReadProcessCpu;
        _clock = clock;
        _processorCount = Math.Max(1, processorCount);
        _gpuMonitor = gpuMonitor;
        if (_gpuMonitor is not null)
        {
            _gpuMonitor.MetricsUpdated += OnGpuMetricsUpdated;
        }
    }

    /// <summary>
    /// Starts the GPU/RAM monitor. CPU and frame-rate metrics need no background work.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _gpuMonitor?.Start();
    }

    /// <summary>
    /// Copies the monitor's latest GPU and RAM usage, clamped to 0–100, or NaN
    /// when the value is unavailable.
    /// </summary>
    private void OnGpuMetricsUpdated()
    {
        if (_gpuMonitor is null)
        {
            return;
        }

        // GPU is NaN when monitoring is unavailable, and RAM is NaN when the monitor reports no
        // total memory; both writes pair with the Volatile.Read calls in Read.
        var gpu = _gpuMonitor.IsGpuMonitoringAvailable ? _gpuMonitor.GpuUsage : double.NaN;
        Volatile.Write(ref _gpuPercent, double.IsFinite(gpu) ? Math.Clamp(gpu, 0, 100) : double.NaN);

        var ram = _gpuMonitor.RamTotalMB > 0 ? _gpuMonitor.RamUsage : double.NaN;
        Volatile.Write(ref _ramPercent, double.IsFinite(ram) ? Math.Clamp(ram, 0, 100) : double.NaN);
    }

    private TimeSpan ReadProcessCpu()
    {
        _process ??= Process.GetCurrentProcess();
        return _process.TotalProcessorTime;
    }

    /// <summary>
    /// Computes one bounded, diagnostic snapshot.
    /// </summary>
    public StatusBarMetrics Read()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var timestamp = _clock.GetTimestamp();
        var frames = _readFrames();
        TimeSpan? cpuTime = null;
        try
        {
            cpuTime = _readCpu();
        }
        catch (Exception error) when (
            error is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            if (!_cpuFailureReported)
            {
                DiagnosticsLogger.Warn("StatusBarMetricsService", "Process CPU is unavailable: " + error.Message);
            }
            _cpuFailureReported = true;
        }
        double? cpu = null;
        double? fps = null;
        if (_previousTimestamp is { } previousTimestamp)
        {
            // Zero or negative elapsed time leaves both rates null for this call.
            var seconds = _clock.GetElapsedTime(previousTimestamp, timestamp).TotalSeconds;
            if (seconds > 0)
            {
                if (frames >= _previousFrames)
                {
                    // E.g. 1,200 frames and then 1,260 frames two seconds later gives 30 fps.
                    fps = (frames - _previousFrames) / seconds;
                }

                if (cpuTime is { } cpuAfter
                    && _previousCpu is { } cpuBefore
                    && cpuAfter >= cpuBefore)
                {
                    // CPU time used divided by wall time and core count, e.g. 3 s of CPU over 2 s
                    // on 4 cores gives 3 / 2 / 4 × 100 = 37.5 %.
                    cpu = Math.Clamp(
                        (cpuAfter - cpuBefore).TotalSeconds / seconds / _processorCount * 100,
                        0,
                        100);
                }
            }
        }

        _previousTimestamp = timestamp;
        _previousFrames = frames;
        // A failed CPU read stores null here, so the next call also returns null CPU.
        _previousCpu = cpuTime;

        var outputDropped = 0L;
        var hasLiveOutput = false;
        // Only network stream outputs in the Live lifecycle count; hasLiveOutput separates zero
        // drops from no live output at all.
        foreach (var output in MetricsExporter.GetOutputRuntimeMetrics().Outputs)
        {
            if (output.Kind != OutputSessionKind.NetworkStream ||
                output.Snapshot.Lifecycle != OutputRuntimeMetricsLifecycle.Live)
            {
                continue;
            }

            hasLiveOutput = true;
            outputDropped += output.Snapshot.NetworkDropped;
        }

        var gpu = Volatile.Read(ref _gpuPercent);
        var ram = Volatile.Read(ref _ramPercent);

        // NaN snapshots become null.
        return new StatusBarMetrics(
            cpu,
            fps,
            outputDropped,
            hasLiveOutput,
            double.IsFinite(gpu) ? gpu : null,
            double.IsFinite(ram) ? ram : null);
    }

    /// <summary>
    /// Stops the GPU monitor without disposing it, clears the rate/CPU baselines
    /// and releases the process handle.
    /// </summary>
    public void Reset()
    {
        _gpuMonitor?.Stop();
        Volatile.Write(ref _gpuPercent, double.NaN);
        Volatile.Write(ref _ramPercent, double.NaN);
        // Without a previous timestamp, the next Read only records new baselines.
        _previousTimestamp = null;
        _previousCpu = null;

        _process?.Dispose();
        _process = null;
    }

    /// <summary>
    /// Resets the service, unsubscribes from the GPU monitor and disposes it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // _disposed is set first, so Start and Read throw from here on and a second Dispose
        // returns early.
        Reset();

        if (_gpuMonitor is not null)
        {
            _gpuMonitor.MetricsUpdated -= OnGpuMetricsUpdated;
            _gpuMonitor.Dispose();
        }
    }
}
