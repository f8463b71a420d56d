using System.Runtime.InteropServices;
using global::Windows.Graphics.Capture;
using global::Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace CallaVia.Studio.ScreenCapture.Windows.Interop;

/// <summary>
/// WinRT 互操作封装，用于检查 WGC 支持并获取 WGC 捕获相关的互操作对象。
///
/// 使用 WindowsCreateString + WindowsDeleteString + RoGetActivationFactory 直接激活工厂。
/// </summary>
internal static class WgcInterop
{
    /// <summary>
    /// Passed by ref to RoGetActivationFactory, so these are static fields rather than readonly
    /// fields.
    /// </summary>
    private static Guid IID_IGraphicsCaptureItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static Guid IID_IGraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    // ---------------------------------------------------------------
    // 通过 DLL import 直接调用 WinRT API
    // ---------------------------------------------------------------

    [DllImport("combase.dll", EntryPoint = "RoGetActivationFactory", PreserveSig = false)]
    private static extern void RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);

    [DllImport("combase.dll", EntryPoint = "WindowsCreateString", PreserveSig = false)]
    private static extern void WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string sourceString, int length, out nint hstring);

    [DllImport("combase.dll", EntryPoint = "WindowsDeleteString")]
    private static extern void WindowsDeleteString(nint hstring);

    // ---------------------------------------------------------------
    // D3D11 互操作
    // ---------------------------------------------------------------

    [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    private static extern uint CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    /// <summary>
    /// 获取 WGC 捕获项互操作接口（IGraphicsCaptureItemInterop）的工厂指针。
    /// </summary>
    private static nint GetCaptureItemInterop()
    {
        const string className = "Windows.Graphics.Capture.GraphicsCaptureItem";
        nint hstring;
        // PreserveSig is false, so a failing HRESULT throws here before the try block, and no
        // HSTRING is left to delete.
        WindowsCreateString(className, className.Length, out hstring);
        try
        {
            // 以 IGraphicsCaptureItemInterop 激活工厂，直接返回互操作接口指针。
            nint interopFactoryPtr;
            // The factory is requested as IGraphicsCaptureItemInterop, so the returned pointer is
            // already that interface and the caller owns one reference to it.
            RoGetActivationFactory(hstring, ref IID_IGraphicsCaptureItemInterop, out interopFactoryPtr);
            return interopFactoryPtr;
        }
        finally
        {
            // The HSTRING is needed only for activation and is freed whether or not activation
            // throws.
            WindowsDeleteString(hstring);
        }
    }

    // ---------------------------------------------------------------
    // 公开方法
    // ---------------------------------------------------------------

    /// <summary>
    /// 从 WGC 返回的 IDirect3DSurface 中提取底层 D3D11 纹理。
    /// </summary>
    public static nint GetTextureFromSurface(IDirect3DSurface surface)
    {
        var access = surface.As<IDirect3DDxgiInterfaceAccess>();
        var iid = ID3D11Texture2D_IID;
        return access.GetInterface(in iid);
    }
    
    /// <summary>
    /// ID3D11Texture2D 的 GUID，用于获取 WGC surface 的 D3D 纹理。
    /// </summary>
    private static readonly Guid ID3D11Texture2D_IID = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
    
    /// <summary>
    /// 从 Vortice IDXGIDevice 创建 WinRT 的 IDirect3DDevice，用于初始化 Direct3D11CaptureFramePool。
    /// </summary>
    public static IDirect3DDevice CreateWinRtDevice(Vortice.DXGI.IDXGIDevice dxgiDevice)
    {
        uint hr = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out nint devicePtr);
        // An HRESULT of zero is S_OK; any other value, including a success code like S_FALSE, is
        // thrown as an exception.
        if (hr != 0) Marshal.ThrowExceptionForHR((int)hr);
        try
        {
            // FromAbi takes its own reference to the device, so the reference returned by the
            // native call is released below.
            return MarshalInterface<IDirect3DDevice>.FromAbi(devicePtr);
        }
        finally
        {
            // The release runs even if FromAbi throws, and a null pointer is skipped.
            if (devicePtr != nint.Zero) Marshal.Release(devicePtr);
        }
    }

    /// <summary>Creates the WGC capture item for a top-level window.</summary>
    public static GraphicsCaptureItem CreateItemForWindow(nint hwnd) => CreateItem(3, hwnd);

    /// <summary>Creates the WGC capture item for a monitor (HMONITOR).</summary>
    public static GraphicsCaptureItem CreateItemForMonitor(nint hmonitor) => CreateItem(4, hmonitor);

    /// <summary>
    /// Calls IGraphicsCaptureItemInterop::CreateForWindow (vtable slot 3) or CreateForMonitor
    /// (slot 4), which follow the three IUnknown methods.
    /// </summary>
    private static unsafe GraphicsCaptureItem CreateItem(int slot, nint handle)
    {
        nint interop = GetCaptureItemInterop();
        try
        {
            var method = (delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)(*(nint**)interop)[slot];
            nint item;
            Guid iid = IID_IGraphicsCaptureItem;
            Marshal.ThrowExceptionForHR(method(interop, handle, &iid, &item));
            try
            {
                return MarshalInspectable<GraphicsCaptureItem>.FromAbi(item);
            }
            finally
            {
                Marshal.Release(item);
            }
        }
        finally
        {
            Marshal.Release(interop);
        }
    }

    /// <summary>
    /// 检查当前系统是否支持 WGC。
    /// 在不支持的系统上调用可能抛出异常，此时视为不支持。
    /// </summary>
    public static bool IsWgcSupported()
    {
        try
        {
            return GraphicsCaptureSession.IsSupported();
        }
        catch
        {
            // Any exception, not only a missing API, is treated as meaning capture is unsupported.
            return false;
        }
    }
}
