/*
 * Decides which processes' audio sessions to capture, and records how complete and how current
 * that capture is. Create drops ended processes and builds parent and creation-time maps from
 * readable and unreadable processes, checking every identity. It cuts parent links that fail the
 * creation-time order, then skips sessions tied to the capture owner by ancestry. It keeps only
 * the topmost of the remaining candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

internal sealed record SystemAudioCaptureCoverage(
    bool DiscoveryCompleted,
    int[] CapturedProcessIds,
    int[] UnavailableProcessIds,
    int SessionIssueCount,
    string? DiscoveryError)
{
    /// <summary>
    /// Any unavailable process, session issue or discovery error makes coverage incomplete, even
    /// after discovery completed.
    /// </summary>
    internal bool IsComplete =>
        DiscoveryCompleted &&
        UnavailableProcessIds.Length == 0 &&
        SessionIssueCount == 0 &&
        DiscoveryError is null;
}

internal sealed record SystemAudioCaptureMixEvidence(
    long CapturedAtNs,
    long FrameCapturedAtNs,
    bool LoopActive,
    long DroppedBatches,
    long DroppedSourceObservations,
    AudioProgramDiagnostics Program,
    IReadOnlyList<AudioSourceDiagnostics> Sources)
{
    /// <summary>
    /// For example, a capture at 1_200_000_000 of a frame taken at 900_000_000 is 300 ms apart and
    /// fresh. A gap above 500 ms, or a frame stamped after the capture, is stale.
    /// </summary>
    internal bool IsFresh =>
        LoopActive &&
        DroppedBatches == 0 &&
        DroppedSourceObservations == 0 &&
        CapturedAtNs - FrameCapturedAtNs is >= 0
            and <= 500_000_000L;
}

internal sealed record SystemAudioProcessSelection(
    IReadOnlyList<ApplicationAudioProcess> Roots,
    IReadOnlyList<int> UnavailableProcessIds)
{
    internal static SystemAudioProcessSelection Create(
        ApplicationAudioProcessSnapshot snapshot,
        IReadOnlyList<int> sessionProcessIds,
        int ownProcessId,
        IReadOnlySet<ApplicationAudioProcess>? endedLifetimes = null)
    {
        // ToDictionary throws if the snapshot lists a process id twice.
        Dictionary<int, ApplicationAudioProcess> processes = snapshot
            .Processes
            .Where(process => endedLifetimes?.Contains(process) is not true)
            .ToDictionary(
                process => process.ProcessId);
        Dictionary<int, int> parents = processes.ToDictionary(
            pair => pair.Key, pair => pair.Value.ParentProcessId);
        Dictionary<int, long> creationTimes = processes.ToDictionary(
            pair => pair.Key, pair => pair.Value.CreationTimeUtcTicks);
        // Unreadable processes join only the ancestry maps, so a chain can pass through them. Add
        // throws if an id is also a readable process.
        foreach (ApplicationAudioUnreadableProcess process in snapshot.UnreadableProcesses)
        {
            parents.Add(process.ProcessId, process.ParentProcessId);
            creationTimes.Add(process.ProcessId, process.CreationTimeUtcTicks);
        }
        // The owner may be readable or unreadable, but it must be present for the ancestry
        // exclusion to work.
        if (!parents.ContainsKey(ownProcessId))
        {
            throw new InvalidOperationException(
                "The process snapshot does not contain the capture owner.");
        }
        foreach (ApplicationAudioProcess process in snapshot.Processes)
        {
            if (process.ProcessId <= 0 || process.ParentProcessId < 0 ||
                process.CreationTimeUtcTicks <= 0)
            {
                throw new InvalidOperationException(
                    "Invalid process identity in system audio discovery.");
            }
        }
        foreach (ApplicationAudioUnreadableProcess process in
            snapshot.UnreadableProcesses)
        {
            // Unlike readable processes, an unreadable one may report creation time zero, meaning
            // unknown.
            if (process.ProcessId <= 0 || process.ParentProcessId < 0 ||
                process.CreationTimeUtcTicks < 0)
            {
                throw new InvalidOperationException(
                    "Invalid process identity in system audio discovery.");
            }
        }
        // A parent whose creation time is younger than its child cannot be
        // a legitimate ancestor. Treating it as orphaned prevents Windows PID
        // reuse from transferring ownership through a recycled parent.
        foreach (int id in parents.Keys)
        {
            // A child with an unknown creation time keeps its parent link.
            if (creationTimes[id] > 0 &&
                creationTimes.TryGetValue(parents[id], out long parentCreation) &&
                parentCreation > creationTimes[id])
            {
                // Zero ends the walk in ReadAncestry, so the child becomes a top-level process.
                parents[id] = 0;
            }
        }
        HashSet<int> ownerAncestry = ReadAncestry(ownProcessId, parents) ??
            throw new InvalidOperationException("Cyclic process ancestry in system audio discovery.");
        Dictionary<int, HashSet<int>> ancestry = new();
        Dictionary<int, ApplicationAudioProcess> candidates = new();
        List<int> unavailable = [];
        // A session id absent from both lists, for example an ended process, is skipped without
        // being reported.
        foreach (int id in sessionProcessIds.Distinct())
        {
            if (!processes.TryGetValue(id, out ApplicationAudioProcess process))
            {
                if (snapshot.UnreadableProcesses.Any(value => value.ProcessId == id))
                {
                    unavailable.Add(id);
                }
                continue;
            }
            // Null means the parent chain loops, so the process's lineage cannot be judged.
            HashSet<int>? processAncestry = ReadAncestry(id, parents);
            if (processAncestry is null)
            {
                unavailable.Add(id);
            }
            else if (!processAncestry.Contains(ownProcessId) &&
                !ownerAncestry.Contains(id))
            {
                ancestry.Add(id, processAncestry);
                candidates.Add(id, process);
            }
        }
        // For example, with candidates 10 (parent 5) and 20 (parent 10), 20's ancestry {20, 10, 5}
        // holds candidate 10, so only 10 is a root. Roots are ordered by id.
        IReadOnlyList<ApplicationAudioProcess> roots = candidates.Values
            .Where(process => !ancestry[process.ProcessId].Any(
                id => id != process.ProcessId && candidates.ContainsKey(id)))
            .OrderBy(process => process.ProcessId)
            .ToArray();
        return new SystemAudioProcessSelection(roots, unavailable);
    }

    /// <summary>
    /// Returns the id itself plus each ancestor reached before zero or an unknown id. It returns
    /// null if an id repeats, and an empty set if the id is unknown.
    /// </summary>
    private static HashSet<int>? ReadAncestry(
        int id,
        IReadOnlyDictionary<int, int> parents)
    {
        HashSet<int> visited = [];
        int current = id;
        while (current != 0 && parents.TryGetValue(current, out int parent))
        {
            if (!visited.Add(current))
            {
                return null;
            }
            current = parent;
        }
        return visited;
    }
}
