/*
 * Defines the persistence contract for a machine's lease and the record it stores, in which only
 * Lease is required.
 */
namespace CallaVia.Studio.Licensing;

public interface ILicenseStore
{
    Task<StoredLicense?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(StoredLicense license, CancellationToken cancellationToken = default);
    Task DeleteAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Stores that don't override this return the result of SharedStateFileLock.NoOperationAsync
    /// instead of a path lock.
    /// </summary>
    ValueTask<IAsyncDisposable> AcquireOperationAsync(CancellationToken cancellationToken = default) => CallaVia.Studio.Core.SharedStateFileLock.NoOperationAsync(cancellationToken);
}

/// <summary>
/// Metadata defaults to none, which matches what FileLicenseStore builds from a bare-text lease
/// file.
/// </summary>
public sealed record StoredLicense(
    string Lease,
    bool HasLicenseMetadata = false,
    DateTimeOffset? LicenseExpiresAt = null,
    string? PendingRefreshRequestId = null);
