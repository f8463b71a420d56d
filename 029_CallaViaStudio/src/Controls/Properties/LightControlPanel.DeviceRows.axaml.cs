/*
 * Builds the controls for list rows in code, with their bindings resolved against each row's
 * DataContext. The discovered-device row is a grid with the name and address stacked in the first
 * column and a select button in the last. The button reaches a command on the enclosing list's
 * view model.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

public partial class LightControlPanel : UserControl
{
    private static Control BuildDiscoveredDeviceRow()
    {
        // Column 0 takes the remaining width, column 1 is a fixed 8-pixel gap, and column 2 fits
        // the button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,Auto"),
            Margin = new Avalonia.Thickness(0, 4, 0, 4)
        };

        var textPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(textPanel);

        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        textPanel.Children.Add(nameText);

        var detailText = new TextBlock
        {
            FontSize = 11
        };
        detailText.Bind(TextBlock.TextProperty, new Binding("Address"));
        // The resource observable keeps the colour in step if the MutedColor resource changes
        // later.
        detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("MutedColor"));
        textPanel.Children.Add(detailText);

        var selectButton = new Button
        {
            MinHeight = 44,
            ClickMode = ClickMode.Press
        };
        Grid.SetColumn(selectButton, 2);
        selectButton.Bind(ContentControl.ContentProperty, selectButton.GetResourceObservable("SmartDevices_DiscoverySelect"));
        // The row's own DataContext supplies Name and Address, so the command is taken from the
        // nearest ItemsControl ancestor's DataContext instead.
        selectButton.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(LightControlViewModel.UseDiscoveredDeviceCommand))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty binding passes the row's whole DataContext as the command argument.
        selectButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(selectButton);

        return grid;
    }

    private static Control BuildItemNameText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }

    private static Control BuildItemDisplayNameText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        return text;
    }
}
