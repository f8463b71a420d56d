/*
 * Adds an event to a frame lease source that is raised with a long value when a D3D11 frame is
 * captured.
 */
using System;

namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraD3D11FramePublisher : ICameraD3D11FrameLeaseSource, ICameraPathTelemetrySource
{
    event Action<long>? D3D11FrameCaptured;
}
