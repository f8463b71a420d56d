/*
 * Creates and manages one directory per runtime-log recording session under a root folder, each
 * guarded by an exclusively locked .lease file that also holds a small JSON manifest. Create takes
 * a store-wide lock file and checks that exclusive file locks are really enforced. It then
 * inspects every existing root entry, deletes the oldest unlocked sessions beyond the retention
 * budget and builds a new session directory and manifest. Entries it cannot recognize or delete
 * are left in place and counted as preserved. The session keeps its lease and both directory
 * handles open until Dispose and every ReadLease have released their references.
 * TryOpenArchiveSession opens either the live session through a ReadLease or an inactive one by
 * taking its lease exclusively.
 */
using System.Text.Json;
using System.Threading;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Diagnostics;

internal sealed class RuntimeLogFileSession : IDisposable
{
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes.
    /// </summary>
    internal const long MaximumFileBytes = 8 * 1024 * 1024;
    internal const int RetainedFileCount = 4;
    /// <summary>
    /// Budget for all session directories in the root: active sessions plus preserved entries must
    /// stay below this so there is room for the new session.
    /// </summary>
    internal const int MaximumSessions = 8;
    /// <summary>
    /// Caps the root listing in Create and also the number of ancestor directories ValidateRoot
    /// will walk.
    /// </summary>
    internal const int MaximumRootEntries = 128;
    /// <summary>
    /// Caps a session directory listing, so one .lease file plus at most 15 log files.
    /// </summary>
    internal const int MaximumSessionEntries = 16;
    /// <summary>
    /// A lease file longer than this, or empty, is not treated as a valid manifest.
    /// </summary>
    internal const int MaximumManifestBytes = 2048;
    internal const string StoreLockName = ".store.lock";
    internal const string LeaseName = ".lease";
    internal const string ProductTag = "CallaVia.Studio.RuntimeLog";

    /// <summary>
    /// Upper bound on inactive sessions kept after Create; the real bound can be lower when active
    /// or preserved entries use up the budget.
    /// </summary>
    private const int RetainedInactiveSessions = 2;
    private const int StoreLockAttempts = 3;
    /// <summary>
    /// With three attempts there are at most two sleeps, about 10 ms of waiting before StoreBusy.
    /// </summary>
    private const int StoreLockRetryMilliseconds = 5;

    /// <summary>
    /// Held open for the session's lifetime; holding it is what marks the session as active to
    /// other processes running Create.
    /// </summary>
    private readonly FileStream _lease;
    private readonly RecordingDirectoryAuthority _rootAuthority;
    private readonly RecordingDirectoryAuthority _sessionAuthority;
    /// <summary>
    /// Set to 1 once by Dispose, under _readLifetimeGate; after that no new read leases are handed
    /// out.
    /// </summary>
    private int _disposed;
    private readonly Lock _readLifetimeGate = new();
    /// <summary>
    /// Starts at 1 for the session's own ownership; each ReadLease adds one, and the resources
    /// close when the count reaches zero.
    /// </summary>
    private int _lifetimeReferences = 1;

    /// <summary>
    /// Takes ownership of the lease and both directory handles; they are released only by
    /// CloseAuthorities.
    /// </summary>
    private RuntimeLogFileSession(
        string logPath,
        FileStream lease,
        RecordingDirectoryAuthority rootAuthority,
        RecordingDirectoryAuthority sessionAuthority,
        int preservedEntries,
        DateTimeOffset createdAtUtc)
    {
        LogPath = logPath;
        _lease = lease;
        _rootAuthority = rootAuthority;
        _sessionAuthority = sessionAuthority;
        PreservedEntries = preservedEntries;
        CreatedAtUtc = createdAtUtc;
    }

    internal string ArchiveRootPath => _rootAuthority.DirectoryPath;

    /// <summary>
    /// Returns null once Dispose has run; otherwise the returned lease keeps the files open even if
    /// Dispose is called before the lease is disposed.
    /// </summary>
    internal ReadLease? TryAcquireReadLease()
    {
        using Lock.Scope scope = _readLifetimeGate.EnterScope();
        if (_disposed != 0)
        {
            return null;
        }
        _lifetimeReferences++;
        return new ReadLease(this);
    }

