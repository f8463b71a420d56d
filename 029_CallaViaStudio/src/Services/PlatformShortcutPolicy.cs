using System;
using Avalonia.Input;

namespace CallaVia.Studio.Services;

/// <summary>
/// Keeps shortcut platform policy independent of the control that exposes it.
/// </summary>
public static class PlatformShortcutPolicy
{
    /// <summary>
    /// Gets the editing-command modifier for the running operating system.
    /// </summary>
    public static KeyModifiers PrimaryModifier(bool isMacOS) =>
        isMacOS ? KeyModifiers.Meta : KeyModifiers.Control;

    /// <summary>
    /// Reports whether the platform editing-command modifier was pressed.
    /// </summary>
    public static bool HasPrimaryModifier(KeyModifiers modifiers) =>
        HasPrimaryModifier(modifiers, OperatingSystem.IsMacOS());

    /// <summary>
    /// Reports whether the platform editing-command modifier was pressed.
    /// </summary>
    public static bool HasPrimaryModifier(KeyModifiers modifiers, bool isMacOS) =>
        modifiers.HasFlag(PrimaryModifier(isMacOS));
}
