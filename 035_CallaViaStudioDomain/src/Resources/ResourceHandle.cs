/*
 * Wraps a loaded resource's id, path and metadata, and on disposal asks the manager, if one was
 * given, to release that id.
 */
namespace CallaVia.Studio.Domain.Resources;

/// <summary>
/// Handle to a loaded resource
/// </summary>
public class ResourceHandle : IDisposable
{
    private readonly IResourceManager? _manager;
    private bool _disposed;
    
    public string Id { get; }
    public string Path { get; }
    public ResourceMetadata Metadata { get; }
    
    public ResourceHandle(string id, string path, ResourceMetadata metadata, IResourceManager? manager = null)
    {
        Id = id;
        Path = path;
        Metadata = metadata;
        _manager = manager;
    }
    
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Blocks until the asynchronous release finishes; because _disposed is set just before, a
        // second Dispose returns early instead of releasing again.
        _manager?.ReleaseResourceAsync(Id).ConfigureAwait(false).GetAwaiter().GetResult();
        GC.SuppressFinalize(this);
    }
}