    private void ReleaseReadLease()
    {
        bool closeNow;
        using (Lock.Scope scope = _readLifetimeGate.EnterScope())
        {
            // The decrement happens under the gate, but CloseAuthorities runs outside it so file
            // closing does not hold the lock.
            closeNow = --_lifetimeReferences == 0;
        }
        if (closeNow)
        {
            CloseAuthorities();
        }
    }

    /// <summary>
    /// Nested finally blocks make sure the session directory and root handles are still disposed
    /// when an earlier Dispose throws.
    /// </summary>
    private void CloseAuthorities()
    {
        try { _lease.Dispose(); }
        finally
        {
            try { _sessionAuthority.Dispose(); }
            finally { _rootAuthority.Dispose(); }
        }
    }

    /// <summary>
    /// Returns null with busy false when the session is unknown or invalid, and null with busy true
    /// when another holder has its lease locked.
    /// </summary>
    internal static ArchiveReadSession? TryOpenArchiveSession(
        RecordingDirectoryAuthority root,
        string sessionId,
        ReadLease? current,
        out bool busy)
    {
        busy = false;
        // The live session cannot be opened exclusively because its own lease is locked, so it is
        // read through the borrowed ReadLease; the null lease means disposing the result leaves
        // the authority to the live session.
        if (current is not null && string.Equals(current.SessionId, sessionId, StringComparison.Ordinal))
        {
            var files = ReadSessionFiles(current.Authority);
            return files is null ? null : new ArchiveReadSession(
                current.Authority, files, null, current.CreatedAtUtc);
        }
        // For an inactive session, ownership of its lease and directory handle passes to the
        // returned ArchiveReadSession. While it is held, the session looks active to Create.
        if (!TryInspectSession(root, sessionId, out var inactive, out busy) || inactive is null)
        {
            return null;
        }
        return new ArchiveReadSession(
            inactive.Authority, inactive.Files, inactive.Lease, inactive.CreatedAtUtc);
    }

    internal string LogPath { get; }
    /// <summary>
    /// True when Create left at least one root entry it could not recognize or could not delete.
    /// </summary>
    internal bool RetentionIncomplete => PreservedEntries != 0;
    internal int PreservedEntries { get; }
    internal DateTimeOffset CreatedAtUtc { get; }

