/*
 * Invokes IMFVirtualCamera methods on a raw COM pointer by reading the function pointer at a fixed
 * vtable slot and calling it with stdcall, always passing the object itself as the first argument.
 * ThrowOnError turns a failing HRESULT from these calls into an exception.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.Windows.VCam.Native;

internal static class IMFVirtualCameraVTable
{
    // IMFVirtualCamera vtable layout:
    // [0] QueryInterface  [1] AddRef  [2] Release
    // ... Start at 36, Stop at 37, Remove at 38
    private const int VTableIdx_Release = 2;
    private const int VTableIdx_Start = 36;
    private const int VTableIdx_Stop = 37;
    private const int VTableIdx_Remove = 38;

    public static unsafe int Start(IntPtr camera, IntPtr callback) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)Slot(camera, VTableIdx_Start))(camera, callback);

    public static unsafe int Stop(IntPtr camera) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, int>)Slot(camera, VTableIdx_Stop))(camera);

    public static unsafe int Remove(IntPtr camera) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, int>)Slot(camera, VTableIdx_Remove))(camera);

    public static unsafe uint Release(IntPtr camera) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, uint>)Slot(camera, VTableIdx_Release))(camera);

    /// <summary>
    /// The object's first pointer-sized field is its vtable, so the pointer is dereferenced once
    /// and then indexed; index 36 reads the 37th entry.
    /// </summary>
    private static unsafe IntPtr Slot(IntPtr comObject, int index) => (*(IntPtr**)comObject)[index];

    public static void ThrowOnError(int hr, [CallerMemberName] string caller = "")
    {
        // A negative HRESULT means failure, so zero and positive success codes both pass.
        if (hr >= 0) return;
        // GetExceptionForHR may return null, so a COMException carrying the caller name and hex
        // code is the fallback.
        throw Marshal.GetExceptionForHR(hr, IntPtr.Zero) ?? new COMException($"MF call '{caller}' failed with HRESULT 0x{hr:X8}", hr);
    }
}
