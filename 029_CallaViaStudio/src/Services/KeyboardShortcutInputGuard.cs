/*
 * Decides how keyboard input is treated before general shortcut handling: save shortcuts can be
 * dispatched through the key binding service on their own, and focus checks report whether input
 * belongs to an editing control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using CallaVia.Studio.Models;

namespace CallaVia.Studio.Services;

internal static class KeyboardShortcutInputGuard
{
    internal static bool TryDispatchDocumentSaveShortcut(
        IKeyBindingService service,
        Key key,
        KeyModifiers modifiers,
        System.Predicate<KeyBindingAction> canExecute,
        bool isMacOS)
    {
        // The platform's primary modifier is required and Alt is rejected, so only
        // primary-modifier chords reach the binding service; the filter passes just Save and
        // SaveAs, and only when canExecute allows them.
        if (!PlatformShortcutPolicy.HasPrimaryModifier(modifiers, isMacOS)
            || modifiers.HasFlag(KeyModifiers.Alt))
            return false;

        return service.HandleKeyPress(key, modifiers, action =>
            action is KeyBindingAction.Save or KeyBindingAction.SaveAs
                && canExecute(action),
            KeyBindingScope.Application);
    }

    internal static bool IsTextEntry(object? eventSource, object? focusedElement = null) =>
        IsInsideTextBox(eventSource) || IsInsideTextBox(focusedElement);

    private static bool IsInsideTextBox(object? candidate)
    {
        if (candidate is TextBox or NumericUpDown or AutoCompleteBox
            or ComboBox or Slider or MenuItem)
            return true;
        if (candidate is not Visual visual) return false;

        foreach (var ancestor in visual.GetVisualAncestors())
            if (ancestor is TextBox or NumericUpDown or AutoCompleteBox
                or ComboBox or Slider or MenuItem)
                return true;
        return false;
    }
}
