/*
 * Builds in code, without markup, the editor row for one camera control item, binding every widget
 * by property name to the item that becomes its data context. The item's flags decide which
 * notices and which of the slider, check box or menu are shown, and two-way bindings send edits
 * back to the item.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Helpers;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Inspector section for live camera sources.
/// </summary>
public partial class CameraSettingsPanel : UserControl
{
    /// <summary>
    /// Builds the row shown for a single camera control: caption, status
    /// notices, a range slider with value read-out, a toggle and a menu.
    /// Which widget is visible is driven by the bound control item.
    /// </summary>
    private static Control BuildControlRow()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Spacing = 4
        };

        // Caption, wraps on narrow panels.
        panel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Label"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        });

        // Text comes from a dynamic resource, so it updates when that resource changes; it is
        // shown only while the item reports IsReadOnly.
        panel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new DynamicResourceExtension("CameraControlReadOnly"),
            [!Visual.IsVisibleProperty] = new Binding("IsReadOnly"),
            FontSize = 12
        });

        panel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new DynamicResourceExtension("CameraControlUnavailable"),
            [!Visual.IsVisibleProperty] = new Binding("IsUnavailable"),
            FontSize = 12
        });

        panel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new DynamicResourceExtension("CameraControlReadError"),
            [!Visual.IsVisibleProperty] = new Binding("IsReadError"),
            FontSize = 12
        });

        // The star column gives the slider all spare width and the auto column fits the read-out;
        // hiding the grid via IsRange hides both together.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            },
            [!Visual.IsVisibleProperty] = new Binding("IsRange")
        };

        // Snapping to ticks whose spacing is Step keeps values on step multiples. For example,
        // with Minimum 0 and Step 10, a drag to 23 settles on 20. SmallChange also uses Step, so
        // one arrow key press moves one step.
        var slider = new Slider
        {
            [!SliderReset.DefaultValueProperty] = new Binding("DefaultValue"),
            [!RangeBase.MinimumProperty] = new Binding("Minimum"),
            [!RangeBase.MaximumProperty] = new Binding("Maximum"),
            [!RangeBase.ValueProperty] = new Binding("Value") { Mode = BindingMode.TwoWay },
            [!Slider.TickFrequencyProperty] = new Binding("Step"),
            [!RangeBase.SmallChangeProperty] = new Binding("Step"),
            IsSnapToTickEnabled = true,
            MinHeight = 44,
            [!InputElement.IsEnabledProperty] = new Binding("IsEditable"),
            [!AutomationProperties.NameProperty] = new Binding("Label")
        };
        row.Children.Add(slider);

        // The read-out binds the item's ValueText rather than the slider value, so its formatting
        // comes from the item.
        var valueText = new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            [!TextBlock.TextProperty] = new Binding("ValueText"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        row.Children.Add(valueText);

        panel.Children.Add(row);

        // The check box reuses Label as its content, and its two-way BoolValue binding writes
        // ticks back to the item.
        var checkBox = new CheckBox
        {
            [!Visual.IsVisibleProperty] = new Binding("IsToggle"),
            [!InputElement.IsEnabledProperty] = new Binding("IsEditable"),
            MinHeight = 44,
            [!ToggleButton.IsCheckedProperty] = new Binding("BoolValue") { Mode = BindingMode.TwoWay },
            [!ContentControl.ContentProperty] = new Binding("Label")
        };
        panel.Children.Add(checkBox);

        // SelectedChoice is two-way, so picking an entry updates the item, and the item's Label
        // also names the menu for accessibility tools.
        var combo = new ComboBox
        {
            [!Visual.IsVisibleProperty] = new Binding("IsMenu"),
            [!InputElement.IsEnabledProperty] = new Binding("IsEditable"),
            MinHeight = 44,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Choices"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedChoice") { Mode = BindingMode.TwoWay },
            [!AutomationProperties.NameProperty] = new Binding("Label")
        };

        // Each choice is rendered by the wrapped text helper, given the name of the choice's Label
        // property.
        combo.ItemTemplate = new FuncDataTemplate<CameraControlChoice>((_, _) => BuildWrappedTextBlock(nameof(CameraControlChoice.Label)));

        panel.Children.Add(combo);

        // Every call builds a new, unbound tree; its bindings resolve only once a data context is
        // supplied.
        return panel;
    }
}
