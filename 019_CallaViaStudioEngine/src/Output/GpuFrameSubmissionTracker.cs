/*
 * Watches the stream of submission results and turns them into at most one terminal exception.
 * Accepted clears the accumulated backpressure time. NotReady only ends the current backpressure
 * run, so the time across it is not counted, but time accumulated earlier remains. During
 * consecutive Backpressure results, the growth of frame timestamps is summed. Reaching
 * TimeoutMaxNs, or a surface loss, device loss or unknown status, returns an exception once; every
 * later Observe call returns null.
 */
using System.Threading;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Converts transient encoder backpressure into a bounded terminal failure.
/// Accepted or not-ready states reset the timer; terminal states always win.
/// </summary>
public sealed class GpuFrameSubmissionTracker
{
    /// <summary>
    /// Five seconds in nanoseconds, measured on frame timestamps.
    /// </summary>
    public const long TimeoutMaxNs = 5_000_000_000L;

    private readonly string _context;
    private long _accumulatedBackpressureNs;
    private long _previousBackpressureTimestampNs;
    private bool _previousWasBackpressure;
    /// <summary>
    /// Set to 1 by the first terminal signal through Interlocked.Exchange; once it is nonzero,
    /// Observe returns null.
    /// </summary>
    private int _terminalSignaled;

    public GpuFrameSubmissionTracker(string context)
    {
        // A null or blank context falls back to a generic label, which prefixes every message.
        _context = string.IsNullOrWhiteSpace(context) ? "GPU frame submission" : context;
    }

    public Exception? Observe(
        GpuFrameSubmissionResult submission,
        Nv12FrameMetadata frameMetadata)
    {
        if (Volatile.Read(ref _terminalSignaled) != 0)
        {
            return null;
        }

        switch (submission.Status)
        {
            case GpuFrameSubmissionStatus.Accepted:
                _accumulatedBackpressureNs = 0;
                _previousWasBackpressure = false;
                return null;
            case GpuFrameSubmissionStatus.NotReady:
                _previousWasBackpressure = false;
                return null;
            case GpuFrameSubmissionStatus.Backpressure:
                return ObserveBackpressure(frameMetadata.TimestampNs);
            case GpuFrameSubmissionStatus.SurfaceUnavailable:
                return SignalTerminal(
                    $"{_context}: SurfaceUnavailable — the GPU output surface is no longer usable.");
            case GpuFrameSubmissionStatus.DeviceUnavailable:
                return SignalTerminal(
                    $"{_context}: DeviceUnavailable — the GPU device is no longer usable.");
            default:
                return SignalTerminal(
                    $"{_context}: unsupported GPU frame submission status {submission.Status}.");
        }
    }

    private Exception? ObserveBackpressure(long timestampNs)
    {
        // The first Backpressure result in a run only records its timestamp; time is counted from
        // the second onward.
        if (!_previousWasBackpressure)
        {
            _previousBackpressureTimestampNs = timestampNs;
            _previousWasBackpressure = true;
            return null;
        }

        // Timestamps that did not advance add nothing. Example: backpressure at 0 s, 3 s and 5 s
        // adds 3 s, then the 2 s step equals the 2 s remaining and signals terminal.
        if (timestampNs > _previousBackpressureTimestampNs)
        {
            var elapsedNs = timestampNs - _previousBackpressureTimestampNs;
            var remainingNs = TimeoutMaxNs - _accumulatedBackpressureNs;
            _previousBackpressureTimestampNs = timestampNs;
            if (elapsedNs >= remainingNs)
            {
                // Clamped so the accumulated time never exceeds TimeoutMaxNs.
                _accumulatedBackpressureNs = TimeoutMaxNs;
                return SignalTerminal(
                    $"{_context}: Backpressure prevented an accepted GPU frame for {TimeoutMaxNs} ns.");
            }

            _accumulatedBackpressureNs += elapsedNs;
        }

        return null;
    }

    private Exception? SignalTerminal(string message)
    {
        // Only the caller that flips the flag gets the exception; a concurrent or later terminal
        // status gets null.
        if (Interlocked.Exchange(ref _terminalSignaled, 1) != 0)
        {
            return null;
        }

        return new InvalidOperationException(message);
    }
}
