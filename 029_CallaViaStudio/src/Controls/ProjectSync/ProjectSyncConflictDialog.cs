using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace CallaVia.Studio.Controls.ProjectSync;

/// <summary>
/// Window-wide overlay that lets the user pick which of the two conflicting cloud copies wins, or
/// postpone the choice. Its DataContext is the cloud sync status view model; it shows while that
/// model's IsConflictDialogOpen is true.
/// </summary>
public class ProjectSyncConflictDialog : UserControl
{
    public ProjectSyncConflictDialog()
    {
        Bind(IsVisibleProperty, new Binding("IsConflictDialogOpen") { FallbackValue = false });

        var title = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, title.GetResourceObservable("ProjectSync_Conflict_Banner_Title"));
        var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        description.Bind(TextBlock.TextProperty, description.GetResourceObservable("ProjectSync_Conflict_Banner_Description"));

        var slots = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 12 };
        slots.Children.Add(SlotCard("Conflict.SlotOne", "ResolveSlotOneCommand", "ProjectSync_Conflict_ThisDevice", 0));
        slots.Children.Add(SlotCard("Conflict.SlotTwo", "ResolveSlotTwoCommand", "ProjectSync_Conflict_OtherCopy", 1));

        var postpone = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        postpone.Bind(ContentControl.ContentProperty, postpone.GetResourceObservable("ProjectSync_Conflict_Reopen"));
        postpone.Bind(Button.CommandProperty, new Binding("PostponeConflictCommand"));

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(title);
        panel.Children.Add(description);
        panel.Children.Add(slots);
        panel.Children.Add(postpone);

        var card = new Border
        {
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(8),
            MaxWidth = 640,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = panel,
        };
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardBackgroundColor"));

        Content = new Border { Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)), Child = card };
    }

    private static Control SlotCard(string revisionPath, string commandPath, string labelKey, int column)
    {
        var label = new TextBlock { FontWeight = FontWeight.SemiBold };
        label.Bind(TextBlock.TextProperty, label.GetResourceObservable(labelKey));
        var device = new TextBlock();
        device.Bind(TextBlock.TextProperty, new Binding(revisionPath + ".Device"));
        var time = new TextBlock();
        time.Bind(TextBlock.TextProperty, new Binding(revisionPath + ".ServerTimeText"));
        var size = new TextBlock();
        size.Bind(TextBlock.TextProperty, new Binding(revisionPath + ".SizeText"));

        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(label);
        content.Children.Add(device);
        content.Children.Add(time);
        content.Children.Add(size);

        var button = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        Grid.SetColumn(button, column);
        return button;
    }
}
