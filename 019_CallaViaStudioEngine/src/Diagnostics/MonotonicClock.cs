using System.Runtime.CompilerServices;
namespace CallaVia.Studio.Engine.Diagnostics;
/// <summary>
/// Cross-platform monotonic clock backed by <see cref="System.Diagnostics.Stopwatch"/>.
/// Uses Stopwatch.GetTimestamp() which is monotonic on all platforms (Windows: QPC,
/// Linux/macOS: CLOCK_MONOTONIC). Never affected by wall-clock adjustments.
/// Resolution follows Stopwatch.Frequency.
/// </summary>
public static class MonotonicClock
{
    private static readonly long _ticksPerSecond = System.Diagnostics.Stopwatch.Frequency;
    /// <summary>
    /// The plain multiply is exact only when Frequency divides 10^9. For example, 10,000,000 ticks
    /// per second gives 100 ns per tick.
    /// </summary>
    private static readonly bool _useSimpleMul = 1_000_000_000L % _ticksPerSecond == 0;
    private static readonly long _nsPerTick = 1_000_000_000L / _ticksPerSecond;

    /// <summary>Monotonic timestamp in nanoseconds.</summary>
    public static long NowNs
    {
        get
        {
            var ticks = System.Diagnostics.Stopwatch.GetTimestamp();
            // The split form avoids computing ticks * 10^9, which would overflow long once ticks
            // exceeds about 9.2e9. The remainder term stays below Frequency * 10^9.
            return _useSimpleMul
                ? ticks * _nsPerTick
                : (ticks / _ticksPerSecond) * 1_000_000_000L
                  + (ticks % _ticksPerSecond) * 1_000_000_000L / _ticksPerSecond;
        }
    }

    /// <summary>
    /// Monotonic timestamp in seconds.
    /// </summary>
    public static double NowSeconds
        => (double)System.Diagnostics.Stopwatch.GetTimestamp() / _ticksPerSecond;

    /// <summary>
    /// Convert Stopwatch ticks to nanoseconds without invoking <see cref="System.Diagnostics.Stopwatch.GetTimestamp"/>.
    /// Uses the same exact conversion path as <see cref="NowNs"/> so values are consistent
    /// with it.
    /// </summary>
    public static long TicksToNs(long ticks) => _useSimpleMul ? ticks * _nsPerTick :
        (ticks / _ticksPerSecond) * 1_000_000_000L + (ticks % _ticksPerSecond) * 1_000_000_000L / _ticksPerSecond;
}
