/*
 * Checks a capacity plan against free space on the volumes its artifacts will be written to.
 * Artifacts are grouped by the volume identity the reader resolves for each path. Each volume
 * needs the sum of its artifacts' bytes over the plan duration, plus the plan's headroom once.
 * Every volume must have strictly more free space than that. Failures come back as a rejected
 * result rather than as an exception.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Services.Recording;

namespace CallaVia.Studio.Services.Mini.Takes;

internal sealed class MiniRecordingCapacityPreflight
{
    private readonly IRecordingVolumeSpaceReader _volumeSpace;

    internal MiniRecordingCapacityPreflight(IRecordingVolumeSpaceReader volumeSpace)
    {
        ArgumentNullException.ThrowIfNull(volumeSpace);
        _volumeSpace = volumeSpace;
    }

    internal MiniRecordingCapacityResult Check(MiniRecordingCapacityPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // This check comes before any volume is resolved, so an unbounded plan never reaches the
        // volume reader.
        if (plan.Artifacts.Any(static artifact => artifact.MaximumBytesPerSecond is null))
        {
            return MiniRecordingCapacityResult.Rejected(
                MiniRecordingCapacityFailure.UnboundedArtifact);
        }

        try
        {
            var required = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var artifact in plan.Artifacts)
            {
                var volumeIdentity = _volumeSpace.ResolveVolumeIdentity(artifact.Path);
                if (string.IsNullOrWhiteSpace(volumeIdentity))
                {
                    return MiniRecordingCapacityResult.Rejected(
                        MiniRecordingCapacityFailure.VolumeUnavailable);
                }

                var artifactBytes = CalculateArtifactBytes(plan.Duration, artifact);
                required[volumeIdentity] = checked(
                    required.GetValueOrDefault(volumeIdentity) + artifactBytes);
            }

            // Headroom is added once per volume, not once per artifact, so two artifacts on one
            // volume share a single headroom amount.
            foreach (var volume in required.Keys.ToArray())
            {
                required[volume] = checked(required[volume] + plan.HeadroomBytes);
            }

            var immutableRequired = required.ToImmutableDictionary(StringComparer.Ordinal);
            foreach (var (volumeIdentity, requiredBytes) in immutableRequired)
            {
                // Equal is not enough: the volume must have more free bytes than required.
                if (_volumeSpace.GetAvailableFreeSpace(volumeIdentity) <= requiredBytes)
                {
                    return MiniRecordingCapacityResult.Rejected(
                        MiniRecordingCapacityFailure.InsufficientSpace,
                        immutableRequired);
                }
            }

            return MiniRecordingCapacityResult.Accepted(immutableRequired);
        }
        catch (OverflowException)
        {
            // Overflow in any checked sum or product maps to ArithmeticOverflow instead of
            // propagating.
            return MiniRecordingCapacityResult.Rejected(
                MiniRecordingCapacityFailure.ArithmeticOverflow);
        }
        catch (Exception exception) when (
            exception is IOException or
                UnauthorizedAccessException or
                ArgumentException or
                KeyNotFoundException)
        {
            return MiniRecordingCapacityResult.Rejected(
                MiniRecordingCapacityFailure.VolumeUnavailable);
        }
    }

    /// <summary>
    /// Computes the bytes for the duration, rounded up to a whole byte, then adds the fixed bytes.
    /// Whole seconds and leftover ticks are multiplied separately, so rate × ticks stays small.
    /// Example: at 3 B/s for 1.5 s, the whole second gives 3; then 3 × 5,000,000 ticks / 10,000,000
    /// = 1 with a nonzero remainder, so the total is 3 + 1 + 1 = 5.
    /// </summary>
    private static long CalculateArtifactBytes(
        TimeSpan duration,
        MiniRecordingCapacityArtifact artifact)
    {
        var rate = artifact.MaximumBytesPerSecond!.Value;
        var wholeSeconds = duration.Ticks / TimeSpan.TicksPerSecond;
        var remainderTicks = duration.Ticks % TimeSpan.TicksPerSecond;
        var bytes = checked(rate * wholeSeconds);
        if (remainderTicks != 0)
        {
            var product = checked(rate * remainderTicks);
            bytes = checked(
                bytes +
                product / TimeSpan.TicksPerSecond +
                (product % TimeSpan.TicksPerSecond == 0L ? 0L : 1L));
        }

        return checked(bytes + artifact.FixedBytes);
    }
}
