/*
 * Keeps resource metadata in memory, keyed by resource id with case ignored, alongside a secondary
 * index from content hash to the set of ids that share that hash. Save, update and delete write
 * the main dictionary, then adjust the hash index under one lock, because the HashSet values in
 * that index are not thread-safe on their own. GetByHashAsync reads the index under the same lock
 * and resolves the ids back through the main dictionary. Reference counts live on the stored
 * metadata objects and are changed in place under the lock. Statistics and export work from a
 * snapshot list of the current values.
 */
using CallaVia.Studio.Domain.Resources.Abstractions;

namespace CallaVia.Studio.Domain.Resources.Repository;

/// <summary>
/// In-memory resource repository implementation.
/// </summary>
public class InMemoryResourceRepository : IResourceRepository
{
    /// <summary>
    /// Primary store from resource id to metadata; ids are compared ignoring case.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string,
        ResourceMetadata> _metadata;

    /// <summary>
    /// Maps a content hash to the ids of resources with that hash; hashes compare ignoring case,
    /// and update and delete drop a hash key once its set becomes empty.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, HashSet<string>>
        _hashIndex;

    /// <summary>
    /// Guards every read and write of the HashSet values in _hashIndex, and the in-place reference
    /// count changes.
    /// </summary>
    private readonly Lock _lockObject = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="InMemoryResourceRepository"/> class.
    /// </summary>
    public InMemoryResourceRepository()
    {
        _metadata = new System.Collections.Concurrent.ConcurrentDictionary<string, ResourceMetadata>(
            StringComparer.OrdinalIgnoreCase);
        _hashIndex = new System.Collections.Concurrent.ConcurrentDictionary<string, HashSet<string>>(
            StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public Task<ResourceMetadata?> GetMetadataAsync(string resourceId)
    {
        // A null or empty id yields null instead of throwing, the same as a missing resource.
        if (string.IsNullOrEmpty(resourceId))
            return Task.FromResult<ResourceMetadata?>(null);

        _metadata.TryGetValue(resourceId, out ResourceMetadata? metadata);
        return Task.FromResult(metadata);
    }

    /// <inheritdoc />
    public Task SaveMetadataAsync(ResourceMetadata metadata)
    {
        if (metadata == null)
            throw new ArgumentNullException(nameof(metadata));

        _metadata[metadata.Id] = metadata;

        if (!string.IsNullOrEmpty(metadata.ContentHash))
        {
            using (_lockObject.EnterScope())
            {
                // The set is created on first use of a hash; doing this check-then-insert under
                // the lock makes two saves with the same new hash share one set.
                if (!_hashIndex.TryGetValue(metadata.ContentHash, out HashSet<string>? resourceIds))
                {
                    resourceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _hashIndex[metadata.ContentHash] = resourceIds;
                }

                resourceIds.Add(metadata.Id);
            }
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task UpdateMetadataAsync(ResourceMetadata metadata)
    {
        if (metadata == null)
            throw new ArgumentNullException(nameof(metadata));

        // Update applies only to an existing id; new resources go through SaveMetadataAsync.
        if (!_metadata.ContainsKey(metadata.Id))
            throw new InvalidOperationException("Resource " + metadata.Id + " not found");

        // The index is touched only when the hash changes, compared ordinally, so 'AB' to 'ab'
        // counts as a change even though index keys ignore case.
        if (_metadata.TryGetValue(metadata.Id, out ResourceMetadata? old) &&
            !string.Equals(old.ContentHash, metadata.ContentHash, StringComparison.Ordinal))
        {
            using (_lockObject.EnterScope())
            {
                if (!string.IsNullOrEmpty(old.ContentHash) &&
                    _hashIndex.TryGetValue(old.ContentHash, out HashSet<string>? oldHashIds))
                {
                    // Dropping an emptied set keeps hashes that are no longer used out of
                    // UniqueHashes in GetStatistics.
                    oldHashIds.Remove(metadata.Id);
                    if (oldHashIds.Count == 0)
                        _hashIndex.TryRemove(old.ContentHash, out _);
                }

                if (!string.IsNullOrEmpty(metadata.ContentHash))
                {
                    if (!_hashIndex.TryGetValue(metadata.ContentHash,
                            out HashSet<string>? newHashIds))
                    {
                        newHashIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        _hashIndex[metadata.ContentHash] = newHashIds;
                    }

                    newHashIds.Add(metadata.Id);
                }
            }
        }

        // The new metadata replaces the old entry only after the index has moved.
        _metadata[metadata.Id] = metadata;

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DeleteMetadataAsync(string resourceId)
    {
        if (string.IsNullOrEmpty(resourceId))
            return Task.CompletedTask;

        // TryRemove hands back the removed metadata so that its hash can be unindexed.
        if (_metadata.TryRemove(resourceId, out ResourceMetadata? metadata))
        {
            if (!string.IsNullOrEmpty(metadata.ContentHash))
            {
                using (_lockObject.EnterScope())
                {
                    if (_hashIndex.TryGetValue(metadata.ContentHash,
                            out HashSet<string>? resourceIds))
                    {
                        resourceIds.Remove(resourceId);

                        if (resourceIds.Count == 0)
                            _hashIndex.TryRemove(metadata.ContentHash, out _);
                    }
                }
            }
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<IEnumerable<ResourceMetadata>> GetByHashAsync(string contentHash)
    {
        if (string.IsNullOrEmpty(contentHash))
            return Task.FromResult<IEnumerable<ResourceMetadata>>(Enumerable.Empty<ResourceMetadata>());

        // Enumerating the set under the lock keeps a concurrent save or delete from changing it
        // mid-loop.
        using ( _lockObject.EnterScope())
        {
            if (_hashIndex.TryGetValue(contentHash, out HashSet<string>? resourceIds))
            {
                List<ResourceMetadata> results = new();
                foreach (string id in resourceIds)
                {
                    // Ids whose metadata is already gone are skipped, so the result can hold fewer
                    // entries than the set.
                    if (_metadata.TryGetValue(id, out ResourceMetadata? metadata))
                        results.Add(metadata);
                }

                return Task.FromResult<IEnumerable<ResourceMetadata>>(results);
            }
        }

        return Task.FromResult<IEnumerable<ResourceMetadata>>(Enumerable.Empty<ResourceMetadata>());
    }

    /// <inheritdoc />
    public Task<int> GetReferenceCountAsync(string resourceId)
    {
        if (string.IsNullOrEmpty(resourceId))
            return Task.FromResult(0);

        // An unknown id reports zero, the same as a resource with no references.
        if (_metadata.TryGetValue(resourceId, out ResourceMetadata? metadata))
            return Task.FromResult(metadata.ReferenceCount);

        return Task.FromResult(0);
    }

    /// <inheritdoc />
    public Task<int> IncrementReferenceCountAsync(string resourceId)
    {
        if (string.IsNullOrEmpty(resourceId))
            return Task.FromResult(0);

        if (_metadata.TryGetValue(resourceId, out ResourceMetadata? metadata))
        {
            using (_lockObject.EnterScope())
            {
                // The increment changes the stored object under the lock, and the indexer write
                // then stores it back under the same key.
                metadata.ReferenceCount++;
                _metadata[resourceId] = metadata;
                return Task.FromResult(metadata.ReferenceCount);
            }
        }

        return Task.FromResult(0);
    }

    /// <inheritdoc />
    public Task<int> DecrementReferenceCountAsync(string resourceId)
    {
        if (string.IsNullOrEmpty(resourceId))
            return Task.FromResult(0);

        if (_metadata.TryGetValue(resourceId, out ResourceMetadata? metadata))
        {
            using (_lockObject.EnterScope())
            {
                // Math.Max clamps at zero, so decrementing a count of 0 returns 0 rather than -1.
                metadata.ReferenceCount = Math.Max(0, metadata.ReferenceCount - 1);
                _metadata[resourceId] = metadata;
                return Task.FromResult(metadata.ReferenceCount);
            }
        }

        return Task.FromResult(0);
    }

    /// <inheritdoc />
    public Task<IEnumerable<ResourceMetadata>> GetAllAsync()
    {
        // ToList takes a snapshot, so callers can enumerate it while the dictionary changes.
        return Task.FromResult<IEnumerable<ResourceMetadata>>(_metadata.Values.ToList());
    }

    /// <inheritdoc />
    public Task<IEnumerable<ResourceMetadata>> GetUnreferencedAsync()
    {
        // Any count of zero or below counts as unreferenced.
        return Task.FromResult<IEnumerable<ResourceMetadata>>(_metadata.Values.Where(m => m.ReferenceCount <= 0)
            .ToList());
    }

    /// <summary>
    /// Gets repository statistics.
    /// </summary>
    public RepositoryStatistics GetStatistics()
    {
        // One snapshot feeds all the totals so they agree with each other; UniqueHashes is read
        // from the live index instead.
        List<ResourceMetadata> allResources = _metadata.Values.ToList();

        return new RepositoryStatistics
        {
            TotalResources = allResources.Count,
            TotalSize = allResources.Sum(m => m.Size),
            UniqueHashes = _hashIndex.Count,
            UnreferencedCount = allResources.Count(m => m.ReferenceCount <= 0),
            ResourcesByType = allResources.GroupBy(m => m.Type).ToDictionary(g => g.Key, g => g.Count())
        };
    }

    /// <inheritdoc />
    public Task<List<ResourceMetadata>> ExportAllAsync() =>
        Task.FromResult(_metadata.Values.ToList());

    /// <inheritdoc />
    public async Task ImportAllAsync(IEnumerable<ResourceMetadata> metadataList)
    {
        foreach (ResourceMetadata metadata in metadataList)
        {
            // Each item goes through SaveMetadataAsync, so for a duplicate id the last item wins
            // and hashes are indexed as they arrive.
            await SaveMetadataAsync(metadata);
        }
    }
}

/// <summary>
/// Repository statistics.
/// </summary>
public class RepositoryStatistics
{
    /// <summary>
    /// Total resource count.
    /// </summary>
    public int TotalResources { get; init; }

    /// <summary>
    /// Total resource size in bytes.
    /// </summary>
    public long TotalSize { get; init; }

    /// <summary>
    /// Unique content hash count.
    /// </summary>
    public int UniqueHashes { get; init; }

    /// <summary>
    /// Unreferenced resource count.
    /// </summary>
    public int UnreferencedCount { get; init; }

    /// <summary>
    /// Resource count by type.
    /// </summary>
    public Dictionary<ResourceType, int> ResourcesByType { get; init; } = new();

    /// <summary>
    /// Gets formatted readable total size.
    /// </summary>
    public string GetFormattedSize()
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double size = TotalSize;
        int order = 0;
        // Divides by 1024 until the value is below 1024 or the unit is TB; for example, 1536 gives
        // '1.5 KB' and 2^50 bytes stays at '1024 TB'. The format keeps up to two decimals.
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }

        return $"{size:0.##} {sizes[order]}";
    }
}
