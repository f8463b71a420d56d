namespace CallaVia.Studio.ScreenCapture;

/// <summary>
/// Converts source arrival timestamps into an exact long-run target-frame cadence.
/// Each interval is divided in Int128 and only the remainder is carried forward, so no
/// integer frame-duration approximation can accumulate over long recordings.
/// </summary>
internal sealed class FrameRateAdmissionGate
{
    private readonly Lock _gate = new();
    private long _lastObservedTimestamp;
    private long _timestampFrequency;
    private long _fractionalPhase;
    private bool _initialized;

    internal bool ShouldAdmit(long timestamp, long timestampFrequency, int targetFps)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(timestamp);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(timestampFrequency);
        // Out-of-range targets are clamped, so 0 behaves as 1 fps and 240 as 120 fps.
        int fps = Math.Clamp(targetFps, 1, 120);

        lock (_gate)
        {
            // The first frame, a timestamp going backwards, or a clock-frequency change restarts
            // the phase and always admits that frame.
            if (!_initialized ||
                timestamp < _lastObservedTimestamp ||
                timestampFrequency != _timestampFrequency)
            {
                _initialized = true;
                _lastObservedTimestamp = timestamp;
                _timestampFrequency = timestampFrequency;
                _fractionalPhase = 0;
                return true;
            }

            long delta = timestamp - _lastObservedTimestamp;
            _lastObservedTimestamp = timestamp;
            // Phase counts in units of 1/frequency frames; with frequency 1000 and 30 fps, a
            // 20-tick delta adds 600, admitting when the total reaches 1000 and carrying only the
            // remainder. Int128 keeps delta*fps from overflowing.
            Int128 totalPhase = _fractionalPhase + delta * (Int128)fps;
            _fractionalPhase = (long)(totalPhase % timestampFrequency);
            // At most one frame is admitted per call even if the interval spans several target
            // frames; the surplus beyond one frequency is dropped with the quotient.
            return totalPhase >= timestampFrequency;
        }
    }

    internal void Reset()
    {
        lock (_gate)
        {
            _initialized = false;
            _lastObservedTimestamp = 0;
            _timestampFrequency = 0;
            _fractionalPhase = 0;
        }
    }
}
