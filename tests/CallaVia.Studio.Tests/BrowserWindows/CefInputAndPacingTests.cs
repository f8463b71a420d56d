using System.Reflection;
using CallaVia.Studio.Browser;
using CallaVia.Studio.Browser.Windows;
using CefSharp;
using Xunit;

namespace CallaVia.Studio.Tests.BrowserWindows;

public class CefInputAndPacingTests
{
    private static T Map<T>(string name, object value) => (T)typeof(CefBrowserEngine)
        .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!
        .Invoke(null, [value])!;

    [Fact]
    public void BeginFramesKeepTheirSlotsAndALateLoopRestartsInsteadOfBursting()
    {
        // 10 fps on a millisecond clock: one frame every 100 ticks.
        var schedule = new BrowserBeginFrameSchedule(10, 0, 1000);

        var first = schedule.Advance(5);
        Assert.Equal(0, first);
        Assert.Equal(65, schedule.GetDelayMilliseconds(first, 35));
        Assert.Equal(0, schedule.GetDelayMilliseconds(first, 100));
        // A frame sent a little late still owns the slot that began at 100.
        Assert.Equal(100, schedule.Advance(130));

        // More than a period behind: the next slot starts now, not at 200.
        var late = schedule.Advance(450);
        Assert.Equal(450, late);
        Assert.Equal(100, schedule.GetDelayMilliseconds(late, 450));
        // On a finer clock a fraction of a millisecond left is still a millisecond to wait.
        var fine = new BrowserBeginFrameSchedule(3, 0, 10_000);
        Assert.Equal(1, fine.GetDelayMilliseconds(fine.Advance(0), 3332));
    }

    [Fact]
    public void AppInputMapsToCefFlagsButtonsAndKeyKinds()
    {
        var modifiers = BrowserInputModifiers.Control | BrowserInputModifiers.Shift | BrowserInputModifiers.Alt |
                        BrowserInputModifiers.LeftButton | BrowserInputModifiers.MiddleButton | BrowserInputModifiers.RightButton;
        Assert.Equal(
            CefEventFlags.ControlDown | CefEventFlags.ShiftDown | CefEventFlags.AltDown |
            CefEventFlags.LeftMouseButton | CefEventFlags.MiddleMouseButton | CefEventFlags.RightMouseButton,
            Map<CefEventFlags>("MapFlags", modifiers));
        Assert.Equal(CefEventFlags.None, Map<CefEventFlags>("MapFlags", BrowserInputModifiers.None));

        Assert.Equal(MouseButtonType.Middle, Map<MouseButtonType>("MapButton", BrowserMouseButton.Middle));
        Assert.Equal(MouseButtonType.Right, Map<MouseButtonType>("MapButton", BrowserMouseButton.Right));
        Assert.Equal(MouseButtonType.Left, Map<MouseButtonType>("MapButton", (BrowserMouseButton)7));

        Assert.Equal(KeyEventType.RawKeyDown, Map<KeyEventType>("MapKeyType", BrowserKeyEventKind.RawKeyDown));
        Assert.Equal(KeyEventType.KeyUp, Map<KeyEventType>("MapKeyType", BrowserKeyEventKind.KeyUp));
        Assert.Equal(KeyEventType.Char, Map<KeyEventType>("MapKeyType", BrowserKeyEventKind.Char));
    }
}
