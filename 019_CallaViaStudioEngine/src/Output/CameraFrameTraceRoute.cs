/*
 * Tags which path a traced camera frame took: CPU or D3D11.
 */
namespace CallaVia.Studio.Engine.Output;

internal enum CameraFrameTraceRoute
{
    Unknown,
    Cpu,
    D3D11
}
