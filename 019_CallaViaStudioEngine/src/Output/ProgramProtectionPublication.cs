namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// The producer only writes its running totals; Take returns them plus the minimum gain since the
/// previous Take. The minimum is a compare-exchange floor that Take detaches with an exchange, so
/// an attack that lands between two takes is not lost.
/// </summary>
internal sealed class ProgramProtectionPublication
{
    private static readonly long UnityGainBits = BitConverter.DoubleToInt64Bits(1);

    private long _overloadFrames;
    private long _clippedSamples;
    private int _monitorProgramBlocked;
    /// <summary>
    /// Unity means no attack since the last Take.
    /// </summary>
    private long _pendingMinimumGainBits = UnityGainBits;

    internal void Publish(
        long overloadFrames,
        long clippedSamples,
        double windowMinimumGain,
        bool monitorProgramBlocked)
    {
        // The totals are independent words; Take can pair counters from neighbouring publishes.
        Volatile.Write(ref _overloadFrames, overloadFrames);
        Volatile.Write(ref _clippedSamples, clippedSamples);
        Volatile.Write(ref _monitorProgramBlocked, monitorProgramBlocked ? 1 : 0);

        // Floor the unconsumed minimum; never overwrite the pending value with the current
        // window's gain, which would erase the attack this consumer has not yet observed.
        var observed = Volatile.Read(ref _pendingMinimumGainBits);
        // Only lowers the pending value; a NaN minimum never passes this comparison and is
        // dropped.
        while (windowMinimumGain < BitConverter.Int64BitsToDouble(observed))
        {
            var witnessed = Interlocked.CompareExchange(
                ref _pendingMinimumGainBits,
                BitConverter.DoubleToInt64Bits(windowMinimumGain),
                observed);
            if (witnessed == observed)
            {
                break;
            }

            observed = witnessed;
        }
    }

    internal ProgramProtectionReading Take() => new(
        Volatile.Read(ref _overloadFrames),
        Volatile.Read(ref _clippedSamples),
        BitConverter.Int64BitsToDouble(Interlocked.Exchange(ref _pendingMinimumGainBits, UnityGainBits)),
        Volatile.Read(ref _monitorProgramBlocked) != 0);
}
