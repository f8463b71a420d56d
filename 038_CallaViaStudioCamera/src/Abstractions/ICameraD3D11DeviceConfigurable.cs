/*
 * Hands a camera the D3D11 device binding it should use, passed by readonly reference.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraD3D11DeviceConfigurable
{
    void SetD3D11DeviceBinding(in CameraD3D11DeviceBinding binding);
}
