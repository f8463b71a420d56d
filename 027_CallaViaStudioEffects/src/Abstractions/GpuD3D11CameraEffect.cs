using System;

namespace CallaVia.Studio.Effects.Abstractions;

/// <summary>
/// Renderer-neutral D3D11 compute effect request.
///
/// Native handles are caller-owned borrows and are
/// valid only for the duration of the hook call.
/// </summary>
public readonly record struct GpuD3D11CameraEffectRequest(
    nint InputBgraTexture,
    nint OutputA8Texture,
    int Width,
    int Height,
    long SourceFrameVersion,
    long DeviceGeneration);

/// <summary>
/// Native result returned by the D3D11 compute effect provider.
/// SourceFrameVersion is echoed so lane traces can tie the mask output
/// back to the exact FrameSurface version.
/// </summary>
public readonly record struct GpuD3D11CameraEffectResult(
    GpuD3D11CameraEffectStatus Status,
    GpuD3D11CameraEffectDiagnostic Diagnostic,
    int NativeStatus = 0,
    long MaskVersion = 0,
    long SourceFrameVersion = 0,
    int Width = 0,
    int Height = 0);
