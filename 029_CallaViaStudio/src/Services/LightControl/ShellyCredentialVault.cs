/*
 * Stores each Shelly credential as its own file, named by a new GUID and holding the credential's
 * JSON. On Windows the JSON is protected with DPAPI for the current user and a fixed entropy, and
 * on other platforms the bytes are written unchanged. PutAsync validates, serializes, protects and
 * writes through a staged artifact that is published last. ReadAsync reverses these steps and,
 * when given an origin, requires an exact match with the stored one. ReadAsync and DeleteAsync
 * both pass the directory through the path policy check and a directory authority first, and the
 * secret buffers are zeroed in finally blocks.
 */
namespace CallaVia.Studio.Services.LightControl;

using System.Security.Cryptography;
using System.Text.Json;
using CallaVia.Studio.Engine.Output;

/// <summary>
/// DPAPI-scoped durable Shelly credentials.
/// </summary>
internal sealed class ShellyCredentialVault(string? directory = null)
{
    /// <summary>
    /// Process-wide instance on the default directory; other instances can be built with a
    /// directory argument.
    /// </summary>
    internal static ShellyCredentialVault Shared { get; } = new();
    /// <summary>
    /// PutAsync checks the plaintext limit before protecting; ReadAsync checks the persisted limit
    /// before it allocates its read buffer.
    /// </summary>
    private const int MaximumPlaintextBytes = 32 * 1024, MaximumPersistedBytes = 64 * 1024;
    /// <summary>
    /// Passed to both Protect and Unprotect, so changing it leaves files written on Windows with
    /// the old value unreadable.
    /// </summary>
    private static readonly byte[] PurposeEntropy = "CallaVia.ShellyCredentials.v1"u8.ToArray();
    private static readonly JsonSerializerOptions JsonOptions = new() { MaxDepth = 4 };
    /// <summary>
    /// Resolved to a full path once at construction, so a later change of the current directory
    /// does not move the store.
    /// </summary>
    private readonly string _directory = Path.GetFullPath(
        directory ?? Path.Combine(StudioDataPaths.Root, "Data", "Streaming", "Shelly"));

