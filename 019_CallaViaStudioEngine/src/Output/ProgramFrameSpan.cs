namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// A fixed-rate source interval produced by the native display compositor.
/// </summary>
public readonly record struct ProgramFrameSpan
{
    /// <summary>
    /// Creates a source interval from canonical slot endpoints.
    /// </summary>
    /// <param name="epochTimestampNs">The timestamp at slot zero.</param>
    /// <param name="rateNumerator">The source slot-rate numerator.</param>
    /// <param name="rateDenominator">The source slot-rate denominator.</param>
    /// <param name="firstSlot">The inclusive first source slot.</param>
    /// <param name="slotCount">The positive non-empty slot count.</param>
    public ProgramFrameSpan(
        long epochTimestampNs, int rateNumerator, int rateDenominator, long firstSlot, long slotCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(slotCount);
        // The checked add throws on slot overflow instead of letting EndSlot wrap negative.
        var endSlot = checked(firstSlot + slotCount);
        var start = FrameSpanGrid.TimestampNs(epochTimestampNs, rateNumerator, rateDenominator, firstSlot);
        // A span whose end timestamp does not exceed its start is rejected, so every span covers
        // at least one nanosecond on the grid.
        if (FrameSpanGrid.TimestampNs(epochTimestampNs, rateNumerator, rateDenominator, endSlot) <= start)
            throw new ArgumentOutOfRangeException(nameof(slotCount), "A program span must cover at least one nanosecond.");

        EpochTimestampNs = epochTimestampNs;
        RateNumerator = rateNumerator;
        RateDenominator = rateDenominator;
        FirstSlot = firstSlot;
        SlotCount = slotCount;
    }

    /// <summary>
    /// Gets the timestamp assigned to source slot zero.
    /// </summary>
    public long EpochTimestampNs { get; }
    /// <summary>
    /// Gets the source rate numerator.
    /// </summary>
    public int RateNumerator { get; }
    /// <summary>Gets the source rate denominator.</summary>
    public int RateDenominator { get; }

    /// <summary>
    /// Gets the first source slot covered by this interval.
    /// </summary>
    public long FirstSlot { get; }

    /// <summary>
    /// Gets the positive number of source slots covered by this interval.
    /// </summary>
    public long SlotCount { get; }

    /// <summary>
    /// Gets the exclusive last source slot covered by this interval.
    /// </summary>
    public long EndSlot => checked(FirstSlot + SlotCount);

    /// <summary>
    /// Gets the inclusive start timestamp in nanoseconds.
    /// </summary>
    public long StartTimestampNs =>
        FrameSpanGrid.TimestampNs(EpochTimestampNs, RateNumerator, RateDenominator, FirstSlot);

    /// <summary>
    /// Gets the exclusive end timestamp in nanoseconds.
    /// </summary>
    public long EndTimestampNs =>
        FrameSpanGrid.TimestampNs(EpochTimestampNs, RateNumerator, RateDenominator, EndSlot);
}
