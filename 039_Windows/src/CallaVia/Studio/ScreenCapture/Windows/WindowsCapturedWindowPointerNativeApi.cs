using System.Runtime.InteropServices;
using CallaVia.Studio.ScreenCapture.Windows.Interop;

namespace CallaVia.Studio.ScreenCapture.Windows;

/// <summary>
/// Win32 side of the captured-window input boundary: window identity checks, child-window hit
/// testing and posted mouse, wheel, key and character messages.
/// </summary>
internal sealed class WindowsCapturedWindowPointerNativeApi : ICapturedWindowPointerNativeApi
{
    public static WindowsCapturedWindowPointerNativeApi Instance { get; } = new();

    private const uint WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101, WM_CHAR = 0x0102;
    private const uint WM_MOUSEMOVE = 0x0200, WM_MOUSEWHEEL = 0x020A, WM_MOUSEHWHEEL = 0x020E;
    private const int MK_LBUTTON = 0x1, MK_RBUTTON = 0x2, MK_SHIFT = 0x4, MK_CONTROL = 0x8, MK_MBUTTON = 0x10;
    // CWP_SKIPINVISIBLE | CWP_SKIPDISABLED | CWP_SKIPTRANSPARENT
    private const uint ChildFromPointFlags = 0x7;
    private const uint MAPVK_VK_TO_VSC = 0;
    private const int ErrorInvalidWindowHandle = 1400;

    private WindowsCapturedWindowPointerNativeApi()
    {
    }

    public bool IsWindow(nint windowHandle) => windowHandle != nint.Zero && NativeMethods.IsWindow(windowHandle);

    public bool TryGetProcessId(nint windowHandle, out int processId)
    {
        processId = 0;
        if (NativeMethods.GetWindowThreadProcessId(windowHandle, out uint pid) == 0) return false;
        processId = (int)pid;
        return processId > 0;
    }

    public bool TryGetClientSize(nint windowHandle, out int clientWidth, out int clientHeight)
    {
        clientWidth = clientHeight = 0;
        if (!NativeMethods.GetClientRect(windowHandle, out var rect)) return false;
        clientWidth = rect.Width;
        clientHeight = rect.Height;
        return true;
    }

    public bool TryResolvePointerTarget(nint rootWindowHandle, int rootClientX, int rootClientY,
        out CapturedWindowNativePointerTarget target, out int nativeError)
    {
        target = default;
        nativeError = 0;
        var window = rootWindowHandle;
        var point = new NativeMethods.POINT { X = rootClientX, Y = rootClientY };
        // Descends through the visible, enabled child windows under the point, mapping it into
        // each child's client space on the way.
        while (true)
        {
            var child = NativeMethods.ChildWindowFromPointEx(window, point, ChildFromPointFlags);
            if (child == nint.Zero || child == window) break;
            if (NativeMethods.MapWindowPoints(window, child, ref point, 1) == 0 &&
                Marshal.GetLastPInvokeError() is var error and not 0)
            {
                nativeError = error;
                return false;
            }
            window = child;
        }
        if (!TryIdentify(window, out var messageTarget, out nativeError)) return false;
        target = new CapturedWindowNativePointerTarget(messageTarget, point.X, point.Y);
        return true;
    }

    public bool TryMapPointerTarget(nint rootWindowHandle, CapturedWindowNativeMessageTarget expectedTarget,
        int rootClientX, int rootClientY, out CapturedWindowNativePointerTarget target, out int nativeError)
    {
        target = default;
        if (!TryValidateMessageTarget(rootWindowHandle, expectedTarget, out nativeError)) return false;
        var point = new NativeMethods.POINT { X = rootClientX, Y = rootClientY };
        if (expectedTarget.WindowHandle != rootWindowHandle &&
            NativeMethods.MapWindowPoints(rootWindowHandle, expectedTarget.WindowHandle, ref point, 1) == 0 &&
            Marshal.GetLastPInvokeError() is var error and not 0)
        {
            nativeError = error;
            return false;
        }
        target = new CapturedWindowNativePointerTarget(expectedTarget, point.X, point.Y);
        return true;
    }

