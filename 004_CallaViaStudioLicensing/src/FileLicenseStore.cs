/*
 * Persists one license lease at a single full path. On load it accepts either a bare lease text or
 * a JSON StoredLicense, and on save it always writes JSON. Callers can hold the path-scoped lock
 * from AcquireOperationAsync around load, save and delete.
 */
using System.Text;
using System.Text.Json;
using CallaVia.Studio.Core;

namespace CallaVia.Studio.Licensing;

public sealed class FileLicenseStore(string path) : ILicenseStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Compared with the file length in bytes on load and with the serialized text length on save.
    /// </summary>
    private const int MaximumStoredLicenseLength = 8192;
    /// <summary>
    /// A relative path is resolved against the current directory at construction, so later
    /// directory changes don't move the file.
    /// </summary>
    private readonly string path = !string.IsNullOrWhiteSpace(path) ? Path.GetFullPath(path) : throw new ArgumentException("A lease path is required.", nameof(path));

    public ValueTask<IAsyncDisposable> AcquireOperationAsync(CancellationToken cancellationToken = default) => SharedStateFileLock.AcquireAsync(path, cancellationToken);

    public async Task<StoredLicense?> LoadAsync(CancellationToken cancellationToken = default)
    {

        SharedMachineStateAccess.ValidateStatePath(path);
        if (!File.Exists(path)) return null;
        SharedMachineStateAccess.EnsureDirectoryAccess(path);
        SharedMachineStateAccess.EnsureFileAccess(path, path);
        var information = new FileInfo(path);
        // The size is checked before reading, so an oversized file is never read into memory.
        if (information.Length > MaximumStoredLicenseLength) throw new InvalidDataException("The persisted lease is too large.");
        var text = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        // Text that doesn't start with a brace is treated as a bare lease with default metadata.
        if (!text.TrimStart().StartsWith('{')) return new StoredLicense(text.Trim());
        var stored = JsonSerializer.Deserialize<StoredLicense>(text, JsonOptions);
        // JSON that deserializes to null or has a blank Lease is rejected rather than returned.
        if (stored is null || string.IsNullOrWhiteSpace(stored.Lease)) throw new InvalidDataException("The persisted license is malformed.");
        return stored with { Lease = stored.Lease.Trim() };
    }

    public async Task SaveAsync(StoredLicense license, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(license);
        ArgumentException.ThrowIfNullOrWhiteSpace(license.Lease);
        // The lease is trimmed before writing, which matches the trim applied on load.
        var text = JsonSerializer.Serialize(license with { Lease = license.Lease.Trim() }, JsonOptions);
        if (text.Length > MaximumStoredLicenseLength) throw new ArgumentException("The persisted license is too large.", nameof(license));
        await AtomicStateFile.WriteAsync(path, Encoding.UTF8.GetBytes(text), cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        SharedMachineStateAccess.ValidateStatePath(path);
        // A missing file is not an error, so deleting twice succeeds.
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }
}
