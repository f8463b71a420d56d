/*
 * Handles pastes into the reference URL box by reading the clipboard text and offering it to the
 * view model to add automatically, inserting it into the box only when the view model declines it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Controls.Dialogs;

/// <summary>AI generation wizard with reference image support.</summary>
public partial class AiGenerationWizardWindow : Window
{
    private async void OnReferenceUrlBoxPasted(object? sender, RoutedEventArgs e)
    {
        // Returning early without setting Handled leaves the normal paste in place; the flag
        // ignores a second paste while one is still being awaited.
        if (sender is not TextBox textBox || _vm == null || _isHandlingReferenceUrlPaste || !_vm.CanAutoAddPastedUrl)
        {
            return;
        }

        // Set before any await, so the built-in paste does not also insert the text.
        e.Handled = true;
        _isHandlingReferenceUrlPaste = true;
        try
        {
            var clipboard = TopLevel.GetTopLevel(textBox)?.Clipboard;
            var pastedText = clipboard == null ? null : await clipboard.TryGetTextAsync();
            if (!string.IsNullOrEmpty(pastedText) &&
                !await _vm.TryAutoAddPastedUrlAsync(pastedText!))
            {
                // Because the default paste was suppressed, this puts the text in place of the
                // selection.
                textBox.SelectedText = pastedText;
            }
        }
        catch (TimeoutException)
        {
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("AiGeneration", ex);
        }
        finally
        {
            // Cleared on every path, including errors, so later pastes are not ignored.
            _isHandlingReferenceUrlPaste = false;
        }
    }
}
