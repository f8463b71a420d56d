/*
 * Registers content-addressed resources. Each import is copied through a pooled buffer into a
 * staging stream while a SHA-256 hash and byte count are computed. Registration then takes a gate
 * keyed by that hash. It either reuses an existing stored artifact by raising its reference count,
 * or stores the staged copy and saves metadata, rolling both back if that step fails. Lookup,
 * adding and releasing references, and removal take the same kind of gate keyed by resource id.
 * Removal deletes only entries whose reference count is not above zero. Events are raised after
 * the state change, and handler exceptions never reach the caller.
 */
using System.Buffers;
using System.Security.Cryptography;
using CallaVia.Studio.Domain.Resources.Abstractions;

namespace CallaVia.Studio.Domain.Resources;

/// <summary>
/// 资源管理器实现
/// </summary>
public class ResourceManager : IResourceManager
{
    private readonly IResourceStorage _storage;
    private readonly IResourceRepository _repository;
    /// <summary>
    /// Factory for the scratch stream each import is copied into. The public constructor supplies a
    /// temp-file stream, and the internal constructor lets another factory be injected.
    /// StageImmutableContentAsync rewinds the stream and StagedResourceContent disposes it.
    /// </summary>
    private readonly Func<Stream> _createStagingStream;
    /// <summary>
    /// One gate per key, compared case-insensitively, so keys differing only in letter case, such
    /// as "AB12" and "ab12", share a gate. Registration keys it by content hash and the other
    /// operations by resource id. Registration with supplied metadata forces the id to equal that
    /// hash.
    /// </summary>
    private readonly AsyncKeyedLock<string> _resourceGates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 获取资源仓储
    /// </summary>
    public IResourceRepository Repository => _repository;

    /// <summary>
    /// 获取资源存储
    /// </summary>
    public IResourceStorage Storage => _storage;

    /// <summary>
    /// Number of keys whose gate is currently in use, exposed internally so it can be observed
    /// whether leases were released after operations finish.
    /// </summary>
    internal int ActiveResourceGateCount => _resourceGates.ActiveKeyCount;

    /// <summary>
    /// 资源注册事件
    /// </summary>
    public event EventHandler<ResourceEventArgs>? ResourceRegistered;

    /// <summary>
    /// 资源释放事件
    /// </summary>
    public event EventHandler<ResourceEventArgs>? ResourceReleased;

    public ResourceManager(
        IResourceStorage storage,
        IResourceRepository repository)
        : this(storage, repository, CreateStagingStream)
    {
    }

