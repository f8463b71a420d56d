using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.OutputGraph;

namespace CallaVia.Studio.Controls.OutputGraph
{
    public partial class OutputGraphPanel : UserControl
    {
        private static Control BuildStreamOutputEditor()
        {
            var panel = new StackPanel { Spacing = 4 };

            panel.Children.Add(CreateFieldLabel("OutputGraph_Protocol"));
            var protocolBox = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemsSource = OutputEnumSources.StreamingProtocols
            };
            // Two-way bindings write edits straight back to the DataContext of the output being
            // edited; both editors assume that context has the named properties.
            protocolBox.Bind(ComboBox.SelectedItemProperty, new Binding("Protocol") { Mode = BindingMode.TwoWay });
            panel.Children.Add(protocolBox);

            panel.Children.Add(CreateFieldLabel("OutputGraph_Url"));
            panel.Children.Add(CreateTextInput("Url"));

            panel.Children.Add(CreateFieldLabel("OutputGraph_StreamKey"));
            var streamKeyBox = CreateTextInput("StreamKey");
            // Masks the key on screen only; the bound StreamKey value is the plain text.
            streamKeyBox.PasswordChar = '•';
            panel.Children.Add(streamKeyBox);

            panel.Children.Add(CreateFieldLabel("OutputGraph_AudioBus"));
            panel.Children.Add(CreateAudioBusSelector("AudioBusId"));

            return panel;
        }

        private static Control BuildNdiOutputEditor()
        {
            var panel = new StackPanel { Spacing = 4 };

            panel.Children.Add(CreateFieldLabel("OutputGraph_SourceName"));
            panel.Children.Add(CreateTextInput("SourceName"));

            panel.Children.Add(CreateFieldLabel("OutputGraph_AudioBus"));
            panel.Children.Add(CreateAudioBusSelector("AudioBusId"));

            return panel;
        }

        private static TextBox CreateTextInput(string path)
        {
            var textBox = new TextBox();
            textBox.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            return textBox;
        }

        private static ComboBox CreateAudioBusSelector(string selectedBusPath)
        {
            var comboBox = new ComboBox();
            // Bus list comes from the enclosing UserControl's DataContext, not the row's own
            // DataContext, which holds only the output's settings. Without the ancestor lookup the
            // list would be empty. It is taken once attached and kept when the editor leaves the
            // tree, so the selection is not cleared and written back as a null bus; the selection
            // is bound only after the list is in, as setting the list would reset it and write the
            // bus back.
            comboBox.AttachedToVisualTree += (_, _) =>
            {
                if (comboBox.ItemsSource is not null) return;
                comboBox.ItemsSource = (comboBox.FindAncestorOfType<UserControl>()?.DataContext as OutputGraphViewModel)?.AudioBusOptions;
                comboBox.Bind(ComboBox.SelectedValueProperty, new Binding(selectedBusPath) { Mode = BindingMode.TwoWay });
            };
            // Selection is matched by the bus Id, so the bound AudioBusId stays an identifier and
            // the item objects can be rebuilt without losing the choice.
            comboBox.SelectedValueBinding = new Binding("Id");
            // A null bound value never selects an item by value, though the default bus's Id is
            // null, and refilling the list when the buses change drops the selection but keeps the
            // value; so whenever the list changes the option with the bound value is selected.
            comboBox.ItemsView.CollectionChanged += (_, _) => comboBox.SelectedItem ??=
                comboBox.Items.OfType<AudioOutputBusOption>().FirstOrDefault(bus => bus.Id == comboBox.SelectedValue as string);
            return comboBox;
        }
    }
}
