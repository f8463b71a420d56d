/*
 * Declares hotkey statuses and the native backend. Attach binds a window with a receive callback
 * that takes an id, modifiers and a key code, Register and Unregister work by id, and Detach
 * releases the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;

namespace CallaVia.Studio.Services.Hotkeys;

public enum GlobalHotkeyStatus
{
    NotRegistered = 0,
    Registered = 1,
    Disabled = 2,
    Suspended = 3,
    Conflict = 4,
    Unsupported = 5,
    Failed = 6,
}

internal interface IGlobalHotkeyBackend
{
    bool IsSupported { get; }
    bool IsInputBlocked { get; }
    void Attach(Window owner, Func<int, uint, uint, bool> receive, Action contextChanged);
    GlobalHotkeyNativeResult Register(int id, uint modifiers, uint virtualKey);
    GlobalHotkeyNativeResult Unregister(int id);
    void Detach();
}
