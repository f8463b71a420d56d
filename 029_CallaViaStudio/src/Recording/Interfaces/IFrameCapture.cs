using System;

namespace CallaVia.Studio.Recording.Interfaces;

/// <summary>
/// Interface for frame capture from screen or visual elements.
/// </summary>
/// <remarks>
/// Interface for frame capture from screen or visual elements.
/// </remarks>
public interface IFrameCapture : IDisposable
{
    /// <summary>
    /// Initializes the frame capture system.
    /// </summary>
    void Initialize();

    /// <summary>
    /// Captures a single frame from the screen/canvas.
    /// </summary>
    /// <returns>Byte array containing the captured frame data.</returns>
    byte[] CaptureFrame();

    /// <summary>
    /// Pixel size of the frames returned by CaptureFrame; read it after Initialize so that buffer
    /// sizes match.
    /// </summary>
    int Width { get; }
    int Height { get; }
}
