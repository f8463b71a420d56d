/*
 * Immutable value records that report a hotkey registration result and a failed cleanup of one
 * binding.
 */
using System;
using Avalonia.Input;
using CallaVia.Studio.Models;

namespace CallaVia.Studio.Services.Hotkeys;

/// <summary>
/// NativeError defaults to 0 when only a status is given.
/// </summary>
public readonly record struct GlobalHotkeyRegistration(
    GlobalHotkeyStatus Status,
    int NativeError = 0);

public readonly record struct GlobalHotkeyCleanupFailure(
    KeyBindingAction Action,
    Key Key,
    KeyModifiers Modifiers,
    int NativeError);
