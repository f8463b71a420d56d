namespace CallaVia.Studio.Camera.Abstractions;

/// <summary>
/// Input and output textures for one GPU denoise pass.
/// </summary>
public readonly record struct GpuD3D11CameraDenoiseRequest(
    nint InputBgraTexture,
    nint OutputBgraTexture,
    int Width,
    int Height,
    long SourceFrameVersion,
    long DeviceGeneration);

/// <summary>
/// Outcome of one GPU denoise pass.
/// </summary>
public readonly record struct GpuD3D11CameraDenoiseResult(
    GpuD3D11CameraDenoiseStatus Status,
    GpuD3D11CameraDenoiseDiagnostic Diagnostic,
    int NativeStatus,
    string Detail,
    long OutputVersion,
    long SourceFrameVersion,
    int Width,
    int Height) {
    /// <summary>
    /// Reused output counts as usable just like freshly processed output; callers check this flag
    /// rather than matching on the status.
    /// </summary>
    public bool HasOutput => Status is GpuD3D11CameraDenoiseStatus.Processed or GpuD3D11CameraDenoiseStatus.Reused;
}
