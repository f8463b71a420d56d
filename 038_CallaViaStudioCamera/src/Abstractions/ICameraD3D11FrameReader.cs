/*
 * Reads a leased D3D11 frame into a CPU readback through a device binding. It reports the outcome
 * as a boolean plus a failure string, and the reader is disposable.
 */
using System;

namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraD3D11FrameReader : IDisposable
{
    bool TryRead(
        in CameraD3D11FrameReadAccess frame,
        in CameraD3D11DeviceBinding binding,
        out CameraCpuReadback readback,
        out string failure);
}
