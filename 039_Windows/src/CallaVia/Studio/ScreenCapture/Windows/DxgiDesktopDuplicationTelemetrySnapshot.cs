using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using Windows.Graphics.DirectX.Direct3D11;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CallaVia.Studio.ScreenCapture.Windows
{
/// <summary>
/// Resource-accurate DXGI desktop-duplication lifecycle snapshot.
/// </summary>
public readonly record struct DxgiDesktopDuplicationTelemetrySnapshot(
    long DuplicationGeneration,
    long GpuResourceEpoch,
    long GeometryChangeCount,
    int Width,
    int Height,
    long CaptureAdapterLuid);
}
