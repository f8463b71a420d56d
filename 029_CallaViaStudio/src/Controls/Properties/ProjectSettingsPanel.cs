using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia;
using System;
using System.Linq;

namespace CallaVia.Studio.Controls.Properties;

public partial class ProjectSettingsPanel : UserControl
{
    public static readonly StyledProperty<bool> IsInspectorProperty =
        AvaloniaProperty.Register<ProjectSettingsPanel, bool>(nameof(IsInspector));

    public bool IsInspector
    {
        get => GetValue(IsInspectorProperty);
        set => SetValue(IsInspectorProperty, value);
    }

    /// <summary>
    /// The parameterless constructor shows the Presentation section.
    /// </summary>
    public ProjectSettingsPanel()
        : this(ProjectSettingsSection.Presentation)
    {
    }

    private protected ProjectSettingsPanel(ProjectSettingsSection section)
    {
        InitializeComponent();
        KioskScenarioSearchDirectoriesList.ItemTemplate = new FuncDataTemplate<string>((_, _) => CreateKioskScenarioSearchDirectoryRow());
        ApplySection(section);
    }

    /// <summary>
    /// Sections are removed, not hidden, so a panel built for one section never shows the others.
    /// Background and transitions belong only to Presentation.
    /// </summary>
    private void ApplySection(ProjectSettingsSection section)
    {
        if (section != ProjectSettingsSection.Presentation)
        {
            Sections.Children.Remove(PresentationBackgroundSection);
            Sections.Children.Remove(PresentationTransitionsSection);
        }

        if (section != ProjectSettingsSection.PresenterMode)
        {
            Sections.Children.Remove(PresenterModeSection);
        }
    }

    public event EventHandler? TeleprompterSettingsRequested;

    private void OnOpenTeleprompterSettingsClick(object? sender, RoutedEventArgs args)
    {
        TeleprompterSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void OnManageKioskScenariosClick(object? sender, RoutedEventArgs eventArgs)
    {
        // The pool can only be opened from the main window; hosted in any other top level, the
        // click does nothing.
        if (TopLevel.GetTopLevel(this) is not MainWindow mainWindow)
        {
            return;
        }

        await mainWindow.OpenKioskScenarioPoolFromSettingsAsync(mainWindow);
    }

    private async void OnBrowseKioskScenarioDirectoryClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is not ProjectPropertiesViewModel viewModel ||
            TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        var currentPath = viewModel.AppSettings.KioskScenarioDirectory;
        // Starts the picker at the current directory only when it still exists; otherwise the
        // platform default location is used.
        IStorageFolder? startFolder = System.IO.Directory.Exists(currentPath)
            ? await window.StorageProvider.TryGetFolderFromPathAsync(currentPath)
            : null;
        
        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = false,
            SuggestedStartLocation = startFolder
        });

        // A cancelled picker returns no folders, and a non-local folder yields null; both leave
        // the setting unchanged.
        var selectedPath = folders.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return;
        }

        viewModel.AppSettings.KioskScenarioDirectory = selectedPath;
        viewModel.AppSettings.Save();
    }

    private async void OnAddKioskScenarioSearchDirectoryClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (DataContext is not ProjectPropertiesViewModel viewModel ||
            TopLevel.GetTopLevel(this) is not Window window)
        {
            return;
        }

        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = true
        });
        // Paths the platform can't map to a local file system are dropped; Cast only narrows
        // string? to string after the null/whitespace filter.
        var selectedPaths = folders
            .Select(folder => folder.TryGetLocalPath())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .ToList();
        if (selectedPaths.Count == 0)
        {
            return;
        }

        // Builds a new collection rather than mutating the existing one, so the setter runs. Paths
        // already present are appended again; nothing deduplicates.
        viewModel.AppSettings.KioskScenarioSearchDirectories =
        [
            .. viewModel.AppSettings.KioskScenarioSearchDirectories,
            .. selectedPaths
        ];
        viewModel.AppSettings.Save();
    }

    private void OnRemoveKioskScenarioSearchDirectoryClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is not Button { CommandParameter: string path } ||
            DataContext is not ProjectPropertiesViewModel viewModel)
        {
            return;
        }

        // Removal ignores case, so every entry matching the button's path in any casing is
        // dropped, including duplicates.
        viewModel.AppSettings.KioskScenarioSearchDirectories = viewModel.AppSettings
            .KioskScenarioSearchDirectories
            .Where(existing => !string.Equals(existing, path, StringComparison.OrdinalIgnoreCase))
            .ToList();
        viewModel.AppSettings.Save();
    }
}
