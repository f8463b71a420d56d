/*
 * Contract for registering, looking up, reference-counting and removing resources. It exposes
 * repository, storage and registration/release events.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Resources.Abstractions;

namespace CallaVia.Studio.Domain.Resources;

public interface IResourceManager
{
    Task<ResourceHandle?> RegisterResourceAsync(string sourcePath, ResourceMetadata? metadata = null);

    /// <summary>
    /// The default version checks the token once, then calls the two-argument overload without
    /// passing the token on.
    /// </summary>
    Task<ResourceHandle?> RegisterResourceAsync(
        string sourcePath,
        ResourceMetadata? metadata,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return RegisterResourceAsync(sourcePath, metadata);
    }

    /// <summary>
    /// The default version always throws; only implementations that override it accept a stream
    /// source.
    /// </summary>
    Task<ResourceHandle?> RegisterResourceAsync(
        Stream content,
        string sourceName,
        ResourceMetadata? metadata,
        CancellationToken cancellationToken)
    {
        throw new NotSupportedException(
            "This resource manager does not support registration from a retained source stream.");
    }

    Task<ResourceHandle?> GetResourceAsync(string resourceId);

    Task ReleaseResourceAsync(string resourceId);

    Task<bool> RemoveUnusedResourceAsync(string resourceId);

    Task AddReferenceAsync(string resourceId);

    Task<bool> ExistsAsync(string resourceId);

    IResourceRepository Repository { get; }

    IResourceStorage Storage { get; }

    event EventHandler<ResourceEventArgs>? ResourceRegistered;

    event EventHandler<ResourceEventArgs>? ResourceReleased;
}
