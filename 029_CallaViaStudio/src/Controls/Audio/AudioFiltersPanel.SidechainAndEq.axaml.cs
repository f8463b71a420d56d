/*
 * Builds, in code, the controls for a clip's compressor sidechain source and a three-band
 * equaliser. Every binding without a resource key has no explicit source, so it resolves against
 * the inherited DataContext. The sidechain builder stacks two labels in one Panel and shows only
 * one at a time. The equaliser builder calls AddEqBand once per row, so each band gets a label, a
 * gain slider and a text readout bound to the same gain property.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using CallaVia.Studio.Helpers;
using Avalonia;

namespace CallaVia.Studio.Controls.Audio;

/// <summary>
/// Panel for editing the audio filters of a clip: compressor sidechain source
/// and a three-band equaliser.
/// </summary>
public partial class AudioFiltersPanel : UserControl
{
    /// <summary>
    /// The sections cover positive, negative and zero values: 2 gives "+2.0 dB", -4.5 gives "-4.5
    /// dB", and -0.04 rounds to zero and takes the third section, giving "0.0 dB".
    /// </summary>
    private const string GainFormat = "{0:+0.0;-0.0;0.0} dB";

    /// <summary>
    /// Shows "own signal" when the compressor keys on the clip itself,
    /// otherwise the name of the sidechain source.
    /// </summary>
    internal static Control BuildSidechainSource()
    {
        var panel = new Panel();

        var ownLabel = new TextBlock();
        // The text comes from a resource observable, so it follows changes to that resource rather
        // than being read once.
        ownLabel.Bind(TextBlock.TextProperty, ownLabel.GetResourceObservable("AudioFilters_Compressor_SidechainOwn"));
        ownLabel.Bind(Visual.IsVisibleProperty, new Binding("IsSidechainOwn"));
        panel.Children.Add(ownLabel);

        var sourceLabel = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        sourceLabel.Bind(TextBlock.TextProperty, new Binding("SidechainSourceName"));
        // The "!" negates IsSidechainOwn, so exactly one of the two overlapping labels is visible.
        sourceLabel.Bind(Visual.IsVisibleProperty, new Binding("!IsSidechainOwn"));
        panel.Children.Add(sourceLabel);

        return panel;
    }

    /// <summary>
    /// Three-band equaliser: label, gain slider and formatted value per band.
    /// </summary>
    internal static Control BuildEqBands()
    {
        // The star middle column lets each slider take the width left over by the label and value
        // columns.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 0d,
            RowSpacing = 2d
        };

        AddEqBand(grid, 0, "AudioFilters_Eq_Low", "AudioFilters_Eq_Low_Hint", "LowGainDb");
        AddEqBand(grid, 1, "AudioFilters_Eq_Mid", "AudioFilters_Eq_Mid_Hint", "MidGainDb");
        AddEqBand(grid, 2, "AudioFilters_Eq_High", "AudioFilters_Eq_High_Hint", "HighGainDb");

        return grid;
    }

    private static void AddEqBand(Grid grid, int row, string labelKey, string hintKey, string gainProperty)
    {
        var label = new TextBlock();
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        label.Classes.Add("param-label");
        label.Bind(TextBlock.TextProperty, label.GetResourceObservable(labelKey));
        label.Bind(ToolTip.TipProperty, label.GetResourceObservable(hintKey));
        grid.Children.Add(label);

        var slider = new Slider();
        // This registers 0 dB, the flat setting, as the slider's default through the SliderReset
        // helper.
        SliderReset.SetDefaultValue(slider, 0d);
        Grid.SetRow(slider, row);
        Grid.SetColumn(slider, 1);
        slider.Classes.Add("param-slider");
        slider.Minimum = -20d;
        slider.Maximum = 20d;
        slider.TickFrequency = 0.5;
        // TwoWay writes slider moves back to the gain property, which the value text in column 2
        // also reads.
        slider.Bind(Slider.ValueProperty, new Binding(gainProperty) { Mode = BindingMode.TwoWay });
        grid.Children.Add(slider);

        var value = new TextBlock();
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 2);
        value.Classes.Add("param-value");
        value.Bind(TextBlock.TextProperty, new Binding(gainProperty) { StringFormat = GainFormat });
        grid.Children.Add(value);
    }
}