    internal async Task<Guid> PutAsync(
        ShellyCredential material, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(material);
        cancellationToken.ThrowIfCancellationRequested();
        // Applies the same rules ReadAsync enforces, so material that could never be read back is
        // never written.
        if (!IsValidMaterial(material))
            throw new ArgumentException("Invalid Shelly credential material.", nameof(material));
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(material, JsonOptions);
        byte[]? persisted = null;
        try
        {
            // Checked inside the try so the serialized bytes are still zeroed when this throws.
            if (plaintext.Length > MaximumPlaintextBytes)
                throw new ArgumentException("Shelly credential payload exceeds limit.", nameof(material));
            // On non-Windows the persisted array is the plaintext array itself, which is why the
            // finally block compares references before zeroing a second time.
            persisted = OperatingSystem.IsWindows()
                ? ProtectedData.Protect(plaintext, PurposeEntropy, DataProtectionScope.CurrentUser)
                : plaintext;
            // Every call creates a new file under a new id; nothing here overwrites an existing
            // entry.
            Guid id = Guid.NewGuid();
            using var artifact = RetainedOutputArtifact.CreateNew(
                Path.Combine(_directory, FileName(id)),
                RetainedOutputArtifactStagingPattern.SetAttributesBeforeData, 4096);
            await artifact.Stream.WriteAsync(persisted, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Reached only after every byte is written and a last cancellation check, so an id is
            // never returned for an unpublished file.
            artifact.Publish();
            return id;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            if (persisted is not null && !ReferenceEquals(persisted, plaintext))
                CryptographicOperations.ZeroMemory(persisted);
        }
    }

    internal Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The empty GUID names no entry, so the call returns without touching the disk.
        if (id == Guid.Empty) return Task.CompletedTask;
        // A missing directory (DirectoryNotFoundException) is swallowed, so deleting from a store
        // that was never created succeeds.
        try
        {
            RecordingOutputPathPolicy.EnsureSupported(_directory);
            using var authority = RecordingDirectoryAuthority.Acquire(_directory, false);
            cancellationToken.ThrowIfCancellationRequested();
            authority.DeleteFile(FileName(id));
        }
        catch (DirectoryNotFoundException)
        {
        }
        // All the work above runs synchronously; the task is returned only to match the async
        // shape.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads an entry for editing, whatever origin it was stored for.
    /// </summary>
    internal Task<ShellyCredential> GetAsync(Guid id, CancellationToken cancellationToken = default) =>
        ReadAsync(id, null!, cancellationToken);

    /// <summary>
    /// Opens the file through the directory authority, bounds its size, reads it whole, unprotects
    /// it on Windows, deserializes and validates it, then checks the origin when one is given.
    /// </summary>
    internal async Task<ShellyCredential> ReadAsync(
        Guid id, Uri expectedOrigin,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        byte[]? persisted = null;
        byte[]? plaintext = null;
        try
        {
            RecordingOutputPathPolicy.EnsureSupported(_directory);
            using var authority = RecordingDirectoryAuthority.Acquire(_directory, false);
            cancellationToken.ThrowIfCancellationRequested();
            using var file = authority.OpenRead(FileName(id));
            // Rejects empty files and files over 64 KiB before allocating, which also keeps the
            // int cast below in range.
            if (file.Length < 1 || file.Length > MaximumPersistedBytes)
                throw new CryptographicException("Shelly credential payload has invalid size.");
            cancellationToken.ThrowIfCancellationRequested();
            persisted = new byte[(int)file.Length];
            // ReadExactlyAsync throws if the stream ends before the buffer is full.
            await file.ReadExactlyAsync(persisted, cancellationToken).ConfigureAwait(false);
            // Unprotect fails with a CryptographicException when the data was protected for
            // another user or with other entropy, or when the data was altered.
            plaintext = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(persisted, PurposeEntropy, DataProtectionScope.CurrentUser)
                : persisted;
            var material = await JsonSerializer.DeserializeAsync<ShellyCredential>(
                new MemoryStream(plaintext, false), JsonOptions, cancellationToken)
                    .ConfigureAwait(false);
            // Files edited on disk must meet the same rules PutAsync applied.
            if (!IsValidMaterial(material!))
                throw new CryptographicException("Shelly credential material is invalid.");
            // GetAsync passes no origin, so an entry read for editing is returned for any origin.
            if (expectedOrigin is not null
                && !string.Equals(material!.Origin, expectedOrigin.AbsoluteUri, StringComparison.Ordinal))
                throw new CryptographicException("Shelly credential origin does not match.");
            return material!;
        }
        catch (JsonException exception)
        {
            // JSON failures are wrapped so that bad content surfaces as CryptographicException,
            // like the size, validity and origin failures above.
            throw new CryptographicException(
                "Shelly credential payload is invalid.", exception);
        }
        finally
        {
            // A non-null plaintext means the read, and on Windows the unprotect step, completed;
            // on non-Windows it is the same array as persisted.
            if (plaintext is not null)
            {
                CryptographicOperations.ZeroMemory(plaintext);
                if (!OperatingSystem.IsWindows())
                    CryptographicOperations.ZeroMemory(persisted);
            }
        }
    }

    /// <summary>
    /// Version 1. A user name of 1 to 256 characters with no colon, since HTTP Basic splits on the
    /// first colon, and no control characters. A password of 1 to 4096 characters. An origin that
    /// ShellyEndpoint parses and that already equals the parsed AbsoluteUri exactly.
    /// </summary>
    private static bool IsValidMaterial(ShellyCredential material) =>
        material.Version == 1 && material.UserName is { Length: > 0 and <= 256 }
        && !material.UserName.Contains(':') && material.Password is { Length: > 0 and <= 4096 }
        && ShellyEndpoint.TryParse(material.Origin, out var parsed)
        && material.UserName.All(character => !char.IsControl(character))
        && string.Equals(material.Origin, parsed!.AbsoluteUri, StringComparison.Ordinal);

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, followed by ".bin".
    /// </summary>
    private static string FileName(Guid id) => id.ToString("N") + ".bin";
}
