using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// Replaces the video provider of an existing GPU renderer and keeps the
/// temporary provider owned by the binding for its whole active lifetime.
/// </summary>
public sealed class SceneVideoBinding : IDisposable
{
    private IDisposable? _owner;

    public SceneVideoBinding(IFrameSource provider, IDisposable owner)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(owner);
        VideoProvider = provider;
        _owner = owner;
    }

    public IFrameSource VideoProvider { get; }

    /// <summary>
    /// Exchange clears the owner before disposing it, so repeated or concurrent Dispose calls
    /// dispose it once; VideoProvider is still returned after disposal.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Dispose();
}
