/*
 * Exposes GPU path telemetry, and the D3D11 frame lease source and publisher interfaces extend it.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraPathTelemetrySource
{
    CameraGpuPathTelemetry GpuTelemetry { get; }
}
