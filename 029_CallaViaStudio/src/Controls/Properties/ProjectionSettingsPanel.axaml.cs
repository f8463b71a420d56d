using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.ViewModels.Managers;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>The projection page of the studio settings: each monitor with its projection switch and overlay widgets.</summary>
public partial class ProjectionSettingsPanel : UserControl
{
    public ProjectionSettingsPanel()
    {
        InitializeComponent();
    }

    private void OnRefreshClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ProjectionManager projection)
            projection.RefreshMonitors();
    }
}
