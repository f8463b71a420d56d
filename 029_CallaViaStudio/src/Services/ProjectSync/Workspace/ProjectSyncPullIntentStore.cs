/*
 * Stores one JSON pull-intent record per replica as its own file under a root directory, named
 * from the replica id plus a fixed suffix, so no shared index has to be rewritten. Save, Delete
 * and Exists each build the file path through PathFor, which rejects the empty Guid. All
 * operations take the same lock, which only orders callers within this instance. Snapshot lists
 * the matching files and returns the readable ones.
 */
using System.Text.Json;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.ProjectSync.Workspace;

/// <summary>
/// Durable per-replica pull handoff records.
/// </summary>
/// <remarks>
/// Keeping per-replica files under one root avoids a global read-modify-write record while
/// preserving enumeration.
/// </remarks>
internal sealed class ProjectSyncPullIntentStore
{
    private const string Suffix = ".pull-intent.json";
    private readonly string _root;
    private readonly JsonSerializerOptions _json = ProjectSyncAtomicFile.CreateJsonOptions();
    private readonly object _gate = new();

    internal ProjectSyncPullIntentStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // The root is made absolute once, so later paths do not depend on the working directory at
        // the time of a call.
        _root = Path.GetFullPath(root);
    }

    internal void Save(ProjectSyncPullIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        lock (_gate)
            ProjectSyncAtomicFile.Write(PathFor(intent.ReplicaId), intent, _json);
    }

    internal void Delete(Guid replicaId)
    {
        lock (_gate)
            ProjectSyncAtomicFile.TryDelete(PathFor(replicaId));
    }

    internal bool Exists(Guid replicaId)
    {
        lock (_gate)
            return File.Exists(PathFor(replicaId));
    }

    internal IReadOnlyList<ProjectSyncPullIntent> Snapshot()
    {
        lock (_gate)
        {
            // A missing root means nothing has been saved yet, so an empty list is returned
            // instead of an exception.
            if (!Directory.Exists(_root)) return Array.Empty<ProjectSyncPullIntent>();
            List<ProjectSyncPullIntent> result = [];
            // Ordinal ordering gives a culture-independent order of the hex-named files, so
            // repeated snapshots list intents in the same order.
            foreach (string file in Directory.GetFiles(_root, "*" + Suffix, SearchOption.TopDirectoryOnly)
                                              .Order(StringComparer.Ordinal))
            {
                // A corrupt, locked or inaccessible file is logged and skipped so the remaining
                // intents are still returned; exception types not listed in the filter propagate.
                try
                {
                    result.Add(ProjectSyncAtomicFile.Read<ProjectSyncPullIntent>(file, _json));
                }
                catch (Exception ex) when (ex is JsonException or IOException or ArgumentException or UnauthorizedAccessException)
                {
                    DiagnosticsLogger.Warn(nameof(ProjectSyncPullIntentStore),
                        $"event=pull_intent_unreadable file={Path.GetFileName(file)} error={ex.GetType().Name}");
                }
            }
            return result;
        }
    }

    private string PathFor(Guid replicaId)
    {
        if (replicaId == Guid.Empty) throw new ArgumentException("Pull intent replica cannot be empty.", nameof(replicaId));
        // The "N" format gives 32 hex digits with no hyphens, so each file name is those digits
        // followed by ".pull-intent.json".
        return Path.Combine(_root, replicaId.ToString("N") + Suffix);
    }
}
