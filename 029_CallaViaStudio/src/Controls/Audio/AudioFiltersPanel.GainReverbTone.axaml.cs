/*
 * Holds the parameter sets for the gain, reverb and tone filters and builds the panel's gain row.
 * Each nested class keeps its values in private fields, and each setter calls OnChanged only when
 * SetField reports a change. BuildGainRow lays out a label, a slider and a value text in three
 * columns; the slider and both text displays bind to GainDb by name, so they all follow the same
 * value.
 */
namespace CallaVia.Studio.Controls.Audio;

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using CallaVia.Studio.Audio.Filters;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Filters;
using CallaVia.Studio.Helpers;

public partial class AudioFiltersPanel : UserControl
{
    public sealed class GainControl : NotifyBase
    {
        private double _db;

        public double Db
        {
            get => _db;
            set
            {
                // Only a change reported by SetField triggers OnChanged, so repeated writes of an
                // equal value cause no extra notification.
                if (SetField(ref _db, value)) OnChanged();
            }
        }
    }

    public sealed class ReverbControl : NotifyBase
    {
        /// <summary>
        /// These are the starting values of a new reverb; the setters do no clamping, so any value
        /// is stored as given.
        /// </summary>
        private double _reverb = 0.25, _delay = 0.04;
        private int _taps = 6;
        private double _decay = 0.52, _reflections = 0.35;
        /// <summary>
        /// _feedback starts at the default of 0.
        /// </summary>
        private double _feedback;

        public double Reverb
        {
            get => _reverb;
            set
            {
                if (SetField(ref _reverb, value)) OnChanged();
            }
        }

        public double Delay
        {
            get => _delay;
            set
            {
                if (SetField(ref _delay, value)) OnChanged();
            }
        }

        public int Taps
        {
            get => _taps;
            set
            {
                if (SetField(ref _taps, value)) OnChanged();
            }
        }

        public double Decay
        {
            get => _decay;
            set
            {
                if (SetField(ref _decay, value)) OnChanged();
            }
        }
        public double Reflections
        {
            get => _reflections;
            set
            {
                if (SetField(ref _reflections, value)) OnChanged();
            }
        }
        public double Feedback
        {
            get => _feedback;
            set
            {
                if (SetField(ref _feedback, value)) OnChanged();
            }
        }
    }

    public sealed class ToneControl : NotifyBase
    {
        /// <summary>
        /// The high-pass starts at 80 and the low-pass at 15000; the setters never compare the two,
        /// so each can be set on its own.
        /// </summary>
        private double _highPass = 80, _lowPass = 15000;

        public double HighPass
        {
            get => _highPass;
            set
            {
                if (SetField(ref _highPass, value)) OnChanged();
            }
        }

        public double LowPass
        {
            get => _lowPass;
            set
            {
                if (SetField(ref _lowPass, value)) OnChanged();
            }
        }
    }

    // Gain row: label, slider (-32..+32 dB) and the current value.
    private static Control BuildGainRow()
    {
        // With Auto,*,Auto, the label and the value take their natural widths and the slider fills
        // the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var label = new TextBlock();
        grid.Children.Add(label);
        Grid.SetColumn(label, 0);
        label.Classes.Add("param-label");
        label.Bind(TextBlock.TextProperty, label.GetResourceObservable("AudioFilters_Gain_GainDb"));

        var slider = new Slider();
        grid.Children.Add(slider);
        // Registers 0 as the slider's reset target with SliderReset.
        SliderReset.SetDefaultValue(slider, 0d);
        Grid.SetColumn(slider, 1);
        slider.Classes.Add("param-slider");
        // A range of -32 to 32 with ticks every 1 gives 65 tick positions.
        slider.Minimum = -32;
        slider.Maximum = 32;
        slider.TickFrequency = 1;
        // The binding has no source here, so it resolves GainDb against the DataContext the row
        // inherits: the filter row's GainFilter.
        slider.Bind(RangeBase.ValueProperty, new Binding(nameof(GainFilter.GainDb)) { Mode = BindingMode.TwoWay });
        // The tooltip shows one decimal, so 3.14 appears as "3.1 dB".
        slider.Bind(ToolTip.TipProperty, new Binding(nameof(GainFilter.GainDb)) { StringFormat = "{0:F1} dB" });

        var value = new TextBlock();
        grid.Children.Add(value);
        Grid.SetColumn(value, 2);
        value.Classes.Add("param-value");
        // The three format sections sign the value: 2.5 becomes "+2.5 dB", -2.5 becomes "-2.5 dB",
        // and 0 or 0.04 becomes "0.0 dB".
        value.Bind(TextBlock.TextProperty, new Binding(nameof(GainFilter.GainDb)) { StringFormat = "{0:+0.0;-0.0;0.0} dB" });

        return grid;
    }
}
