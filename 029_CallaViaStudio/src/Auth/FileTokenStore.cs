using System.Security.Cryptography;
using System.Text.Json;
using CallaVia.Studio.Core;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Auth;

/// <summary>A token file replaced atomically and guarded by the shared state lock.</summary>
public abstract class FileTokenStore : ITokenStore
{
    private const int MaximumPersistedBytes = 256 * 1024;
    private readonly string _path;

    protected FileTokenStore(string? directory, string fileName)
    {
        _path = Path.GetFullPath(Path.Combine(directory ?? StudioDataPaths.Root, fileName));
    }

    protected abstract byte[] Protect(byte[] plaintext);

    protected abstract byte[] Unprotect(byte[] persisted);

    public async Task<IAsyncDisposable> AcquireOperationAsync(CancellationToken cancellationToken)
        => await SharedStateFileLock.AcquireAsync(_path, cancellationToken).ConfigureAwait(false);

    public async Task<TokenSet?> LoadAsync()
    {
        byte[] persisted;
        try
        {
            persisted = await File.ReadAllBytesAsync(_path).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        if (persisted.Length is 0 or > MaximumPersistedBytes)
            return null;
        var plaintext = Unprotect(persisted);
        try
        {
            return JsonSerializer.Deserialize<TokenSet>(plaintext);
        }
        catch (JsonException)
        {
            // An unreadable file is no session; the next sign-in replaces it.
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public async Task SaveAsync(TokenSet tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(tokens);
        var staging = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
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
            await using (var stream = new FileStream(staging, options))
                await stream.WriteAsync(Protect(plaintext)).ConfigureAwait(false);
            File.Move(staging, _path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            try { File.Delete(staging); }
            catch (IOException) { }
        }
    }

    public Task ClearAsync()
    {
        try { File.Delete(_path); }
        catch (DirectoryNotFoundException) { }
        return Task.CompletedTask;
    }
}

/// <summary>Tokens protected with DPAPI for the current Windows user.</summary>
public sealed class WindowsProtectedTokenStore(string? directory = null) : FileTokenStore(directory, "auth.tokens")
{
    private static readonly byte[] Entropy = "CallaVia.AuthTokens.v1"u8.ToArray();

    protected override byte[] Protect(byte[] plaintext)
        => OperatingSystem.IsWindows()
            ? ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser)
            : throw new PlatformNotSupportedException();

    protected override byte[] Unprotect(byte[] persisted)
        => OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(persisted, Entropy, DataProtectionScope.CurrentUser)
            : throw new PlatformNotSupportedException();
}

/// <summary>Tokens in a file only the owning user may read or write.</summary>
public sealed class UnixFileTokenStore(string? directory = null) : FileTokenStore(directory, "auth.tokens.json")
{
    protected override byte[] Protect(byte[] plaintext) => plaintext.ToArray();

    protected override byte[] Unprotect(byte[] persisted) => persisted;
}
