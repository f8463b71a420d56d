using CallaVia.Studio.Camera.Shaders;
using System.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Zero-on-missing seam around the compiled bytecode.
/// A missing export means a broken build,
/// and the camera layer degrades to "no camera" rather than crashing.
/// </summary>
internal static class NativeShaderVault
{
    internal const int CameraCanonPsId = 1;

    /// <summary>
    /// On any failure, bytecode is an empty array, never null. Only the camera pixel shader id is
    /// served.
    /// </summary>
    internal static bool TryGetShader(int shaderId, out byte[] bytecode)
    {
        bytecode = Array.Empty<byte>();
        if (shaderId != CameraCanonPsId) return false;

        try
        {
            var bytes = NativeCameraShaderVault.GetBytes(shaderId);
            // The bytes are copied into an array owned by the caller.
            bytecode = bytes.ToArray();
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException
                                    or EntryPointNotFoundException
                                    or BadImageFormatException
                                    or InvalidDataException)
        {
            Trace.TraceError($"[NativeShaderVault] Camera DXBC unavailable: {ex}");
            return false;
        }
    }
}
