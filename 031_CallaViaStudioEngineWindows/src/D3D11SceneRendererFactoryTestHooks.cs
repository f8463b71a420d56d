using CallaVia.Studio.Engine.Windows.Components;

namespace CallaVia.Studio.Engine.Windows;

/// <summary>
/// Lets the creator of a factory pass device hooks and observe the moment before the shared
/// encoder registry drains.
/// </summary>
internal sealed class D3D11SceneRendererFactoryTestHooks
{
    private readonly Action? _beforeRegistryDrain;

    public D3D11SceneRendererFactoryTestHooks(
        D3D11CompositorDeviceTestHooks? deviceTestHooks = null,
        Action? beforeRegistryDrain = null)
    {
        DeviceTestHooks = deviceTestHooks;
        _beforeRegistryDrain = beforeRegistryDrain;
    }

    internal D3D11CompositorDeviceTestHooks? DeviceTestHooks { get; }

    internal void BeforeRegistryDrain() => _beforeRegistryDrain?.Invoke();
}
