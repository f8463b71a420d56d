/*
 * Measures how fast the audio device clock runs against its nominal sample rate and how far buffer
 * occupancy has moved from its starting level, and turns both into a clamped parts-per-million
 * correction. Reset must come first: it sets the target occupancy and the clock baseline. Without
 * it, the zeroed last clock position has rate 0 and fails the continuity check. Each Observe call
 * counts as one program tick and checks the buffer and clock readings. Once exactly five seconds
 * of program frames have built up, it computes a new correction and starts the next window.
 * AudioDriftCorrection converts that correction into a libswresample sample delta.
 */
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Output;

internal readonly record struct AudioDriftCorrection(
    bool Updated,
    double CorrectionPpm,
    double MeasuredRatePpm,
    long OccupancyErrorFrames,
    double MaximumObservedAbsoluteCorrectionPpm)
{
    /// <summary>
    /// Turns the correction into a whole-sample delta over the given distance. A positive ppm gives
    /// a negative delta.
    /// </summary>
    internal int GetSwrSampleDelta(int compensationDistanceFrames)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(compensationDistanceFrames);
        // With CorrectionPpm 10, a distance of 48000 gives -0.48, which rounds to 0. A distance of
        // 480000 gives -4.8, which rounds away from zero to -5.
        var exact = -CorrectionPpm * compensationDistanceFrames / 1_000_000.0;
        if (exact is < int.MinValue or > int.MaxValue)
            throw new OverflowException("Audio drift compensation exceeds the Int32 libswresample sample-delta range.");
        return checked((int)Math.Round(exact, MidpointRounding.AwayFromZero));
    }
}

internal readonly record struct AudioHardwareClockPosition(
    long Generation,
    ulong DevicePositionFrames,
    int NativeSampleRate,
    long FirstSampleTimestampNs);

internal sealed class AudioDriftController
{
    internal const int ObservationSeconds = 5;
    /// <summary>
    /// Limit applied to each new correction in both directions.
    /// </summary>
    internal const double MaximumCorrectionPpm = 25.0;

    private readonly int _framesPerProgramTick;
    /// <summary>
    /// Window length in program frames, sample rate times five, for example 240000 at 48000 Hz.
    /// </summary>
    private readonly long _observationProgramFrames;
    /// <summary>
    /// Queued frames at Reset; every occupancy error is measured against this fixed level.
    /// </summary>
    private long _targetOccupancyFrames;
    private long _lastObservedOccupancyFrames;
    private long _lastProducedFrames;
    private long _lastConsumedFrames;
    private long _accumulatedProgramFrames;
    /// <summary>
    /// Clock reading at the start of the current window; it is replaced only when a window
    /// completes.
    /// </summary>
    private AudioHardwareClockPosition _windowClockPosition;
    /// <summary>
    /// Last accepted clock reading, used for the per-call continuity check.
    /// </summary>
    private AudioHardwareClockPosition _lastClockPosition;
    private double _maximumObservedAbsoluteCorrectionPpm;
    private AudioDriftCorrection _current;