    public bool TryResolveKeyboardTarget(nint rootWindowHandle, CapturedWindowNativeMessageTarget preferredTarget,
        bool requirePreferredWindow, out CapturedWindowNativeMessageTarget target, out int nativeError)
    {
        target = default;
        uint thread = NativeMethods.GetWindowThreadProcessId(rootWindowHandle, out _);
        var info = new NativeMethods.GUITHREADINFO { cbSize = (uint)Marshal.SizeOf<NativeMethods.GUITHREADINFO>() };
        // The focus window of the target's own input thread, when it lies inside the root.
        var focus = thread != 0 && NativeMethods.GetGUIThreadInfo(thread, ref info) &&
            (info.hwndFocus == rootWindowHandle || NativeMethods.IsChild(rootWindowHandle, info.hwndFocus))
                ? info.hwndFocus
                : rootWindowHandle;
        if (requirePreferredWindow && focus != preferredTarget.WindowHandle)
        {
            nativeError = 0;
            return false;
        }
        return TryIdentify(focus, out target, out nativeError);
    }

    public bool TryValidateMessageTarget(nint rootWindowHandle, CapturedWindowNativeMessageTarget target,
        out int nativeError)
    {
        nativeError = 0;
        if (!target.IsValid || !NativeMethods.IsWindow(target.WindowHandle) ||
            (target.WindowHandle != rootWindowHandle && !NativeMethods.IsChild(rootWindowHandle, target.WindowHandle)))
        {
            nativeError = ErrorInvalidWindowHandle;
            return false;
        }
        // A recycled handle belongs to another process or thread.
        return TryIdentify(target.WindowHandle, out var current, out nativeError) && current == target;
    }

    public bool TryAcquireMessageTargetIdentity(nint rootWindowHandle, CapturedWindowNativeMessageTarget target,
        out CapturedWindowNativeMessageTarget acquiredTarget, out int nativeError)
    {
        acquiredTarget = default;
        if (!TryValidateMessageTarget(rootWindowHandle, target, out nativeError)) return false;
        acquiredTarget = target;
        return true;
    }

    public void ReleaseMessageTargetIdentity(CapturedWindowNativeMessageTarget target)
    {
        // Window handles carry no reference count; the identity is re-validated on every use.
    }

    public bool TryPostPointerMessage(nint windowHandle, CapturedWindowPointerMessageKind kind, int clientX,
        int clientY, CapturedWindowPointerButtonState buttonState, CapturedWindowPointerModifiers modifiers,
        out int nativeError)
    {
        // Move is WM_MOUSEMOVE; the button kinds follow it in the same down, double-click, up
        // order as WM_LBUTTONDOWN..WM_MBUTTONDBLCLK, with right before middle.
        uint message = kind switch
        {
            CapturedWindowPointerMessageKind.LeftButtonDown => 0x0201,
            CapturedWindowPointerMessageKind.LeftButtonUp => 0x0202,
            CapturedWindowPointerMessageKind.LeftButtonDoubleClick => 0x0203,
            CapturedWindowPointerMessageKind.RightButtonDown => 0x0204,
            CapturedWindowPointerMessageKind.RightButtonUp => 0x0205,
            CapturedWindowPointerMessageKind.RightButtonDoubleClick => 0x0206,
            CapturedWindowPointerMessageKind.MiddleButtonDown => 0x0207,
            CapturedWindowPointerMessageKind.MiddleButtonUp => 0x0208,
            CapturedWindowPointerMessageKind.MiddleButtonDoubleClick => 0x0209,
            _ => WM_MOUSEMOVE,
        };
        return Post(windowHandle, message, KeyStateFlags(buttonState, modifiers), MakePoint(clientX, clientY),
            out nativeError);
    }

