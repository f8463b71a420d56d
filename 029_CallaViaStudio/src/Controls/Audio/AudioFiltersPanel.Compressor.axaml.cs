/*
 * Builds the compressor's editor in code as an eight-row grid with columns for label, control and
 * readout. The top row holds a sidechain source picker, the next two hold the detector-level and
 * gain-reduction meters, and the last five hold two-way sliders for the filter parameters.
 * Controls without an explicit source bind against the grid's inherited DataContext, and their
 * readouts format the same values. Labels, tooltips and placeholder text use dynamic resources, so
 * they update when the resource values change.
 */
using System.Collections;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using CallaVia.Studio.Helpers;
using CallaVia.Studio.ViewModels.Audio;

namespace CallaVia.Studio.Controls.Audio;

/// <summary>
/// Panel de edicion de un filtro de audio.
/// </summary>
public partial class AudioFiltersPanel : UserControl
{
    /// <summary>
    /// Fuentes disponibles para la sidechain.
    /// </summary>
    public static readonly StyledProperty<IEnumerable?> SidechainSourcesProperty =
        AvaloniaProperty.Register<AudioFiltersPanel, IEnumerable?>(nameof(SidechainSources));

    /// <summary>
    /// Wrapper over the styled property, so the list can be set, styled or bound like any Avalonia
    /// property.
    /// </summary>
    public IEnumerable? SidechainSources
    {
        get => GetValue(SidechainSourcesProperty);
        set => SetValue(SidechainSourcesProperty, value);
    }

