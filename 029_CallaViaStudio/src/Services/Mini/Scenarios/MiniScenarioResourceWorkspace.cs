/*
 * Keeps a private directory under an owner root where scenario resource blobs are captured, stored
 * once per resource id, and read back after verification. A reference count starts at 1 for the
 * owner, and each read lease adds one. The directory is deleted once the owner has released and
 * every lease has been returned. Captures stream into a hidden staging file that is moved, under
 * the lock, to a file named by the resource id, so a resource appears in the map only once its
 * file is complete. Cleanup failures are recorded, passed to optional sinks and returned from
 * DisposeAsync, while exceptions thrown by those sinks are collected for GetNotificationFailure.
 */
namespace CallaVia.Studio.Services.Mini.Scenarios;

using CallaVia.Studio.Domain.Mini.Scenarios;

internal sealed class MiniScenarioResourceWorkspace : IAsyncDisposable
{
    /// <summary>
    /// Guards the resource map, the reference count, the release flag and the cleanup state. The
    /// checks before reading a blob take it only briefly, so file reads happen outside it.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Each key is a resource id compared ordinally, and it is also the file name of that blob
    /// directly under _workspaceRoot.
    /// </summary>
    private readonly Dictionary<string, ScenarioResource> _resources = new(StringComparer.Ordinal);
    private readonly List<Exception> _notificationFailures = [];
    private readonly Action<Exception> _cleanupFailureSink;
    private readonly Action<MiniScenarioResourceWorkspace>? _cleanupPendingSink;
    private readonly IMiniScenarioWorkspaceCleaner _cleaner;
    private readonly string _ownerRoot;
    private readonly string _workspaceRoot;
    /// <summary>
    /// The owner holds 1 of this count. With two leases it is 3; the owner's release drops it to 2,
    /// and two lease releases bring it to 0, which triggers deletion.
    /// </summary>
    private int _referenceCount = 1;
    /// <summary>
    /// Once set, no new lease or capture is accepted, and the owner's decrement cannot happen
    /// twice.
    /// </summary>
    private bool _ownerReleased;
    /// <summary>
    /// Set when a deletion attempt fails and cleared when a later attempt succeeds or finds the
    /// directory already gone.
    /// </summary>
    private bool _cleanupPending;
    /// <summary>
    /// The failure from the latest deletion attempt, which DisposeAsync returns as a faulted task.
    /// </summary>
    private MiniScenarioStoreException? _lastCleanupFailure;

    private MiniScenarioResourceWorkspace(
        string ownerRoot,
        string workspaceRoot,
        Action<Exception>? cleanupFailureSink,
        IMiniScenarioWorkspaceCleaner? cleaner,
        Action<MiniScenarioResourceWorkspace>? cleanupPendingSink)
    {
        _ownerRoot = ownerRoot;
        _workspaceRoot = workspaceRoot;
        // Without a sink, failures are discarded here, but they still reach callers through
        // _lastCleanupFailure and CleanupPending.
        _cleanupFailureSink = cleanupFailureSink ?? ReportCleanupFailure;
        _cleaner = cleaner ?? MiniScenarioDirectoryWorkspaceCleaner.Instance;
        _cleanupPendingSink = cleanupPendingSink;
    }

