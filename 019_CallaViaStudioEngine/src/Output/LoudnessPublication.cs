/*
 * Lets one thread publish the latest LoudnessReading while others read it without a lock. Publish
 * stores each of the nine values with a volatile write, and Read rebuilds a reading from volatile
 * reads. Fields are written one at a time, so a Read that overlaps a Publish can combine values
 * from two consecutive readings.
 */
using System.Threading;

namespace CallaVia.Studio.Engine.Output;

/// <summary>Shares the latest loudness reading between a writer and readers on other threads.</summary>
internal sealed class LoudnessPublication
{
    /// <summary>
    /// Starting values equal LoudnessReading.None, so a Read before the first Publish returns that
    /// reading.
    /// </summary>
    private double _momentaryLufs = double.NegativeInfinity;
    private double _shortTermLufs = double.NegativeInfinity;
    private double _integratedLufs = double.NegativeInfinity;
    private double _loudnessRangeLu;
    private double _truePeakDbtp = double.NegativeInfinity;
    private double _samplePeakDbfs = double.NegativeInfinity;
    private double _measuredSeconds;
    private double _maxMomentaryLufs = double.NegativeInfinity;
    private double _maxShortTermLufs = double.NegativeInfinity;

    internal void Publish(in LoudnessReading reading)
    {
        Volatile.Write(ref _momentaryLufs, reading.MomentaryLufs);
        Volatile.Write(ref _shortTermLufs, reading.ShortTermLufs);
        Volatile.Write(ref _integratedLufs, reading.IntegratedLufs);
        Volatile.Write(ref _loudnessRangeLu, reading.LoudnessRangeLu);
        Volatile.Write(ref _truePeakDbtp, reading.TruePeakDbtp);
        Volatile.Write(ref _samplePeakDbfs, reading.SamplePeakDbfs);
        Volatile.Write(ref _measuredSeconds, reading.MeasuredSeconds);
        Volatile.Write(ref _maxMomentaryLufs, reading.MaxMomentaryLufs);
        Volatile.Write(ref _maxShortTermLufs, reading.MaxShortTermLufs);
    }

    /// <summary>
    /// The two maxima sit outside the positional constructor and are filled by the initializer.
    /// </summary>
    internal LoudnessReading Read() => new(
        Volatile.Read(in _momentaryLufs),
        Volatile.Read(in _shortTermLufs),
        Volatile.Read(in _integratedLufs),
        Volatile.Read(in _loudnessRangeLu),
        Volatile.Read(in _truePeakDbtp),
        Volatile.Read(in _samplePeakDbfs),
        Volatile.Read(in _measuredSeconds))
    {
        MaxMomentaryLufs = Volatile.Read(in _maxMomentaryLufs),
        MaxShortTermLufs = Volatile.Read(in _maxShortTermLufs),
    };
}
