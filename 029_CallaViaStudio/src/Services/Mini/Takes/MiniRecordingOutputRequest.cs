/*
 * Builds an immutable recording request whose artifact paths and capacity plan come from one
 * recorder settings snapshot. Both factories turn the configuration into settings, rebuild the
 * artifact plan from the prepared video path, reject prepared paths that disagree, and compute
 * capacity from the rebuilt plan. They differ only in the capacity policy they use, whether
 * headroom is supplied, and whether an origin is carried.
 */
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services.Mini.Takes;

/// <summary>Narrow profile-scoped output request.</summary>
internal sealed class MiniRecordingOutputRequest
{
    /// <summary>
    /// Private, so requests come only from the factories, which check artifacts against settings
    /// before this constructor validates the display name.
    /// </summary>
    private MiniRecordingOutputRequest(
        RecorderSettings outputSettings,
        RecorderConfiguration mainVideoConfiguration,
        RecordingOutputArtifactPlan artifacts,
        string displayName,
        MiniRecordingCapacityPlan capacityPlan,
        RecordedTakeOrigin? origin = null)
    {
        ArgumentNullException.ThrowIfNull(outputSettings);
        ArgumentNullException.ThrowIfNull(mainVideoConfiguration);
        ArgumentNullException.ThrowIfNull(artifacts);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentNullException.ThrowIfNull(capacityPlan);
        OutputSettings = outputSettings;
        MainVideoConfiguration = mainVideoConfiguration;
        Artifacts = artifacts;
        DisplayName = displayName;
        CapacityPlan = capacityPlan;
        Origin = origin;
    }

    internal RecorderSettings OutputSettings { get; }
    internal RecorderConfiguration MainVideoConfiguration { get; }
    /// <summary>Immutable prepared paths for the primary video and any engine-owned sidecars.</summary>
    internal RecordingOutputArtifactPlan Artifacts { get; }

    /// <summary>Primary video path for existing single-media callers.</summary>
    internal string OutputPath => Artifacts.VideoPath;
    internal string DisplayName { get; }

    /// <summary>Narrow immutable capacity facts derived from these exact settings and artifacts.</summary>
    internal MiniRecordingCapacityPlan CapacityPlan { get; }
    /// <summary>
    /// Stays null for requests built by Create; only CreateQualityDerived passes an origin through.
    /// </summary>
    internal RecordedTakeOrigin? Origin { get; }

    /// <summary>
    /// Creates an operation request whose artifact limits cannot diverge from the engine settings.
    /// </summary>
    internal static MiniRecordingOutputRequest Create(
        RecorderConfiguration outputConfiguration,
        RecorderConfiguration mainVideoConfiguration,
        RecordingOutputArtifactPlan artifacts,
        string displayName,
        long headroomBytes,
        long? provenVideoMaximumBytesPerSecond)
    {
        ArgumentNullException.ThrowIfNull(outputConfiguration);
        ArgumentNullException.ThrowIfNull(mainVideoConfiguration);
        ArgumentNullException.ThrowIfNull(artifacts);

        var settings = outputConfiguration.ToRecorderSettings();
        // The plan rebuilt from the video path and settings is the reference; the caller's plan
        // only has to agree with it on the remux target and separate audio paths.
        var expected = RecordingOutputArtifactPlan.Create(artifacts.VideoPath, settings);
        // A prepared remux target or separate audio path that differs from the rebuilt one is
        // refused, so the engine settings and the artifact limits cannot drift apart.
        if (!PathEquals(expected.RemuxTargetPath, artifacts.RemuxTargetPath)
            || !PathEquals(expected.SeparateAudioPath, artifacts.SeparateAudioPath))
        {
            throw new ArgumentException("Prepared artifacts do not match the immutable recorder settings snapshot.", nameof(artifacts));
        }

        // Capacity uses the rebuilt plan and the given headroom, and the rebuilt plan is the one
        // stored, so later reads see paths that agree with the settings.
        var capacity = MiniRecordingCapacityPolicy.Create(outputConfiguration, expected, headroomBytes, provenVideoMaximumBytesPerSecond);
        return new MiniRecordingOutputRequest(settings, mainVideoConfiguration, expected, displayName, capacity);
    }

    internal static MiniRecordingOutputRequest CreateQualityDerived(
        RecorderConfiguration outputConfiguration,
        RecorderConfiguration mainVideoConfiguration,
        RecordingOutputArtifactPlan artifacts,
        string displayName,
        long? provenVideoMaximumBytesPerSecond,
        RecordedTakeOrigin? origin = null)
    {
        ArgumentNullException.ThrowIfNull(outputConfiguration);
        ArgumentNullException.ThrowIfNull(mainVideoConfiguration);
        ArgumentNullException.ThrowIfNull(artifacts);
        var settings = outputConfiguration.ToRecorderSettings();
        var expected = RecordingOutputArtifactPlan.Create(artifacts.VideoPath, settings);
        if (!PathEquals(expected.RemuxTargetPath, artifacts.RemuxTargetPath)
            || !PathEquals(expected.SeparateAudioPath, artifacts.SeparateAudioPath))
        {
            throw new ArgumentException("Prepared artifacts do not match the immutable recorder settings snapshot.", nameof(artifacts));
        }

        // Takes no headroom argument and uses the quality-derived capacity policy instead.
        var capacity = MiniRecordingCapacityPolicy.CreateQualityDerived(outputConfiguration, expected, provenVideoMaximumBytesPerSecond);
        return new MiniRecordingOutputRequest(settings, mainVideoConfiguration, expected, displayName, capacity, origin);
    }

    /// <summary>
    /// Ordinal comparison that ignores case only on Windows: C:\Takes\a.mkv and c:\takes\A.mkv
    /// match there but not on other systems.
    /// </summary>
    private static bool PathEquals(string left, string right) =>
        string.Equals(left, right, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
