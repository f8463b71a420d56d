/*
 * Shows a modal list of strings and returns the one the user picks, or null. ChooseAsync fills the
 * list, shows the window over the owner, and closes it with null if the token is cancelled. The
 * Select button is enabled only while a string is selected.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace CallaVia.Studio.Controls.Properties;

public partial class NativeModel3DArchiveDialog : Window
{
    public NativeModel3DArchiveDialog()
    {
        InitializeComponent();
        Opened += OnOpened;
    }

    internal static async Task<string?> ChooseAsync(Window owner, IReadOnlyList<string> models, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var dialog = new NativeModel3DArchiveDialog();
        dialog.Models.ItemsSource = models;
        var selection = dialog.ShowDialog<string?>(owner);
        // The callback can run on any thread, so the close is posted to the UI thread. The
        // visibility check skips a dialog that has already closed.
        using var registration = cancellationToken.Register(() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (dialog.IsVisible)
                dialog.Close(null);
        }));
        var result = await selection;
        // A cancelled close also yields null, so checking again makes the method throw instead.
        cancellationToken.ThrowIfCancellationRequested();
        return result;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        Models.Focus();
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        SelectButton.IsEnabled = Models.SelectedItem is string;
    }

    private void OnSelect(object? sender, RoutedEventArgs e)
    {
        if (Models.SelectedItem is string selectedModel)
            Close(selectedModel);
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }
}
