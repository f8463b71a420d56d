/*
 * Contract for a capture engine that raises each captured frame through FrameReady. Its default
 * members let a backend omit GPU frames, target switching and status messages: the switches return
 * false and the default event accessors discard handlers, so those events never fire.
 */
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.ScreenCapture.Models;

namespace CallaVia.Studio.ScreenCapture;

public readonly record struct CpuReadbackTelemetrySnapshot(long MapCount, long MappedBytes);

public partial interface IScreenCaptureEngine : IDisposable
{
    bool IsCapturing { get; }
    bool CaptureCursor { get; set; }
    int TargetFps { get; set; }

    event Action<MappedBgraFrame> FrameReady;
    event Action<nint, int, int> GpuFrameReady { add { } remove { } }
    nint CaptureTexturePointer => nint.Zero;

    bool SwitchToMonitor(ScreenCaptureDevice monitor) => false;
    bool SwitchToWindow(CaptureWindow window) => false;
    /// <summary>
    /// Forwards only when resolution found a window; an unresolved selection reports false without
    /// calling the engine.
    /// </summary>
    bool SwitchToWindow(CaptureWindowResolution resolution) =>
        resolution.Window is { } window && SwitchToWindow(window);

    event Action<string> StatusMessage { add { } remove { } }
}
