/*
 * Keeps the published Mini takes under one lock and indexes them two ways: by session generation
 * plus take id, and by session generation plus engine id. Within one generation a take therefore
 * never maps to two engines, and an engine never serves two takes. TryAdd writes both indexes
 * together and TryRemove deletes both, which keeps them in step. MiniPublishedTake validates its
 * paths when it is constructed, so every stored entry already has canonical, fully qualified video
 * and audio paths that differ from each other.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Domain.Mini.Takes;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Services.Mini.Takes;

internal sealed class MiniPublishedTakeRegistry
{
    private readonly Lock _gate = new();
    private readonly Dictionary<(long SessionGeneration, MiniTakeId TakeId), MiniPublishedTake> _takes = [];
    private readonly Dictionary<(long SessionGeneration, int EngineId), MiniTakeId> _engineOwners = [];

    internal MiniPublishedTakeRegistry()
    {
    }

    /// <summary>
    /// Adding is idempotent. Adding an identical publication again returns false, and adding a
    /// conflicting one throws instead of overwriting the existing entry.
    /// </summary>
    internal bool TryAdd(MiniPublishedTake entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var identity = (entry.SessionGeneration, entry.TakeId);
        var engineIdentity = (entry.SessionGeneration, entry.EngineId);
        lock (_gate)
        {
            if (_takes.TryGetValue(identity, out var existing))
            {
                if (existing.IsSamePublication(entry))
                {
                    return false;
                }

                throw new InvalidOperationException(
                    "A Mini take identity is already bound to a different publication.");
            }

            // Example: if engine 7 is bound to take A in generation 3, adding take B on engine 7
            // in generation 3 throws. The same engine in generation 4 is accepted.
            if (_engineOwners.TryGetValue(engineIdentity, out var existingOwner) && existingOwner != entry.TakeId)
            {
                throw new InvalidOperationException(
                    "A recording engine identity is already bound to a different Mini take.");
            }

            _takes.Add(identity, entry);
            _engineOwners.Add(engineIdentity, entry.TakeId);
            return true;
        }
    }

    internal bool TryGet(
        long sessionGeneration,
        MiniTakeId takeId,
        out MiniPublishedTake entry)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sessionGeneration);
        ArgumentNullException.ThrowIfNull(takeId);
        lock (_gate)
        {
            return _takes.TryGetValue((sessionGeneration, takeId), out entry!);
        }
    }

    internal bool TryRemove(
        long sessionGeneration,
        MiniTakeId takeId,
        int expectedEngineId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sessionGeneration);
        ArgumentNullException.ThrowIfNull(takeId);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(expectedEngineId);
        lock (_gate)
        {
            var identity = (sessionGeneration, takeId);
            // The engine id must match the stored entry. A caller whose engine id no longer
            // matches changes nothing and gets false.
            if (!_takes.TryGetValue(identity, out var existing) ||
                existing.EngineId != expectedEngineId)
            {
                return false;
            }

            _takes.Remove(identity);
            _engineOwners.Remove((sessionGeneration, expectedEngineId));
            return true;
        }
    }

    internal ImmutableArray<MiniPublishedTake> Snapshot()
    {
        lock (_gate)
        {
            // The list is built inside the lock and ordered by generation, then by take id value,
            // so callers receive a stable and consistent copy.
            return _takes.Values
                .OrderBy(static entry => entry.SessionGeneration)
                .ThenBy(static entry => entry.TakeId.Value)
                .ToImmutableArray();
        }
    }
}

/// <summary>
/// Holds one immutable publication. The constructor rejects a non-positive generation or engine id,
/// null arguments, and any artifact path that is not canonical.
/// </summary>
internal sealed class MiniPublishedTake
{
    internal MiniPublishedTake(
        long sessionGeneration,
        MiniTakeId takeId,
        int engineId,
        RecordingArtifactBundle artifacts)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sessionGeneration);
        ArgumentNullException.ThrowIfNull(takeId);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(engineId);
        ArgumentNullException.ThrowIfNull(artifacts);
        EnsureCanonicalArtifactPath(artifacts.VideoPath, nameof(artifacts));
        foreach (var audioPath in artifacts.AudioTrackPaths)
        {
            EnsureCanonicalArtifactPath(audioPath, nameof(artifacts));
            // Each audio track path must differ from the video path under the platform's path
            // comparison.
            if (PathEquals(artifacts.VideoPath, audioPath))
            {
                throw new ArgumentException(
                    "Published video and program audio must be distinct artifacts.",
                    nameof(artifacts));
            }
        }

        SessionGeneration = sessionGeneration;
        TakeId = takeId;
        EngineId = engineId;
        Artifacts = artifacts;
    }

    internal long SessionGeneration { get; }
    internal MiniTakeId TakeId { get; }
    internal int EngineId { get; }
    internal RecordingArtifactBundle Artifacts { get; }

    internal bool IsSamePublication(MiniPublishedTake other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // All four values must match. TryAdd relies on this to tell a harmless repeat from a
        // conflict.
        return SessionGeneration == other.SessionGeneration &&
            TakeId == other.TakeId &&
            EngineId == other.EngineId &&
            Artifacts == other.Artifacts;
    }

    private static void EnsureCanonicalArtifactPath(string path, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A relative path fails the first test. "C:\rec\..\take.mp4" is fully qualified, but
        // GetFullPath turns it into "C:\take.mp4", so it fails the second.
        if (!Path.IsPathFullyQualified(path) ||
            !PathEquals(path, Path.GetFullPath(path)))
        {
            throw new ArgumentException(
                "Published artifact paths must be canonical and fully qualified.",
                parameterName);
        }
    }

    /// <summary>
    /// On Windows the comparison ignores case; on other platforms it is exact.
    /// </summary>
    private static bool PathEquals(string left, string right) =>
        string.Equals(left, right, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal);
}
