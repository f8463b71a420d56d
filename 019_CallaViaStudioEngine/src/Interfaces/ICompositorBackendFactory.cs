using CallaVia.Studio.Engine.Compositor;

namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// Injectable factory for producer-owned GPU compositor lifetimes. Implementations
/// must enforce one live backend per producer while publishing completion so
/// failed creation releases the lifecycle guard.
/// </summary>
public interface ICompositorBackendFactory : IDisposable
{
    /// <summary>
    /// Returns null when a backend cannot be created, such as when one is already live for this
    /// producer.
    /// </summary>
    ICompositorBackend? TryCreate(int width, int height);
}
