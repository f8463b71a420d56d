using System.Runtime.InteropServices;
using Avalonia;
using CallaVia.Studio.Domain.Input;

namespace CallaVia.Studio.Services.Input;

/// <summary>
/// Reads the device behind a Windows pointer id (WM_POINTER): its source handle for the session
/// and its product string as the persistent id. Elsewhere no pointer is observed.
/// </summary>
internal sealed class WindowsPointerDeviceIdentityProvider : IPlatformPointerDeviceIdentityProvider
{
    private const uint PtTouch = 2;
    private const uint PtPen = 3;
    private const uint PtMouse = 4;
    private const uint PtTouchpad = 5;
    private const uint PointerFlagPrimary = 0x2000;

    public bool TryObserve(long rawPointerId, out PlatformPointerObservation observation)
    {
        observation = default;
        if (!OperatingSystem.IsWindows() || rawPointerId is < 0 or > uint.MaxValue)
            return false;
        if (!GetPointerInfo((uint)rawPointerId, out var info) || info.SourceDevice == IntPtr.Zero)
            return false;

        var kind = info.PointerType switch
        {
            PtTouch => ScenePointerKind.Touch,
            PtPen => ScenePointerKind.Pen,
            PtMouse or PtTouchpad => ScenePointerKind.Mouse,
            _ => ScenePointerKind.Unknown,
        };
        string session = "pointer-device:" + info.SourceDevice.ToString("X");
        string persistent = TryGetProductString(info.SourceDevice) is { Length: > 0 } product ? product : session;
        observation = new PlatformPointerObservation(
            kind,
            new PhysicalPointerDeviceIdentity(session, persistent),
            new Point(info.PixelLocation.X, info.PixelLocation.Y),
            info.Time,
            (info.PointerFlags & PointerFlagPrimary) != 0);
        return true;
    }

    private static string? TryGetProductString(IntPtr device)
    {
        uint count = 0;
        if (!GetPointerDevices(ref count, null) || count == 0)
            return null;
        var devices = new PointerDeviceInfo[count];
        if (!GetPointerDevices(ref count, devices))
            return null;
        foreach (var candidate in devices.AsSpan(0, (int)Math.Min(count, (uint)devices.Length)))
        {
            if (candidate.Device == device)
                return candidate.ProductString;
        }
        return null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PointerInfo
    {
        public uint PointerType;
        public uint PointerId;
        public uint FrameId;
        public uint PointerFlags;
        public IntPtr SourceDevice;
        public IntPtr HwndTarget;
        public NativePoint PixelLocation;
        public NativePoint HimetricLocation;
        public NativePoint PixelLocationRaw;
        public NativePoint HimetricLocationRaw;
        public uint Time;
        public uint HistoryCount;
        public int InputData;
        public uint KeyStates;
        public ulong PerformanceCount;
        public int ButtonChangeType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PointerDeviceInfo
    {
        public uint DisplayOrientation;
        public IntPtr Device;
        public uint PointerDeviceType;
        public IntPtr Monitor;
        public uint StartingCursorId;
        public ushort MaxActiveContacts;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string ProductString;
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetPointerInfo(uint pointerId, out PointerInfo pointerInfo);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetPointerDevices(ref uint deviceCount, [Out] PointerDeviceInfo[]? pointerDevices);
}
