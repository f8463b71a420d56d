/*
 * Registers two Avalonia styled properties on the teleprompter settings panel and exposes its
 * DataContext typed as a CameraPipViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class TeleprompterSettingsPanel : UserControl
{
    /// <summary>
    /// With no default supplied, this property starts as false.
    /// </summary>
    public static readonly StyledProperty<bool> ShowAppearanceProperty = AvaloniaProperty.Register<TeleprompterSettingsPanel, bool>(nameof(ShowAppearance));

    public bool ShowAppearance
    {
        get => GetValue(ShowAppearanceProperty);
        set => SetValue(ShowAppearanceProperty, value);
    }

    /// <summary>
    /// With no default supplied, this property starts as null.
    /// </summary>
    public static readonly StyledProperty<LocalizationService?> LocalizationServiceProperty
        = AvaloniaProperty.Register<TeleprompterSettingsPanel, LocalizationService?>(nameof(LocalizationService));

    /// <summary>
    /// Yields null rather than throwing when DataContext is unset or holds any other type, because
    /// it uses an as cast.
    /// </summary>
    private CameraPipViewModel? PiP => DataContext as CameraPipViewModel;

}
