/*
 * Drives an image element's property panel: one button resets the image framing, and the other
 * finds the selected element that owns these properties and opens the AI image picker to replace
 * its image.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Helpers;
using CallaVia.Studio.Services.AiImages;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class ImagePropertiesPanel : UserControl
{
    public ImagePropertiesPanel()
    {
        InitializeComponent();

        // 当面板进入视觉树时,补一次 StretchCombo 的 ItemsSource。
        AttachedToVisualTree += (_, _) =>
        {
            // Only an empty ItemsSource is filled, so reattaching the panel never replaces one
            // already set.
            if (this.FindControl<ComboBox>("StretchCombo") is { ItemsSource: null } stretchCombo)
            {
                stretchCombo.ItemsSource = DomainConverters.StretchOptions;
            }
        };
    }

    /// <summary>
    /// Null for any other data context, so both click handlers then do nothing.
    /// </summary>
    private ImageProperties? Props => DataContext as ImageProperties;

    private void OnSelectImageClick(object? sender, RoutedEventArgs e)
    {
        var properties = Props;
        var mainViewModel = App.Services?.GetService<MainViewModel>();
        var aiImageLauncher = App.Services?.GetService<AiImagePickerLauncher>();
        if (properties is null || mainViewModel is null || aiImageLauncher is null)
        {
            return;
        }

        var scene = mainViewModel.Project?.Project?.CurrentScene;
        // Reference matching picks the selected element that owns this exact properties instance.
        var element = mainViewModel.Selection.SelectedElements.FirstOrDefault(candidate =>
            ReferenceEquals(candidate.Properties, properties));

        if (scene is null || element is null)
        {
            return;
        }

        // Falls back to the desktop main window; the owner may still be null and is passed on as
        // is.
        var owner = TopLevel.GetTopLevel(this) as Window
            ?? (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        aiImageLauncher.OpenForReplace(mainViewModel, scene, element, properties, owner);
    }

    private void OnResetFrameClick(object? sender, RoutedEventArgs e)
    {
        Props?.ResetFrameView();
    }
}