    internal AudioDriftController(int sampleRate, int framesPerProgramTick)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(framesPerProgramTick);
        _framesPerProgramTick = framesPerProgramTick;
        _observationProgramFrames = checked((long)sampleRate * ObservationSeconds);
        // At 48000 Hz a tick of 960 frames gives 250 ticks per window. A tick of 7 frames does not
        // divide 240000 and is rejected.
        if (_observationProgramFrames % framesPerProgramTick != 0)
            throw new ArgumentException(
                "The five-second audio drift observation window must contain an exact number of program ticks.",
                nameof(framesPerProgramTick));
    }

    /// <summary>
    /// Updated is true only on the value returned by the Observe call that completed a window.
    /// </summary>
    internal AudioDriftCorrection Current => _current with { Updated = false };

    internal void Reset(AudioBufferPosition initialPosition, AudioHardwareClockPosition initialClockPosition)
    {
        ValidatePosition(initialPosition);
        ValidateClockPosition(initialClockPosition);
        _targetOccupancyFrames = initialPosition.QueuedFrames;
        _lastObservedOccupancyFrames = initialPosition.QueuedFrames;
        _lastProducedFrames = initialPosition.ProducedFrames;
        _lastConsumedFrames = initialPosition.ConsumedFrames;
        _accumulatedProgramFrames = 0;
        _windowClockPosition = initialClockPosition;
        _lastClockPosition = initialClockPosition;
        _maximumObservedAbsoluteCorrectionPpm = 0;
        _current = default;
    }

    internal AudioDriftCorrection Observe(
        AudioBufferPosition position,
        AudioHardwareClockPosition clockPosition)
    {
        ValidatePosition(position);
        ValidateClockPosition(clockPosition);
        // This check stores clockPosition as the last reading before the buffer checks below run.
        ValidateClockContinuity(clockPosition);
        var producedDelta = checked(position.ProducedFrames - _lastProducedFrames);
        var consumedDelta = checked(position.ConsumedFrames - _lastConsumedFrames);
        if (producedDelta < 0 || consumedDelta < 0)
            throw new InvalidOperationException(
                $"Audio drift buffer positions regressed: previous produced/consumed={_lastProducedFrames}/{_lastConsumedFrames}, current={position.ProducedFrames}/{position.ConsumedFrames}.");
        if (producedDelta > int.MaxValue || consumedDelta > int.MaxValue)
            throw new InvalidOperationException("Audio drift buffer-position delta exceeds the supported Int32 observation range.");
        var produced = (int)producedDelta;
        var consumed = (int)consumedDelta;
        var observedOccupancy = position.QueuedFrames;
        // With 1000 frames previously queued, 960 produced and 940 consumed, exactly 1020 must now
        // be queued, or the call throws.
        var expectedOccupancy = checked(_lastObservedOccupancyFrames + produced - consumed);
        if (expectedOccupancy != observedOccupancy)
            throw new InvalidOperationException(
                $"Audio drift occupancy is inconsistent: previous={_lastObservedOccupancyFrames}, produced={produced}, consumed={consumed}, expected={expectedOccupancy}, observed={observedOccupancy}.");
        _lastObservedOccupancyFrames = observedOccupancy;
        _lastProducedFrames = position.ProducedFrames;
        _lastConsumedFrames = position.ConsumedFrames;

        // Each call adds one fixed tick, whatever frame counts were actually reported.
        _accumulatedProgramFrames = checked(_accumulatedProgramFrames + _framesPerProgramTick);
        if (_accumulatedProgramFrames < _observationProgramFrames)
            return _current with { Updated = false };
        if (_accumulatedProgramFrames != _observationProgramFrames)
            throw new InvalidOperationException("Audio drift observation crossed its exact five-second program boundary.");

        // This unsigned subtraction cannot wrap, because the continuity check keeps the device
        // position from going backwards from the window start.
        var deviceDelta = clockPosition.DevicePositionFrames
            - _windowClockPosition.DevicePositionFrames;
        var timestampDelta = checked(
            clockPosition.FirstSampleTimestampNs - _windowClockPosition.FirstSampleTimestampNs);
        if (deviceDelta == 0 || timestampDelta <= 0)
            throw new InvalidOperationException("Audio hardware clock did not advance during the five-second observation window.");
        // Compares device frames per second with the nominal rate. For example, 240001 frames over
        // 5e9 ns at 48000 Hz gives 48000.2 frames per second, about +4.17 ppm.
        var measuredRatePpm = ((double)deviceDelta * 1_000_000_000.0
            / timestampDelta / clockPosition.NativeSampleRate - 1.0) * 1_000_000.0;
        var occupancyError = checked(observedOccupancy - _targetOccupancyFrames);
        // A queue 2 frames above target over a 240000-frame window adds about 8.33 ppm. Together
        // with the example above, this requests 12.5 ppm, which lies within the clamp.
        var occupancyCorrectionPpm = (double)occupancyError / _observationProgramFrames * 1_000_000.0;
        var requestedCorrectionPpm = measuredRatePpm + occupancyCorrectionPpm;
        var appliedCorrectionPpm = Math.Clamp(
            requestedCorrectionPpm,
            -MaximumCorrectionPpm,
            MaximumCorrectionPpm);
        // The running maximum tracks the clamped value, so it never exceeds 25, and only Reset
        // clears it.
        _maximumObservedAbsoluteCorrectionPpm = Math.Max(
            _maximumObservedAbsoluteCorrectionPpm,
            Math.Abs(appliedCorrectionPpm));
        _current = new AudioDriftCorrection(
            Updated: false,
            appliedCorrectionPpm,
            measuredRatePpm,
            occupancyError,
            _maximumObservedAbsoluteCorrectionPpm);
        // The next window starts from this clock reading; the buffer baselines were already moved
        // above.
        _accumulatedProgramFrames = 0;
        _windowClockPosition = clockPosition;
        return _current with { Updated = true };
    }

    private void ValidateClockContinuity(AudioHardwareClockPosition clockPosition)
    {
        if (clockPosition.Generation != _lastClockPosition.Generation
            || clockPosition.NativeSampleRate != _lastClockPosition.NativeSampleRate)
            throw new InvalidOperationException(
                $"Audio hardware clock identity changed without reset: previous generation/rate={_lastClockPosition.Generation}/{_lastClockPosition.NativeSampleRate}, current={clockPosition.Generation}/{clockPosition.NativeSampleRate}.");

        var deviceAdvanced = clockPosition.DevicePositionFrames
            != _lastClockPosition.DevicePositionFrames;
        var timestampAdvanced = clockPosition.FirstSampleTimestampNs
            != _lastClockPosition.FirstSampleTimestampNs;
        // Device position and timestamp must both stay put or both advance, and neither may go
        // backwards, so a reading that mixes two moments is rejected.
        if (clockPosition.DevicePositionFrames < _lastClockPosition.DevicePositionFrames
            || clockPosition.FirstSampleTimestampNs < _lastClockPosition.FirstSampleTimestampNs
            || deviceAdvanced != timestampAdvanced)
            throw new InvalidOperationException(
                $"Audio hardware clock regressed or lost pair atomicity: previous device/timestamp={_lastClockPosition.DevicePositionFrames}/{_lastClockPosition.FirstSampleTimestampNs}, current={clockPosition.DevicePositionFrames}/{clockPosition.FirstSampleTimestampNs}.");

        _lastClockPosition = clockPosition;
    }

    private static void ValidateClockPosition(AudioHardwareClockPosition clockPosition)
    {
        // Device position is not checked here, since any unsigned value is accepted.
        if (clockPosition.Generation < 0
            || clockPosition.NativeSampleRate <= 0
            || clockPosition.FirstSampleTimestampNs <= 0)
            throw new InvalidOperationException(
                $"Audio hardware clock position is invalid: generation={clockPosition.Generation}, device={clockPosition.DevicePositionFrames}, rate={clockPosition.NativeSampleRate}, timestamp={clockPosition.FirstSampleTimestampNs}.");
    }

    private static void ValidatePosition(AudioBufferPosition position)
    {
        if (position.Status != AudioBufferPositionStatus.Exact)
            throw new InvalidOperationException("Audio drift control requires an exact producer/consumer buffer position.");
        // The queued count must equal produced minus consumed exactly, with both counts
        // non-negative.
        if (position.ProducedFrames < 0
            || position.ConsumedFrames < 0
            || position.QueuedFrames < 0
            || position.ConsumedFrames > position.ProducedFrames
            || position.ProducedFrames - position.ConsumedFrames != position.QueuedFrames)
            throw new InvalidOperationException(
                $"Audio drift buffer position is inconsistent: produced={position.ProducedFrames}, consumed={position.ConsumedFrames}, queued={position.QueuedFrames}.");
    }
}
