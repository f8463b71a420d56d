/*
 * Converts successive program frame intervals into output frame intervals at an equal or lower
 * rate, with a lock so concurrent callers are handled one at a time. The first mapped span fixes
 * the source anchor slot and uses its start timestamp as the output epoch. Later spans must keep
 * the same source epoch and rate and move forward without overlap. Output boundaries are
 * rounded-up scaled offsets from the anchor, so back-to-back program spans give back-to-back
 * output spans.
 */
namespace CallaVia.Studio.Engine.Output;

public sealed class OutputFrameSampler
{
    private readonly int _rateNumerator;
    private readonly int _rateDenominator;
    private readonly Lock _gate = new();

    private bool _initialized;
    private long _sourceAnchorSlot;
    private long _outputEpochTimestampNs;
    /// <summary>
    /// The latest accepted span and its result, used to check ordering and to return an exact
    /// repeat without recomputing.
    /// </summary>
    private ProgramFrameSpan _lastSpan;
    private OutputFrameSpan _lastOutput;

    public OutputFrameSampler(int rateNumerator, int rateDenominator)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rateNumerator);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rateDenominator);
        _rateNumerator = rateNumerator;
        _rateDenominator = rateDenominator;
    }

    public OutputFrameSpan Map(ProgramFrameSpan span)
    {
        if (span.RateNumerator <= 0 || span.RateDenominator <= 0 || span.SlotCount <= 0)
            throw new ArgumentException("A constructed, nonempty program span is required.", nameof(span));

        using var _ = _gate.EnterScope();
        if (_initialized)
        {
            if (span.EpochTimestampNs != _lastSpan.EpochTimestampNs ||
                span.RateNumerator != _lastSpan.RateNumerator ||
                span.RateDenominator != _lastSpan.RateDenominator)
            {
                throw new ArgumentException("The source epoch and rate cannot change within an output sampler.", nameof(span));
            }
            if (span == _lastSpan)
                return _lastOutput;
            if (span.FirstSlot < _lastSpan.EndSlot)
            {
                throw new ArgumentException(
                    "Program intervals must advance without overlap, except for an exact repeat of the latest interval.",
                    nameof(span));
            }
        }

        // Builds the scale factor as output rate over program rate, so 30/1 output from 60/1
        // program gives 30/60. Any ratio above one is rejected.
        Int128 ratioNumerator = checked((Int128)_rateNumerator * span.RateDenominator);
        Int128 ratioDenominator = checked((Int128)span.RateNumerator * _rateDenominator);
        if (ratioNumerator > ratioDenominator)
            throw new ArgumentException("The output rate cannot exceed the program rate.", nameof(span));

        long sourceAnchor = _initialized ? _sourceAnchorSlot : span.FirstSlot;
        long outputEpoch = _initialized ? _outputEpochTimestampNs : span.StartTimestampNs;
        // With 30/60, slots 0..3 map to 0..2 (the ceiling of 1.5), and the next span 3..6 maps to
        // 2..3, so no output frame is skipped or repeated.
        long start = MapBoundary(span.FirstSlot - sourceAnchor, ratioNumerator, ratioDenominator);
        long end = MapBoundary(span.EndSlot - sourceAnchor, ratioNumerator, ratioDenominator);
        var output = new OutputFrameSpan(outputEpoch, _rateNumerator, _rateDenominator, start, checked(end - start));

        _sourceAnchorSlot = sourceAnchor;
        _outputEpochTimestampNs = outputEpoch;
        _lastSpan = span;
        _lastOutput = output;
        _initialized = true;
        return output;
    }

    private static long MapBoundary(long relativeSourceSlot, Int128 ratioNumerator, Int128 ratioDenominator)
    {
        var product = checked((Int128)relativeSourceSlot * ratioNumerator);
        // Adds one when the division leaves a remainder, which gives the ceiling for the
        // nonnegative offsets that the advance rule guarantees.
        return checked((long)(product / ratioDenominator + (product % ratioDenominator == 0 ? 0 : 1)));
    }
}