    /// <summary>
    /// Construye el editor del compresor: sidechain, medidores y parametros.
    /// </summary>
    private static Control BuildSidechainSourceItem()
    {
        // Item view for each sidechain option: it shows the option's Name and ends long names with
        // an ellipsis instead of widening the combo box.
        var name = new TextBlock { TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(AudioSidechainSourceOption.Name)));
        return name;
    }

    /// <summary>
    /// The returned grid has no parent yet, so bindings without a Source resolve only once it is
    /// placed and inherits a DataContext exposing Ratio, ThresholdDb, AttackTimeMs, ReleaseTimeMs,
    /// OutputGainDb and SidechainSourceId.
    /// </summary>
    private Control BuildCompressorEditor()
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 0,
            RowSpacing = 2,
        };
        // Code-created controls are not registered by name automatically, so the grid gets its own
        // scope and each named control is registered in it explicitly.
        var nameScope = new NameScope();
        NameScope.SetNameScope(grid, nameScope);

        void AddLabel(int row, string resourceKey)
        {
            var label = new TextBlock();
            grid.Children.Add(label);
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            label.Classes.Add("param-label");
            label.Bind(TextBlock.TextProperty, new DynamicResourceExtension(resourceKey));
        }

        void AddValue(int row, BindingBase binding)
        {
            var value = new TextBlock();
            grid.Children.Add(value);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 2);
            value.Classes.Add("param-value");
            value.Bind(TextBlock.TextProperty, binding);
        }

        // TwoWay binding makes each drag write back to the view model property given by path,
        // while the default value is recorded on the slider through SliderReset.
        void AddSlider(int row, double defaultValue, double minimum, double maximum, double tickFrequency, string path)
        {
            var slider = new Slider();
            grid.Children.Add(slider);
            SliderReset.SetDefaultValue(slider, defaultValue);
            Grid.SetRow(slider, row);
            Grid.SetColumn(slider, 1);
            slider.Classes.Add("param-slider");
            slider.Minimum = minimum;
            slider.Maximum = maximum;
            slider.TickFrequency = tickFrequency;
            slider.Bind(Slider.ValueProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        }

        // Returns the meter so the readout next to it can bind directly to the meter's ValueDb.
        CompressorMeter AddMeter(int row, string name, CompressorMeterMode mode, string hintKey)
        {
            var meter = new CompressorMeter();
            grid.Children.Add(meter);
            Grid.SetRow(meter, row);
            Grid.SetColumn(meter, 1);
            meter.Name = name;
            nameScope.Register(name, meter);
            meter.Classes.Add("compressor-meter");
            meter.Mode = mode;
            meter.Bind(ToolTip.TipProperty, new DynamicResourceExtension(hintKey));
            return meter;
        }

        // Sidechain
        AddLabel(0, "AudioFilters_Compressor_Sidechain");

        var sidechainSource = new ComboBox();
        grid.Children.Add(sidechainSource);
        Grid.SetRow(sidechainSource, 0);
        Grid.SetColumn(sidechainSource, 1);
        Grid.SetColumnSpan(sidechainSource, 2);
        sidechainSource.Name = "CompressorSidechainSource";
        nameScope.Register("CompressorSidechainSource", sidechainSource);
        sidechainSource.Margin = new Thickness(6, 4, 6, 4);
        sidechainSource.MinHeight = 44;
        sidechainSource.Padding = new Thickness(8, 2, 8, 2);
        sidechainSource.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The source list is taken from the DataContext of the nearest UserControl ancestor rather
        // than from the grid's own DataContext.
        sidechainSource.Bind(ItemsControl.ItemsSourceProperty, new Binding($"DataContext.{nameof(AudioChannelViewModel.SidechainSources)}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // SelectedValue is each option's Id, and it is kept in sync two ways with
        // SidechainSourceId.
        sidechainSource.SelectedValueBinding = new Binding("Id");
        sidechainSource.Bind(ComboBox.SelectedValueProperty, new Binding("SidechainSourceId")
        {
            Mode = BindingMode.TwoWay,
            Converter = this.FindResource("SidechainSelection") as IValueConverter,
        });
        // The placeholder shows while no option is selected.
        sidechainSource.Bind(ComboBox.PlaceholderTextProperty, new DynamicResourceExtension("AudioFilters_Compressor_SidechainMissing"));
        sidechainSource.Bind(ToolTip.TipProperty, new DynamicResourceExtension("AudioFilters_Compressor_SidechainHint"));
        sidechainSource.Bind(AutomationProperties.NameProperty, new DynamicResourceExtension("AudioFilters_Compressor_Sidechain"));
        sidechainSource.ItemTemplate = new FuncDataTemplate<AudioSidechainSourceOption>((_, _) => BuildSidechainSourceItem());

        // Nivel del detector
        AddLabel(1, "AudioFilters_Compressor_Level");
        var levelMeter = AddMeter(1, "CompressorLevelMeter", CompressorMeterMode.DetectorLevel, "AudioFilters_Compressor_LevelHint");
        // F0 rounds to whole decibels, e.g. -12.4 shows "-12 dB", and a null value shows "—".
        AddValue(1, new Binding("ValueDb")
        {
            Source = levelMeter,
            StringFormat = "{0:F0} dB",
            TargetNullValue = "—",
        });

        // Reduccion de ganancia
        AddLabel(2, "AudioFilters_Compressor_Reduction");
        var reductionMeter = AddMeter(2, "CompressorReductionMeter", CompressorMeterMode.GainReduction, "AudioFilters_Compressor_ReductionHint");
        // One decimal place, e.g. 3.24 shows "3.2 dB".
        AddValue(2, new Binding("ValueDb")
        {
            Source = reductionMeter,
            StringFormat = "{0:F1} dB",
        });

        // Ratio
        AddLabel(3, "AudioFilters_Compressor_Ratio");
        // Defaults to 10 within 1 to 32 in 0.5 steps, and the readout shows e.g. 4 as "4.0:1".
        AddSlider(3, 10, 1, 32, 0.5, "Ratio");
        AddValue(3, new Binding("Ratio") { StringFormat = "{0:F1}:1" });

        // Umbral
        AddLabel(4, "AudioFilters_Compressor_Threshold");
        AddSlider(4, -18, -60, 0, 1, "ThresholdDb");
        AddValue(4, new Binding("ThresholdDb") { StringFormat = "{0:F0} dB" });

        // Ataque
        AddLabel(5, "AudioFilters_Compressor_Attack");
        // The {0} format prints the value unrounded, so a fractional attack such as 6.5 shows as
        // "6.5 ms".
        AddSlider(5, 6, 1, 500, 1, "AttackTimeMs");
        AddValue(5, new Binding("AttackTimeMs") { StringFormat = "{0} ms" });

        // Liberacion
        AddLabel(6, "AudioFilters_Compressor_Release");
        AddSlider(6, 60, 1, 1000, 10, "ReleaseTimeMs");
        AddValue(6, new Binding("ReleaseTimeMs") { StringFormat = "{0} ms" });

        // Ganancia de salida
        AddLabel(7, "AudioFilters_Compressor_OutputGain");
        AddSlider(7, 0, -32, 32, 1, "OutputGainDb");
        // Section format: positive values get a sign, e.g. 3 shows "+3.0 dB", -1.5 shows "-1.5
        // dB", and zero shows "0.0 dB".
        AddValue(7, new Binding("OutputGainDb") { StringFormat = "{0:+0.0;-0.0;0.0} dB" });

        return grid;
    }
}
