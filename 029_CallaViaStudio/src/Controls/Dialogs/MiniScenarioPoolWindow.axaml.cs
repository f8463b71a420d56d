/*
 * Shows a list of scenario catalog entries and closes with a MiniScenarioPoolSelection naming the
 * chosen action. Add, Create and Deactivate close without a path. Edit, ExportText, Activate and
 * Delete carry the selected entry's path. Button enabling and the close checks both follow one
 * rule: Delete needs only a selection, while the other path-bearing actions need a selected entry
 * whose IsAvailable is true.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using CallaVia.Studio.Services.Mini.Scenarios.Desktop;

namespace CallaVia.Studio.Controls.Dialogs;

public partial class MiniScenarioPoolWindow : Window
{
    private readonly MiniScenarioPoolWindowModel _model;

    /// <summary>
    /// Delegates with an empty list, so nothing is preselected and only the path-free actions are
    /// usable.
    /// </summary>
    public MiniScenarioPoolWindow() : this(ImmutableArray<MiniScenarioCatalogEntry>.Empty)
    {
    }

    internal MiniScenarioPoolWindow(ImmutableArray<MiniScenarioCatalogEntry> entries)
    {
        _model = new MiniScenarioPoolWindowModel(entries);
        // Must run before ScenarioList and the buttons are touched below, since those named
        // controls come from the loaded markup.
        InitializeComponent();
        DataContext = _model;
        Opened += OnOpened;
        // Preselects the first active entry, or clears the selection when none is active.
        ScenarioList.SelectedItem = entries.FirstOrDefault(entry => entry.IsActive);
        // Called directly so the buttons match the preselected entry from the start.
        UpdateActionAvailability();
    }

    private MiniScenarioCatalogEntry? SelectedEntry => ScenarioList.SelectedItem as MiniScenarioCatalogEntry;

    private void OnOpened(object? sender, EventArgs eventArgs)
    {
        var screen = Screens.ScreenFromWindow(this);
        // A missing screen or a non-positive scaling would give an unusable divide, so the size
        // from markup is kept.
        if (screen is null || screen.Scaling <= 0)
        {
            return;
        }

        // Converts the working area from physical pixels to device-independent units. Example:
        // 1080 at scaling 1.5 gives 720, minus 32 gives 688, so MaxHeight becomes 640 and Height
        // becomes 540.
        var workingAreaHeight = screen.WorkingArea.Height / screen.Scaling;
        var availableHeight = Math.Max(MinHeight, workingAreaHeight - 32);
        MaxHeight = Math.Min(640, availableHeight);
        Height = Math.Min(540, MaxHeight);
    }

    private void OnAddClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        Close(new MiniScenarioPoolSelection(MiniScenarioPoolAction.Add));
    }

    private void OnCreateClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        Close(new MiniScenarioPoolSelection(MiniScenarioPoolAction.Create));
    }

    private void OnEditClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        CloseSelected(MiniScenarioPoolAction.Edit);
    }

    private void OnDeleteClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        CloseSelected(MiniScenarioPoolAction.Delete);
    }

    private void OnExportTextClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        CloseSelected(MiniScenarioPoolAction.ExportText);
    }

    private void OnActivateClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        CloseSelected(MiniScenarioPoolAction.Activate);
    }

    private void OnDeactivateClick(object? sender, Avalonia.Interactivity.RoutedEventArgs eventArgs)
    {
        Close(new MiniScenarioPoolSelection(MiniScenarioPoolAction.Deactivate));
    }

    private void OnScenarioDoubleTapped(object? sender, TappedEventArgs eventArgs)
    {
        // Double-tap activates only entries the Activate button would allow.
        if (SelectedEntry?.IsAvailable == true)
        {
            CloseSelected(MiniScenarioPoolAction.Activate);
        }
    }

    private void OnScenarioSelectionChanged(object? sender, SelectionChangedEventArgs eventArgs)
    {
        UpdateActionAvailability();
    }

    private void UpdateActionAvailability()
    {
        var selected = SelectedEntry;
        var hasSelection = selected is not null;
        var selectedIsAvailable = selected?.IsAvailable == true;
        DeleteButton.IsEnabled = hasSelection;
        EditButton.IsEnabled = selectedIsAvailable;
        ExportTextButton.IsEnabled = selectedIsAvailable;
        ActivateButton.IsEnabled = selectedIsAvailable;
    }

    /// <summary>
    /// Rechecks the enabling rule at close time, so a stale or unavailable selection never closes
    /// the window with Edit, ExportText or Activate.
    /// </summary>
    private void CloseSelected(MiniScenarioPoolAction action)
    {
        var selected = SelectedEntry;
        var requiresAvailableEntry = action is MiniScenarioPoolAction.Edit or
                                               MiniScenarioPoolAction.ExportText or
                                               MiniScenarioPoolAction.Activate;
        if (selected is null || requiresAvailableEntry && !selected.IsAvailable)
        {
            return;
        }

        Close(new MiniScenarioPoolSelection(action, selected.Path));
    }
}
