/*
 * Checks parsed animation DTOs against the values this build understands, and turns stored
 * keyframes into typed timeline entries. ValidateCompatibility walks a whole entry list and throws
 * on the first unknown value. AddKeyFramesGeneric handles one property path per call and throws
 * InvalidDataException on a bad time or spline.
 */
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Domain.Serialization;

public static partial class AnimationSerialization
{
    /// <summary>
    /// Refuses animations written by a newer version: an unknown playback mode, trigger, restart
    /// or fill value, or a timing version other than 1 to 3. The rules match
    /// <see cref="ValidateFailedJsonCompatibility"/>, applied to already parsed DTOs.
    /// </summary>
    public static void ValidateCompatibility(IReadOnlyList<AnimationEntryDto> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        foreach (var entry in entries)
        {
            // The trigger is checked only for playback modes 2 to 4; other modes may carry any
            // trigger value. Casting the raw integers to enums and asking Enum.IsDefined catches
            // values that a newer writer added.
            if (!IsKnownPlaybackMode(entry.PlaybackMode) ||
                entry.PlaybackMode is >= 2 and <= 4 && !Enum.IsDefined((AnimationTrigger)entry.Trigger) ||
                entry.Interaction is { } interaction && !Enum.IsDefined((AnimationRestartMode)interaction.Restart) ||
                entry.Timing is { } timing && (timing.Version is not (1 or 2 or 3) ||
                    !Enum.IsDefined((AnimationFillMode)timing.Fill)))
                throw new AnimationCompatibilityException();
        }
    }

    /// <summary>Adds the DTO keyframes of one property path to the entry's typed timeline.</summary>
    private static void AddKeyFramesGeneric<T>(AnimationEntry entry, string path, IReadOnlyList<AnimationKeyFrameDto> keyFrames)
    {
        // Repeated calls for the same path add to the same timeline rather than replacing it.
        var timeline = entry.GetOrCreateTimeline<T>(path);
        foreach (var dto in keyFrames)
        {
            // IsFinite already rejects NaN and both infinities; a time of exactly 0 is allowed.
            if (!double.IsFinite(dto.TimeMs) || dto.TimeMs < 0)
                throw new InvalidDataException("Animation keyframe time must be a finite, non-negative number.");
            IEasing easing;
            switch (dto.Easing)
            {
                case "CubicBezier":
                    var spline = dto.EasingSpline ?? throw new InvalidDataException("Spline easing requires its coordinates.");
                    ValidateSpline(spline);
                    easing = new SplineEasing(spline[0], spline[1], spline[2], spline[3]);
                    break;
                case "Hold":
                    easing = HoldEasing.Instance;
                    break;
                default:
                    easing = EasingByName(dto.Easing);
                    break;
            }

            BezierHandles? handles = null;
            // Handles are kept only when exactly four numbers are stored. BezierEnabled sets each
            // side to true unless it holds exactly two flags, so [0.2, 0, 0.8, 1] with no flags
            // gives two enabled sides.
            if (dto.BezierHandles is { Length: 4 } h)
            {
                handles = new BezierHandles(
                    new BezierTangent((float)h[0], (float)h[1]),
                    new BezierTangent((float)h[2], (float)h[3]),
                    dto.BezierEnabled is { Length: 2 } sides ? sides[0] : true,
                    dto.BezierEnabled is { Length: 2 } sides2 ? sides2[1] : true);
            }

            timeline.Add(new KeyFrame<T>(TimeSpan.FromMilliseconds(dto.TimeMs), ConvertValue<T>(dto.Value), easing, handles));
        }
    }
}
