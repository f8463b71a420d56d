using System.Diagnostics;

namespace CallaVia.Studio.Core;

/// <summary>Non-blocking cross-process lock for the shared account and license files.</summary>
public static class SharedStateFileLock
{
    private static readonly TimeSpan AcquisitionTimeout = TimeSpan.FromSeconds(30);

    public static async ValueTask<IAsyncDisposable> AcquireAsync(
        string statePath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The full path is fixed once, so every later check and the lock file name use the same
        // path.
        string fullPath = Path.GetFullPath(statePath);
        SharedMachineStateAccess.ValidateStatePath(fullPath);
        // The directory is created before access is granted, because granting needs an existing
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        SharedMachineStateAccess.EnsureDirectoryAccess(fullPath);

        long started = Stopwatch.GetTimestamp();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            FileStream? stream = null;
            try
            {
                stream = SharedMachineStateAccess.OpenExclusiveLock(fullPath);
                // Windows and POSIX advisory locks are relative to this exact file object. If the
                // parent namespace already names a different file, this open/create race must end
                // non-exclusively instead of permitting stale token/license state.
                VerifyExclusiveLock(fullPath + ".lock");
                // Checked again after the lock is held so a cancellation at this point still
                // releases it through the catch below.
                cancellationToken.ThrowIfCancellationRequested();
                return new Lease(stream);
            }
            catch (IOException exception) when (IsContention(exception))
            {
                stream?.Dispose();
                // Contention is retried every 50 ms until 30 seconds have passed since the first
                // attempt, then it becomes a timeout.
                if (Stopwatch.GetElapsedTime(started) >= AcquisitionTimeout)
                    throw new TimeoutException(
                        "Another Studio session is still updating shared account or license state.",
                        exception);
                await Task.Delay(TimeSpan.FromMilliseconds(50), cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Any other failure releases the stream before propagating, so no handle leaks.
                stream?.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Returns an empty lease for callers that do not need the single-active-session lock.
    /// </summary>
    public static ValueTask<IAsyncDisposable> NoOperationAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<IAsyncDisposable>(EmptyLease.Instance);
    }

    private static void VerifyExclusiveLock(string lockPath)
    {
        // This is a filesystem capability probe nested under the first state lock. It proves that
        // the namespace still names the inode and that the backing filesystem enforces a second
        // independent exclusive lock before this process is allowed to proceed.
        try
        {
            using var probe = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception) when (IsContention(exception))
        {
            return;
        }
        throw new PlatformNotSupportedException(
            "The state filesystem does not enforce exclusive file locks.");
    }

    /// <summary>
    /// On Windows the low 16 bits hold the sharing or lock violation code; elsewhere the value is
    /// compared with the platform's would-block error number.
    /// </summary>
    private static bool IsContention(IOException exception) =>
        OperatingSystem.IsWindows()
            ? (exception.HResult & 0xffff) is 32 or 33
            : exception.HResult == (OperatingSystem.IsMacOS() ? 35 : 11);

    /// <summary>
    /// Disposing closes the stream, which releases the lock.
    /// </summary>
    private sealed class Lease(FileStream stream) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            stream.Dispose();
            return ValueTask.CompletedTask;
        }
    }

    private sealed class EmptyLease : IAsyncDisposable
    {
        public static readonly EmptyLease Instance = new();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
