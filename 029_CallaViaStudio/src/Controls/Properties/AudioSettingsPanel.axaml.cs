/*
 * Code-behind for an Avalonia user control that loads its markup and passes a click on to the
 * audio settings view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class AudioSettingsPanel : UserControl
{
    public AudioSettingsPanel()
    {
        InitializeComponent();
    }

    private void OnUseSystemDefaultClick(object sender, RoutedEventArgs e)
    {
        // A null or other-typed DataContext makes the click do nothing.
        if (DataContext is AudioSettingsViewModel vm)
        {
            vm.UseSystemDefaultMonitoringDevice();
        }
    }
}