    /// <summary>
    /// Steps run in a fixed order: reject disabled file locking, check the root path, take the
    /// store lock, prune old sessions, then create the new one. The store lock stays held until the
    /// new session exists.
    /// </summary>
    internal static RuntimeLogFileSession Create(
        string root,
        Action<FileStream>? beforeManifestFlushForTest = null)
    {
        // The .NET DisableFileLocking setting turns off the sharing locks that the lease design
        // depends on, so creation refuses to run with it.
        var appContextSwitch = AppContext.TryGetSwitch(
            "System.IO.DisableFileLocking",
            out var switchEnabled) && switchEnabled;
        if (FileLockingDisabled(
            appContextSwitch,
            Environment.GetEnvironmentVariable("DOTNET_SYSTEM_IO_DISABLEFILELOCKING")))
        {
            throw Failure(RuntimeLogStorageFailureReason.FileLockingUnavailable);
        }

        var normalizedRoot = NormalizeRoot(root);
        // Stays non-null only while Create still owns the root handle; the outer finally disposes
        // it on every failure path.
        RecordingDirectoryAuthority? root_ = null;
        try
        {
            ValidateRoot(normalizedRoot);
            try
            {
                root_ = RecordingDirectoryAuthority.Acquire(normalizedRoot, createIfMissing: true);
            }
            catch (IOException)
            {
                throw Failure(RuntimeLogStorageFailureReason.InvalidRoot);
            }

            // The store lock is taken and then re-opened to prove it is enforced, before any
            // listing or deletion, so concurrent Create calls cannot prune the same root at once.
            using var storeLock = OpenStoreLock(root_);
            ProveExclusiveFileLock(root_, StoreLockName);
            var entries = ReadBoundedEntries(root_, MaximumRootEntries);
            var inactiveSessions = new List<InactiveSession>();
            var inactiveSessionCount = 0;
            var preservedEntries = 0;
            Exception? primaryFailure = null;
            try
            {
                foreach (var entry in entries)
                {
                    if (string.Equals(entry, StoreLockName, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Counts every non-lock entry, whether it turns out active, inactive or
                    // unrecognized.
                    inactiveSessionCount++;
                    if (!TryInspectSession(
                            root_, entry, out var inactive, out var isActive))
                    {
                        preservedEntries++;
                    }
                    else if (!isActive)
                    {
                        inactiveSessions.Add(inactive!);
                    }
                }
                // Entries that are active or unrecognized cannot be removed. For example, 5
                // entries of which 2 are inactive give 3 here.
                var activePreserved = inactiveSessionCount - inactiveSessions.Count;
                if (activePreserved >= MaximumSessions)
                {
                    throw Failure(RuntimeLogStorageFailureReason.BudgetExhausted);
                }

                // Oldest first, with the directory path breaking ties, so deletion always starts
                // from the oldest session in a stable order.
                inactiveSessions.Sort((left, right) =>
                {
                    var order = left.CreatedAtUtc.CompareTo(right.CreatedAtUtc);
                    return order == 0
                        ? string.CompareOrdinal(left.DirectoryPath, right.DirectoryPath)
                        : order;
                });
                var retained = inactiveSessions.Count;
                var deleteCount = 0;
                // The limit is the smaller of 2 and the free budget. With activePreserved 3 the
                // limit is min(2, 4) = 2, so 5 inactive sessions lose their 3 oldest. With
                // activePreserved 7 the limit is 0 and all are deleted.
                while (retained > Math.Min(
                    RetainedInactiveSessions, MaximumSessions - 1 - activePreserved))
                {
                    // A session that cannot be deleted now counts against the budget. The limit is
                    // recomputed on the next check, and hitting 8 stops creation.
                    if (!TryDeleteInactiveSession(root_, inactiveSessions[deleteCount]))
                    {
                        activePreserved++;
                        preservedEntries++;
                        if (activePreserved >= MaximumSessions)
                        {
                            throw Failure(RuntimeLogStorageFailureReason.BudgetExhausted);
                        }
                    }
                    // Decrements even after a failed delete, because that session moves from the
                    // retained count into activePreserved.
                    retained--;
                    deleteCount++;
                }
            }
            catch (Exception exception)
            {
                primaryFailure = exception;
                throw;
            }
            finally
            {
                // Releases the locks of every inspected inactive session, deleted or not, so none
                // stay held after Create. A failure here is reported while keeping any earlier
                // failure as the primary one.
                var cleanupFailures = 0;
                Exception? firstCleanupFailure = null;
                foreach (var inactive in inactiveSessions)
                {
                    var cleanupFailure = TryDispose(inactive.Lease, ref cleanupFailures);
                    firstCleanupFailure ??= cleanupFailure;
                    cleanupFailure = TryDispose(inactive.LeaseHandle, ref cleanupFailures);
                    firstCleanupFailure ??= cleanupFailure;
                    cleanupFailure = TryDispose(inactive.Authority, ref cleanupFailures);
                    firstCleanupFailure ??= cleanupFailure;
                }
                if (firstCleanupFailure is not null)
                {
                    throw WrapFailure(
                        primaryFailure ?? firstCleanupFailure, cleanupFailures, cleanupIncomplete: true);
                }
            }
            // Runs while storeLock is still held, because the using declaration ends only at the
            // end of this try block.
            var session = CreateFreshSession(
                root_, preservedEntries, beforeManifestFlushForTest);
            // Ownership of the root handle has passed to the new session, so the finally below
            // must not dispose it.
            root_ = null;
            return session;
        }
        catch (RuntimeLogStorageException)
        {
            throw;
        }
        catch (RecordingFileLockUnavailableException)
        {
            throw Failure(RuntimeLogStorageFailureReason.FileLockingUnavailable);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new RuntimeLogStorageException(
                RuntimeLogStorageFailureReason.StorageUnavailable, exception, 0, false);
        }
        finally
        {
            root_?.Dispose();
        }
    }

    /// <summary>
    /// The directory name is a GUID in "N" form (32 hex digits), which is the only name format
    /// TryInspectSession accepts.
    /// </summary>
    private static RuntimeLogFileSession CreateFreshSession(
        RecordingDirectoryAuthority root,
        int preservedEntries,
        Action<FileStream>? beforeManifestFlushForTest)
    {
        var sessionId = Guid.NewGuid().ToString("N", System.Globalization.CultureInfo.InvariantCulture);
        var createdAtUtc = DateTimeOffset.UtcNow;
        RecordingDirectoryAuthority? directory = null;
        FileStream? lease = null;
        var leaseHandle = default(Microsoft.Win32.SafeHandles.SafeFileHandle);
        Utf8JsonWriter? writer = null;
        var directoryCreated = false;
        var leaseCreated = false;
        try
        {
            root.CreateChildDirectory(sessionId);
            directoryCreated = true;
            directory = root.OpenChild(sessionId);
            // CreateNew fails if a lease already exists, so two creators can never share one
            // session directory.
            lease = directory.OpenExclusiveFile(LeaseName, FileMode.CreateNew);
            leaseCreated = true;
            leaseHandle = lease.SafeFileHandle;
            // Re-opening the lease must fail as busy while this handle is held; otherwise file
            // locking is not enforced.
            ProveExclusiveFileLock(directory, LeaseName);
            writer = new Utf8JsonWriter(lease);
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", 1);
            writer.Flush();
            // The test hook runs when only the opening brace and schemaVersion have been flushed,
            // so the file holds an incomplete JSON object.
            beforeManifestFlushForTest?.Invoke(lease);
            writer.WriteString("product", ProductTag);
            writer.WriteString("sessionId", sessionId);
            writer.WriteString("createdAtUtc", createdAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteEndObject();
            writer.Flush();
            // The manifest is forced to disk before the session is returned, so a later inspection
            // finds a complete manifest.
            lease.Flush(flushToDisk: true);
            // Only the writer is disposed; the lease stream stays open because its lock marks the
            // session active.
            writer.Dispose();
            writer = null;
            return new RuntimeLogFileSession(
                Path.Combine(directory.DirectoryPath, "callavia_.log"),
                lease,
                root,
                directory,
                preservedEntries,
                createdAtUtc);
        }
        catch (Exception exception)
        {
            // A file-creation failure may leave a lease file behind, so rollback is told to
            // attempt deleting it by name.
            leaseCreated |= exception is RecordingFileCreationException;
            var rollback = RollbackFreshSession(
                root, sessionId, directoryCreated, directory,
                leaseCreated, lease, leaseHandle, writer);
            throw WrapFailure(
                exception,
                rollback.CleanupFailureCount,
                rollback.CleanupIncomplete);
        }
    }

    /// <summary>
    /// Undoes CreateFreshSession step by step and never throws. Each failed cleanup step raises the
    /// count, and the returned flag is true only when the session directory itself could not be
    /// removed.
    /// </summary>
    private static (int CleanupFailureCount, bool CleanupIncomplete) RollbackFreshSession(
        RecordingDirectoryAuthority root,
        string sessionId,
        bool directoryCreated,
        RecordingDirectoryAuthority? directory,
        bool leaseCreated,
        FileStream? lease,
        Microsoft.Win32.SafeHandles.SafeFileHandle? leaseHandle,
        Utf8JsonWriter? writer)
    {
        var cleanupFailures = 0;
        TryDispose(writer, ref cleanupFailures);
        // While this flag is true, the name-based delete below is skipped; it is true when no
        // lease was created or after the handle-based delete has succeeded.
        var cleanupIncomplete = !leaseCreated;
        // Deleting through the still-open handle targets exactly the file this call created.
        if (leaseCreated && directory is not null && leaseHandle is not null && !leaseHandle.IsClosed)
        {
            try
            {
                directory.DeleteRegularFile(LeaseName, leaseHandle);
                cleanupIncomplete = true;
            }
            catch
            {
                cleanupFailures++;
            }
        }
        TryDispose(lease, ref cleanupFailures);
        TryDispose(leaseHandle, ref cleanupFailures);
        // Fallback when the handle was unavailable or the handle-based delete failed; it runs only
        // after the stream and handle are closed.
        if (!cleanupIncomplete && directory is not null)
        {
            try
            {
                directory.DeleteRegularFile(LeaseName, null);
            }
            catch
            {
                cleanupFailures++;
            }
        }
        TryDispose(directory, ref cleanupFailures);
        // A directory this call did not create is never deleted.
        if (!directoryCreated)
        {
            return (cleanupFailures, false);
        }
        try
        {
            root.DeleteChildDirectory(sessionId, null);
            return (cleanupFailures, false);
        }
        catch
        {
            return (cleanupFailures + 1, true);
        }
    }

    /// <summary>
    /// Returns the exception instead of throwing so a cleanup loop can go on releasing the other
    /// resources.
    /// </summary>
    private static Exception? TryDispose(IDisposable? resource, ref int failures)
    {
        try
        {
            resource?.Dispose();
            return null;
        }
        catch (Exception exception)
        {
            failures++;
            return exception;
        }
    }

    /// <summary>
    /// Builds the exception reported to callers from a primary failure plus the cleanup outcome.
    /// </summary>
    private static RuntimeLogStorageException WrapFailure(
        Exception primaryFailure,
        int cleanupFailureCount,
        bool cleanupIncomplete)
    {
        // A creation failure caused by unavailable locking keeps the FileLockingUnavailable
        // reason; any other unknown exception becomes StorageUnavailable.
        var reason = primaryFailure switch
        {
            RuntimeLogStorageException storageFailure => storageFailure.Reason,
            RecordingFileLockUnavailableException or RecordingFileCreationException
                { InnerException: RecordingFileLockUnavailableException } =>
                RuntimeLogStorageFailureReason.FileLockingUnavailable,
            _ => RuntimeLogStorageFailureReason.StorageUnavailable,
        };
        // Counts already carried by the inner exception are added. For example, an inner count of
        // 1 plus 2 rollback failures gives 3.
        cleanupFailureCount += primaryFailure switch
        {
            RuntimeLogStorageException storageFailure => storageFailure.CleanupFailureCount,
            RecordingFileCreationException creationFailure => creationFailure.CleanupFailureCount,
            _ => 0,
        };
        cleanupIncomplete |= primaryFailure is RuntimeLogStorageException { CleanupIncomplete: true };
        return new RuntimeLogStorageException(
            reason,
            primaryFailure,
            cleanupFailureCount,
            cleanupIncomplete);
    }

    /// <summary>
    /// Drops only the session's own reference, and only once. With one ReadLease open the count
    /// goes 2 → 1 here, and the files close when that lease is disposed.
    /// </summary>
    public void Dispose()
    {
        var closeNow = false;
        using (Lock.Scope scope = _readLifetimeGate.EnterScope())
        {
            if (_disposed == 0)
            {
                _disposed = 1;
                closeNow = --_lifetimeReferences == 0;
            }
        }
        if (closeNow)
        {
            CloseAuthorities();
        }
    }

    /// <summary>
    /// Locking counts as disabled when the switch is set or the variable is exactly "1" or "true"
    /// in any letter case; any other value, including null, leaves it enabled.
    /// </summary>
    internal static bool FileLockingDisabled(bool appContextSwitch, string? environmentValue) =>
        appContextSwitch ||
        string.Equals(environmentValue, "1", StringComparison.Ordinal) ||
        string.Equals(environmentValue, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both "/data/logs/" and "/data/logs" map to the same full path without a trailing separator,
    /// so later path comparisons see one form.
    /// </summary>
    private static string NormalizeRoot(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            throw Failure(RuntimeLogStorageFailureReason.InvalidRoot);
        }
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException or IOException)
        {
            throw Failure(RuntimeLogStorageFailureReason.InvalidRoot);
        }
    }

    /// <summary>
    /// Walks from the root up to the top of the path. Every ancestor that exists must be a plain
    /// directory and not a reparse point; ancestors that do not exist yet are skipped.
    /// </summary>
    private static void ValidateRoot(string root)
    {
        var directory = new DirectoryInfo(root);
        var examinedAncestors = 0;
        while (directory is not null)
        {
            // Checked before each step, so at most 128 levels are examined before the path is
            // rejected.
            if (examinedAncestors == MaximumRootEntries)
            {
                throw Failure(RuntimeLogStorageFailureReason.InvalidRoot);
            }
            // Masking both flags and comparing with Directory alone rejects files as well as
            // directory links or junctions.
            if (TryGetAttributes(directory.FullName, out var attributes) &&
                (attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint))
                    != FileAttributes.Directory)
            {
                throw Failure(RuntimeLogStorageFailureReason.InvalidRoot);
            }
            examinedAncestors++;
            directory = directory.Parent;
        }
    }

    private static FileStream OpenStoreLock(RecordingDirectoryAuthority authority)
    {
        for (var attempt = 0; attempt < StoreLockAttempts; attempt++)
        {
            try
            {
                return authority.OpenExclusiveFile(StoreLockName, FileMode.OpenOrCreate);
            }
            catch (RecordingFileLeaseBusyException) when (attempt + 1 < StoreLockAttempts)
            {
                System.Threading.Thread.Sleep(StoreLockRetryMilliseconds);
            }
            catch (RecordingFileLeaseBusyException)
            {
                throw Failure(RuntimeLogStorageFailureReason.StoreBusy);
            }
            catch (RecordingFileLockUnavailableException)
            {
                throw Failure(RuntimeLogStorageFailureReason.FileLockingUnavailable);
            }
            catch (IOException)
            {
                throw Failure(RuntimeLogStorageFailureReason.InvalidRoot);
            }
        }
        throw Failure(RuntimeLogStorageFailureReason.StoreBusy);
    }

    /// <summary>
    /// Called while the caller still holds the file exclusively. A second exclusive open must fail
    /// as busy; if it succeeds or fails another way, locking is unavailable.
    /// </summary>
    private static void ProveExclusiveFileLock(
        RecordingDirectoryAuthority authority,
        string name)
    {
        try
        {
            using var _ = authority.OpenExclusiveFile(name, FileMode.Open);
        }
        catch (RecordingFileLeaseBusyException)
        {
            return;
        }
        catch (IOException)
        {
            throw Failure(RuntimeLogStorageFailureReason.FileLockingUnavailable);
        }
        throw Failure(RuntimeLogStorageFailureReason.FileLockingUnavailable);
    }

    private static string[] ReadBoundedEntries(
        RecordingDirectoryAuthority directory,
        int maximum)
    {
        // Exceeding the maximum is treated as a failure, so an oversized directory is never partly
        // processed.
        if (!directory.TryReadNames(maximum, out var entries))
        {
            throw Failure(RuntimeLogStorageFailureReason.ScanLimitExceeded);
        }
        return entries;
    }

    /// <summary>
    /// Returns false for an entry to leave alone. It returns true with isActive for a locked
    /// session, and true with inactive for an unlocked, valid session whose lease and directory
    /// handle the caller then owns.
    /// </summary>
    private static bool TryInspectSession(
        RecordingDirectoryAuthority root,
        string name,
        out InactiveSession? inactive,
        out bool isActive)
    {
        inactive = null;
        isActive = false;
        FileStream? lease = null;
        RecordingDirectoryAuthority? directory = null;
        try
        {
            if (!Guid.TryParseExact(name, "N", out _))
            {
                return false;
            }
            // The contents are checked before the lease is opened, so an active session with
            // unexpected files is reported as unrecognized and not as active.
            directory = root.OpenChild(name);
            var files = ReadSessionFiles(directory);
            if (files is null)
            {
                return false;
            }
            try
            {
                lease = directory.OpenExclusiveFile(LeaseName, FileMode.Open);
            }
            catch (RecordingFileLeaseBusyException)
            {
                isActive = true;
                return true;
            }
            var leaseHandle = lease.SafeFileHandle;
            // The lease just opened must now block a second open, confirming this process holds
            // its lock.
            ProveExclusiveFileLock(directory, LeaseName);
            // The manifest must name this same directory, so a copied or renamed session directory
            // is rejected.
            if (!TryReadManifest(lease, name, out var createdAtUtc))
            {
                return false;
            }
            inactive = new InactiveSession(
                name,
                directory.DirectoryPath,
                files,
                createdAtUtc,
                lease,
                leaseHandle,
                directory);
            // Clearing the locals hands both handles to the returned record so the finally block
            // leaves them open.
            lease = null;
            directory = null;
            return true;
        }
        catch (RuntimeLogStorageException exception) when (
            exception.Reason is RuntimeLogStorageFailureReason.ScanLimitExceeded or
                RuntimeLogStorageFailureReason.UnsafeEntry)
        {
            return false;
        }
        catch (RuntimeLogStorageException)
        {
            throw;
        }
        catch (RecordingFileLockUnavailableException)
        {
            throw Failure(RuntimeLogStorageFailureReason.FileLockingUnavailable);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
        finally
        {
            try
            {
                lease?.Dispose();
            }
            finally
            {
                directory?.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns the full listing, .lease included, or null if any entry is not .lease or an owned
    /// log name, or if no .lease is present.
    /// </summary>
    private static string[]? ReadSessionFiles(RecordingDirectoryAuthority directory)
    {
        var entries = ReadBoundedEntries(directory, MaximumSessionEntries);
        var hasLease = false;
        foreach (var entry in entries)
        {
            if (string.Equals(entry, LeaseName, StringComparison.Ordinal))
            {
                hasLease = true;
                continue;
            }
            if (!IsOwnedLogName(entry))
            {
                return null;
            }
            // Each log file must open for reading; a failure throws and aborts the inspection.
            using var _ = directory.OpenRead(entry);
        }
        return hasLease ? entries : null;
    }

    private static bool IsOwnedLogName(string name)
    {
        const string prefix = "callavia_";
        const string suffix = ".log";
        if (!name.StartsWith(prefix, StringComparison.Ordinal) ||
            !name.EndsWith(suffix, StringComparison.Ordinal))
        {
            return false;
        }
        // "callavia_.log" has an empty middle part and is accepted. Digits and underscores are the
        // only other characters allowed.
        var numberedPart = name.AsSpan(prefix.Length, name.Length - prefix.Length - suffix.Length);
        foreach (var character in numberedPart)
        {
            if (!char.IsAsciiDigit(character) && character != '_')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Accepts only an object with exactly the four fields CreateFreshSession writes: no extras and
    /// no duplicates. schemaVersion must be 1, product and sessionId must match, and the timestamp
    /// must be in round-trip format with a zero offset.
    /// </summary>
    private static bool TryReadManifest(
        FileStream lease, string sessionId, out DateTimeOffset createdAtUtc)
    {
        createdAtUtc = default;
        if (lease.Length is <= 0 or > MaximumManifestBytes)
        {
            return false;
        }
        // The cast is safe because the length was just limited to 2048 bytes. Reading starts at
        // the stream's current position, which is the beginning for a freshly opened lease.
        var bytes = new byte[(int)lease.Length];
        lease.ReadExactly(bytes);
        using var document = JsonDocument.Parse(bytes);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        var seen = ManifestFields.None;
        foreach (var property in document.RootElement.EnumerateObject())
        {
            var field = property.Name switch
            {
                "schemaVersion" => ManifestFields.Schema,
                "product" => ManifestFields.Product,
                "sessionId" => ManifestFields.SessionId,
                "createdAtUtc" => ManifestFields.CreatedAtUtc,
                _ => ManifestFields.None,
            };
            // JsonDocument keeps duplicate property names, so repeats are rejected here
            // explicitly.
            if (field == ManifestFields.None || (seen & field) != 0)
            {
                return false;
            }
            seen |= field;
        }
        return seen == (ManifestFields.Schema | ManifestFields.Product |
                        ManifestFields.SessionId | ManifestFields.CreatedAtUtc) &&
               document.RootElement.GetProperty("schemaVersion").ValueKind ==
                   JsonValueKind.Number &&
               document.RootElement.GetProperty("schemaVersion").TryGetInt32(out var schema) &&
               schema == 1 &&
               document.RootElement.GetProperty("product").ValueKind == JsonValueKind.String &&
               document.RootElement.GetProperty("product").GetString() == ProductTag &&
               document.RootElement.GetProperty("sessionId").ValueKind == JsonValueKind.String &&
               document.RootElement.GetProperty("sessionId").GetString() == sessionId &&
               document.RootElement.GetProperty("createdAtUtc").ValueKind == JsonValueKind.String &&
               DateTimeOffset.TryParseExact(
                   document.RootElement.GetProperty("createdAtUtc").GetString(),
                   "O",
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.None,
                   out createdAtUtc) &&
               createdAtUtc.Offset == TimeSpan.Zero;
    }

    /// <summary>
    /// Deletes only if the directory still holds exactly the files seen at inspection. Log files go
    /// first, then the lease through its held handle, then the directory. Any failure returns false
    /// and leaves what remains in place.
    /// </summary>
    private static bool TryDeleteInactiveSession(
        RecordingDirectoryAuthority root, InactiveSession session)
    {
        string[]? files;
        try
        {
            files = ReadSessionFiles(session.Authority);
        }
        catch (RuntimeLogStorageException exception) when (
            exception.Reason is RuntimeLogStorageFailureReason.ScanLimitExceeded or
                RuntimeLogStorageFailureReason.UnsafeEntry)
        {
            return false;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
        // A file added or removed since inspection means the directory is not deleted.
        if (files is null || files.Length != session.Files.Length ||
            !files.ToHashSet(StringComparer.Ordinal).SetEquals(session.Files))
        {
            return false;
        }
        try
        {
            foreach (var file in session.Files)
            {
                if (!string.Equals(file, LeaseName, StringComparison.Ordinal))
                {
                    session.Authority.DeleteRegularFile(file, null);
                }
            }
            session.Authority.DeleteRegularFile(LeaseName, session.LeaseHandle);
            session.Lease.Dispose();
            root.DeleteChildDirectory(session.Name, session.Authority);
            session.Authority.Dispose();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or
                RuntimeLogStorageException { Reason: RuntimeLogStorageFailureReason.UnsafeEntry })
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// A missing path yields false with no attributes, which ValidateRoot treats as an ancestor not
    /// yet created.
    /// </summary>
    private static bool TryGetAttributes(string path, out FileAttributes attributes)
    {
        try
        {
            attributes = File.GetAttributes(path);
            return true;
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or DirectoryNotFoundException)
        {
            attributes = FileAttributes.None;
            return false;
        }
    }

    /// <summary>
    /// A plain failure with no inner exception, zero cleanup failures and complete cleanup.
    /// </summary>
    private static RuntimeLogStorageException Failure(RuntimeLogStorageFailureReason reason) =>
        new(reason, null, 0, false);

    /// <summary>
    /// A reference on the session that keeps its lease and directory handles open until disposed.
    /// </summary>
    internal sealed class ReadLease : IDisposable
    {
        private RuntimeLogFileSession? _owner;

        public ReadLease(RuntimeLogFileSession owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Throws once this lease is disposed, so members cannot reach a session the lease no
        /// longer keeps alive.
        /// </summary>
        private RuntimeLogFileSession Owner =>
            Volatile.Read(ref _owner) ?? throw new ObjectDisposedException(nameof(ReadLease));

        internal RecordingDirectoryAuthority Root => Owner._rootAuthority;
        internal RecordingDirectoryAuthority Authority => Owner._sessionAuthority;
        internal string SessionId => Path.GetFileName(Authority.DirectoryPath);
        internal DateTimeOffset CreatedAtUtc => Owner.CreatedAtUtc;

        public void Dispose()
        {
            // The exchange clears the owner before releasing, so disposing twice, even
            // concurrently, releases the reference only once.
            Interlocked.Exchange(ref _owner, null)?.ReleaseReadLease();
        }
    }

    /// <summary>
    /// When built from the live session it borrows that session's directory handle. That handle
    /// stays usable only while the caller's ReadLease is held.
    /// </summary>
    internal sealed class ArchiveReadSession : IDisposable
    {
        private int _disposed;

        public ArchiveReadSession(
            RecordingDirectoryAuthority authority,
            string[] files,
            FileStream? lease,
            DateTimeOffset createdAtUtc)
        {
            Authority = authority;
            Files = files;
            ExclusiveLease = lease;
            CreatedAtUtc = createdAtUtc;
        }

        internal RecordingDirectoryAuthority Authority { get; }
        internal string[] Files { get; }
        internal FileStream? ExclusiveLease { get; }
        internal DateTimeOffset CreatedAtUtc { get; }

        public void Dispose()
        {
            // Only a session opened with its own exclusive lease owns its handles; a borrowed one
            // is left to the live session.
            if (Interlocked.Exchange(ref _disposed, 1) != 0 || ExclusiveLease is null)
            {
                return;
            }
            try
            {
                ExclusiveLease.Dispose();
            }
            finally
            {
                Authority.Dispose();
            }
        }
    }

    /// <summary>
    /// Holds an inspected session's open lease, lease handle and directory handle until it is
    /// deleted, disposed in Create, or handed to an ArchiveReadSession.
    /// </summary>
    private sealed record InactiveSession(
        string Name,
        string DirectoryPath,
        string[] Files,
        DateTimeOffset CreatedAtUtc,
        FileStream Lease,
        Microsoft.Win32.SafeHandles.SafeFileHandle LeaseHandle,
        RecordingDirectoryAuthority Authority);

    /// <summary>The manifest properties seen so far; each may appear once.</summary>
    [Flags]
    private enum ManifestFields
    {
        /// <summary>
        /// Any property name outside the four known fields maps here, which makes TryReadManifest
        /// reject the manifest.
        /// </summary>
        None = 0,
        Schema = 1,
        Product = 2,
        SessionId = 4,
        CreatedAtUtc = 8
    }
}
