/*
 * Code-behind for a settings panel that edits the recording output directory and starts account
 * initialization. On each data context change and on load, it refreshes the output path preview
 * and then initializes the page's account model. Button handlers pass user choices to the general
 * settings view model: a folder picker, Videos directory shortcuts, and placeholder insertion into
 * the output text box.
 */
#pragma warning disable CS0108, CS0114, CS8618, CA1416, CA1422

using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.IO;
using CallaVia.Studio.Core.Settings;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class GeneralSettingsPanel : UserControl
{
    public GeneralSettingsPanel()
    {
        InitializeComponent();
        // Both events run the refresh, so account initialization can be requested more than once.
        DataContextChanged += (_, _) => RefreshContext();
        Loaded += (_, _) => RefreshContext();
    }

    private GeneralSettingsPageViewModel? Page => DataContext as GeneralSettingsPageViewModel;

    private GeneralSettingsViewModel? Vm => Page?.General;

    private void RefreshContext()
    {
        if (Vm is not { } vm)
            return;

        vm.RefreshOutputPathPreview();
        InitializeAccount();
    }

    /// <summary>
    /// This is async void, so failures are caught and logged under "Auth" here rather than rethrown
    /// on the caller's context.
    /// </summary>
    private async void InitializeAccount()
    {
        if (Page?.Account is not { } account)
            return;

        try
        {
            await account.InitializeAsync();
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("Auth", ex);
        }
    }

    private async void OnBrowseOutputDirectory(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Vm is not { } vm ||
            TopLevel.GetTopLevel(this) is not { } topLevel)
        {
            return;
        }

        // The picker starts in the non-common Videos directory unless there is no path error and
        // the search root exists on disk.
        string fallbackDir = RecordingPathTemplate.VideosDirectory(common: false);
        if (!vm.HasOutputPathError && vm.GetOutputDirectorySearchRoot() is { Length: > 0 } base_ &&
            Directory.Exists(base_))
        {
            fallbackDir = base_;
        }

        IStorageFolder? start = await topLevel.StorageProvider.TryGetFolderFromPathAsync(fallbackDir);
        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = LocalizationManager.Instance.Get("SelectOutputFolder"),
            AllowMultiple = false,
            SuggestedStartLocation = start
        });

        // A cancelled picker returns an empty list, and a folder without a local path is ignored.
        if (folders.Count > 0 &&
            folders[0].TryGetLocalPath() is { Length: > 0 } folder)
        {
            vm.UseLiteralOutputDirectory(folder);
        }
    }

    private void OnVideosDirectoryClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // A Tag of "common" selects the common Videos directory; any other or missing Tag
            // selects the non-common one.
            Vm?.UseVideosDirectory((button.Tag as string) == "common");
        }
    }

    private void OnPathPlaceholderClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button button &&
            button.Tag is string placeholder &&
            Vm is { } vm)
        {
            TextBox textBox = this.FindControl<TextBox>("OutputDirectoryBox")!;
            int caretIndex = vm.InsertOutputPathPlaceholder(placeholder, textBox.SelectionStart, textBox.SelectionEnd);
            // The text is updated before the caret moves, so the returned index points into the
            // new text.
            textBox.SetCurrentValue(TextBox.TextProperty, vm.OutputDirectory);
            textBox.Focus();
            textBox.CaretIndex = caretIndex;
            textBox.SelectionStart = caretIndex;
            textBox.SelectionEnd = caretIndex;
        }
    }
}
