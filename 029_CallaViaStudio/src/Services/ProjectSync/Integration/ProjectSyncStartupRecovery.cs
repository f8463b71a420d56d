using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

internal sealed record ProjectSyncStartupRecoveryResult(
    ProjectSyncStartupRecoveryStatus Status,
    IReadOnlyList<ProjectSyncNativeSaveRecord> Records,
    Exception? Failure = null);

/// <summary>
/// Brings project sync's local state back after a restart before any linked save is captured: the
/// native save journal settles its prepared entries, pull staging from earlier runs is removed,
/// spool and operation files that no journal entry or pending command owns are swept, and the
/// graph worker is queued for the saves still waiting for preparation.
/// </summary>
internal sealed class ProjectSyncStartupRecovery(
    ProjectSyncNativeSaveJournal journal,
    ICommittedProjectArtifactFactory artifacts,
    IPresentationWriteAdmission writeAdmission,
    ProjectSyncGraphPreparationWorker graphs,
    string pullStagingRoot,
    IReadOnlyList<string> ownerlessResourceRoots,
    Func<DateTimeOffset>? clock = null,
    TimeSpan? ownerlessMinimumAge = null,
    ProjectSyncCloudCommandStore? commandSpoolStore = null)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<DateTimeOffset> _clock = clock ?? (() => DateTimeOffset.UtcNow);
    // Files younger than this may belong to an operation that is still being written.
    private readonly TimeSpan _ownerlessMinimumAge = ownerlessMinimumAge ?? TimeSpan.FromHours(1);
    private ProjectSyncStartupRecoveryResult? _completed;

    internal bool IsMutationAdmissionAllowed => Volatile.Read(ref _completed) is not null;

    internal async Task<ProjectSyncStartupRecoveryResult> RecoverAsync(CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _completed) is { } done) return done;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_completed is not null) return _completed;
            using var admission = writeAdmission.TryEnter(out _);
            if (admission is null)
                return new(ProjectSyncStartupRecoveryStatus.CleanupBlocked, [], new OperationCanceledException("Presentation writes are paused."));
            IReadOnlyList<ProjectSyncNativeSaveRecord> records;
            try
            {
                records = journal.Recover();
                // A save whose replace never happened keeps no use for its committed artifact.
                foreach (var aborted in records.Where(record => record.State == ProjectSyncNativeSaveState.Aborted))
                    artifacts.Release(aborted.Artifact);
                ClearDirectory(pullStagingRoot);
                if (!SweepOwnerless())
                    return new(ProjectSyncStartupRecoveryStatus.CleanupBlocked, records);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                ProjectSyncDiagnostics.Warn(nameof(ProjectSyncStartupRecovery), "startup_recovery_failed", error: exception);
                return new(ProjectSyncStartupRecoveryStatus.CleanupBlocked, [], exception);
            }
            graphs.Queue();
            ProjectSyncDiagnostics.Log(nameof(ProjectSyncStartupRecovery), "startup_recovered", outcome: records.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return _completed = new(ProjectSyncStartupRecoveryStatus.Ready, records);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static void ClearDirectory(string root)
    {
        if (!Directory.Exists(root)) return;
        foreach (string directory in Directory.GetDirectories(root)) Directory.Delete(directory, recursive: true);
        foreach (string file in Directory.GetFiles(root)) File.Delete(file);
    }

    /// <summary>
    /// An entry is owned when its name starts with an artifact id a journal entry references or
    /// with the id of a pending command; false when the journal could not be read, so nothing is
    /// deleted on a guess.
    /// </summary>
    private bool SweepOwnerless()
    {
        if (!journal.TryCollectReferences(out var artifactIds, out _)) return false;
        var owners = new HashSet<string>(artifactIds, StringComparer.OrdinalIgnoreCase);
        foreach (var command in commandSpoolStore?.Pending() ?? [])
            owners.Add(command.OperationId.ToString("N"));
        DateTimeOffset cutoff = _clock() - _ownerlessMinimumAge;
        foreach (string root in ownerlessResourceRoots)
        {
            if (!Directory.Exists(root)) continue;
            foreach (string entry in Directory.EnumerateFileSystemEntries(root).ToArray())
            {
                string name = Path.GetFileName(entry);
                if (owners.Any(owner => name.StartsWith(owner, StringComparison.OrdinalIgnoreCase))) continue;
                if (new DateTimeOffset(File.GetLastWriteTimeUtc(entry), TimeSpan.Zero) > cutoff) continue;
                if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                else File.Delete(entry);
            }
        }
        return true;
    }
}
