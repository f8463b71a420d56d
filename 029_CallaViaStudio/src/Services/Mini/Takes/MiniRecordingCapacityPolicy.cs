/*
 * Estimates the worst-case disk usage of a recording from its recorder configuration and output
 * paths. Create turns the configured video and embedded audio rates into a per-second maximum for
 * the main video file and for any remux target. It adds one wave file per separate audio track and
 * fixes the horizon at 90 minutes. A null rate marks an artifact as unbounded, and the preflight
 * check rejects such a plan. CreateQualityDerived builds the same plan and then sets its headroom
 * from the summed rates.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services.Mini.Takes;

/// <summary>
/// Describes one file the recording will write: its path, an optional upper bound in bytes per
/// second (null means unbounded), and a constant byte count added on top.
/// </summary>
internal sealed record MiniRecordingCapacityArtifact
{
    internal MiniRecordingCapacityArtifact(
        string path,
        long? maximumBytesPerSecond,
        long fixedBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Null is allowed and means unbounded; only an explicit zero or negative rate is rejected.
        if (maximumBytesPerSecond is <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumBytesPerSecond),
                maximumBytesPerSecond,
                "A bounded artifact rate must be positive.");
        }

        ArgumentOutOfRangeException.ThrowIfNegative(fixedBytes);
        Path = path;
        MaximumBytesPerSecond = maximumBytesPerSecond;
        FixedBytes = fixedBytes;
    }

    internal string Path { get; }
    internal long? MaximumBytesPerSecond { get; }
    internal long FixedBytes { get; }
}

/// <summary>
/// Holds validated input for the capacity check: a positive duration, non-negative headroom and at
/// least one artifact, none of them null.
/// </summary>
internal sealed class MiniRecordingCapacityPlan
{
    internal MiniRecordingCapacityPlan(
        TimeSpan duration,
        long headroomBytes,
        ImmutableArray<MiniRecordingCapacityArtifact> artifacts)
    {
        if (duration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(duration),
                duration,
                "Capacity duration must be positive.");
        }

        ArgumentOutOfRangeException.ThrowIfNegative(headroomBytes);
        if (artifacts.IsDefaultOrEmpty)
        {
            throw new ArgumentException("Capacity plan requires at least one artifact.", nameof(artifacts));
        }

        foreach (var artifact in artifacts)
        {
            ArgumentNullException.ThrowIfNull(artifact);
        }

        Duration = duration;
        HeadroomBytes = headroomBytes;
        Artifacts = artifacts;
    }

    internal TimeSpan Duration { get; }
    internal long HeadroomBytes { get; }
    internal ImmutableArray<MiniRecordingCapacityArtifact> Artifacts { get; }
}

internal static class MiniRecordingCapacityPolicy
{
    private const int AudioSampleRate = 48000;
    private const int AudioChannels = 2;
    private const int RecordingGopSeconds = 2;

    private static readonly TimeSpan Horizon = TimeSpan.FromMinutes(90);

    /// <summary>
    /// Returns true only when both rates are known. The video rate is known under Bounded rate
    /// control, or under Crf when a proven maximum is given. The embedded audio rate is known when
    /// audio is disabled or the codec has a fixed rate.
    /// </summary>
    internal static bool HasBoundedRates(
        RecorderConfiguration configuration,
        long? provenVideoMaximumBytesPerSecond = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return GetVideoRate(configuration, provenVideoMaximumBytesPerSecond) is not null &&
            GetEmbeddedAudioRate(configuration) is not null;
    }

    internal static MiniRecordingCapacityPlan CreateQualityDerived(
        RecorderConfiguration configuration,
        RecordingOutputArtifactPlan paths,
        long? provenVideoMaximumBytesPerSecond = null)
    {
        var unweighted = Create(
            configuration,
            paths,
            headroomBytes: 0L,
            provenVideoMaximumBytesPerSecond);
        // Headroom is computed from the artifacts of the unweighted plan. The plan is then
        // rebuilt, because MiniRecordingCapacityPlan cannot be changed after construction.
        var headroom = CalculateQualityDerivedHeadroom(unweighted.Artifacts);
        return new MiniRecordingCapacityPlan(
            unweighted.Duration,
            headroom,
            unweighted.Artifacts);
    }

    internal static MiniRecordingCapacityPlan Create(
        RecorderConfiguration configuration,
        RecordingOutputArtifactPlan paths,
        long headroomBytes,
        long? provenVideoMaximumBytesPerSecond = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentOutOfRangeException.ThrowIfNegative(headroomBytes);
        if (provenVideoMaximumBytesPerSecond is <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(provenVideoMaximumBytesPerSecond),
                provenVideoMaximumBytesPerSecond,
                "A supplied video maximum rate must be positive.");
        }

        var videoRate = GetVideoRate(configuration, provenVideoMaximumBytesPerSecond);
        var embeddedAudioRate = GetEmbeddedAudioRate(configuration);
        // Video and embedded audio are written into one file, so their rates add, and the sum is
        // null if either rate is null. Example: 6000 kbps of video is 750,000 B/s and two 160 kbps
        // AAC tracks are 40,000 B/s, giving 790,000 B/s.
        var visibleRate = AddRates(videoRate, embeddedAudioRate);
        var artifacts = ImmutableArray.CreateBuilder<MiniRecordingCapacityArtifact>();
        artifacts.Add(new MiniRecordingCapacityArtifact(
            paths.VideoPath,
            visibleRate,
            fixedBytes: 0L));
        // The remux target is budgeted at the same rate as the main video file.
        if (paths.RemuxTargetPath is not null)
        {
            artifacts.Add(new MiniRecordingCapacityArtifact(
                paths.RemuxTargetPath,
                visibleRate,
                fixedBytes: 0L));
        }

        if (paths.SeparateAudioPath is not null)
        {
            // With no output selection, six wave files are planned; otherwise one. Each is named
            // from the video path with indexes starting at 1. Each is budgeted at 48000 × 2 × 4 =
            // 384,000 B/s plus 80 fixed bytes.
            var waveTrackCount = configuration.AudioOutputSelection is null ? 6 : 1;
            for (var index = 1; index <= waveTrackCount; index++)
            {
                artifacts.Add(new MiniRecordingCapacityArtifact(
                    RecordingTrackWaveSink.CreateOutputPath(paths.VideoPath, index),
                    (long)AudioSampleRate * AudioChannels * 4L,
                    80L));
            }
        }

        return new MiniRecordingCapacityPlan(
            Horizon,
            headroomBytes,
            artifacts.ToImmutable());
    }

    /// <summary>
    /// Bounded mode uses the configured bitrate. Crf mode has no configured ceiling, so it uses a
    /// caller-proven maximum and stays null without one. Any other mode throws.
    /// </summary>
    private static long? GetVideoRate(
        RecorderConfiguration configuration,
        long? provenVideoMaximumBytesPerSecond) => configuration.RateControl switch
        {
            RecordingRateControl.Bounded =>
                KbpsToBytesPerSecond(configuration.VideoBitrate, nameof(configuration.VideoBitrate)),
            RecordingRateControl.Crf => provenVideoMaximumBytesPerSecond,
            _ => throw new ArgumentOutOfRangeException(
                nameof(configuration),
                configuration.RateControl,
                "Recording rate control is not defined.")
        };

    private static long? GetEmbeddedAudioRate(RecorderConfiguration configuration)
    {
        // With audio disabled, embedded audio adds nothing but still counts as bounded.
        if (!configuration.EnableAudio)
        {
            return 0L;
        }

        var trackCount = configuration.AudioTrackCount;
        if (trackCount is < 1 or > 6)
        {
            throw new ArgumentOutOfRangeException(
                nameof(configuration),
                configuration.AudioTrackCount,
                "Embedded recording audio track count is outside the engine contract.");
        }

        // Fixed-rate codecs give a per-track maximum. AAC and MP3 take it from the bitrate, and
        // PCM from the sample size, for example S16 gives 48000 × 2 × 2 = 192,000 B/s. ALAC and
        // Opus give null, which leaves the plan unbounded.
        var maximumTrackRate = configuration.AudioCodec switch
        {
            RecordingAudioCodec.Aac or RecordingAudioCodec.Mp3 =>
                KbpsToBytesPerSecond(configuration.AudioBitrate, nameof(configuration.AudioBitrate)),
            RecordingAudioCodec.PcmS16le => GetPcmRate(bytesPerSample: 2),
            RecordingAudioCodec.PcmS24le => GetPcmRate(bytesPerSample: 3),
            RecordingAudioCodec.PcmF32le => GetPcmRate(bytesPerSample: 4),
            RecordingAudioCodec.Alac or RecordingAudioCodec.Opus => (long?)null,
            _ => throw new ArgumentOutOfRangeException(
                nameof(configuration),
                configuration.AudioCodec,
                "Recording audio codec is not defined.")
        };
        // The per-track rate is multiplied by the track count, which was checked to lie between 1
        // and 6.
        return maximumTrackRate is null
            ? null
            : checked(maximumTrackRate.Value * configuration.AudioTrackCount);
    }

    private static long GetPcmRate(int bytesPerSample) =>
        checked((long)AudioSampleRate * AudioChannels * bytesPerSample);

    private static long KbpsToBytesPerSecond(int bitrateKbps, string parameterName)
    {
        if (bitrateKbps <= 0)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                bitrateKbps,
                "A bounded bitrate must be positive.");
        }

        // Converts kilobits to bytes with integer division: 128 kbps becomes 128,000 / 8 = 16,000
        // B/s.
        return checked((long)bitrateKbps * 1000L) / 8L;
    }

    private static long? AddRates(long? first, long? second) =>
        first is null || second is null ? null : checked(first.Value + second.Value);

    /// <summary>
    /// Headroom is two seconds of all artifacts' rates combined. It is zero as soon as one artifact
    /// is unbounded, because no finite sum exists then. Example: a video file and a remux target at
    /// 790,000 B/s each give 1,580,000 × 2 = 3,160,000 bytes.
    /// </summary>
    private static long CalculateQualityDerivedHeadroom(
        ImmutableArray<MiniRecordingCapacityArtifact> artifacts)
    {
        long total = 0L;
        foreach (var artifact in artifacts)
        {
            if (artifact.MaximumBytesPerSecond is not { } rate)
            {
                return 0L;
            }

            total = checked(total + rate);
        }

        return checked(total * RecordingGopSeconds);
    }
}
