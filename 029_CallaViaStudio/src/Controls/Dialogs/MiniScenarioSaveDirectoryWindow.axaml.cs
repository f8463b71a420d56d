/*
 * Shows a list of directory names and closes with the selected name as its result, or with null
 * when cancelled.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CallaVia.Studio.Controls.Dialogs;

internal sealed partial class MiniScenarioSaveDirectoryWindow : Window
{
    internal MiniScenarioSaveDirectoryWindow()
    {
        InitializeComponent();
    }

    internal MiniScenarioSaveDirectoryWindow(IReadOnlyList<string> directories)
        : this()
    {
        DirectoryList.ItemsSource = directories;
        // Preselects the first entry so Save works at once; an empty list leaves nothing selected.
        DirectoryList.SelectedIndex = directories.Count > 0 ? 0 : -1;
    }

    private void OnCancelClick(object? sender, RoutedEventArgs eventArgs)
    {
        Close(null);
    }

    private void OnSaveClick(object? sender, RoutedEventArgs eventArgs)
    {
        // With no selection, Save does nothing and the window stays open.
        if (DirectoryList.SelectedItem is string directoryName)
        {
            Close(directoryName);
        }
    }
}
