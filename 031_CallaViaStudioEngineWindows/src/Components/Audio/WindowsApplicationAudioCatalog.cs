/*
 * Lists the applications that currently own audio sessions and reports how each watched executable
 * path resolves to a running process. ReadSnapshot captures the process and session snapshots and
 * passes them, along with the current process ID, to BuildSnapshot, which does all filtering on
 * those snapshots alone. Resolve turns one path into a target: it maps the resolver status to an
 * availability and walks the parent chain, checking creation times. For listed applications it
 * also adds descendants found by a breadth-first walk in GetDescendants.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

public sealed class WindowsApplicationAudioCatalog : IApplicationAudioCatalog
{
    public ApplicationAudioCatalogSnapshot ReadSnapshot(
        IReadOnlyList<string> watchedExecutablePaths)
    {
        var processes = ApplicationAudioProcessCatalog.ReadSnapshot();
        var sessions = ApplicationAudioSessionCatalog.ReadSnapshot();
        return BuildSnapshot(
            processes,
            sessions,
            watchedExecutablePaths,
            Environment.ProcessId);
    }

    internal static ApplicationAudioCatalogSnapshot BuildSnapshot(
        ApplicationAudioProcessSnapshot processes,
        ApplicationAudioSessionSnapshot sessions,
        IReadOnlyList<string> watchedExecutablePaths,
        int ownProcessId)
    {
        // Applications are processes with an active session other than this process, reduced to
        // one entry per executable path regardless of case, resolved with descendants and sorted
        // by name.
        var activeIds = sessions.ProcessIds.ToHashSet();
        var applications = processes.Processes
            .Where(process => activeIds.Contains(process.ProcessId) &&
                              process.ProcessId != ownProcessId)
            .Select(process => process.ExecutablePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => Resolve(path, processes, includeDescendants: true))
            .OrderBy(target => target.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Session failures show the HRESULT as eight hex digits; unreadable processes are reported
        // only when they hold an active session.
        var issues = sessions.Issues
            .Select(issue => $"{issue.Operation}: 0x{unchecked((uint)issue.HResult):X8}")
            .Concat(processes.UnreadableProcesses
                .Where(process => activeIds.Contains(process.ProcessId))
                .Select(process =>
                    $"{process.ExecutableName} (PID {process.ProcessId}): {process.Reason}"))
            .ToArray();
        // Watched paths keep their input order and duplicates, and they are resolved without
        // descendants.
        return new ApplicationAudioCatalogSnapshot(
            applications,
            watchedExecutablePaths.Select(path => Resolve(path, processes)).ToArray(),
            issues);
    }

    private static ApplicationAudioTarget Resolve(
        string path,
        ApplicationAudioProcessSnapshot snapshot,
        bool includeDescendants = false)
    {
        var resolution = ApplicationAudioProcessResolver.Resolve(path, snapshot);
        // Any status not listed here falls back to Unavailable.
        var availability = resolution.Status switch
        {
            ApplicationAudioResolutionStatus.NotRunning =>
                ApplicationAudioAvailability.NotRunning,
            ApplicationAudioResolutionStatus.Resolved =>
                ApplicationAudioAvailability.Available,
            ApplicationAudioResolutionStatus.Ambiguous =>
                ApplicationAudioAvailability.Ambiguous,
            ApplicationAudioResolutionStatus.MetadataUnavailable =>
                ApplicationAudioAvailability.MetadataUnavailable,
            _ => ApplicationAudioAvailability.Unavailable
        };

        // The PID and creation time identify the resolved process.
        // An unchanged path alone could otherwise resolve to an unrelated replacement.
        var ancestors = new List<ApplicationAudioProcessLifetime>();
        var unverifiedAncestors = new List<int>();
        if (resolution.Process is { } rootForAncestors)
        {
            // A creation timestamp can also be reused, so child-parent ownership
            // must form a cycle free chain as well.
            var visited = new HashSet<int> { rootForAncestors.ProcessId };
            // ToDictionary throws if a snapshot holds the same PID twice.
            var byPid = snapshot.Processes.ToDictionary(process => process.ProcessId);
            var unverifiedByPid = snapshot.UnreadableProcesses
                .ToDictionary(process => process.ProcessId);
            var previousPid = rootForAncestors.ParentProcessId;
            var previousCreationTicks = rootForAncestors.CreationTimeUtcTicks;
            // The walk ends at a parent PID of zero, at a parent newer than its child, at a PID
            // found in neither list, or at a cycle.
            while (previousPid > 0)
            {
                // Seeing a PID again means the parent links loop, so the chain cannot be trusted
                // and the target is downgraded.
                if (!visited.Add(previousPid))
                {
                    availability = ApplicationAudioAvailability.MetadataUnavailable;
                    break;
                }

                if (byPid.TryGetValue(previousPid, out var parent))
                {
                    // A parent created after its child must be a later process reusing the PID, so
                    // the chain stops here without changing availability.
                    if (parent.CreationTimeUtcTicks > previousCreationTicks)
                    {
                        break;
                    }

                    ancestors.Add(new ApplicationAudioProcessLifetime(
                        parent.ProcessId,
                        parent.CreationTimeUtcTicks));
                    // The next parent is checked against this parent's creation time, because each
                    // ancestor must be no newer than the process below it.
                    previousCreationTicks = parent.CreationTimeUtcTicks;
                    previousPid = parent.ParentProcessId;
                    continue;
                }

                // An unreadable parent is recorded by PID only; its creation time
                // cannot be verified.
                if (!unverifiedByPid.TryGetValue(previousPid, out var unverifiedParent))
                {
                    break;
                }

                // The creation time is left unchanged, so the next readable parent is still
                // checked against the last verified ancestor.
                unverifiedAncestors.Add(previousPid);
                previousPid = unverifiedParent.ParentProcessId;
            }
        }

        // An unresolved path gives a process ID and creation time of zero.
        var target = new ApplicationAudioTarget(
            ExecutablePath: path,
            Name: Path.GetFileNameWithoutExtension(path),
            Availability: availability,
            ProcessId: resolution.Process?.ProcessId ?? 0,
            CreationTimeUtcTicks: resolution.Process?.CreationTimeUtcTicks ?? 0)
        {
            Ancestors = ancestors.ToArray(),
            UnverifiedAncestorProcessIds = unverifiedAncestors.ToArray()
        };

        if (includeDescendants &&
            resolution.Process is { } root)
        {
            return target with { Descendants = GetDescendants(root, snapshot) };
        }

        // Targets without descendants still get an empty array rather than null.
        return target with { Descendants = Array.Empty<ApplicationAudioProcessLifetime>() };
    }

    private static ApplicationAudioProcessLifetime[] GetDescendants(
        ApplicationAudioProcess root,
        ApplicationAudioProcessSnapshot snapshot)
    {
        // Only readable processes can appear as descendants, because unreadable ones are not in
        // this lookup.
        var children = snapshot.Processes.ToLookup(process => process.ParentProcessId);
        var queue = new Queue<ApplicationAudioProcess>();
        // The root is seeded into the visited set so that a child entry reusing the root's PID, or
        // any loop, is never added twice.
        var visited = new HashSet<int> { root.ProcessId };
        var descendants = new List<ApplicationAudioProcessLifetime>();
        queue.Enqueue(root);
        while (queue.TryDequeue(out var parent))
        {
            foreach (var child in children[parent.ProcessId])
            {
                // Windows recycles PIDs. A child cannot exist before its parent,
                // so an older same-PID entry from an unrelated prior process tree
                // cannot satisfy this parent-child relation.
                if (child.CreationTimeUtcTicks >= parent.CreationTimeUtcTicks &&
                    visited.Add(child.ProcessId))
                {
                    descendants.Add(new ApplicationAudioProcessLifetime(
                        child.ProcessId,
                        child.CreationTimeUtcTicks));
                    queue.Enqueue(child);
                }
            }
        }
        return descendants.ToArray();
    }
}
