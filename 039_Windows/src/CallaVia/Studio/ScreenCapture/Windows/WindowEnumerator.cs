/*
 * Builds the list of top-level windows a user can pick for capture, and extracts small application
 * icons as raw BGRA pixel blobs. GetWindows hands every top-level window from EnumWindows to
 * IsValidCaptureWindow. That method runs cheap checks on visibility, styles, cloaking, size, title
 * and class before opening the owning process. Only windows that pass every check become a
 * CaptureWindow, optionally with an icon from GetApplicationIcon. UWP frame windows take their
 * process name and icon from the hosted child's process. The result is sorted by process name,
 * then by title.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CallaVia.Studio.ScreenCapture.Models;
using CallaVia.Studio.ScreenCapture.Windows.Interop;

namespace CallaVia.Studio.ScreenCapture.Windows;

public static class WindowEnumerator
{
    /// <summary>
    /// Index passed to GetWindowLongPtrW to read the window style; WsChild is the style bit tested
    /// against that value.
    /// </summary>
    private const int GwlStyle = -16;
    private const uint WsChild = 0x40000000;

    /// <summary>
    /// Shell and desktop window classes that are never offered for capture, matched against the
    /// class name ignoring case.
    /// </summary>
    private static readonly HashSet<string> SystemClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Progman", "WorkerW",
        "DV2ControlHost", "MssgrIME", "SysShadow", "Button",
    };

    /// <summary>
    /// These are bare executable file names, not paths, because GetProcessName returns only the
    /// file name part. Matching ignores case.
    /// </summary>
    private static readonly HashSet<string> SystemProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "startmenuexperiencehost.exe", "shellexperiencehost.exe",
        "systemsettings.exe", "textinputhost.exe", "searchhost.exe",
        "searchui.exe", "lockapp.exe", "cortana.exe",
        "gamebar.exe", "gamebarftserver.exe", "widgetservice.exe",
        "widgets.exe", "ai.exe",
    };

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int ExtractIconExW(
        string lpszFile, int nIconIndex,
        out nint phiconLarge, out nint phiconSmall, int nIcons);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(nint hIcon, out ICONINFO piconinfo);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetObjectW(nint hgdiobj, int cbBuffer, ref BITMAP lpvObject);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(
        nint hdc, nint hbmp, uint start, uint lines, nint lpvBits, ref BITMAPINFOHEADER lpbi, uint usage);

    /// <summary>
    /// These managed mirrors of native structures must keep the native field order and types. They
    /// are passed by reference to GetObjectW, GetDIBits and GetIconInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public nint bmBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        public bool fIcon;
        public uint xHotspot;
        public uint yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    /// <summary>
    /// Enumerates all visible, capturable windows and sorts them by application name.
    /// </summary>
    public static List<CaptureWindow> GetWindows(bool includeIcons = true)
    {
        var windows = new List<CaptureWindow>();
        // The own process ID is passed down so this application's windows are left out of the
        // list.
        var currentPid = NativeMethods.GetCurrentProcessId();

        // The callback returns true for every window, so enumeration never stops early; rejected
        // windows are just not added.
        NativeMethods.EnumWindows(
            (hwnd, _) =>
            {
                if (IsValidCaptureWindow(hwnd, currentPid, includeIcons, out var window))
                {
                    windows.Add(window);
                }

                return true;
            },
            0);

        // Sorting by process name first groups windows of the same app together. Titles break
        // ties, and both comparisons are ordinal and ignore case.
        windows.Sort((a, b) =>
        {
            var cmp = string.Compare(a.ProcessName, b.ProcessName, StringComparison.OrdinalIgnoreCase);
            return cmp == 0 ? string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase) : cmp;
        });

        Debug.WriteLine(
            $"[WindowEnumerator] Found {windows.Count} capturable windows (all apps, sorted by app)");

        return windows;
    }

    private static bool IsValidCaptureWindow(
        nint hwnd,
        uint currentPid,
        bool includeIcons,
        out CaptureWindow? window)
    {
        window = null;

        if (!NativeMethods.IsWindowVisible(hwnd))
        {
            return false;
        }

        // Titles longer than the 256-character buffer are cut off. GetWindowTextW returns the
        // copied length, which is used to build the string without the trailing NUL.
        var titleBuffer = new char[256];
        var titleLen = NativeMethods.GetWindowTextW(hwnd, titleBuffer, titleBuffer.Length);
        var title = new string(titleBuffer, 0, titleLen);

        // The pointer-sized result is narrowed to 32 bits; the style flags tested below sit in
        // those low bits.
        var style = (uint)(long)NativeMethods.GetWindowLongPtrW(hwnd, GwlStyle);
        var exStyle = (uint)(long)NativeMethods.GetWindowLongPtrW(hwnd, NativeMethods.GWL_EXSTYLE);

        // Exclude child windows
        if ((style & WsChild) != 0)
        {
            return false;
        }

        // Exclude tool windows
        if ((exStyle & NativeMethods.WS_EX_TOOLWINDOW) != 0)
        {
            if (!string.IsNullOrWhiteSpace(title))
            {
                Debug.WriteLine(
                    $"[WindowEnumerator] Skipped titled tool window: '{title}'");
            }

            return false;
        }

        // Exclude cloaked windows
        NativeMethods.DwmGetWindowAttribute(hwnd, NativeMethods.DWMWA_CLOAKED, out var cloaked, sizeof(int));
        // A nonzero cloaked value means DWM keeps the window hidden even though it reports itself
        // as visible.
        if (cloaked != 0)
        {
            if (!string.IsNullOrWhiteSpace(title))
            {
                Debug.WriteLine(
                    $"[WindowEnumerator] Skipped titled but cloaked window: '{title}' DWMWA_CLOAKED={cloaked}");
            }

            return false;
        }

        // Get actual window size (handle minimized windows)
        int width, height;
        var placement = new NativeMethods.WINDOWPLACEMENT
        {
            length = (uint)Marshal.SizeOf<NativeMethods.WINDOWPLACEMENT>()
        };

        // For a minimized window, the restored size is read from the normal position in
        // WINDOWPLACEMENT, and length must be set before the call. If the window is not minimized
        // or GetWindowPlacement fails, the client rect is used.
        if (NativeMethods.IsIconic(hwnd) && NativeMethods.GetWindowPlacement(hwnd, ref placement))
        {
            width = placement.rcNormalPosition.Width;
            height = placement.rcNormalPosition.Height;
        }
        else
        {
            NativeMethods.GetClientRect(hwnd, out var clientRect);
            width = clientRect.Width;
            height = clientRect.Height;
        }

        // The size check runs before the title check so that titled windows rejected for size
        // still get logged.
        if (width <= 0 || height <= 0)
        {
            if (!string.IsNullOrWhiteSpace(title))
            {
                Debug.WriteLine(
                    $"[WindowEnumerator] Skipped titled window with invalid size: '{title}' {width}x{height}");
            }

            return false;
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            return false;
        }

        // Get class name for system-window filtering
        var classBuffer = new char[256];
        var classLen = NativeMethods.GetClassNameW(hwnd, classBuffer, classBuffer.Length);
        var className = new string(classBuffer, 0, classLen);

        if (SystemClasses.Contains(className))
        {
            return false;
        }

        // Resolve the process. UWP windows belong to a container and expose their real
        // window as a child, which must be captured instead of the container itself.
        NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
        // Comparing against the own PID keeps this application's windows out of the list.
        if (processId == currentPid)
        {
            return false;
        }

        var processName = GetProcessName(processId);
        // A process name of null, meaning the process could not be opened, skips this filter and
        // the window stays.
        if (!string.IsNullOrEmpty(processName) && SystemProcesses.Contains(processName))
        {
            return false;
        }

        // An ApplicationFrameWindow is treated as a UWP host, and its first direct child owned by
        // another process as the real app. If no such child exists, the frame is dropped. If one
        // is found, processId and processName switch to the child's process, while the recorded
        // handle stays the frame's hwnd.
        if (className == "ApplicationFrameWindow")
        {
            var actualWindow = GetUwpActualWindow(hwnd, processId);
            if (actualWindow == nint.Zero)
            {
                return false;
            }

            NativeMethods.GetWindowThreadProcessId(actualWindow, out var actualProcessId);
            if (actualProcessId != processId)
            {
                processId = actualProcessId;
                processName = GetProcessName(actualProcessId);
            }
        }

        // Icons cost a process open plus GDI work per window. They are therefore fetched only when
        // includeIcons is set and the executable path could be read; otherwise appIcon is null.
        var appIcon = includeIcons && GetProcessPath(processId) is { } exePath
            ? GetApplicationIcon(exePath) : null;

        // A process name that could not be read is stored as "unknown".
        window = new CaptureWindow(
            hwnd, title, processName ?? "unknown", (int)processId, width, height, appIcon);

        return true;
    }

    /// <summary>
    /// Gets the application icon from the executable as BGRA8 byte array.
    /// Format: [width:4bytes][height:4bytes][bgra_pixels...]
    /// </summary>
    public static byte[]? GetApplicationIcon(string exePath)
    {
        try
        {
            // Requests one icon at index 0 in both sizes; only the small one is converted.
            var iconCount = ExtractIconExW(exePath, 0, out var hLarge, out var hSmall, 1);
            try
            {
                return iconCount > 0 && hSmall != nint.Zero ? IconToBgra(hSmall) : null;
            }
            finally
            {
                if (hSmall != nint.Zero)
                {
                    DestroyIcon(hSmall);
                }

                // Both handles are released. The second comparison avoids destroying the same
                // handle twice when both outputs refer to one icon.
                if (hLarge != nint.Zero && hLarge != hSmall)
                {
                    DestroyIcon(hLarge);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception yields null, so a missing icon never aborts window enumeration; only
            // the exception type is traced.
            Trace.TraceWarning(
                $"[{nameof(WindowEnumerator)}] Application icon unavailable: {ex.GetType().Name}");
            return null;
        }
    }

    private static unsafe byte[]? IconToBgra(nint hIcon)
    {
        // GetIconInfo creates bitmaps the caller must delete, and the finally block deletes both
        // the mask and the color bitmap.
        if (!GetIconInfo(hIcon, out var iconInfo))
        {
            return null;
        }

        try
        {
            var hdc = CreateCompatibleDC(0);
            // Monochrome icons have no color bitmap, so the mask bitmap is read instead.
            var hbm = iconInfo.hbmColor != 0 ? iconInfo.hbmColor : iconInfo.hbmMask;

            var bitmap = new BITMAP();
            GetObjectW(hbm, Marshal.SizeOf<BITMAP>(), ref bitmap);

            var width = bitmap.bmWidth;
            var height = bitmap.bmHeight;

            // The memory DC is released on this early exit too, because the finally block only
            // handles the icon bitmaps.
            if (width <= 0 || height <= 0)
            {
                DeleteDC(hdc);
                return null;
            }

            // A negative height requests top-down rows, so the first bytes hold the top row.
            // Uncompressed 32-bit pixels give exactly 4 bytes per pixel with no row padding.
            var bi = new BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height, // Top-down
                biPlanes = 1,
                biBitCount = 32,
                biCompression = 0, // BI_RGB
            };

            // Get the bitmap bits
            var pixels = new byte[width * height * 4];

            // The array is pinned so GDI can write into it directly; a 16x16 icon fills 16*16*4 =
            // 1024 bytes.
            fixed (byte* pPixels = pixels)
            {
                GetDIBits(hdc, hbm, 0, (uint)height, (nint)pPixels, ref bi, 0);
            }

            DeleteDC(hdc);

            // Encode in expected format: [width][height][bgra_pixels...]
            using var ms = new MemoryStream();
            using var writer = new BinaryWriter(ms);
            // BinaryWriter stores each int as 4 little-endian bytes. A 16x16 icon therefore
            // encodes as 8 header bytes plus 1024 pixel bytes, 1032 in total.
            writer.Write(width);
            writer.Write(height);
            writer.Write(pixels);

            return ms.ToArray();
        }
        finally
        {
            if (iconInfo.hbmMask != 0)
            {
                DeleteObject(iconInfo.hbmMask);
            }

            if (iconInfo.hbmColor != 0)
            {
                DeleteObject(iconInfo.hbmColor);
            }
        }
    }

    private static string? GetProcessPath(uint pid)
    {
        // Limited query access is enough to read the image name. A failed open yields null, which
        // the caller treats as "no icon".
        var hProcess = NativeMethods.OpenProcess(
            NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);

        if (hProcess == nint.Zero)
        {
            return null;
        }

        try
        {
            var pathBuffer = new char[1024];
            // pathLen goes in as the buffer capacity and comes back as the number of characters
            // written, which sets the string length.
            var pathLen = (uint)pathBuffer.Length;

            return !NativeMethods.QueryFullProcessImageNameW(hProcess, 0, pathBuffer, ref pathLen)
                ? null
                : new string(pathBuffer, 0, (int)pathLen);
        }
        finally
        {
            NativeMethods.CloseHandle(hProcess);
        }
    }

    private static nint GetUwpActualWindow(nint parent, uint parentPid)
    {
        // With null class and title, FindWindowExW walks every direct child in order; passing the
        // previous child returns the next one.
        var child = NativeMethods.FindWindowExW(parent, nint.Zero, null, null);
        while (child != nint.Zero)
        {
            NativeMethods.GetWindowThreadProcessId(child, out var childPid);
            if (childPid != parentPid)
            {
                // The first child owned by a different process than the frame is returned.
                // Children of the frame's own process are passed over.
                return child;
            }

            child = NativeMethods.FindWindowExW(parent, child, null, null);
        }

        return nint.Zero;
    }

    private static string? GetProcessName(uint pid)
    {
        var hProcess = NativeMethods.OpenProcess(
            NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);

        if (hProcess == nint.Zero)
        {
            return null;
        }

        try
        {
            var pathBuffer = new char[1024];
            var pathLen = (uint)pathBuffer.Length;

            if (NativeMethods.QueryFullProcessImageNameW(hProcess, 0, pathBuffer, ref pathLen))
            {
                // Same lookup as GetProcessPath, but only the file name is kept, for example
                // notepad.exe, which is the form SystemProcesses is matched against.
                return Path.GetFileName(new string(pathBuffer, 0, (int)pathLen));
            }

            return null;
        }
        finally
        {
            NativeMethods.CloseHandle(hProcess);
        }
    }
}
