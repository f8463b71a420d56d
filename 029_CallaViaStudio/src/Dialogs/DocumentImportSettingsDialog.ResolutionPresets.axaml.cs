/*
 * Collects document import settings: a language choice and a resolution preset. OK checks that a
 * resolution is selected, copies the chosen values into the public properties and closes with
 * true. Cancel closes with null, so callers should read the properties only after a true result.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using CallaVia.Studio.Localization;
using CallaVia.Studio.MediaPlayer;

namespace CallaVia.Studio.Dialogs;

public partial class DocumentImportSettingsDialog : Window
{
    /// <summary>
    /// Combo item pairing a language code with its label; OK treats an empty code as no language.
    /// </summary>
    public sealed class LanguageOption
    {
        public LanguageOption(string code, string display)
        {
            LanguageCode = code;
            DisplayName = display;
        }

        public string LanguageCode { get; }
        public string DisplayName { get; }
    }

    /// <summary>
    /// Item template that shows the item itself as wrapped, centred text; the pathless Binding
    /// binds to the item.
    /// </summary>
    private static readonly FuncDataTemplate<object> WrappedTextTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding(),
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
    });

    public ObservableCollection<LanguageOption> Languages { get; } = new();

    public string? SelectedLanguageCode { get; private set; }
    public int RenderWidth { get; private set; }
    public int RenderHeight { get; private set; }
    public PdfImportResolutionPreset SelectedResolutionPreset { get; private set; }

    public DocumentImportSettingsDialog()
    {
        InitializeComponent();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        // Without a selected resolution the dialog stays open and shows a localized error instead.
        if (ResolutionCombo.SelectedItem is not PdfImportResolutionOption option)
        {
            InvalidParamsTextBlock.Text = L("Document_ImportResolutionRequired");
            InvalidParamsTextBlock.IsVisible = true;
            return;
        }

        // Reset first so that an unselected language or one with an empty code yields null.
        SelectedLanguageCode = null;
        if (LanguageCombo.SelectedItem is LanguageOption lang)
            SelectedLanguageCode = string.IsNullOrEmpty(lang.LanguageCode) ? null : lang.LanguageCode;

        RenderWidth = option.Width;
        RenderHeight = option.Height;
        SelectedResolutionPreset = option.Preset;
        Close(true);
    }

    private static string L(string key) => LocalizationManager.Instance.Get(key);
}
