using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CallaVia.Studio.Controls.Dialogs;

/// <summary>
/// Modal yes/no question. ShowDialog&lt;bool&gt; returns true only when the confirm button is
/// pressed; the cancel button and closing the window return false. The buttons are named
/// "ConfirmButton" and "CancelButton".
/// </summary>
public class ConfirmDialog : Window
{
    public ConfirmDialog(string title, string message, string confirmText, string cancelText)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        MinWidth = 360;
        MaxWidth = 560;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var scope = new NameScope();
        var confirm = new Button { Name = "ConfirmButton", Content = confirmText, IsDefault = true, MinWidth = 96 };
        var cancel = new Button { Name = "CancelButton", Content = cancelText, IsCancel = true, MinWidth = 96 };
        confirm.Classes.Add("accent");
        scope.Register(confirm.Name, confirm);
        scope.Register(cancel.Name, cancel);
        confirm.Click += (_, _) => Close(true);
        cancel.Click += (_, _) => Close(false);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);

        var body = new StackPanel { Spacing = 16, Margin = new Thickness(20) };
        body.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(buttons);
        Content = body;

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
