/*
 * Acts as a cross-process lock by holding a lock file open with no sharing. TryAcquire returns a
 * lease, or null when the file cannot be opened, and disposing the lease releases the lock.
 */
using System.IO;

namespace CallaVia.Studio.Alice;

public sealed class AliceProcessSessionLease : IDisposable
{
    private readonly FileStream _lockFile;
    private bool _disposed;

    private AliceProcessSessionLease(FileStream lockFile)
    {
        _lockFile = lockFile;
    }

    public static AliceProcessSessionLease? TryAcquire(string lockFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(lockFilePath);

        var fullPath = Path.GetFullPath(lockFilePath);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(directory))
        {
            // Creates missing parent folders so opening a lock file on a fresh path does not fail.
            Directory.CreateDirectory(directory);
        }

        try
        {
            var stream = new FileStream(
                fullPath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            return new AliceProcessSessionLease(stream);
        }
        catch (IOException)
        {
            // Any IOException, including a sharing violation from another holder, counts as not
            // acquired.
            return null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Setting the flag first makes repeated Dispose calls no-ops.
        _disposed = true;
        _lockFile.Dispose();
    }
}
