using System;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Extension point invoked with each captured frame on the camera capture thread.
/// </summary>
public interface ICameraMaskProcessor
{
    /// <summary>
    /// Returns true when <see cref="ProcessMask"/> needs a BGRA CPU copy of the frame.
    /// Returning false lets hardware-decoded frames stay in native GPU memory.
    /// </summary>
    bool WantsCpuFrame(int width, int height);

    /// <summary>
    /// Processes a captured frame.
    /// </summary>
    /// <param name="srcPtr">Source pixel buffer, or <see cref="nint.Zero"/> when no CPU pixels were copied.</param>
    /// <param name="srcStride">Source row stride in bytes. Zero when there is no CPU copy.</param>
    /// <param name="surfaceDescriptor">Memory surface contract for <paramref name="srcPtr"/>.</param>
    /// <param name="rotation">Display rotation metadata for the captured frame.</param>
    /// <param name="frameVersion">Monotonic frame version. Zero means unavailable.</param>
    bool ProcessMask(nint srcPtr, int width, int height, int srcStride,
        VideoSurfaceDescriptor surfaceDescriptor, VideoRotation rotation, long frameVersion);
}
