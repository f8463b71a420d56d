using System;

namespace CallaVia.Studio.Effects.Abstractions;

/// <summary>
/// Renderer-neutral D3D11 compute effect request that writes a full frame output.
///
/// Native handles are caller-owned borrows valid only for the duration of the hook call.
/// </summary>
public readonly record struct GpuD3D11CameraFrameEffectRequest(
    nint InputBgraTexture,
    nint OutputBgraTexture,
    int Width,
    int Height,
    long SourceFrameVersion,
    long DeviceGeneration);
