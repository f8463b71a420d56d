/*
 * Lists material search results and lets the user open the selected one through a delegate
 * supplied by the caller, or show it in the platform file manager. Selection changes turn the two
 * action buttons on or off. Double-tap and the open button share one path, which closes the window
 * only on success. Exceptions from either action are caught, and closing the window disposes a
 * disposable DataContext.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.Dialogs;

public partial class StudioMaterialSearchWindow : Window
{
    /// <summary>
    /// Stays null when the parameterless constructor is used, and then opening does nothing; a true
    /// result means the project opened.
    /// </summary>
    private readonly Func<Window, string, Task<bool>> _openInStudio;

    public StudioMaterialSearchWindow()
    {
        InitializeComponent();
    }

    internal StudioMaterialSearchWindow(Func<Window, string, Task<bool>> openInStudio) : this()
    {
        _openInStudio = openInStudio ?? throw new ArgumentNullException(nameof(openInStudio));
    }

    private async void OnResultDoubleTapped(object? sender, TappedEventArgs eventArgs)
    {
        eventArgs.Handled = true;
        await OpenInStudioSelectedAsync();
    }

    private void OnResultSelectionChanged(object? sender, SelectionChangedEventArgs eventArgs)
    {
        var result = SelectedResult;
        // The open button is both hidden and disabled unless the selected result reports it can be
        // opened.
        OpenInStudioButton.IsEnabled = result?.CanOpenInStudio == true;
        OpenInStudioButton.IsVisible = result?.CanOpenInStudio == true;
        ShowInFileManagerButton.IsEnabled = result != null;
    }

    private async void OnOpenInStudioClick(object? sender, RoutedEventArgs eventArgs)
    {
        await OpenInStudioSelectedAsync();
    }

    private void OnShowInFileManagerClick(object? sender, RoutedEventArgs eventArgs)
    {
        var result = SelectedResult;
        if (result == null)
        {
            return;
        }

        try
        {
            Process.Start(CreateFileManagerStartInfo(result.FullPath));
        }
        catch (Exception)
        {
            // File-manager launching is a convenience action and should not disturb the search UI.
        }
    }

    private StudioMaterialSearchResult? SelectedResult => ResultsList.SelectedItem as StudioMaterialSearchResult;

    private async Task OpenInStudioSelectedAsync()
    {
        var result = SelectedResult;
        if (result?.CanOpenInStudio != true || _openInStudio == null)
        {
            return;
        }

        try
        {
            // Only a true result closes the window; false or an exception leaves the search open
            // for another pick.
            if (await _openInStudio(this, result.FullPath))
            {
                Close();
            }
        }
        catch (Exception)
        {
            // Keep the search session open unless a project has been opened.
        }
    }

    private static ProcessStartInfo CreateFileManagerStartInfo(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // The path is quoted by hand because Arguments is a single string, so paths with
            // spaces stay one argument.
            return new ProcessStartInfo("explorer.exe")
            {
                Arguments = "/select,\"" + path + "\""
            };
        }

        if (OperatingSystem.IsMacOS())
        {
            return new ProcessStartInfo("open")
            {
                ArgumentList = { "-R", path }
            };
        }

        // xdg-open is given the parent folder, or the path itself when GetDirectoryName returns
        // null, such as for a root.
        return new ProcessStartInfo("xdg-open")
        {
            UseShellExecute = false,
            ArgumentList = { Path.GetDirectoryName(path) ?? path }
        };
    }

    private void OnClosed(object? sender, EventArgs eventArgs)
    {
        if (DataContext is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }
}
