using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using CallaVia.Studio.Controls.Dialogs;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class DialogTests
{
    private static Window Owner()
    {
        var owner = new Window();
        owner.Show();
        return owner;
    }

    [AvaloniaFact]
    public async Task ConfirmDialogReturnsTrueWhenConfirmed()
    {
        var dialog = new ConfirmDialog("Delete", "Delete the preset?", "Delete", "Cancel");
        var result = dialog.ShowDialog<bool>(Owner());

        dialog.FindControl<Button>("ConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.True(await result);
    }

    [AvaloniaFact]
    public async Task ConfirmDialogReturnsFalseWhenCancelledOrClosed()
    {
        var cancelled = new ConfirmDialog("Delete", "Delete the preset?", "Delete", "Cancel");
        var first = cancelled.ShowDialog<bool>(Owner());
        cancelled.FindControl<Button>("CancelButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(await first);

        var closed = new ConfirmDialog("Delete", "Delete the preset?", "Delete", "Cancel");
        var second = closed.ShowDialog<bool>(Owner());
        closed.Close();
        Assert.False(await second);
    }
}
