/*
 * Describes a run of output video slots on a timeline with a rational frame rate, and maps each
 * slot to a nanosecond timestamp as epoch plus slot times one billion times the denominator over
 * the numerator, truncated. The constructor and every derived timestamp property go through the
 * same grid function, so validation and later reads agree exactly.
 */
namespace CallaVia.Studio.Engine.Output;

/// <summary>Immutable demand for output-timeline video slots and their exact nanosecond span.</summary>
public readonly record struct OutputFrameSpan
{
    public OutputFrameSpan(
        long epochTimestampNs,
        int rateNumerator,
        int rateDenominator,
        long firstSlot,
        long slotCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(slotCount);
        // Checked addition makes a slot range that overflows long throw before any timestamp is
        // computed.
        long endSlot = checked(firstSlot + slotCount);
        long startTime = FrameSpanGrid.TimestampNs(epochTimestampNs, rateNumerator, rateDenominator, firstSlot);
        long endTime = FrameSpanGrid.TimestampNs(epochTimestampNs, rateNumerator, rateDenominator, endSlot);
        // At a rate of 1000000001/1, slots 0 and 1 both map to epoch plus 0 ns, so a one-slot
        // demand is rejected here.
        if (slotCount > 0 && endTime <= startTime)
            throw new ArgumentOutOfRangeException(nameof(slotCount), "Nonempty output demand must cover at least one nanosecond.");
        EpochTimestampNs = epochTimestampNs;
        RateNumerator = rateNumerator;
        RateDenominator = rateDenominator;
        FirstSlot = firstSlot;
        SlotCount = slotCount;
    }

    public long EpochTimestampNs { get; }
    public int RateNumerator { get; }
    public int RateDenominator { get; }
    public long FirstSlot { get; }
    public long SlotCount { get; }
    public long EndSlot => checked(FirstSlot + SlotCount);
    public long StartTimestampNs => TimestampNs(FirstSlot);
    public long EndTimestampNs => TimestampNs(EndSlot);
    /// <summary>
    /// An empty demand has a first slot but no last slot, so reading this property throws rather
    /// than returning FirstSlot minus one.
    /// </summary>
    public long LastSlot => SlotCount == 0
        ? throw new InvalidOperationException("Empty output demand has no last slot.")
        : checked(FirstSlot + SlotCount - 1);

    public long TimestampNs(long slot) =>
        FrameSpanGrid.TimestampNs(EpochTimestampNs, RateNumerator, RateDenominator, slot);
}

internal static class FrameSpanGrid
{
    internal static long TimestampNs(long epochTimestampNs, int rateNumerator, int rateDenominator, long slot)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(epochTimestampNs);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rateNumerator);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rateDenominator);
        ArgumentOutOfRangeException.ThrowIfNegative(slot);
        // BigInteger keeps the product from overflowing before the division, which truncates
        // because every operand is nonnegative; with epoch 0, rate 30000/1001 and slot 1 this
        // gives 1001000000000/30000, truncated to 33366666 ns.
        return checked((long)(epochTimestampNs +
            (System.Numerics.BigInteger)slot * 1_000_000_000L * rateDenominator / rateNumerator));
    }
}
