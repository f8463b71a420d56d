/*
 * Changes the cloud link list held in AppSettings one change at a time under a single-permit gate.
 * Each change copies the current array and applies a function that returns a new array, or null to
 * decline, which makes the call return false. The store then swaps the new array in and saves it,
 * restoring the old array and throwing if the save fails. Changed is raised only after a saved
 * change. Snapshot and Find read without taking the gate.
 */
namespace CallaVia.Studio.Services.ProjectSync.Cloud;


internal sealed class ProjectSyncCloudLinkStore : IDisposable
{
    private readonly AppSettings _settings;
    private readonly SemaphoreSlim _gate = new(1, 1);

    internal ProjectSyncCloudLinkStore(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    internal event EventHandler? Changed;

    internal IReadOnlyList<ProjectSyncCloudLink> Snapshot() =>
        _settings.ProjectSyncCloudLinks;

    internal ProjectSyncCloudLink? Find(ProjectSyncActorIdentity actor, string localPath)
    {
        var path = ProjectSyncPersistenceValidation.NormalizeLocalPath(localPath);
        // SingleOrDefault throws if more than one link matches. The path is normalized first so
        // that it compares the same way stored paths do.
        return _settings.ProjectSyncCloudLinks.SingleOrDefault(link =>
            link.Actor == actor && string.Equals(link.LocalPath, path, ProjectSyncPersistenceValidation.PathComparison()));
    }

    internal Task<bool> TryAddAsync(ProjectSyncCloudLink link, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(link);
        // Declined when the same actor already has either this replica or this path; other actors
        // may reuse both.
        return MutateAsync(current => current.Any(existing =>
            existing.Actor == link.Actor
            && (existing.ReplicaId == link.ReplicaId || string.Equals(existing.LocalPath, link.LocalPath, ProjectSyncPersistenceValidation.PathComparison())))
            ? null : current.Append(link).ToArray(), cancellationToken);
    }

    /// <summary>
    /// Works as a compare-and-swap. The slot is found by record equality with expected, so a stale
    /// copy returns false, and a replacement that changes binding fields or path throws before the
    /// gate is taken.
    /// </summary>
    internal Task<bool> TryReplaceAsync(ProjectSyncCloudLink expected, ProjectSyncCloudLink replacement, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(replacement);
        if (!expected.SameBinding(replacement) || !string.Equals(expected.LocalPath, replacement.LocalPath, ProjectSyncPersistenceValidation.PathComparison()))
            throw new ArgumentException("Replacement must keep the same binding and path.", nameof(replacement));
        return MutateAsync(current =>
        {
            var index = Array.FindIndex(current, existing => existing == expected);
            if (index < 0) return null;
            var updated = current.ToArray();
            updated[index] = replacement;
            return updated;
        }, cancellationToken);
    }

    internal Task<bool> TryRemoveAsync(ProjectSyncCloudLink expected, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expected);
        // Removes every entry equal to expected, and returns false if there is none.
        return MutateAsync(current => current.Contains(expected)
            ? current.Where(existing => existing != expected).ToArray() : null, cancellationToken);
    }

    private async Task<bool> MutateAsync(
        Func<ProjectSyncCloudLink[], ProjectSyncCloudLink[]?> mutation,
        CancellationToken cancellationToken)
    {
        // The token only cancels waiting for the gate; the save itself is not cancellable.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var previous = _settings.ProjectSyncCloudLinks.ToArray();
            var updated = mutation(previous);
            if (updated is null) return false;
            _settings.ReplaceProjectSyncCloudLinks(updated);
            // On a failed save the in-memory list goes back to previous and Changed is not raised.
            // The diagnostic code falls back to "settings_write_failed".
            var result = await _settings.SaveAsync().ConfigureAwait(false);
            if (!result.Succeeded)
            {
                _settings.ReplaceProjectSyncCloudLinks(previous);
                throw new IOException("Cloud link settings could not be persisted: " + (result.DiagnosticCode ?? "settings_write_failed"), result.Failure);
            }
        }
        finally
        {
            _gate.Release();
        }
        // Raised after the gate is released, so a handler can start another change without
        // blocking on the non-reentrant semaphore.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Dispose() => _gate.Dispose();
}
