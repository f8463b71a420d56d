using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CallaVia.Studio.Converters;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class LightControlPanel
{
    private static IMultiValueConverter CreateDeviceGroupSelectionConverter() => new DeviceGroupSelectionConverter();

    /// <summary>One light group: its name, an edit button and a delete button that asks first (OnRemoveClick).</summary>
    private Control BuildGroupItem()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 4,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        grid.Children.Add(name);

        var edit = new Button { ClickMode = ClickMode.Press, MinHeight = 44 };
        Grid.SetColumn(edit, 1);
        edit.Bind(ContentControl.ContentProperty, Res("SmartDevices_Edit"));
        edit.Bind(Button.CommandProperty, AncestorBinding(nameof(LightControlViewModel.EditGroupCommand)));
        edit.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(edit);

        var remove = new Button { ClickMode = ClickMode.Press, MinHeight = 44 };
        Grid.SetColumn(remove, 2);
        remove.Bind(ContentControl.ContentProperty, Res("Delete"));
        remove.Bind(AutomationProperties.NameProperty, Res("Delete"));
        remove.Bind(Button.CommandProperty, AncestorBinding(nameof(LightControlViewModel.DeleteGroupCommand)));
        remove.Bind(Button.CommandParameterProperty, new Binding());
        remove.AddHandler(Button.ClickEvent, OnRemoveClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        grid.Children.Add(remove);

        return grid;
    }

    private static Panel BuildGroupRowsPanel() => new StackPanel { Spacing = 6 };

    /// <summary>One group or role row: its name, and on/off buttons that switch all of its devices.</summary>
    private static Control BuildGroupRowItem()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 4 };
        grid.Bind(Visual.IsVisibleProperty, new Binding(nameof(LightControlViewModel.LightGroupRow.HasDevices)));

        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(LightControlViewModel.LightGroupRow.DisplayName)));
        grid.Children.Add(name);

        var on = ActionButton(nameof(LightControlViewModel.LightGroupRow.TurnOnCommand));
        Grid.SetColumn(on, 1);
        on.MinHeight = 44;
        on.Bind(ContentControl.ContentProperty, Res("TurnOn"));
        grid.Children.Add(on);

        var off = ActionButton(nameof(LightControlViewModel.LightGroupRow.TurnOffCommand));
        Grid.SetColumn(off, 2);
        off.MinHeight = 44;
        off.Bind(ContentControl.ContentProperty, Res("TurnOff"));
        grid.Children.Add(off);

        return grid;
    }
}
