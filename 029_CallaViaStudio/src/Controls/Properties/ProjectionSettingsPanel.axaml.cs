using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.ViewModels.Managers;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>The monitors a scene can be projected on, each with its projection switch and widgets.</summary>
public partial class ProjectionSettingsPanel : UserControl
{
    public ProjectionSettingsPanel()
    {
        InitializeComponent();
    }

    private void OnRefreshMonitors(object? sender, RoutedEventArgs args)
        => (DataContext as ProjectionManager)?.RefreshMonitors();
}
