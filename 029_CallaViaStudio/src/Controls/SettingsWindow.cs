/*
 * Puts the settings pages in a 1100 by 760 window centred on its owner, with the given settings
 * view model as DataContext and a title that follows the "Settings" resource.
 */
using Avalonia.Controls;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls;

/// <summary>Window that shows the settings pages of <see cref="SettingsView"/>.</summary>
public class SettingsWindow : Window
{
    public SettingsWindow(SettingsViewModel settings)
    {
        DataContext = settings;
        Width = 1100;
        Height = 760;
        MinWidth = 760;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Bind(TitleProperty, this.GetResourceObservable("Settings"));
        Content = new SettingsView();
    }
}
