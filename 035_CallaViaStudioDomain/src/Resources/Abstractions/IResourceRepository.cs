/*
 * Separates resource bookkeeping from content. The repository holds ResourceMetadata and reference
 * counts keyed by resource id, and the storage holds the bytes under the same id. GetByHashAsync
 * returns a sequence, so one hash can yield several metadata entries.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Domain.Resources.Abstractions;

public interface IResourceRepository
{
        Task<ResourceMetadata?> GetMetadataAsync(string resourceId);
        Task SaveMetadataAsync(ResourceMetadata metadata);
        Task UpdateMetadataAsync(ResourceMetadata metadata);
        Task DeleteMetadataAsync(string resourceId);
        Task<IEnumerable<ResourceMetadata>> GetByHashAsync(string contentHash);
        Task<int> GetReferenceCountAsync(string resourceId);
        Task<int> IncrementReferenceCountAsync(string resourceId);
        Task<int> DecrementReferenceCountAsync(string resourceId);
        Task<IEnumerable<ResourceMetadata>> GetAllAsync();
        Task<IEnumerable<ResourceMetadata>> GetUnreferencedAsync();
}

public interface IResourceStorage
{
        /// <summary>
        /// The two store methods are the only members in either interface that take the metadata
        /// together with a cancellation token, and each returns a string.
        /// </summary>
        Task<string> StoreAsync(Stream content, ResourceMetadata metadata, CancellationToken cancellationToken);
        Task<string> StoreFromFileAsync(string sourcePath, ResourceMetadata metadata, CancellationToken cancellationToken);
        /// <summary>
        /// Both RetrieveAsync and GetFilePathAsync may yield null, so callers must handle a missing
        /// result.
        /// </summary>
        Task<Stream?> RetrieveAsync(string resourceId);
        Task<string?> GetFilePathAsync(string resourceId);
        Task<bool> ExistsAsync(string resourceId);
        Task DeleteAsync(string resourceId);
        /// <summary>
        /// Because resourceIds is a params array, a call with no ids is valid.
        /// </summary>
        Task CopyResourcesAsync(string targetDirectory, params string[] resourceIds);
}