    internal static MiniScenarioResourceWorkspace Create(
        string ownerRoot,
        Action<Exception>? cleanupFailureSink = null,
        IMiniScenarioWorkspaceCleaner? cleaner = null,
        Action<MiniScenarioResourceWorkspace>? cleanupPendingSink = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerRoot);
        // Trailing separators are trimmed so that the parent check in TryDeleteWorkspace compares
        // equal forms, for example "/data/owner/" becomes "/data/owner".
        var normalizedOwner = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ownerRoot));
        try
        {
            Directory.CreateDirectory(normalizedOwner);
            // The "N" format gives 32 hex digits without hyphens, so several workspaces can share
            // one owner root without clashing.
            var workspaceRoot = Path.Combine(normalizedOwner, $"mini-scenario-{Guid.NewGuid():N}");
            Directory.CreateDirectory(workspaceRoot);
            return new MiniScenarioResourceWorkspace(
                normalizedOwner,
                workspaceRoot,
                cleanupFailureSink,
                cleaner,
                cleanupPendingSink);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are wrapped as WorkspaceFailure; argument errors
            // propagate as thrown.
            throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.WorkspaceFailure,
                "Scenario resource workspace could not be created.",
                exception);
        }
    }

    internal MiniScenarioResourceLease AcquireReadLease()
    {
        lock (_gate)
        {
            // Leases are refused as soon as the owner has released, even while other leases
            // remain, so a count heading to zero cannot be raised again.
            if (_referenceCount <= 0 || _ownerReleased)
            {
                throw new ObjectDisposedException(nameof(MiniScenarioResourceWorkspace));
            }

            // The checked addition throws OverflowException at int.MaxValue instead of wrapping to
            // a negative count that would look released.
            _referenceCount = checked(_referenceCount + 1);
            return new MiniScenarioResourceLease(this);
        }
    }

    internal bool CleanupPending
    {
        get
        {
            lock (_gate)
            {
                return _cleanupPending;
            }
        }
    }

    internal Exception? GetNotificationFailure()
    {
        lock (_gate)
        {
            // Returns null, the single failure, or an AggregateException over all collected
            // failures.
            return _notificationFailures.Count switch
            {
                0 => null,
                1 => _notificationFailures[0],
                _ => new AggregateException(_notificationFailures),
            };
        }
    }

    internal async Task<ScenarioResource> CaptureFileAsync(
        string sourcePath,
        string mediaType,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaType);
        cancellationToken.ThrowIfCancellationRequested();
        // GetFileName keeps only the last path segment, so a path ending in a separator yields an
        // empty name and is rejected.
        var fileName = Path.GetFileName(sourcePath);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("Source path must have a file name.", nameof(sourcePath));
        }

        FileStream source;
        try
        {
            // FileShare.Read lets other readers open the source but keeps writers out while it is
            // being copied.
            source = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
        }
        catch (FileNotFoundException exception)
        {
            // A missing file or a missing directory both map to SourceNotFound; other open errors,
            // such as access denied, propagate unwrapped.
            throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.SourceNotFound,
                "Scenario resource source was not found.",
                exception);
        }
        catch (DirectoryNotFoundException exception)
        {
            throw new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.SourceNotFound,
                "Scenario resource source was not found.",
                exception);
        }

        // The source stream is disposed after the capture, whether it succeeds or throws.
        await using (source.ConfigureAwait(false))
        {
            return await CaptureAsync(source, fileName, mediaType, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    internal async Task<ScenarioResource> CaptureAsync(
        Stream source,
        string fileName,
        string mediaType,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!source.CanRead)
        {
            throw new ArgumentException("Resource source must be readable.", nameof(source));
        }

        // The leading dot, the random GUID and the .capture suffix keep concurrent staging files
        // apart from each other and from the id-named published blobs.
        var stagingPath = Path.Combine(_workspaceRoot, $".{Guid.NewGuid():N}.capture");
        try
        {
            var captured = await MiniScenarioResourceBlobIo.CaptureToStagingAsync(
                source,
                stagingPath,
                fileName,
                mediaType,
                cancellationToken).ConfigureAwait(false);
            // After a successful move the staging file no longer exists. On the duplicate path the
            // publish step deletes it itself.
            return PublishCapturedResource(stagingPath, captured);
        }
        catch
        {
            // Runs on any failure, including cancellation, a metadata conflict or a disposed
            // workspace, so the staging file is not left in the workspace. The original exception
            // is then rethrown.
            MiniScenarioResourceBlobIo.TryDeleteOwnedFile(stagingPath);
            throw;
        }
    }

    internal void ValidateExactResources(IReadOnlyList<ScenarioResource> resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        lock (_gate)
        {
            // The captured set must match the list exactly: the same count, and each listed
            // resource present with equal metadata.
            if (_resources.Count != resources.Count)
            {
                throw MiniScenarioResourceBlobIo.CreateResourceChangedException();
            }

            foreach (var resource in resources)
            {
                if (!_resources.TryGetValue(resource.Id.Value, out var captured) || captured != resource)
                {
                    throw MiniScenarioResourceBlobIo.CreateResourceChangedException();
                }
            }
        }
    }

    internal async Task CopyVerifiedResourceToAsync(
        ScenarioResource resource,
        Stream destination,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(resource);
        ArgumentNullException.ThrowIfNull(destination);
        // Only the membership check is held under the lock. The copy runs outside it, so a slow
        // destination does not block captures or other reads.
        lock (_gate)
        {
            if (!_resources.TryGetValue(resource.Id.Value, out var captured) || captured != resource)
            {
                throw MiniScenarioResourceBlobIo.CreateResourceChangedException();
            }
        }

        var resourcePath = Path.Combine(_workspaceRoot, resource.Id.Value);
        // The blob helper checks the file content against the resource's metadata while copying
        // it.
        await MiniScenarioResourceBlobIo.CopyVerifiedToAsync(
            resourcePath,
            resource,
            destination,
            cancellationToken).ConfigureAwait(false);
    }

    internal async Task<byte[]> ReadResourceBytesAsync(
        ScenarioResource resource,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(resource);
        lock (_gate)
        {
            // Same check as in CopyVerifiedResourceToAsync, but the whole verified blob is
            // returned in memory.
            if (!_resources.TryGetValue(resource.Id.Value, out var capturedResource)
                || capturedResource != resource)
            {
                throw MiniScenarioResourceBlobIo.CreateResourceChangedException();
            }
        }

        var resourcePath = Path.Combine(_workspaceRoot, resource.Id.Value);
        return await MiniScenarioResourceBlobIo.ReadVerifiedAsync(
            resourcePath,
            resource,
            cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        // If this drops the count to zero, deletion runs synchronously before the failure state is
        // read. A second call does not decrement again.
        ReleaseOwner();
        MiniScenarioStoreException? cleanupFailure;
        lock (_gate)
        {
            cleanupFailure = _lastCleanupFailure;
        }

        // A cleanup failure is returned as a faulted ValueTask rather than thrown from this
        // method.
        return cleanupFailure is null ? ValueTask.CompletedTask : ValueTask.FromException(cleanupFailure);
    }

    internal void ReleaseOwner()
    {
        bool cleanup;
        lock (_gate)
        {
            // The owner's share is removed only once. The cleanup test below runs on every call,
            // so after a failed deletion with no leases left, calling ReleaseOwner again retries
            // it.
            if (!_ownerReleased)
            {
                _ownerReleased = true;
                _referenceCount--;
            }

            cleanup = _referenceCount == 0;
        }

        if (cleanup)
        {
            TryDeleteWorkspace();
        }
    }

    internal void ReleaseLease()
    {
        bool cleanup;
        lock (_gate)
        {
            // Extra releases at zero return without effect, so the count never goes negative.
            if (_referenceCount <= 0)
            {
                return;
            }

            _referenceCount--;
            // Leases returned while the owner still holds the workspace only decrement the count.
            cleanup = _ownerReleased && _referenceCount == 0;
        }

        if (cleanup)
        {
            // Deletion runs outside the lock, so slow file removal does not block other callers.
            TryDeleteWorkspace();
        }
    }

    private ScenarioResource PublishCapturedResource(string stagingPath, ScenarioResource resource)
    {
        // Holding the lock across the lookup, the move and the add makes publishing atomic with
        // respect to other captures of the same id.
        lock (_gate)
        {
            if (_ownerReleased)
            {
                throw new ObjectDisposedException(nameof(MiniScenarioResourceWorkspace));
            }

            // An id that is already present with equal metadata returns the existing record.
            // Different metadata throws a conflict, and CaptureAsync then removes the staging
            // file.
            if (_resources.TryGetValue(resource.Id.Value, out var existing))
            {
                if (existing != resource)
                {
                    throw new MiniScenarioStoreException(
                        MiniScenarioStoreErrorCode.ResourceMetadataConflict,
                        "Equal resource bytes have conflicting metadata.");
                }

                MiniScenarioResourceBlobIo.TryDeleteOwnedFile(stagingPath);
                return existing;
            }

            var target = Path.Combine(_workspaceRoot, resource.Id.Value);
            // With overwrite disabled, a file already at the target makes Move throw IOException,
            // which CaptureAsync answers by deleting the staging file.
            File.Move(stagingPath, target, overwrite: false);
            // The entry is added only after the move, so every mapped id has its file in place.
            _resources.Add(resource.Id.Value, resource);
            return resource;
        }
    }

    private void TryDeleteWorkspace()
    {
        try
        {
            var workspaceParent = Path.GetDirectoryName(Path.GetFullPath(_workspaceRoot));
            // Deletion goes ahead only if the workspace's parent still equals the normalized owner
            // root, compared case-insensitively on Windows and ordinally elsewhere.
            if (!StringComparerForCurrentPlatform().Equals(workspaceParent, _ownerRoot))
            {
                // Raised as an IOException so that it takes the same recorded-failure path as a
                // failed deletion.
                throw new IOException("Scenario workspace parent identity changed before cleanup.");
            }

            _cleaner.Delete(_workspaceRoot);
            lock (_gate)
            {
                _cleanupPending = false;
                _lastCleanupFailure = null;
            }
        }
        catch (DirectoryNotFoundException)
        {
            // A directory that is already gone counts as a successful cleanup.
            lock (_gate)
            {
                _cleanupPending = false;
                _lastCleanupFailure = null;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            var failure = new MiniScenarioStoreException(
                MiniScenarioStoreErrorCode.WorkspaceFailure,
                "Scenario resource workspace could not be removed.",
                exception);
            // The pending flag and the failure are stored before the sinks run, so a sink reading
            // CleanupPending sees true.
            lock (_gate)
            {
                _cleanupPending = true;
                _lastCleanupFailure = failure;
            }

            try
            {
                // A sink exception does not escape. It is stored together with the cleanup failure
                // it was reporting.
                _cleanupFailureSink(failure);
            }
            catch (Exception notificationException)
            {
                lock (_gate)
                {
                    _notificationFailures.Add(new AggregateException(failure, notificationException));
                }
            }

            try
            {
                // This sink receives the workspace itself. Its exception is stored alone, because
                // the failure is already held in _lastCleanupFailure.
                _cleanupPendingSink?.Invoke(this);
            }
            catch (Exception notificationException)
            {
                lock (_gate)
                {
                    _notificationFailures.Add(notificationException);
                }
            }
        }
    }

    /// <summary>
    /// Default sink; it discards the failure.
    /// </summary>
    private static void ReportCleanupFailure(Exception _)
    {
    }

    private static StringComparer StringComparerForCurrentPlatform()
    {
        return OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
    }
}
