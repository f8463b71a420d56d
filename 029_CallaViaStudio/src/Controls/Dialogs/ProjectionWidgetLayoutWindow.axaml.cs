/*
 * Avalonia dialog bound to a monitor projection item; it closes itself but only raises an event
 * for snapshot toggles, leaving the owner to act.
 */
using System;
using Avalonia.Controls;

namespace CallaVia.Studio.Controls.Dialogs;

public partial class ProjectionWidgetLayoutWindow : Window
{
    internal event EventHandler? SnapshotToggleRequested;

    public ProjectionWidgetLayoutWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the markup loads before the DataContext is set.
    /// </summary>
    internal ProjectionWidgetLayoutWindow(CallaVia.Studio.ViewModels.Managers.MonitorProjectionItem monitor)
        : this()
    {
        DataContext = monitor;
    }

    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    /// <summary>
    /// Does nothing when no handler is subscribed.
    /// </summary>
    private void OnSnapshotToggleClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => SnapshotToggleRequested?.Invoke(this, EventArgs.Empty);
}
