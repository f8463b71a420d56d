namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Identifies whether the active encoder input consumes CPU NV12 bytes or shares a
/// runtime-bound D3D11 NV12 texture. CPU mode preserves the offline renderer's
/// pixel-exact fallback after a GPU input contract is rejected.
/// </summary>
public enum EncoderInputMode
{
    CpuFrames,
    D3D11Texture,
    QsvDerivedD3D11Texture,
    CpuNv12 = CpuFrames,
    Nv12 = D3D11Texture
}
