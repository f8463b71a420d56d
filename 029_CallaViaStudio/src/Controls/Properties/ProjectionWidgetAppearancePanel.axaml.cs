/*
 * Avalonia user control with a styled, bindable Monitor property holding a MonitorProjectionItem
 * for its markup to bind to.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CallaVia.Studio.ViewModels.Managers;

namespace CallaVia.Studio.Controls.Properties;

public partial class ProjectionWidgetAppearancePanel : UserControl
{
    public static readonly StyledProperty<MonitorProjectionItem?> MonitorProperty =
        AvaloniaProperty.Register<ProjectionWidgetAppearancePanel, MonitorProjectionItem?>(nameof(Monitor));

    public MonitorProjectionItem? Monitor
    {
        get => GetValue(MonitorProperty);
        set
        {
            // Only the same instance skips SetValue; an equal but distinct object still replaces
            // the stored value.
            if (ReferenceEquals(Monitor, value))
            {
                return;
            }

            SetValue(MonitorProperty, value);
        }
    }

    public ProjectionWidgetAppearancePanel()
    {
        // Loads the control's AXAML markup before any child controls exist.
        InitializeComponent();
    }
}
