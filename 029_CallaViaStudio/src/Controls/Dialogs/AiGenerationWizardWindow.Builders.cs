using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace CallaVia.Studio.Controls.Dialogs;

public partial class AiGenerationWizardWindow
{
    /// <summary>Theme cards wrap into rows; the item margins of the theme-picker style space them.</summary>
    private static Panel BuildThemeItemsPanel() => new WrapPanel { Orientation = Orientation.Horizontal };

    /// <summary>One theme tile; the theme-picker styles draw its border for hover and selection.</summary>
    private static Control BuildThemeCard()
    {
        var card = new Border
        {
            Width = 184d,
            MinHeight = 72d,
            Padding = new Thickness(12d)
        };
        card.Classes.Add("theme-card");

        var name = new TextBlock
        {
            FontSize = 14d,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        card.Child = name;
        return card;
    }

    /// <summary>
    /// One attached source: its kind, label and length, with a button that hands the item to the
    /// window's RemoveReferenceCommand.
    /// </summary>
    private static Control BuildReferenceItem()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 8d,
            Margin = new Thickness(0d, 0d, 0d, 6d)
        };

        var kind = new TextBlock { FontSize = 11d, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        kind.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
        kind.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedColor"));
        row.Children.Add(kind);

        var label = new TextBlock { [Grid.ColumnProperty] = 1, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        row.Children.Add(label);

        var count = new TextBlock { [Grid.ColumnProperty] = 2, FontSize = 11d, VerticalAlignment = VerticalAlignment.Center };
        count.Bind(TextBlock.TextProperty, new Binding("CharacterCount"));
        count.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedColor"));
        row.Children.Add(count);

        var remove = new Button { [Grid.ColumnProperty] = 3, Content = "✕", MinWidth = 32d };
        remove.Bind(ToolTip.TipProperty, new DynamicResourceExtension("AiGen_RemoveReference"));
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveReferenceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        remove.Bind(Button.CommandParameterProperty, new Binding());
        row.Children.Add(remove);

        return row;
    }
}
