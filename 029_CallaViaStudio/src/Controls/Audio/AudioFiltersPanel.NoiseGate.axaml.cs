/*
 * Builds the noise gate settings view in code: a level meter sits above a five-row grid of
 * labelled sliders. BuildNoiseGateSettings stacks the meter and the grid, then calls
 * AddParameterRow once per gate parameter. Every binding is a bare path resolved against the
 * inherited DataContext, so values appear only once the returned control sits under an object
 * exposing those properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using CallaVia.Studio.Helpers;

namespace CallaVia.Studio.Controls.Audio;

public partial class AudioFiltersPanel : UserControl
{
    internal static Control BuildNoiseGateSettings()
    {
        var panel = new StackPanel { Spacing = 4d };

        var meter = new FilterLevelMeter { Height = 14d };
        panel.Children.Add(meter);
        // The meter reads the same two threshold properties the first two sliders edit, so
        // dragging either slider moves its marker on the meter.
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

        // Example: the open threshold resets to -26, ranges -96 to 0 in 1 dB ticks, and shows as
        // "-26 dB".
        AddParameterRow(grid, 0, "AudioFilters_NoiseGate_OpenThreshold", "OpenThresholdDb", -26d, -96d, 0d, 1d, "{0:F0} dB");
        AddParameterRow(grid, 1, "AudioFilters_NoiseGate_CloseThreshold", "CloseThresholdDb", -32d, -96d, 0d, 1d, "{0:F0} dB");
        AddParameterRow(grid, 2, "AudioFilters_NoiseGate_Attack", "AttackTimeMs", 25d, 1d, 500d, 1d, "{0} ms");
        AddParameterRow(grid, 3, "AudioFilters_NoiseGate_Hold", "HoldTimeMs", 200d, 0d, 1000d, 10d, "{0} ms");
        AddParameterRow(grid, 4, "AudioFilters_NoiseGate_Release", "ReleaseTimeMs", 150d, 1d, 1000d, 10d, "{0} ms");

        return panel;
    }

    /// <summary>
    /// Column 0 takes the label, star column 1 gives the slider the leftover width, and column 2
    /// holds the value text; row must be one of the grid's five rows.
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
        // The label follows the resource observable, so its text updates whenever that resource
        // value changes.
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
        // TwoWay lets dragging write into the property and lets outside changes move the slider.
        slider.Bind(Slider.ValueProperty, new Binding(propertyPath) { Mode = BindingMode.TwoWay });

        var value = new TextBlock();
        grid.Children.Add(value);
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 2);
        value.Classes.Add("param-value");
        // F0 rounds to whole decibels, e.g. -25.6 shows "-26 dB", while "{0}" prints the raw
        // double.
        value.Bind(TextBlock.TextProperty, new Binding(propertyPath) { StringFormat = valueFormat });
    }
}
