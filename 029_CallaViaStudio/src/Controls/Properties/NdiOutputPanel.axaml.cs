/*
 * Code-behind for a properties panel that loads its layout and, on a button click, asks the system
 * service to open a website.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Controls.Properties;

public partial class NdiOutputPanel : UserControl
{
    public NdiOutputPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing if the service provider is null or no ISystemService is registered, because
    /// both lookups are null-conditional.
    /// </summary>
    private void OnNdiWebsiteClick(object? sender, RoutedEventArgs e)
    {
        (App.Services?.GetService(typeof(ISystemService)) as ISystemService)
            ?.OpenUrl("https://ndi.video/");
    }
}
