/*
 * Builds, in code, the card that shows one light device: its name, its IP address, a group picker
 * and edit, power and remove buttons. Paths given as bare `Binding`s read from the card's own
 * DataContext, which is named with `LightDevice` members. Commands and the group list come through
 * `AncestorBinding` from the DataContext of the nearest `ItemsControl` above the card. Brushes,
 * texts and fonts come from resource observables, so they follow resource changes after the card
 * is built.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using global::CallaVia.Studio.ViewModels;
using CallaVia.Studio.Services.LightControl;

namespace CallaVia.Studio.Controls.Properties;

public partial class LightControlPanel : UserControl
{
    /// <summary>
    /// Each call returns a new card with no DataContext of its own. It only works where its
    /// DataContext is a device and an `ItemsControl` ancestor exists; otherwise the relative and
    /// ancestor bindings resolve to nothing.
    /// </summary>
    private Control BuildLightCard()
    {
        var border = new Border
        {
            Padding = new Thickness(10, 10, 10, 10),
            Margin = new Thickness(0, 4, 0, 4),
            BorderThickness = new Thickness(1, 1, 1, 1)
        };
        // A resource observable pushes a new value whenever the named resource changes, unlike a
        // one-time lookup.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("GhostColor"));
        border.Bind(Border.CornerRadiusProperty, border.GetResourceObservable("SmCornerRadius"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderColor"));

        var content = new StackPanel { Spacing = 8 };
        border.Child = content;

        var header = new StackPanel();
        content.Children.Add(header);

        var nameText = new TextBlock();
        header.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new Binding(nameof(LightDevice.Name)));
        nameText.FontWeight = FontWeight.Medium;
        nameText.FontSize = 12;
        nameText.TextWrapping = TextWrapping.Wrap;

        var subTypeText = new TextBlock();
        header.Children.Add(subTypeText);
        subTypeText.Bind(TextBlock.TextProperty, new Binding(nameof(LightDevice.IpAddress)));
        subTypeText.FontSize = 10;
        subTypeText.Bind(TextBlock.ForegroundProperty, subTypeText.GetResourceObservable("MutedColor"));
        subTypeText.Bind(TextBlock.FontFamilyProperty, subTypeText.GetResourceObservable("MonospaceFontFamily"));
        subTypeText.Margin = new Thickness(0, 2, 0, 0);

        // The star column takes whatever width the three Auto button columns leave. For example,
        // with 300 px of content, the combo gets 300 − 3×44 − 3×4 = 156 px.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            ColumnSpacing = 4
        };
        content.Children.Add(grid);

        var groupCombo = new ComboBox();
        grid.Children.Add(groupCombo);
        groupCombo.FontSize = 12;
        groupCombo.MinHeight = 44;
        groupCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
        // An empty `Binding` puts the whole DataContext, the device, into `Tag`, so code that gets
        // this combo as sender can reach its device.
        groupCombo.Bind(Control.TagProperty, new Binding());
        groupCombo.Bind(ItemsControl.ItemsSourceProperty, AncestorBinding(nameof(LightControlViewModel.AvailableDeviceGroups)));
        // `Direct` is listed next to `Bubble` so that the handler also fires when the event is
        // raised with that strategy on the combo itself.
        groupCombo.AddHandler(SelectingItemsControl.SelectionChangedEvent, OnRoleComboSelectionChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The selected item is computed one-way from the device's `GroupId` and the group list. A
        // pick made by the user is not written back through this binding, so any group change has
        // to go through the selection handler.
        var selection = new MultiBinding
        {
            Converter = (IMultiValueConverter)this.FindResource("DeviceGroupSelectionConverter"),
            Mode = BindingMode.OneWay
        };
        selection.Bindings.Add(new Binding(nameof(LightDevice.GroupId)));
        selection.Bindings.Add(AncestorBinding(nameof(LightControlViewModel.AvailableDeviceGroups)));
        selection.Bindings.Add(AncestorBinding(nameof(LightControlViewModel.AvailableDeviceGroups) + "." + nameof(LightControlViewModel.DeviceGroupItem.DisplayName)));
        // The converter runs again whenever any of the three inputs changes.
        groupCombo.Bind(SelectingItemsControl.SelectedItemProperty, selection);
        // Both template arguments are ignored, so every group item gets the same built text
        // element, which binds to its own item.
        groupCombo.ItemTemplate = new FuncDataTemplate<LightControlViewModel.DeviceGroupItem>((_, _) => BuildItemDisplayNameText());

        var editButton = new Button();
        grid.Children.Add(editButton);
        Grid.SetColumn(editButton, 1);
        editButton.Bind(Button.CommandProperty, AncestorBinding(nameof(LightControlViewModel.EditDeviceCommand)));
        editButton.Bind(Button.CommandParameterProperty, new Binding());
        // `Press` fires the command on pointer press rather than on release.
        editButton.ClickMode = ClickMode.Press;
        editButton.Padding = new Thickness(0, 0, 0, 0);
        editButton.Width = 44;
        editButton.MinHeight = 44;
        editButton.Bind(ToolTip.TipProperty, editButton.GetResourceObservable("SmartDevices_EditDevice"));
        editButton.Bind(AutomationProperties.NameProperty, editButton.GetResourceObservable("SmartDevices_EditDevice"));
        editButton.Content = new MaterialIcon { Kind = (MaterialIconKind)5173, Width = 20, Height = 20 };

        var powerButton = new ToggleButton();
        grid.Children.Add(powerButton);
        Grid.SetColumn(powerButton, 2);
        // One-way, so the checked look only reflects `IsOnState`. The actual switch happens
        // through `ToggleCommand`, which gets the device from `CommandParameter`.
        powerButton.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(LightDevice.IsOnState)) { Mode = BindingMode.OneWay });
        powerButton.Bind(Button.CommandProperty, AncestorBinding(nameof(LightControlViewModel.ToggleCommand)));
        powerButton.Bind(Button.CommandParameterProperty, new Binding());
        powerButton.ClickMode = ClickMode.Press;
        // The click handler runs alongside the bound command, not instead of it.
        powerButton.AddHandler(Button.ClickEvent, OnPowerClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        powerButton.Padding = new Thickness(0, 0, 0, 0);
        powerButton.Width = 44;
        powerButton.MinHeight = 44;
        powerButton.Bind(ToolTip.TipProperty, powerButton.GetResourceObservable("SmartDevices_TogglePower"));
        powerButton.Bind(AutomationProperties.NameProperty, powerButton.GetResourceObservable("SmartDevices_TogglePower"));
        powerButton.Content = new MaterialIcon { Kind = (MaterialIconKind)5395, Width = 20, Height = 20 };

        var removeButton = new Button();
        grid.Children.Add(removeButton);
        Grid.SetColumn(removeButton, 3);
        removeButton.Bind(Button.CommandProperty, AncestorBinding(nameof(LightControlViewModel.RemoveDeviceCommand)));
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        removeButton.ClickMode = ClickMode.Press;
        // As with the power button, `OnRemoveClick` runs in addition to `RemoveDeviceCommand`.
        removeButton.AddHandler(Button.ClickEvent, OnRemoveClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        removeButton.Padding = new Thickness(0, 0, 0, 0);
        removeButton.Width = 44;
        removeButton.MinHeight = 44;
        removeButton.Bind(ToolTip.TipProperty, removeButton.GetResourceObservable("Delete"));
        removeButton.Bind(AutomationProperties.NameProperty, removeButton.GetResourceObservable("Delete"));
        removeButton.Content = new MaterialIcon { Kind = (MaterialIconKind)6914, Width = 20, Height = 20 };

        return border;
    }

    /// <summary>
    /// Finds the nearest `ItemsControl` ancestor and reads a path under its DataContext. For
    /// example, `AncestorBinding("ToggleCommand")` binds to `DataContext.ToggleCommand` of that
    /// control.
    /// </summary>
    private static Binding AncestorBinding(string path)
    {
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }
}
