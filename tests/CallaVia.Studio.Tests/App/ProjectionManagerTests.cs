/*
 * Checks how a ProjectionManager built over a headless window stores per-monitor overlay choices
 * in AppSettings. CreateMonitor shows a window so its Screens list exists, passes that list to
 * RefreshMonitors and requires exactly one monitor row. Each test then edits that row and reads
 * the settings back.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Managers;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public sealed class ProjectionManagerTests
{
    // Only the monitor rows and their settings are exercised: no projection opens, so the capture,
    // input, teleprompter and key services are not reached.
    private static (ProjectionManager Manager, AppSettings Settings, MonitorProjectionItem Monitor) CreateMonitor()
    {
        var settings = new AppSettings();
        var manager = new ProjectionManager(null!, new RecordingStatusViewModel(), new StreamingStatusViewModel(),
            null!, settings, null!, null!, null!, null!, null!);
        var window = new Window();
        window.Show();
        manager.RefreshMonitors(window.Screens!.All);
        // Assert.Single fails the test if the headless platform reports anything other than one
        // screen.
        return (manager, settings, Assert.Single(manager.Monitors));
    }

    [AvaloniaFact]
    public void WidgetTogglesGoToTheSharedSettingsAndGridToTheMonitor()
    {
        var (_, settings, monitor) = CreateMonitor();

        monitor.Widgets.Single(widget => widget.Kind == OverlayWidgetKind.Clock).IsEnabled = true;
        monitor.ShowGrid = true;

        // Widget toggles land in the shared ProjectionWidgets block, while the grid flag is kept
        // under the monitor's own id, so the shared ShowGrid stays false.
        Assert.Contains(OverlayWidgetKind.Clock, settings.ProjectionWidgets!.EnabledWidgets!);
        Assert.False(settings.ProjectionWidgets.ShowGrid);
        Assert.True(settings.ProjectionOverlays![monitor.MonitorId].ShowGrid);
    }

    [AvaloniaFact]
    public void MovingAWidgetDownStoresTheOrderAndItsNeighbours()
    {
        var (_, settings, monitor) = CreateMonitor();
        var first = monitor.Widgets[0];

        // Moving index 0 down swaps it with index 1. The stored WidgetOrder then has its kind at
        // 1, it can move up, and the widget now at 0 cannot.
        first.MoveDownCommand.Execute(null);

        Assert.Same(first, monitor.Widgets[1]);
        Assert.Equal(first.Kind, settings.ProjectionWidgets!.WidgetOrder![1]);
        Assert.True(first.CanMoveUp);
        Assert.False(monitor.Widgets[0].CanMoveUp);
    }
}
