/*
 * Builds, in code, the controls behind two data templates of the mini-scenario editor window: a
 * chat message row and a plan card. Each template call creates a fresh control tree that binds to
 * properties of the item it is given (IsUser and Text for messages, Title and Summary for plans).
 * Brushes and the button label come from dynamic resource keys, so theme or language changes apply
 * without rebuilding. The plan card's button reaches back to the window's own DataContext for its
 * command, so it has no command unless that DataContext exposes GenerateFromIdeaCommand.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace CallaVia.Studio.Controls.Dialogs;

public partial class MiniScenarioEditorWindow : Window
{
    /// <summary>对话消息行模板：用户消息靠右、助手消息靠左，各带一个头像。</summary>
    public IDataTemplate MessageTemplate => new FuncDataTemplate<object>((_, _) => BuildMessageRow());

    /// <summary>方案卡片模板：标题、摘要，以及“按方案生成”按钮。</summary>
    public IDataTemplate PlanCardTemplate => new FuncDataTemplate<object>((_, scope) => BuildPlanCard(scope));

    /// <summary>
    /// Both the user row and the assistant row go into one Grid cell, and the IsUser and !IsUser
    /// bindings make exactly one of them visible per item, so only that row takes part in layout.
    /// </summary>
    private static Control BuildMessageRow()
    {
        var grid = new Grid();

        // 用户消息：气泡在左、头像在右，整体靠右
        var userRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            [!Visual.IsVisibleProperty] = new Binding("IsUser"),
        };
        // In a horizontal stack the first child sits leftmost, so adding the bubble before the
        // avatar puts the avatar on the far right.
        userRow.Children.Add(BuildBubble("BorderColor60"));
        // A corner radius of 15 on a 30 by 30 border makes the avatar a circle; the user avatar is
        // outlined rather than filled.
        userRow.Children.Add(new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            BorderThickness = new Thickness(1),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderColor"),
            Child = BuildAvatarIcon(MaterialIconKind.AccountCircle),
        });
        grid.Children.Add(userRow);

        // 助手消息：头像在左、气泡在右，整体靠左
        var assistantRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Left,
            [!Visual.IsVisibleProperty] = new Binding("!IsUser"),
        };
        // The assistant avatar is added first so it sits on the left, and it uses a filled accent
        // background instead of an outline.
        assistantRow.Children.Add(new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("VL.Accent.Dim"),
            Child = BuildAvatarIcon(MaterialIconKind.Robot),
        });
        assistantRow.Children.Add(BuildBubble("WindowBackgroundColor"));
        grid.Children.Add(assistantRow);

        return grid;
    }

    /// <summary>
    /// backgroundKey is a resource key, not a color, and is resolved dynamically; MaxWidth 430
    /// makes long text wrap inside the bubble instead of widening the row.
    /// </summary>
    private static Border BuildBubble(string backgroundKey)
    {
        return new Border
        {
            MaxWidth = 430,
            Padding = new Thickness(12, 9),
            CornerRadius = new CornerRadius(10),
            [!Border.BackgroundProperty] = new DynamicResourceExtension(backgroundKey),
            Child = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 21,
                [!TextBlock.TextProperty] = new Binding("Text"),
            },
        };
    }

    /// <summary>
    /// The icon ignores pointer input, leaving hit testing to the circular border that holds it.
    /// </summary>
    private static MaterialIcon BuildAvatarIcon(MaterialIconKind kind)
    {
        return new MaterialIcon
        {
            Kind = kind,
            Width = 18,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
    }

    private Control BuildPlanCard(INameScope scope)
    {
        // The card's DataContext is the idea, so the command is looked up on this window's
        // DataContext. The empty CommandParameter binding passes the idea itself.
        var generateButton = new Button
        {
            Name = "GenerateFromPlanButton",
            Classes = { "Outline", "Small" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!ContentControl.ContentProperty] = new DynamicResourceExtension("MiniScenario_CreateFromPlan"),
            [!Button.CommandProperty] = new Binding("DataContext.GenerateFromIdeaCommand") { Source = this },
            [!Button.CommandParameterProperty] = new Binding(),
        };
        // Registering the button in the template's name scope lets the name GenerateFromPlanButton
        // be looked up within the generated card.
        scope.Register("GenerateFromPlanButton", generateButton);

        // Only a bottom margin is set, spacing cards stacked in a list; the summary is capped at
        // 72 pixels high and trimmed with an ellipsis so long summaries do not grow the card.
        return new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 6),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderColor30"),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        FontSize = 13,
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.TextProperty] = new Binding("Title"),
                    },
                    new TextBlock
                    {
                        FontSize = 12,
                        MaxHeight = 72,
                        TextWrapping = TextWrapping.Wrap,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        [!TextBlock.TextProperty] = new Binding("Summary"),
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedColor"),
                    },
                    generateButton,
                },
            },
        };
    }
}
