/*
 * Avalonia user control that, when loaded, runs the asynchronous check on its dependencies
 * settings view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class DependenciesSettingsPanel : UserControl
{
    public DependenciesSettingsPanel()
    {
        InitializeComponent();
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // A null or different DataContext skips the check.
        if (DataContext is DependenciesSettingsViewModel vm)
        {
            await vm.CheckAsync();
        }
    }
}