    public bool TryClientToScreen(nint windowHandle, int clientX, int clientY, out int screenX, out int screenY,
        out int nativeError)
    {
        var point = new NativeMethods.POINT { X = clientX, Y = clientY };
        bool ok = NativeMethods.ClientToScreen(windowHandle, ref point);
        nativeError = ok ? 0 : Marshal.GetLastPInvokeError();
        screenX = point.X;
        screenY = point.Y;
        return ok;
    }

    public bool TryPostWheelMessage(nint windowHandle, CapturedWindowWheelAxis axis, int screenX, int screenY,
        int delta, CapturedWindowPointerButtonState buttonState, CapturedWindowPointerModifiers modifiers,
        out int nativeError)
    {
        nint wParam = (nint)(((delta & 0xFFFF) << 16) | (int)KeyStateFlags(buttonState, modifiers));
        return Post(windowHandle, axis == CapturedWindowWheelAxis.Horizontal ? WM_MOUSEHWHEEL : WM_MOUSEWHEEL,
            wParam, MakePoint(screenX, screenY), out nativeError);
    }

    public bool TryResolveKey(int virtualKey, out CapturedWindowNativeKey key)
    {
        int scanCode = (int)NativeMethods.MapVirtualKeyW((uint)virtualKey, MAPVK_VK_TO_VSC);
        // Navigation keys outside the numeric keypad carry the extended-key flag.
        bool extended = virtualKey is >= 0x21 and <= 0x28 or 0x2D or 0x2E;
        key = new CapturedWindowNativeKey(virtualKey, scanCode, extended);
        return scanCode != 0;
    }

    public bool TryPostKeyMessage(nint windowHandle, CapturedWindowNativeKey key, bool isKeyUp,
        bool wasPreviouslyDown, out int nativeError)
    {
        // Repeat count 1, scan code, extended flag, previous state and transition state.
        long lParam = 1 | ((long)(key.ScanCode & 0xFF) << 16) | (key.IsExtended ? 1L << 24 : 0) |
            (wasPreviouslyDown || isKeyUp ? 1L << 30 : 0) | (isKeyUp ? 1L << 31 : 0);
        return Post(windowHandle, isKeyUp ? WM_KEYUP : WM_KEYDOWN, key.VirtualKey, (nint)lParam, out nativeError);
    }

    public bool TryPostTextMessage(nint windowHandle, char codeUnit, out int nativeError) =>
        Post(windowHandle, WM_CHAR, codeUnit, 1, out nativeError);

    private static bool TryIdentify(nint window, out CapturedWindowNativeMessageTarget target, out int nativeError)
    {
        target = default;
        uint thread = NativeMethods.GetWindowThreadProcessId(window, out uint pid);
        if (thread == 0)
        {
            nativeError = Marshal.GetLastPInvokeError();
            return false;
        }
        nativeError = 0;
        target = new CapturedWindowNativeMessageTarget(window, (int)pid, (int)thread);
        return true;
    }

    private static bool Post(nint windowHandle, uint message, nint wParam, nint lParam, out int nativeError)
    {
        bool ok = NativeMethods.PostMessageW(windowHandle, message, wParam, lParam);
        nativeError = ok ? 0 : Marshal.GetLastPInvokeError();
        return ok;
    }

    private static nint KeyStateFlags(CapturedWindowPointerButtonState buttons, CapturedWindowPointerModifiers modifiers)
    {
        int flags = 0;
        if (buttons.HasFlag(CapturedWindowPointerButtonState.Left)) flags |= MK_LBUTTON;
        if (buttons.HasFlag(CapturedWindowPointerButtonState.Right)) flags |= MK_RBUTTON;
        if (buttons.HasFlag(CapturedWindowPointerButtonState.Middle)) flags |= MK_MBUTTON;
        if (modifiers.HasFlag(CapturedWindowPointerModifiers.Shift)) flags |= MK_SHIFT;
        if (modifiers.HasFlag(CapturedWindowPointerModifiers.Control)) flags |= MK_CONTROL;
        return flags;
    }

    private static nint MakePoint(int x, int y) => (nint)((y & 0xFFFF) << 16 | (x & 0xFFFF));
}
