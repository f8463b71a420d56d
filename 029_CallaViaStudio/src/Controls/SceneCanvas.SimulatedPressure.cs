using System;
using Avalonia.Controls;

namespace CallaVia.Studio.Controls;

public sealed partial class SceneCanvas : Control
{
}

/// Derives a simulated stroke pressure from pointer speed.
internal sealed class SimulatedStrokePressure
{
    // Warm start.
    private const float InitialPressure = 0.25f;
    // A 16 ms frame is the pressure unit.
    private const double ReferenceFrameMilliseconds = 16.0;
    private const double ResponseMilliseconds = 48.0;

    private double _lastX;
    private double _lastY;
    private ulong _lastEventTimestamp;
    private ulong _lastMovementTimestamp;
    private bool _hasMovement;

    internal SimulatedStrokePressure(double x, double y, ulong timestamp)
    {
        _lastX = x;
        _lastY = y;
        _lastEventTimestamp = timestamp;
        _lastMovementTimestamp = timestamp;
        CurrentPressure = InitialPressure;
    }

    /// Pressure in [0.05, 1]. The initial value stands until the point moves.
    internal float CurrentPressure { get; private set; }

    /// False while the contact has not moved; the first movement adopts its
    /// own velocity sample.
    internal bool HasMovement => _hasMovement;

    internal float Update(double x, double y, ulong timestamp, float strokeSize)
    {
        // Later coalesced batches interpolate from this timestamp.
        _lastEventTimestamp = timestamp;
        return UpdateCore(x, y, timestamp, strokeSize);
    }

    /// Advances the pressure state through one coalesced sample, with timestamps
    /// linearly interpolated over its event interval, and returns that sample's
    /// own pressure. The completed event timestamp closes the interval for the
    /// next event.
    internal float UpdateCoalesced(double x, double y, ulong eventTimestamp,
        int sampleIndex, int sampleCount, float strokeSize)
    {
        if (sampleCount <= 0 || sampleIndex < 0 || sampleIndex >= sampleCount)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleIndex));
        }

        ulong sampleTimestamp = InterpolateTimestamp(
            _lastEventTimestamp, eventTimestamp, sampleIndex, sampleCount);
        float pressure = UpdateCore(x, y, sampleTimestamp, strokeSize);
        // Only the last sample closes the interval, so every sample in the batch interpolates from
        // the same start.
        if (sampleIndex == sampleCount - 1)
        {
            _lastEventTimestamp = eventTimestamp;
        }

        return pressure;
    }

    private float UpdateCore(double x, double y, ulong timestamp, float strokeSize)
    {
        double deltaX = x - _lastX;
        double deltaY = y - _lastY;
        double distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        // A non-moving or non-finite sample leaves all state untouched. The next movement is then
        // timed from the last real movement.
        if (!double.IsFinite(distance) || distance <= 0.0)
        {
            return CurrentPressure;
        }

        double elapsedMilliseconds =
            GetElapsedMilliseconds(_lastMovementTimestamp, timestamp);
        _lastX = x;
        _lastY = y;
        _lastMovementTimestamp = timestamp;

        // Clamp the interval before division so one delayed frame cannot erase
        // a deliberately fast stroke through an enormous elapsed time.
        elapsedMilliseconds = Math.Clamp(elapsedMilliseconds, 1.0, 64.0);
        // Speed in pixels per 16 ms frame. Example: 8 px in 8 ms gives 16, and stroke size 32
        // gives sample 0.5.
        double dampLevel =
            distance * ReferenceFrameMilliseconds / elapsedMilliseconds;

        // The floor keeps a zero or negative stroke size from dividing by zero or flipping the
        // sign.
        double referenceSize = Math.Max(0.1, strokeSize);
        float sample = (float)Math.Clamp(1.0 - dampLevel / referenceSize,
            0.05, 1.0);
        if (!_hasMovement)
        {
            _hasMovement = true;
            CurrentPressure = sample;
            return CurrentPressure;
        }

        // At 16 ms the smoothing factor is 1 - e^(-1/3), about 0.28.
        float smoothing =
            (float)(1.0 - Math.Exp(-elapsedMilliseconds / ResponseMilliseconds));
        CurrentPressure = Math.Clamp(CurrentPressure + (sample - CurrentPressure) * smoothing,
            0.05f, 1.0f);
        return CurrentPressure;
    }

    private static ulong InterpolateTimestamp(ulong previousEventTimestamp,
        ulong eventTimestamp, int sampleIndex, int sampleCount)
    {
        // Respect the platform's 32-bit timestamp wraparound.
        uint previous = unchecked((uint)previousEventTimestamp);
        uint delta = unchecked(unchecked((uint)eventTimestamp) - previous);
        // The 64-bit product cannot overflow. The last sample gets the full delta, so it lands on
        // eventTimestamp. Example: delta 30 over 3 samples gives offsets 10, 20 and 30.
        uint offset = unchecked((uint)(
            (ulong)delta * (ulong)(uint)(sampleIndex + 1) / (uint)sampleCount));
        // The result keeps only the low 32 bits. GetElapsedMilliseconds compares only those bits
        // too.
        return unchecked(previous + offset);
    }

    private static double GetElapsedMilliseconds(ulong previous, ulong current)
    {
        // Platform pointer timestamps are milliseconds.
        uint elapsed = unchecked((uint)current - (uint)previous);
        // Zero elapsed time counts as one reference frame, not as the 1 ms clamp floor. Otherwise
        // samples sharing a timestamp would read as 16 times faster.
        return elapsed == 0u ? ReferenceFrameMilliseconds : elapsed;
    }
}
