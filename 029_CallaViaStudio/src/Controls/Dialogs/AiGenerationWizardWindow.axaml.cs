/*
 * Code-behind for the AI generation wizard dialog. It tracks the view model currently set as
 * DataContext and listens to its PropertyChanged so the single primary button's label, visibility
 * and enabled state follow the wizard step. Clicks on that button prepare source text or start
 * generation, depending on the step. Files reach the view model from a file picker or a clipboard
 * paste, and pasted text is offered as a URL. Closing the window cancels work and detaches the
 * listener.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CallaVia.Studio.ViewModels.AiGeneration;
using CallaVia.Studio.Ai.Documents;

namespace CallaVia.Studio.Controls.Dialogs;

public partial class AiGenerationWizardWindow : Window
{
    /// <summary>
    /// The view model that is currently subscribed, kept so its handler can be removed when
    /// DataContext changes or the window closes.
    /// </summary>
    private AiGenerationWizardViewModel? _vm;
    /// <summary>
    /// Guard set while a paste is being awaited, so a second paste event arriving meanwhile is
    /// ignored.
    /// </summary>
    private bool _isHandlingReferenceUrlPaste;

    public AiGenerationWizardWindow()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        Opened += OnOpened;
        Closing += OnClosing;

        // If the named button is missing from the markup, no click is wired and
        // UpdatePrimaryButton returns early.
        if (PrimaryButton is not null)
            PrimaryButton.Click += OnPrimaryClick;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // Scroll the step content back to the top whenever the wizard is opened.
        Dispatcher.UIThread.Post(() => InputScrollViewer.Offset = new Vector(0, 0), DispatcherPriority.Background);
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Closing the window through any path cancels any in-flight generation.
        _vm?.Cancel();

        if (_vm is not null)
            _vm.PropertyChanged -= OnVmPropertyChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detach from the previous view model so it stops driving this window's button and
        // handlers are not stacked.
        if (_vm is not null)
            _vm.PropertyChanged -= OnVmPropertyChanged;

        // Any DataContext of another type yields null, leaving the button as it was.
        _vm = DataContext as AiGenerationWizardViewModel;

        if (_vm is not null)
            _vm.PropertyChanged += OnVmPropertyChanged;

        // Refresh at once, because the new view model raises no change event for the state it
        // already has.
        UpdatePrimaryButton();
    }

    private void OnThemeRequestBringIntoView(object? sender, RoutedEventArgs e)
    {
        // The first theme is not brought into view, so the grid stays where it is.
        var source = (e.Source as Control)?.DataContext as ThemeOption
                     ?? ((sender as ListBox)?.SelectedItem as ThemeOption);
        // When _vm is null the lifted comparison is false, so the event is never suppressed;
        // themes are matched by Id.
        if (_vm?.Themes.Length > 0 && source?.Id == _vm.Themes[0].Id)
            e.Handled = true;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three properties affect the button, so other changes are skipped.
        if (e.PropertyName is nameof(AiGenerationWizardViewModel.Step)
            or nameof(AiGenerationWizardViewModel.CanAdvanceFromInput)
            or nameof(AiGenerationWizardViewModel.CanGenerate))
        {
            UpdatePrimaryButton();
        }
    }

    private void UpdatePrimaryButton()
    {
        if (PrimaryButton is null || _vm is null)
            return;

        // Example: on Input with CanAdvanceFromInput false the button shows "continue" but is
        // disabled; any step other than Input or EditText hides it.
        switch (_vm.Step)
        {
            case AiGenerationWizardStep.Input:
                PrimaryButton.IsVisible = true;
                PrimaryButton.Content = GetString("AiGen_Continue", "Продолжить");
                PrimaryButton.IsEnabled = _vm.CanAdvanceFromInput;
                break;
            case AiGenerationWizardStep.EditText:
                PrimaryButton.IsVisible = true;
                PrimaryButton.Content = GetString("AiGen_GenerateSlides", "Сгенерировать слайды");
                PrimaryButton.IsEnabled = _vm.CanGenerate;
                break;
            default:
                PrimaryButton.IsVisible = false;
                break;
        }
    }

    private async void OnPrimaryClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;

        // Acts on the step at click time; the resulting Step change updates the button through
        // OnVmPropertyChanged. Other steps do nothing.
        switch (_vm.Step)
        {
            case AiGenerationWizardStep.Input:
                _vm.PrepareSourceText();
                break;
            case AiGenerationWizardStep.EditText:
                await _vm.GeneratePresentationAsync();
                break;
        }
    }

    private async void OnPickFiles(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;

        var storageProvider = StorageProvider;
        var filePickerOpenOptions = new FilePickerOpenOptions
        {
            Title = GetString("AiGen_PickFile", "Выбрать файл"),
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(GetString("AiGen_Documents", "Документы"))
                {
                    // Each accepted extension gets a "*" prefix, so ".docx" becomes the pattern
                    // "*.docx".
                    Patterns = DocumentTextExtractor.AcceptedExtensions.Select(ext => "*" + ext).ToList()
                }
            }
        };

        var files = await storageProvider.OpenFilePickerAsync(filePickerOpenOptions);
        // When no files are chosen, nothing is passed to the view model.
        if (files.Count == 0)
            return;

        // LocalPath turns each file URI into a filesystem path.
        var paths = files.Select(file => file.Path.LocalPath);
        await _vm.AddFilesAsync(paths);
    }

    private async void OnReferenceUrlPastingFromClipboard(object? sender, RoutedEventArgs e)
    {
        if (_vm is null || _isHandlingReferenceUrlPaste)
            return;

        try
        {
            var clipboard = Clipboard;
            if (clipboard is null)
                return;

            string? text;
            // Files are read only when more sources can be taken and the clipboard holds files.
            // Otherwise the paste falls through to plain-text URL handling.
            if (_vm.CanAcceptReferences)
            {
                var storageItems = await clipboard.TryGetFilesAsync();
                if (storageItems?.Length > 0)
                {
                    _isHandlingReferenceUrlPaste = true;
                    // The text box is emptied and the pasted files go to the view model as sources
                    // instead of being read as URL text.
                    ReferenceUrlsTextBox.Clear();
                    await _vm.AddFilesAsync(storageItems.Select(item => item.Path.LocalPath));
                    return;
                }
            }

            text = await clipboard.TryGetTextAsync();
            // Blank text, or a view model that cannot auto-add a URL now, ends the paste here.
            if (string.IsNullOrWhiteSpace(text) || !_vm.CanAutoAddPastedUrl)
                return;

            _isHandlingReferenceUrlPaste = true;
            await _vm.TryAutoAddPastedUrlAsync(text);
        }
        finally
        {
            // Runs on every exit, including the early returns and exceptions, so later pastes are
            // handled again.
            _isHandlingReferenceUrlPaste = false;
        }
    }

    /// <summary>
    /// Close raises Closing, so OnClosing cancels generation on this path as well.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Looks the key up through the window's resources; a missing key or a non-string value yields
    /// the fallback.
    /// </summary>
    private string GetString(string key, string fallback)
        => this.TryFindResource(key, out var value) && value is string text ? text : fallback;
}
