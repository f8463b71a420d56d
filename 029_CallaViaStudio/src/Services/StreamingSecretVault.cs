using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;

namespace CallaVia.Studio.Services;

/// <summary>
/// Per-user store of streaming credentials: one write-once file per secret id, protected with
/// DPAPI on Windows and readable by the owner only elsewhere.
/// </summary>
internal sealed class StreamingSecretVault(string? directory = null) : IStreamingSecretVault
{
    private const int MaximumPersistedBytes = 64 * 1024;
    private static readonly byte[] PurposeEntropy = "CallaVia.StreamingSecrets.v1"u8.ToArray();

    private string Directory => Path.GetFullPath(
        directory ?? Path.Combine(StudioDataPaths.Root, "Data", "Streaming", "Secrets"));

    public bool TryRead(string secretId, [NotNullWhen(true)] out StreamingSecretMaterial? material)
    {
        material = null;
        var path = PathOf(secretId);
        if (!File.Exists(path))
            return false;
        material = Read(path);
        return material is not null;
    }

    public StreamingSecretVaultWriteResult PutIfAbsent(string secretId, StreamingSecretMaterial material)
    {
        ArgumentNullException.ThrowIfNull(material);
        var path = PathOf(secretId);
        System.IO.Directory.CreateDirectory(Directory);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(material);
        try
        {
            var persisted = OperatingSystem.IsWindows()
                ? ProtectedData.Protect(plaintext, PurposeEntropy, DataProtectionScope.CurrentUser)
                : plaintext;
            try
            {
                var options = new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    Options = FileOptions.WriteThrough,
                };
                if (!OperatingSystem.IsWindows())
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using (var stream = new FileStream(path, options))
                {
                    stream.Write(persisted);
                    stream.Flush(flushToDisk: true);
                }
                return StreamingSecretVaultWriteResult.Written;
            }
            catch (IOException) when (File.Exists(path))
            {
                // Entries are never overwritten: an existing id either already holds this material
                // or conflicts with it.
                return Read(path) == material
                    ? StreamingSecretVaultWriteResult.Current
                    : StreamingSecretVaultWriteResult.Conflict;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private string PathOf(string secretId)
    {
        if (!Guid.TryParseExact(secretId, "N", out var id))
            throw new InvalidDataException("Streaming secret id is not a canonical opaque identifier.");
        return Path.Combine(Directory, id.ToString("N") + ".bin");
    }

    private static StreamingSecretMaterial? Read(string path)
    {
        var persisted = File.ReadAllBytes(path);
        if (persisted.Length is < 1 or > MaximumPersistedBytes)
            throw new CryptographicException("Streaming secret payload has invalid size.");
        var plaintext = OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(persisted, PurposeEntropy, DataProtectionScope.CurrentUser)
            : persisted;
        try
        {
            return JsonSerializer.Deserialize<StreamingSecretMaterial>(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }
}
