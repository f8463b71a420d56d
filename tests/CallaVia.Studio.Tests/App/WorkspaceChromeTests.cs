/*
 * Tests two pieces of workspace chrome: the key handling that cycles project tabs, and the host's
 * stack of dialogs. The dialog test shows that dialogs stack, that each close callback and
 * DialogClosed event fires only once per dialog, and that the dialogs close from the top down.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using CallaVia.Studio.Controls;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class WorkspaceChromeTests
{
    [Fact]
    public void ControlTabCyclesTabsForwardAndShiftReverses()
    {
        Assert.True(ProjectTabsControl.TryResolveCycleDirection(Key.Tab, KeyModifiers.Control, out var reverse));
        Assert.False(reverse);
        Assert.True(ProjectTabsControl.TryResolveCycleDirection(Key.Tab, KeyModifiers.Control | KeyModifiers.Shift, out reverse));
        Assert.True(reverse);
        // Tab with no modifiers is not treated as a cycle key at all.
        Assert.False(ProjectTabsControl.TryResolveCycleDirection(Key.Tab, KeyModifiers.None, out _));
    }

    [AvaloniaFact]
    public void WorkspaceDialogsStackAndEachClosesOnce()
    {
        var host = new MainWorkspaceHost();
        var closed = new List<string>();
        var first = new Border();
        var second = new Border();
        var dialogClosedEvents = 0;
        host.DialogClosed += (_, _) => dialogClosedEvents++;

        host.ShowDialog(first, () => closed.Add("first"));
        host.ShowDialog(second, () => closed.Add("second"));
        // With no argument, only the top dialog, second, is closed, so first is still showing.
        host.CloseDialog();
        Assert.True(host.HasDialog);
        host.CloseDialog(first);
        // Closing a dialog that is already closed does nothing more: there is no second callback
        // and no third event.
        host.CloseDialog(first);

        Assert.False(host.HasDialog);
        // The callbacks run in the order the dialogs closed, top first.
        Assert.Equal(["second", "first"], closed);
        Assert.Equal(2, dialogClosedEvents);
    }
}
