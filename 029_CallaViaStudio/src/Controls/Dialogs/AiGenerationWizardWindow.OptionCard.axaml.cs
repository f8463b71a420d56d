/*
 * Builds one option card: a fixed-width bordered box holding a semibold title above a smaller
 * muted description. Both texts are bound by the property names Title and Description, so the card
 * shows whatever item it is given as its data context. Long text is cut off with an ellipsis
 * instead of making the card wider.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using MaterialIcons = Material.Icons;

namespace CallaVia.Studio.Controls.Dialogs;


public partial class AiGenerationWizardWindow : Window
{
    private static Control BuildOptionCard()
    {
        var card = new Border
        {
            Width = 184d,
            MinHeight = 72d,
            Padding = new Thickness(12d, 12d, 12d, 12d)
        };
        card.Classes.Add("theme-card");

        var panel = new StackPanel
        {
            Spacing = 5d,
            VerticalAlignment = VerticalAlignment.Center
        };
        card.Child = panel;

        var title = new TextBlock
        {
            FontSize = 14d,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The binding names no source, so it reads Title from the DataContext the card inherits,
        // such as the current item of a template.
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(title);

        var description = new TextBlock
        {
            FontSize = 11d,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        // A dynamic resource lookup, so the description follows the MutedColor resource and
        // updates if that resource changes while the app runs.
        description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedColor"));
        panel.Children.Add(description);

        return card;
    }
}
