/*
 * Plans an incremental upload by comparing hash sets built from a graph's root hash and every
 * entry's object hash. Create reports no change when both roots match, and otherwise lists, in
 * ordinal order, the current hashes the baseline lacks.
 */
namespace CallaVia.Studio.Services.ProjectSync.Integration;

internal sealed record ProjectSyncGraphDeltaPlan(
    string? BaseRootSha256,
    bool NoContentChange,
    IReadOnlyList<string> ChangedObjectHashes);

internal static class ProjectSyncGraphDeltaPlanner
{
    internal static ProjectSyncGraphDeltaPlan Create(ProjectSyncGraphArtifact current, ProjectSyncGraphArtifact? baseline)
    {
        ArgumentNullException.ThrowIfNull(current);
        var previous = baseline is null ? new HashSet<string>(StringComparer.Ordinal) : ObjectHashes(baseline);
        var noChange = baseline is not null && current.RootSha256 == baseline.RootSha256;
        // Without a baseline every current hash, root included, is listed; baseline {R1,a,b} and
        // current {R2,a,c} give [R2,c].
        var changed = noChange
            ? Array.Empty<string>()
            : ObjectHashes(current).Where(hash => !previous.Contains(hash)).OrderBy(hash => hash, StringComparer.Ordinal).ToArray();
        return new(baseline?.RootSha256, noChange, changed);
    }

    private static HashSet<string> ObjectHashes(ProjectSyncGraphArtifact graph)
    {
        var result = new HashSet<string>(StringComparer.Ordinal) { graph.RootSha256 };
        foreach (var entry in graph.Entries) result.Add(entry.Object.Sha256);
        return result;
    }
}
