using System.Runtime.InteropServices;

namespace CallaVia.Studio.Camera.Shaders;

internal static partial class NativeCameraShaderVault
{
    private const string PayloadExport = "CallaViaCameraShaderPayload";

    /// <summary>
    /// Asks the native module for one shader payload and copies it; a missing module or export
    /// surfaces as DllNotFoundException or EntryPointNotFoundException.
    /// </summary>
    private static unsafe byte[] LoadBytes(int shaderId)
    {
        var export = (delegate* unmanaged<int, nint*, int*, int>)NativeLibrary.GetExport(Module.Value, PayloadExport);
        nint data;
        int length;
        int result = export(shaderId, &data, &length);
        return CopyPayload(result, data, length);
    }
}

internal static class NativeCameraShaderId
{
    internal const int CameraCanonPs = NativeCameraShaderVault.CameraCanonPsId;
    internal const int CameraPoint = NativeCameraShaderVault.CameraPointId;
    internal const int CameraSpatial = NativeCameraShaderVault.CameraSpatialId;
}