    internal ResourceManager(
        IResourceStorage storage,
        IResourceRepository repository,
        Func<Stream> createStagingStream)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _createStagingStream = createStagingStream ?? throw new ArgumentNullException(nameof(createStagingStream));
    }

    /// <summary>
    /// 注册资源（从文件路径）
    /// </summary>
    public Task<ResourceHandle> RegisterResourceAsync(
        string sourcePath,
        ResourceMetadata? metadata = null)
        => RegisterResourceAsync(sourcePath, metadata, CancellationToken.None);

    /// <summary>
    /// 注册资源（从文件路径）
    /// </summary>
    public async Task<ResourceHandle> RegisterResourceAsync(
        string sourcePath,
        ResourceMetadata? metadata,
        CancellationToken cancellationToken)
    {
        // An empty path is rejected before any file is opened.
        if (string.IsNullOrEmpty(sourcePath))
            throw new ArgumentException("Source path cannot be null or empty", nameof(sourcePath));

        cancellationToken.ThrowIfCancellationRequested();

        FileStream sourceStream;
        try
        {
            // Opened for asynchronous sequential reads with FileShare.Read, so other readers may
            // open the file during the import but writers cannot.
            sourceStream = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file and a missing directory are both reported as FileNotFoundException
            // carrying the path. Other open failures, such as access denial, propagate unchanged.
            throw new FileNotFoundException("Source file not found", sourcePath, ex);
        }

        StagedResourceContent stagedContent;
        try
        {
            // If staging fails, the source stream is disposed here. A failure during that disposal
            // is combined with the staging failure in an AggregateException.
            stagedContent = await StageImmutableContentAsync(sourceStream, cancellationToken);
        }
        catch (Exception importFailure)
        {
            await DisposeAfterFailureAsync(sourceStream, importFailure);
            throw;
        }

        try
        {
            // The source file is closed before registration waits on the hash gate, so the handle
            // is not held while other registrations run. If closing fails, the staged copy is
            // discarded so its temp file is not left behind.
            await sourceStream.DisposeAsync();
        }
        catch (Exception cleanupFailure)
        {
            await DisposeAfterFailureAsync(stagedContent, cleanupFailure);
            throw;
        }

        // From here the staged copy belongs to RegisterStagedContentAsync, which disposes it on
        // any failure.
        return await RegisterStagedContentAsync(
            stagedContent,
            sourcePath,
            metadata,
            cancellationToken);
    }

    /// <summary>
    /// 注册资源（从流）
    /// </summary>
    public async Task<ResourceHandle> RegisterResourceAsync(
        Stream content,
        string sourceName,
        ResourceMetadata? metadata,
        CancellationToken cancellationToken)
    {
        // Stages whatever remains from the stream's current position. The caller's stream is not
        // disposed and, when seekable, its position is restored after staging.
        ArgumentNullException.ThrowIfNull(content);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceName);
        if (!content.CanRead)
        {
            throw new ArgumentException(
                "Resource content stream must be readable.",
                nameof(content));
        }

        cancellationToken.ThrowIfCancellationRequested();

        var stagedContent = await StageImmutableContentAsync(content, cancellationToken);

        return await RegisterStagedContentAsync(
            stagedContent,
            sourceName,
            metadata,
            cancellationToken);
    }

    /// <summary>
    /// 释放已验证的内容副本；调用方传入的内容流保持可验证且所有权不变。
    /// </summary>
    private async Task<ResourceHandle> RegisterStagedContentAsync(
        StagedResourceContent stagedContent,
        string sourceName,
        ResourceMetadata? metadata,
        CancellationToken cancellationToken)
    {
        // Wraps the core so the staged copy is disposed on every failure path. Disposing twice is
        // harmless because StagedResourceContent ignores repeat calls.
        try
        {
            return await RegisterStagedContentCoreAsync(
                stagedContent,
                sourceName,
                metadata,
                cancellationToken);
        }
        catch (Exception failure)
        {
            await DisposeAfterFailureAsync(stagedContent, failure);
            throw;
        }
    }

    private async Task<ResourceHandle> RegisterStagedContentCoreAsync(
        StagedResourceContent stagedContent,
        string sourceName,
        ResourceMetadata? metadata,
        CancellationToken cancellationToken)
    {
        // Size and hash come from the bytes actually staged, not from caller metadata.
        var size = stagedContent.Size;
        var contentHash = stagedContent.ContentHash;
        // Serializes registrations of identical content: a second import of the same bytes waits
        // here, and can then find the first one's metadata in the loop below instead of storing a
        // duplicate.
        var resourceLease = await _resourceGates.AcquireAsync(
            contentHash,
            cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Several metadata rows may share a hash. The first whose artifact still exists in
            // storage with a non-empty path is reused; rows without a stored file are skipped.
            var matchingMetadata = await _repository.GetByHashAsync(contentHash);
            foreach (var candidate in matchingMetadata)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!await _storage.ExistsAsync(candidate.Id))
                {
                    continue;
                }

                var existingPath = await _storage.GetFilePathAsync(candidate.Id);
                if (string.IsNullOrEmpty(existingPath))
                {
                    continue;
                }

                // On reuse the staged copy is not needed and is disposed before the count is
                // raised. Cancellation is checked once more so a cancelled call adds no reference.
                await stagedContent.DisposeAsync();
                cancellationToken.ThrowIfCancellationRequested();
                await _repository.IncrementReferenceCountAsync(candidate.Id);
                var existingHandle = new ResourceHandle(
                    candidate.Id,
                    existingPath,
                    candidate,
                    this);
                var existingEventArgs = candidate;
                // The returned handle and the event carry the candidate metadata as read before
                // the increment.
                NotifyResourceEvent(
                    ResourceRegistered,
                    new ResourceEventArgs(
                        existingHandle.Id,
                        ResourceEventType.Registered,
                        existingEventArgs),
                    nameof(ResourceRegistered));
                return existingHandle;
            }

            // Server registration owns lifecycle metadata and must prevent a client-selected
            // identifier or content hash from colliding with a different stored artifact.
            if (metadata is not null &&
                ((!string.IsNullOrEmpty(metadata.Id) &&
                  !string.Equals(metadata.Id, contentHash, StringComparison.OrdinalIgnoreCase)) ||
                 (!string.IsNullOrEmpty(metadata.ContentHash) &&
                  !string.Equals(
                      metadata.ContentHash,
                      contentHash,
                      StringComparison.OrdinalIgnoreCase))))
            {
                // Caller metadata may leave Id and ContentHash empty, but any non-empty value must
                // equal the computed hash, ignoring case. The hash in upper case passes, while a
                // different hash fails before anything is stored.
                throw new InvalidDataException(
                    "Provided resource metadata does not match source content hash.");
            }

            // 创建或更新元数据
            metadata = metadata is null
                ? ResourceMetadata.CreateNew(
                    ResourceTypeExtensions.DetermineFromPath(sourceName),
                    Path.GetFileName(sourceName),
                    size,
                    contentHash)
                : metadata with
                {
                    Id = contentHash,
                    ContentHash = contentHash,
                    Size = size,
                    ReferenceCount = 1,
                    Extension = Path.GetExtension(sourceName).ToLowerInvariant()
                };

            // 存储资源文件
            cancellationToken.ThrowIfCancellationRequested();
            // Supplied metadata was normalized above: Id and ContentHash forced to the hash, Size
            // to the staged byte count, ReferenceCount to 1, and Extension to the lowercased
            // source extension, e.g. "Clip.MP4" gives ".mp4". The staged stream was rewound during
            // staging, so StoreAsync reads it from its first byte.
            var storagePath = await _storage.StoreAsync(
                stagedContent.Stream,
                metadata,
                cancellationToken);

            // 更新元数据存储路径
            metadata = metadata with { StoragePath = storagePath };

            // Disposing the staged copy and saving metadata are handled as one step. A failure in
            // either rolls back both the metadata row and the stored artifact under metadata.Id.
            Exception? registrationFailure = null;
            try
            {
                // The temp copy is released before the save, since the artifact is already in
                // storage.
                await stagedContent.DisposeAsync();
                await _repository.SaveMetadataAsync(metadata);
            }
            catch (Exception ex)
            {
                registrationFailure = ex;
            }

            if (registrationFailure is not null)
            {
                // If rollback also fails, both errors are thrown together, since storage may then
                // still hold the artifact or the row.
                var rollbackFailure = await TryRollbackRegistrationAsync(metadata.Id);
                if (rollbackFailure is not null)
                {
                    throw new AggregateException(
                        "Resource registration and rollback both failed.",
                        registrationFailure,
                        rollbackFailure);
                }

                // When rollback succeeded, cancellation, InvalidDataException and
                // ArgumentException propagate as they are. Any other failure is wrapped in
                // IOException with the original as inner exception.
                Exception propagatedFailure = registrationFailure;
                if (registrationFailure is not OperationCanceledException)
                {
                    if (registrationFailure is not InvalidDataException &&
                        registrationFailure is not ArgumentException)
                    {
                        propagatedFailure = new IOException(
                            "Failed to register resource artifact or metadata.",
                            registrationFailure);
                    }
                }

                throw propagatedFailure;
            }

            // 创建资源句柄
            var handle = new ResourceHandle(
                metadata.Id,
                storagePath,
                metadata,
                this);

            // 触发事件
            var eventMetadata = metadata;
            // Raised only after the metadata save succeeded, still inside the gate.
            NotifyResourceEvent(
                ResourceRegistered,
                new ResourceEventArgs(
                    handle.Id,
                    ResourceEventType.Registered,
                    eventMetadata),
                nameof(ResourceRegistered));

            return handle;
        }
        finally
        {
            // The gate is released on every exit, including the early return of a reused resource.
            resourceLease.Dispose();
        }
    }

    /// <summary>
    /// 获取已注册的资源
    /// </summary>
    public async Task<ResourceHandle?> GetResourceAsync(string resourceId)
    {
        // A null or empty id yields null rather than an exception.
        if (string.IsNullOrEmpty(resourceId))
            return null;

        // No cancellation token is passed, so the call waits for the gate as long as other
        // operations on the same id hold it.
        using var resourceLease = await _resourceGates.AcquireAsync(
            resourceId,
            CancellationToken.None);
        // 获取元数据
        var metadata = await _repository.GetMetadataAsync(resourceId);
        if (metadata == null)
            return null;

        // 检查资源文件是否存在
        var path = await _storage.GetFilePathAsync(resourceId);
        // A resource counts as available only when metadata exists, storage reports a non-empty
        // path and that path exists on disk. Otherwise null is returned without touching
        // LastAccessed.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return null;

        // 更新最后访问时间
        metadata.LastAccessed = DateTime.UtcNow;
        // Each successful lookup writes metadata back with the current UTC access time.
        await _repository.UpdateMetadataAsync(metadata);

        // 返回句柄
        return new ResourceHandle(
            resourceId,
            path,
            metadata,
            this);
    }

    /// <summary>
    /// 释放资源引用
    /// </summary>
    public async Task ReleaseResourceAsync(string resourceId)
    {
        if (string.IsNullOrEmpty(resourceId))
            return;

        ResourceMetadata? metadata;
        // The metadata is read and the count decremented under the gate. The event is raised after
        // the gate is released, so handlers do not run while holding it, and it carries the
        // metadata read before the decrement.
        using (await _resourceGates.AcquireAsync(
            resourceId,
            CancellationToken.None))
        {
            metadata = await _repository.GetMetadataAsync(resourceId);
            // An unknown id is ignored and raises no event.
            if (metadata == null)
                return;

            // 减少引用计数
            await _repository.DecrementReferenceCountAsync(resourceId);
        }

        // 触发释放事件 (使用元数据)
        NotifyResourceEvent(
            ResourceReleased,
            new ResourceEventArgs(
                resourceId,
                ResourceEventType.Released,
                metadata),
            nameof(ResourceReleased));
    }

    /// <summary>
    /// 添加资源引用
    /// </summary>
    public async Task AddReferenceAsync(string resourceId)
    {
        if (string.IsNullOrEmpty(resourceId))
            return;

        using var resourceLease = await _resourceGates.AcquireAsync(
            resourceId,
            CancellationToken.None);
        // Only the increment runs under the gate; no metadata lookup precedes it.
        await _repository.IncrementReferenceCountAsync(resourceId);
    }

    /// <summary>
    /// 事件处理器异常属于观察者失败；不能在主路径发布后回滚已经生效的领域变更。
    /// </summary>
    private void NotifyResourceEvent(
        EventHandler<ResourceEventArgs>? handlers,
        ResourceEventArgs eventArgs,
        string eventName)
    {
        // No subscribers means nothing to do.
        if (handlers is null)
        {
            return;
        }

        // Each subscriber is called separately, so one handler's exception does not stop later
        // handlers. Handler exceptions are discarded, because the state change they report has
        // already taken effect.
        foreach (EventHandler<ResourceEventArgs> handler
                 in handlers.GetInvocationList().Cast<EventHandler<ResourceEventArgs>>())
        {
            try
            {
                handler(this, eventArgs);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// 检查资源是否存在
    /// </summary>
    public async Task<bool> ExistsAsync(string resourceId)
    {
        // Takes no gate. It needs both a metadata row and a stored artifact to return true.
        if (string.IsNullOrEmpty(resourceId))
            return false;

        // 检查元数据
        var metadata = await _repository.GetMetadataAsync(resourceId);
        if (metadata == null)
            return false;

        // 检查资源文件
        return await _storage.ExistsAsync(resourceId);
    }

    private async Task<StagedResourceContent> StageImmutableContentAsync(
        Stream content,
        CancellationToken cancellationToken)
    {
        // The position is recorded only for seekable streams so it can be restored after all bytes
        // are read. Non-seekable streams are left at their end.
        var originalPosition = content.CanSeek ? content.Position : (long?)null;
        // One 81920-byte pooled buffer per call, returned in the finally block even when staging
        // fails.
        var buffer = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            // Created inside the outer try so the buffer is returned even if the factory throws.
            // The inner try then owns the staging stream.
            var stagedStream = _createStagingStream();
            try
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long size = 0;
                while (true)
                {
                    // Reads until a read returns 0, hashing and writing each chunk before the next
                    // read. For 200,000 bytes the reads may return 81920, 81920 and 36160, giving
                    // size 200000.
                    var read = await content.ReadAsync(
                        buffer.AsMemory(0, buffer.Length),
                        cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }

                    hash.AppendData(buffer, 0, read);
                    await stagedStream.WriteAsync(
                        buffer.AsMemory(0, read),
                        cancellationToken);
                    // A count beyond long.MaxValue throws OverflowException instead of wrapping
                    // negative.
                    size = checked(size + read);
                }

                await stagedStream.FlushAsync(cancellationToken);
                // Rewound so the later StoreAsync call reads the copy from the start.
                stagedStream.Position = 0;
                if (originalPosition.HasValue)
                {
                    content.Position = originalPosition.Value;
                }

                // The 32-byte SHA-256 digest becomes 64 lowercase hex characters, the form used as
                // resource id and gate key.
                return new StagedResourceContent(
                    stagedStream,
                    Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(),
                    size);
            }
            catch (Exception importFailure)
            {
                // On any staging failure, including cancellation, the partial copy is disposed
                // before rethrowing.
                await DisposeAfterFailureAsync(stagedStream, importFailure);
                throw;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Creates a uniquely named file under a fixed subdirectory of the system temp path. CreateNew
    /// refuses to overwrite, FileShare.None keeps other openers out, and DeleteOnClose removes the
    /// file when the stream is disposed.
    /// </summary>
    private static Stream CreateStagingStream()
    {
        var directory = Path.Combine(
            Path.GetTempPath(),
            "CallaViaStudio",
            "resource-registration");
        Directory.CreateDirectory(directory);
        return new FileStream(
            Path.Combine(directory, $"{Guid.NewGuid():N}.tmp"),
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.DeleteOnClose |
                FileOptions.SequentialScan |
                FileOptions.Asynchronous);
    }

    /// <summary>
    /// When disposal succeeds nothing is thrown here, and the caller's rethrow carries the original
    /// failure. When disposal fails too, an AggregateException holding both is thrown instead.
    /// </summary>
    private static async Task DisposeAfterFailureAsync(
        IAsyncDisposable resource,
        Exception failure)
    {
        try
        {
            await resource.DisposeAsync();
        }
        catch (Exception cleanupFailure)
        {
            throw new AggregateException(
                "Resource registration and cleanup both failed.",
                failure,
                cleanupFailure);
        }
    }

    /// <summary>
    /// Holds the staged copy with the hash and size computed while it was written. Disposing it
    /// disposes the stream, which for the default factory deletes the temp file.
    /// </summary>
    private sealed class StagedResourceContent : IAsyncDisposable
    {
        /// <summary>
        /// Makes DisposeAsync idempotent, since registration may dispose the same copy on its
        /// normal path and again in the failure handler.
        /// </summary>
        private bool _disposed;

        internal StagedResourceContent(Stream stream, string contentHash, long size)
        {
            Stream = stream;
            ContentHash = contentHash;
            Size = size;
        }

        internal Stream Stream { get; }

        internal string ContentHash { get; }

        internal long Size { get; }

        public ValueTask DisposeAsync()
        {
            if (_disposed)
            {
                return ValueTask.CompletedTask;
            }

            _disposed = true;
            return Stream.DisposeAsync();
        }
    }

    /// <summary>
    /// 删除未使用的资源
    /// </summary>
    public async Task<bool> RemoveUnusedResourceAsync(string resourceId)
    {
        // Returns false for an empty id, an unknown id, or any resource whose count is above zero.
        // The artifact is deleted before the metadata, so if that delete throws, the metadata
        // stays and the exception reaches the caller.
        if (string.IsNullOrEmpty(resourceId))
            return false;

        using var resourceLease = await _resourceGates.AcquireAsync(
            resourceId,
            CancellationToken.None);
        // 获取元数据
        var metadata = await _repository.GetMetadataAsync(resourceId);
        if (metadata == null)
            return false;

        // 检查引用计数
        if (metadata.ReferenceCount > 0)
            return false;

        // 删除资源文件
        await _storage.DeleteAsync(resourceId);

        // 删除元数据
        await _repository.DeleteMetadataAsync(resourceId);

        return true;
    }

    /// <summary>
    /// 清理所有未使用的资源
    /// </summary>
    public async Task<int> CleanupUnusedResourcesAsync()
    {
        // Each candidate is rechecked under its gate by RemoveUnusedResourceAsync, so one
        // referenced again in the meantime is skipped.
        var unreferencedResources = await _repository.GetUnreferencedAsync();
        int deletedCount = 0;

        foreach (var resource in unreferencedResources)
        {
            try
            {
                // A failure on one resource is swallowed and not counted, so the loop continues
                // and the result counts only actual removals.
                if (await RemoveUnusedResourceAsync(resource.Id))
                {
                    deletedCount++;
                }
            }
            catch (Exception)
            {
                // 忽略单个资源清理失败
            }
        }

        return deletedCount;
    }

    /// <summary>
    /// Attempts both deletes even if the first fails. Returns null when both succeed, the single
    /// exception when one fails, or an AggregateException when both fail.
    /// </summary>
    private async Task<Exception?> TryRollbackRegistrationAsync(string resourceId)
    {
        List<Exception>? failures = null;
        try
        {
            await _repository.DeleteMetadataAsync(resourceId);
        }
        catch (Exception ex)
        {
            (failures ??= []).Add(ex);
        }

        try
        {
            await _storage.DeleteAsync(resourceId);
        }
        catch (Exception ex)
        {
            (failures ??= []).Add(ex);
        }

        return failures is null
            ? null
            : failures.Count == 1
                ? failures[0]
                : new AggregateException(
                    "Resource registration rollback failed.",
                    failures);
    }
}
