/*
 * Builds two form fields, each a label stacked over a text box. The label text follows a resource
 * entry, so it updates when that resource changes. The text box binds two-way to DeviceName or
 * MonitorKey on whatever DataContext the field inherits, so edits flow back to that object.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;

namespace CallaVia.Studio.Controls.OutputGraph;

public partial class OutputGraphPanel : UserControl
{
    private static Control BuildDeviceNameField()
    {
        var panel = new StackPanel { Spacing = 4 };

        var label = new TextBlock();
        label.Classes.Add("field-label");
        label.Bind(TextBlock.TextProperty, label.GetResourceObservable("OutputGraph_DeviceName"));
        panel.Children.Add(label);

        var input = new TextBox();
        input.Bind(TextBox.TextProperty, new Binding("DeviceName") { Mode = BindingMode.TwoWay });
        panel.Children.Add(input);

        return panel;
    }

    private static Control BuildMonitorKeyField()
    {
        var panel = new StackPanel { Spacing = 4 };

        var label = new TextBlock();
        label.Classes.Add("field-label");
        label.Bind(TextBlock.TextProperty, label.GetResourceObservable("OutputGraph_MonitorKey"));
        panel.Children.Add(label);

        var input = new TextBox();
        input.Bind(TextBox.TextProperty, new Binding("MonitorKey") { Mode = BindingMode.TwoWay });
        panel.Children.Add(input);

        return panel;
    }
}
