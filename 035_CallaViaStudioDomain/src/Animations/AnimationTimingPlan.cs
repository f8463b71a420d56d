/*
 * Turns a single-pass duration and timing options into a plan whose Sample maps elapsed playback
 * time to a position inside one pass, covering repeats and back-and-forth play.
 */
namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// 由单次时长与时间选项编译出的回放计划，把经过时间映射到单次循环内的时刻。
/// </summary>
internal readonly record struct AnimationTimingPlan(
    TimeSpan SimpleDuration, TimeSpan ActiveDuration, bool AutoReverse, AnimationFillMode Fill)
{
    /// <summary>
    /// Active length is duration × repeats, doubled with AutoReverse: 2 s × 1.5 × 2 gives 6 s,
    /// rounded half away from zero.
    /// </summary>
    internal static AnimationTimingPlan Compile(TimeSpan duration, AnimationTimingOptions options)
    {
        // 活动长度由固定重复数与单循环长度确定
        long activeTicks = duration == TimeSpan.Zero
            ? 0
            : (long)decimal.Round(
                (decimal)duration.Ticks * (decimal)options.RepeatCount
                    * (options.AutoReverse ? 2 : 1),
                0, MidpointRounding.AwayFromZero);
        return new AnimationTimingPlan(
            duration, TimeSpan.FromTicks(activeTicks), options.AutoReverse, options.Fill);
    }

    internal TimeSpan Sample(TimeSpan elapsed)
    {
        long cycleTicks = SimpleDuration.Ticks;
        if (cycleTicks == 0)
        {
            return TimeSpan.Zero;
        }
        // Negative elapsed time reads as the start, and time past the active length reads as its
        // end.
        long activeElapsedTicks = Math.Clamp(
            elapsed.Ticks, 0L, ActiveDuration.Ticks);
        long cycleTickPosition = activeElapsedTicks % cycleTicks;
        if (AutoReverse)
        {
            // Even passes play forward and odd passes play backward: with a 2 s pass, 3 s elapsed
            // falls in pass 1 at 1 s and returns 2 − 1 = 1 s.
            bool forward = (activeElapsedTicks / cycleTicks & 1L) == 0;
            return TimeSpan.FromTicks(forward
                ? cycleTickPosition : cycleTicks - cycleTickPosition);
        }
        // 活动区间恰好结束在循环边界时停在单次末端，而不是回到 0
        return TimeSpan.FromTicks(
            activeElapsedTicks == ActiveDuration.Ticks && activeElapsedTicks > 0
            && cycleTickPosition == 0 ? cycleTicks : cycleTickPosition);
    }
}
