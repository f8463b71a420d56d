/*
 * Creates the audio filters panel and builds its noise gate settings in code: a level meter above
 * a grid of five labelled sliders. The constructor loads the panel's markup.
 * BuildNoiseGateSettings stacks the meter and grid and calls AddParameterRow for open threshold,
 * close threshold, attack, hold and release. Each binding is a path resolved against the inherited
 * DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using CallaVia.Studio.Helpers;

namespace CallaVia.Studio.Controls.Audio;

public partial class AudioFiltersPanel : UserControl
{
    public AudioFiltersPanel()
    {
        // Loads the markup-defined content of the panel; without it the control stays empty.
        InitializeComponent();
    }

    internal static Control BuildNoiseGateSettings()
    {
        var panel = new StackPanel { Spacing = 4d };

        var meter = new FilterLevelMeter { Height = 14d };
        panel.Children.Add(meter);
        // The meter shares these threshold paths with the first two sliders, so slider edits show
        // up as meter markers.
        meter.Bind(FilterLevelMeter.OpenThresholdDbProperty, new Binding("OpenThresholdDb"));
        meter.Bind(FilterLevelMeter.CloseThresholdDbProperty, new Binding("CloseThresholdDb"));

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 0d,
            RowSpacing = 2d
        };
        panel.Children.Add(grid);

        AddParameterRow(grid, 0, "AudioFilters_NoiseGate_OpenThreshold", "OpenThresholdDb", -26d, -96d, 0d, 1d, "{0:F0} dB");
        AddParameterRow(grid, 1, "AudioFilters_NoiseGate_CloseThreshold", "CloseThresholdDb", -32d, -96d, 0d, 1d, "{0:F0} dB");
        // Time parameters bind to AttackMs, HoldMs and ReleaseMs; e.g. hold resets to 200 ms
        // within 0 to 1000 in 10 ms ticks.
        AddParameterRow(grid, 2, "AudioFilters_NoiseGate_Attack", "AttackMs", 25d, 1d, 500d, 1d, "{0} ms");
        AddParameterRow(grid, 3, "AudioFilters_NoiseGate_Hold", "HoldMs", 200d, 0d, 1000d, 10d, "{0} ms");
        AddParameterRow(grid, 4, "AudioFilters_NoiseGate_Release", "ReleaseMs", 150d, 1d, 1000d, 10d, "{0} ms");

        return panel;
    }

    /// <summary>
    /// Each row puts its label, slider and value text in columns 0, 1 and 2 of the given row.
    /// </summary>
    private static void AddParameterRow(
        Grid grid,
        int row,
        string labelResourceKey,
        string propertyPath,
        double defaultValue,
        double minimum,
        double maximum,
        double tickFrequency,
        string valueFormat)
    {
        var label = new TextBlock();
        grid.Children.Add(label);
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        label.Classes.Add("param-label");
        // Label text tracks the resource observable, so it updates when that resource changes.
        label.Bind(TextBlock.TextProperty, label.GetResourceObservable(labelResourceKey));

        var slider = new Slider();
        grid.Children.Add(slider);
        SliderReset.SetDefaultValue(slider, defaultValue);
        Grid.SetRow(slider, row);
        Grid.SetColumn(slider, 1);
        slider.Classes.Add("param-slider");
        slider.Minimum = minimum;
        slider.Maximum = maximum;
        slider.TickFrequency = tickFrequency;
        // TwoWay keeps the slider and the bound property in step in both directions.
        slider.Bind(Slider.ValueProperty, new Binding(propertyPath) { Mode = BindingMode.TwoWay });

        var value = new TextBlock();
        grid.Children.Add(value);
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 2);
        value.Classes.Add("param-value");
        // The value text shows the same property through valueFormat, e.g. 25 as "25 ms".
        value.Bind(TextBlock.TextProperty, new Binding(propertyPath) { StringFormat = valueFormat });
    }
}
