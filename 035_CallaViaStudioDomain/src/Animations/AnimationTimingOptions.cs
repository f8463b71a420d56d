/*
 * Holds validated playback options: how many times to repeat, whether each pass plays back in
 * reverse, and which value remains after the end.
 */
namespace CallaVia.Studio.Domain.Animations;

/// <summary>
/// 动画结束后的取值处置。
/// </summary>
public enum AnimationFillMode
{
    Hold,    // 结束时保持末值
    Reverse,
    Transient,
    /// <summary>
    /// Remove and Restore are aliases of Transient, so all three compare equal and Enum.IsDefined
    /// accepts each.
    /// </summary>
    Remove = Transient,
    Restore = Transient,
}

/// <summary>
/// 动画的重复次数、往返与结束处置的不可变选项。
/// </summary>
public sealed record AnimationTimingOptions
{
    public static AnimationTimingOptions Default { get; } = new();

    public AnimationTimingOptions(
        double repeatCount = 1.0,
        bool autoReverse = false,
        AnimationFillMode fill = AnimationFillMode.Hold)
    {
        // Fractional counts such as 1.5 are allowed; zero, negatives, NaN and infinity throw.
        if (!double.IsFinite(repeatCount) || repeatCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(repeatCount));
        }

        if (!Enum.IsDefined(fill))
        {
            throw new ArgumentOutOfRangeException(nameof(fill));
        }

        RepeatCount = repeatCount;
        AutoReverse = autoReverse;
        Fill = fill;
    }

    /// <summary>
    /// 重复次数，必须为有限正数。
    /// </summary>
    public double RepeatCount { get; }

    /// <summary>
    /// 每次正向播放后是否反向播放。
    /// </summary>
    public bool AutoReverse { get; }

    /// <summary>
    /// 结束时的取值处置。
    /// </summary>
    public AnimationFillMode Fill { get; }
}
