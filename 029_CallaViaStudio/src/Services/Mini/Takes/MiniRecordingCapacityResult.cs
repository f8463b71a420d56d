/*
 * Records the outcome of a capacity preflight: a failure kind, where None means accepted, and the
 * bytes required per volume identity. Results are created only through Accepted and Rejected.
 */
using System.Collections.Immutable;

namespace CallaVia.Studio.Services.Mini.Takes;

internal sealed class MiniRecordingCapacityResult
{
    private MiniRecordingCapacityResult(
        MiniRecordingCapacityFailure failure,
        ImmutableDictionary<string, long> requiredBytesByVolume)
    {
        ArgumentNullException.ThrowIfNull(requiredBytesByVolume);
        Failure = failure;
        RequiredBytesByVolume = requiredBytesByVolume;
    }

    internal bool IsAccepted => Failure == MiniRecordingCapacityFailure.None;
    internal MiniRecordingCapacityFailure Failure { get; }
    internal ImmutableDictionary<string, long> RequiredBytesByVolume { get; }

    internal static MiniRecordingCapacityResult Accepted(
        ImmutableDictionary<string, long> requiredBytesByVolume) =>
        new(MiniRecordingCapacityFailure.None, requiredBytesByVolume);

    internal static MiniRecordingCapacityResult Rejected(
        MiniRecordingCapacityFailure failure,
        ImmutableDictionary<string, long>? requiredBytesByVolume = null)
    {
        // A rejection with None would read as accepted, so it is refused.
        if (failure == MiniRecordingCapacityFailure.None)
        {
            throw new ArgumentException(
                "A rejected capacity result requires a failure.",
                nameof(failure));
        }

        // Failures found before any totals exist get an empty map, so RequiredBytesByVolume is
        // never null.
        return new MiniRecordingCapacityResult(
            failure,
            requiredBytesByVolume ?? ImmutableDictionary<string, long>.Empty);
    }
}
