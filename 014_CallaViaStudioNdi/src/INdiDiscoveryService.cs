namespace CallaVia.Studio.Ndi;

/// <summary>
/// NDI source discovery the app uses.
/// </summary>
public interface INdiDiscoveryService : IDisposable
{
    IReadOnlyList<NdiSourceInfo> Sources { get; }
    /// <summary>
    /// Raised when Sources has changed.
    /// </summary>
    event Action SourcesChanged;
    void Start();
}
