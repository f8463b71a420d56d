/*
 * Pure helpers that map key presses to studio-mode actions. Each TryResolve method fills its out
 * value for every key but returns true only for the exact key and modifier combination it owns.
 * IsApplicationShortcutReserved checks the configured bindings and reuses the CanExecute gate for
 * exiting.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Input;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Models;

namespace CallaVia.Studio.Services;

internal static class StudioModeKeyBindingPolicy
{
    internal static bool TryResolveTouchMenuTestShortcut(
        Key key,
        KeyModifiers modifiers,
        bool enabled,
        out bool postRecording)
    {
        // This is set even when the method returns false, and is true only for the 2 keys: Ctrl+1
        // gives false and Ctrl+2 gives true.
        postRecording = key is Key.D2 or Key.NumPad2;
        return enabled
            && modifiers == KeyModifiers.Control
            && key is Key.D1 or Key.D2 or Key.NumPad1 or Key.NumPad2;
    }

    public static bool TryResolveToolShortcut(
        Key key,
        KeyModifiers modifiers,
        out InkTool tool)
    {
        // Unmatched keys fall back to Freehand, so the tool is meaningful only when the method
        // returns true.
        tool = key switch
        {
            Key.D => InkTool.Freehand,
            Key.E => InkTool.Eraser,
            Key.H => InkTool.Highlighter,
            Key.L => InkTool.Line,
            Key.R => InkTool.Rectangle,
            Key.V => InkTool.Arrow,
            _ => InkTool.Freehand
        };

        // Any modifier blocks the match, so Ctrl+E does not select the eraser.
        return modifiers == KeyModifiers.None
            && key is Key.D or Key.E or Key.H or Key.L or Key.R or Key.V;
    }

    public static bool CanExecute(
        KeyBindingAction action,
        bool isStudioModeActive)
    {
        return action != KeyBindingAction.ExitStudioMode || isStudioModeActive;
    }

    public static bool TryResolveThicknessDelta(
        Key key,
        KeyModifiers modifiers,
        out double delta)
    {
        delta = key switch
        {
            Key.OemOpenBrackets => -1,
            Key.OemCloseBrackets => 1,
            _ => 0
        };

        // Other keys leave a delta of 0, which makes the result false, as does any modifier.
        return modifiers == KeyModifiers.None && delta != 0;
    }

    public static bool IsApplicationShortcutReserved(
        IKeyBindingService keyBindings,
        Key key,
        KeyModifiers modifiers,
        bool isStudioModeActive)
    {
        ArgumentNullException.ThrowIfNull(keyBindings);

        // Both toggles are always reserved, but a key bound to ExitStudioMode is reserved only
        // while studio mode is active.
        return keyBindings.MatchesAction(
                KeyBindingAction.ToggleStudioMode,
                key,
                modifiers)
            || keyBindings.MatchesAction(
                KeyBindingAction.ToggleTeleprompterPlayback,
                key,
                modifiers)
            || (CanExecute(KeyBindingAction.ExitStudioMode, isStudioModeActive)
                && keyBindings.MatchesAction(
                    KeyBindingAction.ExitStudioMode,
                    key,
                    modifiers));
    }
}
