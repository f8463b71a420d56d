/*
 * Covers how a saved or selected capture target is found again among the live windows and
 * monitors. A saved window key matches an exact window first, then any window of the same process,
 * then nothing. A monitor is matched by id or connection id, and an empty key picks the primary.
 * When a window is resolved against native identity, an explicit user selection takes the live
 * client size and may grant input authority. If the handle now reports another process, a capture
 * selection yields no window and a user selection falls back to a window of the same process.
 */
using CallaVia.Studio.ScreenCapture;
using CallaVia.Studio.ScreenCapture.Models;
using Xunit;

namespace CallaVia.Studio.Tests.ScreenCapture;

public class CaptureTargetMatcherTests
{
    /// <summary>
    /// The two editor windows share process name, process id and size, and differ only in handle
    /// and title. The saved keys below take the form of process name and title joined by a colon.
    /// </summary>
    private static readonly CaptureWindow Editor = new(10, "Doc1", "editor", 100, 800, 600);
    private static readonly CaptureWindow EditorOther = new(11, "Doc2", "editor", 100, 800, 600);
    private static readonly CaptureWindow Player = new(12, "Song", "player", 200, 400, 300);

    [Fact]
    public void SavedWindowKeyResolvesExactThenSameProcessThenNone()
    {
        // The exact match sits last in the list, so it has to beat list order as well as the
        // same-process window placed before it.
        var windows = new[] { Player, EditorOther, Editor };

        var exact = CaptureTargetMatcher.ResolveWindowWithProvenance(windows, "editor:Doc1");
        // No editor window is titled "Closed", so resolution falls back to the other editor window
        // and marks it as a same-process fallback.
        var fallback = CaptureTargetMatcher.ResolveWindowWithProvenance(windows, "editor:Closed");
        var none = CaptureTargetMatcher.ResolveWindowWithProvenance(windows, "viewer:Doc1");

        Assert.Equal((Editor, CaptureWindowResolutionProvenance.ExactPersistedKey), (exact.Window, exact.Provenance));
        Assert.Equal((EditorOther, CaptureWindowResolutionProvenance.SameProcessFallback), (fallback.Window, fallback.Provenance));
        Assert.Equal((null, CaptureWindowResolutionProvenance.Unavailable), (none.Window, none.Provenance));
        // A window found from a persisted key does not grant input authority, unlike the explicit
        // user selection in the test below.
        Assert.False(exact.CanGrantInputAuthority);
    }

    [Fact]
    public void SavedMonitorResolvesByIdThenConnectionIdAndEmptyPicksPrimary()
    {
        var left = new ScreenCaptureDevice("iface-a", "A", 1920, 1080, false, 1) { ConnectionId = @"\\.\DISPLAY1" };
        var main = new ScreenCaptureDevice("iface-b", "B", 2560, 1440, true, 2) { ConnectionId = @"\\.\DISPLAY2" };
        var monitors = new[] { left, main };

        // The first lookup matches the device id and the second the ConnectionId. The empty key
        // returns the device flagged primary, and an unknown id returns null rather than falling
        // back to the primary.
        Assert.Same(left, CaptureTargetMatcher.ResolveMonitor(monitors, "iface-a"));
        Assert.Same(left, CaptureTargetMatcher.ResolveMonitor(monitors, @"\\.\DISPLAY1"));
        Assert.Same(main, CaptureTargetMatcher.ResolveMonitor(monitors, ""));
        Assert.Null(CaptureTargetMatcher.ResolveMonitor(monitors, "iface-gone"));
    }

    [Fact]
    public void UserSelectedLiveWindowTakesItsLiveClientSize()
    {
        // The fake reports handle 10 under process 100 with a 1600x900 client, which differs from
        // the 800x600 stored in Editor.
        var native = new FakeWindowNative { Windows = { [10] = (100, 1600, 900) } };
        var selection = CaptureWindowResolution.FromExplicitUserSelection(Editor);

        // The candidate list is empty because the handle still belongs to the expected process, so
        // no fallback is needed.
        var resolved = CaptureTargetMatcher.ResolveWindowWithNativeIdentity(selection, native, () => []);

        Assert.Equal((1600, 900), (resolved.Window!.Width, resolved.Window.Height));
        Assert.True(resolved.CanGrantInputAuthority);
    }

    [Fact]
    public void RecycledHandleIsNotTakenForTheSelectedWindow()
    {
        // The handle now belongs to another process.
        var native = new FakeWindowNative { Windows = { [10] = (999, 800, 600) } };

        // A capture selection with a recycled handle resolves to no window. A user selection
        // instead falls back to the same-process window supplied by the candidate list.
        var capture = CaptureTargetMatcher.ResolveWindowWithNativeIdentity(
            CaptureWindowResolution.FromExplicitCaptureSelection(Editor), native, () => [EditorOther]);
        var user = CaptureTargetMatcher.ResolveWindowWithNativeIdentity(
            CaptureWindowResolution.FromExplicitUserSelection(Editor), native, () => [EditorOther]);

        Assert.Null(capture.Window);
        Assert.Equal((EditorOther, CaptureWindowResolutionProvenance.SameProcessFallback), (user.Window, user.Provenance));
    }
}
