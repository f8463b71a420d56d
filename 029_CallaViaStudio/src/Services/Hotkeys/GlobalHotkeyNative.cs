using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace CallaVia.Studio.Services.Hotkeys;

/// <summary>Result of one native hotkey call: the Win32 error code when it failed.</summary>
internal readonly record struct GlobalHotkeyNativeResult(bool Success, int Error)
{
    internal static GlobalHotkeyNativeResult Succeeded { get; } = new(true, 0);

    internal static GlobalHotkeyNativeResult Failed(int error) => new(false, error);
}

/// <summary>Maps Avalonia keys and modifiers to Win32 virtual keys and RegisterHotKey modifiers.</summary>
internal static class Win32HotkeyMapper
{
    private const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModWin = 0x8;

    internal static bool TryMap(Key key, KeyModifiers modifiers, out uint virtualKey, out uint nativeModifiers)
    {
        nativeModifiers = (modifiers.HasFlag(KeyModifiers.Alt) ? ModAlt : 0)
            | (modifiers.HasFlag(KeyModifiers.Control) ? ModControl : 0)
            | (modifiers.HasFlag(KeyModifiers.Shift) ? ModShift : 0)
            | (modifiers.HasFlag(KeyModifiers.Meta) ? ModWin : 0);
        virtualKey = key switch
        {
            >= Key.A and <= Key.Z => 0x41 + (uint)(key - Key.A),
            >= Key.D0 and <= Key.D9 => 0x30 + (uint)(key - Key.D0),
            >= Key.NumPad0 and <= Key.NumPad9 => 0x60 + (uint)(key - Key.NumPad0),
            >= Key.F1 and <= Key.F24 => 0x70 + (uint)(key - Key.F1),
            Key.Space => 0x20,
            Key.Enter => 0x0D,
            Key.Escape => 0x1B,
            Key.Tab => 0x09,
            Key.Back => 0x08,
            Key.Delete => 0x2E,
            Key.Insert => 0x2D,
            Key.Home => 0x24,
            Key.End => 0x23,
            Key.PageUp => 0x21,
            Key.PageDown => 0x22,
            Key.Left => 0x25,
            Key.Up => 0x26,
            Key.Right => 0x27,
            Key.Down => 0x28,
            Key.PrintScreen => 0x2C,
            Key.Pause => 0x13,
            Key.OemPlus => 0xBB,
            Key.OemMinus => 0xBD,
            Key.OemComma => 0xBC,
            Key.OemPeriod => 0xBE,
            Key.MediaPlayPause => 0xB3,
            Key.MediaNextTrack => 0xB0,
            Key.MediaPreviousTrack => 0xB1,
            Key.MediaStop => 0xB2,
            Key.VolumeMute => 0xAD,
            Key.VolumeDown => 0xAE,
            Key.VolumeUp => 0xAF,
            _ => 0
        };
        return virtualKey != 0;
    }
}

/// <summary>RegisterHotKey on the owner window, with WM_HOTKEY taken from its window procedure (Windows only).</summary>
internal sealed partial class WindowsGlobalHotkeyBackend : IGlobalHotkeyBackend
{
    private const uint WmHotkey = 0x0312, WmEnable = 0x000A, WmActivate = 0x0006;
    private Window? _owner;
    private nint _handle;
    private Func<int, uint, uint, bool>? _receive;
    private Action? _contextChanged;
    private Win32Properties.CustomWndProcHookCallback? _hook;

    public bool IsSupported => OperatingSystem.IsWindows();

    public bool IsInputBlocked => _handle != 0 && OperatingSystem.IsWindows() && !IsWindowEnabled(_handle);

    internal static bool IsWindowInputBlocked(Window window)
        => OperatingSystem.IsWindows() && window.TryGetPlatformHandle() is { Handle: var handle and not 0 }
            && !IsWindowEnabled(handle);

    public void Attach(Window owner, Func<int, uint, uint, bool> receive, Action contextChanged)
    {
        ArgumentNullException.ThrowIfNull(owner);
        Dispatcher.UIThread.VerifyAccess();
        if (!IsSupported)
            throw new PlatformNotSupportedException();
        _handle = owner.TryGetPlatformHandle()?.Handle
            ?? throw new InvalidOperationException("The owner window has no native handle.");
        _owner = owner;
        _receive = receive;
        _contextChanged = contextChanged;
        _hook = OnWindowMessage;
        Win32Properties.AddWndProcHookCallback(owner, _hook);
    }

    public GlobalHotkeyNativeResult Register(int id, uint modifiers, uint virtualKey)
        => _handle != 0 && RegisterHotKey(_handle, id, modifiers, virtualKey)
            ? GlobalHotkeyNativeResult.Succeeded
            : GlobalHotkeyNativeResult.Failed(_handle == 0 ? 1400 : Marshal.GetLastPInvokeError());

    public GlobalHotkeyNativeResult Unregister(int id)
        => _handle != 0 && UnregisterHotKey(_handle, id)
            ? GlobalHotkeyNativeResult.Succeeded
            : GlobalHotkeyNativeResult.Failed(_handle == 0 ? 1400 : Marshal.GetLastPInvokeError());

    public void Detach()
    {
        if (_owner is not null && _hook is not null)
            Win32Properties.RemoveWndProcHookCallback(_owner, _hook);
        _owner = null;
        _hook = null;
        _handle = 0;
        _receive = null;
        _contextChanged = null;
    }

    private nint OnWindowMessage(nint handle, uint message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == WmHotkey && _receive is { } receive)
        {
            // lParam carries the modifiers in its low word and the virtual key in its high word.
            var value = (long)lParam;
            handled = receive((int)wParam, (uint)(value & 0xFFFF), (uint)((value >> 16) & 0xFFFF));
        }
        else if (message is WmEnable or WmActivate)
        {
            _contextChanged?.Invoke();
        }
        return 0;
    }

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool UnregisterHotKey(nint window, int id);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool IsWindowEnabled(nint window);
}
