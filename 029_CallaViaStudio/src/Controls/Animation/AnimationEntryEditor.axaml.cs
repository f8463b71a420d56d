/*
 * Forwards UI events from this Avalonia control to the AnimationInspectorViewModel in its
 * DataContext. The repeat count is committed on Enter or when focus leaves, and Escape cancels a
 * pending trigger target pick. Delete runs the view model's remove command unless focus is in text
 * entry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CallaVia.Studio.ViewModels.Animation;

namespace CallaVia.Studio.Controls.Animation;

public partial class AnimationEntryEditor : UserControl
{
    public AnimationEntryEditor() => InitializeComponent();

    /// <summary>
    /// Null when DataContext is missing or of another type, so every handler then does nothing.
    /// </summary>
    private AnimationInspectorViewModel? ViewModel => DataContext as AnimationInspectorViewModel;
    private void OnApplyEffectOptions(object? sender, RoutedEventArgs e) => ViewModel?.ApplyEffectOptions();
    private void OnRepeatCountKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        ViewModel?.CommitRepeatCount();
        e.Handled = true;
    }
    private void OnRepeatCountLostFocus(object? sender, RoutedEventArgs e) => ViewModel?.CommitRepeatCount();

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // Checked before the text-entry guard, so Escape cancels picking even while a text field
        // has focus.
        if (e.Key == Key.Escape && ViewModel is { IsPickingTriggerTarget: true })
        {
            ViewModel.CancelTriggerTargetPick();
            e.Handled = true;
            return;
        }
        var topLevel = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        // Returning here leaves Delete to the text control instead of removing the entry.
        if (CallaVia.Studio.Services.KeyboardShortcutInputGuard.IsTextEntry(e.Source, topLevel))
        {
            return;
        }

        if (e.Key == Key.Delete && ViewModel is { } viewModel && viewModel.RemoveCommand.CanExecute(null))
        {
            viewModel.RemoveCommand.Execute(null);
            e.Handled = true;
        }
    }
}
