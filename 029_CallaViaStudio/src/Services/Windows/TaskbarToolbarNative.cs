using System.Runtime.InteropServices;
using SkiaSharp;

namespace CallaVia.Studio.Services.Windows;

/// <summary>ITaskbarList3 thumbnail toolbar and the user32/gdi32 calls around it (Windows only).</summary>
internal sealed partial class TaskbarToolbarNative : IDisposable
{
    private const uint WmCommand = 0x0111, ThbnClicked = 0x1800;
    private const uint ThbIcon = 0x2, ThbTooltip = 0x4, ThbFlags = 0x8;
    private const uint ThbfEnabled = 0x0, ThbfDisabled = 0x1;
    private static readonly Guid TaskbarListClassId = new("56FDF344-FD6D-11d0-958A-006097C9A090");
    private ITaskbarList3? _taskbar;

    internal TaskbarToolbarNative()
    {
        var type = Type.GetTypeFromCLSID(TaskbarListClassId, throwOnError: true)!;
        _taskbar = (ITaskbarList3)Activator.CreateInstance(type)!;
        _taskbar.HrInit();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct ThumbButton
    {
        public uint Mask;
        public uint Id;
        public uint Bitmap;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Tip;
        public uint Flags;
    }

    internal static ThumbButton CreateButton(TaskbarToolbarAction action, nint icon, string tip, bool enabled) => new()
    {
        Mask = ThbIcon | ThbTooltip | ThbFlags,
        Id = (uint)action,
        Icon = icon,
        Tip = tip.Length > 259 ? tip[..259] : tip,
        Flags = enabled ? ThbfEnabled : ThbfDisabled,
    };

    /// <summary>A click on one of this toolbar's buttons arrives as WM_COMMAND with THBN_CLICKED.</summary>
    internal static bool TryGetAction(uint message, nint wParam, out TaskbarToolbarAction action)
    {
        action = default;
        var value = (ulong)wParam;
        if (message != WmCommand || ((value >> 16) & 0xFFFF) != ThbnClicked)
            return false;
        action = (TaskbarToolbarAction)(uint)(value & 0xFFFF);
        return Enum.IsDefined(action);
    }

    internal void SetButtons(nint window, ThumbButton[] buttons, bool add)
    {
        var taskbar = _taskbar ?? throw new ObjectDisposedException(nameof(TaskbarToolbarNative));
        var result = add
            ? taskbar.ThumbBarAddButtons(window, (uint)buttons.Length, buttons)
            : taskbar.ThumbBarUpdateButtons(window, (uint)buttons.Length, buttons);
        Marshal.ThrowExceptionForHR(result);
    }

    /// <summary>An icon handle from a bitmap; the caller destroys it with <see cref="DestroyIcon"/>.</summary>
    internal static nint CreateIcon(SKBitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        using var bgra = bitmap.ColorType == SKColorType.Bgra8888 ? null : bitmap.Copy(SKColorType.Bgra8888);
        var source = bgra ?? bitmap;
        var color = CreateBitmap(source.Width, source.Height, 1, 32, source.GetPixels());
        var mask = CreateBitmap(source.Width, source.Height, 1, 1, 0);
        try
        {
            var info = new IconInfo { IsIcon = 1, Mask = mask, Color = color };
            var icon = CreateIconIndirect(ref info);
            return icon != 0 ? icon : throw new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError());
        }
        finally
        {
            if (color != 0) DeleteObject(color);
            if (mask != 0) DeleteObject(mask);
        }
    }

    public void Dispose()
    {
        var taskbar = Interlocked.Exchange(ref _taskbar, null);
        if (taskbar is not null)
            Marshal.ReleaseComObject(taskbar);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public int IsIcon;
        public int HotspotX;
        public int HotspotY;
        public nint Mask;
        public nint Color;
    }

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    internal static partial uint RegisterWindowMessageW(string name);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool IsWindowEnabled(nint window);

    [LibraryImport("user32.dll")]
    internal static partial int GetSystemMetricsForDpi(int index, uint dpi);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool DestroyIcon(nint icon);

    [LibraryImport("user32.dll", SetLastError = true)]
    private static partial nint CreateIconIndirect(ref IconInfo info);

    [LibraryImport("gdi32.dll")]
    private static partial nint CreateBitmap(int width, int height, uint planes, uint bitsPerPixel, nint bits);

    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeleteObject(nint handle);

    [ComImport]
    [Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(nint window);
        void DeleteTab(nint window);
        void ActivateTab(nint window);
        void SetActiveAlt(nint window);
        void MarkFullscreenWindow(nint window, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(nint window, ulong completed, ulong total);
        void SetProgressState(nint window, int flags);
        void RegisterTab(nint tab, nint window);
        void UnregisterTab(nint tab);
        void SetTabOrder(nint tab, nint insertBefore);
        void SetTabActive(nint tab, nint window, uint reserved);
        [PreserveSig]
        int ThumbBarAddButtons(nint window, uint count, [MarshalAs(UnmanagedType.LPArray)] ThumbButton[] buttons);
        [PreserveSig]
        int ThumbBarUpdateButtons(nint window, uint count, [MarshalAs(UnmanagedType.LPArray)] ThumbButton[] buttons);
    }
}
