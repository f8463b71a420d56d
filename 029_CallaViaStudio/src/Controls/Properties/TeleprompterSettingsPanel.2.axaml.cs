using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class TeleprompterSettingsPanel : UserControl
{
    /// <summary>
    /// When true the XAML adds the tool-panel class, which removes the card chrome and padding and
    /// hides the heading and playback buttons.
    /// </summary>
    public static readonly StyledProperty<bool> IsToolPanelProperty = AvaloniaProperty.Register<TeleprompterSettingsPanel, bool>(nameof(IsToolPanel));

    public static readonly StyledProperty<bool> ShowTextEditorProperty = AvaloniaProperty.Register<TeleprompterSettingsPanel, bool>(nameof(ShowTextEditor));

    public static readonly StyledProperty<bool> ShowAppearanceProperty = AvaloniaProperty.Register<TeleprompterSettingsPanel, bool>(nameof(ShowAppearance));

    public static readonly StyledProperty<LocalizationService?> LocalizationServiceProperty
        = AvaloniaProperty.Register<TeleprompterSettingsPanel, LocalizationService?>(nameof(LocalizationService));

    public TeleprompterSettingsPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when DataContext is anything other than a CameraPipViewModel, so every handler
    /// null-checks it.
    /// </summary>
    private CameraPipViewModel? PiP => DataContext as CameraPipViewModel;

    private void OnTeleprompterPlaybackClick(object? sender, RoutedEventArgs e)
    {
        PiP?.ToggleTeleprompterScrollCommand.Execute(null);
    }

    private void OnTeleprompterResetClick(object? sender, RoutedEventArgs e)
    {
        PiP?.ResetTeleprompterPresentationCommand.Execute(null);
    }

    private void OnAlignmentClick(object? sender, RoutedEventArgs e)
    {
        // Tag must hold a TextAlignment value; buttons without one, or a panel with no
        // CameraPipViewModel context, are ignored rather than throwing.
        if (sender is Button button && button.Tag is Avalonia.Media.TextAlignment alignment && PiP is not null)
        {
            PiP.TeleprompterTextAlignment = alignment;
        }
    }
}
