/*
 * Tests mouse interaction with the animation timeline canvas in the headless Avalonia platform.
 * The first test builds a document session by hand, with storage in a temp folder and its own
 * selection, inspector, timeline and playback objects. The other two run in the full program
 * window through ShapeWithAFadeInOnTheTimeline. Every test sets the canvas to 100 px a second, so
 * a time in seconds times 100 gives the canvas x. Canvas points are translated into window
 * coordinates because the simulated mouse events go to the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CallaVia.Studio.Controls.Animation;
using CallaVia.Studio.Controls.Animation.Timeline;
using CallaVia.Studio.Controls.Layout;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Resources.Repository;
using CallaVia.Studio.Domain.Resources.Storage;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Animation;
using CallaVia.Studio.ViewModels.Managers;
using CallaVia.Studio.ViewModels.Project;
using Xunit;

namespace CallaVia.Studio.Tests.App;

[Collection(AppProfileCollection.Name)]
public class AnimationTimelinePanelTests
{
    [AvaloniaFact]
    public void DraggingAnEntryBarOnTheCanvasMovesItsDelayAsOneUndoableStep()
    {
        var project = SlideAndAnimationViewModelTests.NewProjectViewModel();
        var folder = Directory.CreateTempSubdirectory("callavia-timeline-").FullName;
        var sessionId = Guid.NewGuid();
        // Resources live in the temp folder on disk, with an in-memory repository, and both are
        // tied to the session id the document also uses.
        var storage = new ProjectStorageContext(sessionId, "test", folder,
            new ResourceManager(new FileSystemResourceStorage(folder), new InMemoryResourceRepository()));
        var document = new PresentationDocumentSession(sessionId, null, "Test", new CallaVia.Studio.Domain.Project.Project(), storage);
        document.Project.CreateNewSlide();
        var element = new SceneElement("title", ElementType.Text, new Rect2D(0, 0, 200, 80), new TextProperties { Text = "Hello" });
        document.Project.CurrentScene!.AddElement(element);
        project.AttachDocument(document);

        var selection = new SelectionManager(project);
        var entries = new AnimationEntryService(new SceneAnimationPresetService());
        var entrySelection = new AnimationEntrySelection();
        var playback = new AnimationPlaybackController(project);
        // The inspector and the timeline share the same entry service, entry selection and
        // playback, so an entry added through the inspector shows up as a timeline row.
        using var inspector = new AnimationInspectorViewModel(project, selection, entries, playback, entrySelection);
        inspector.AttachDocument(document);
        using var timeline = new AnimationTimelineViewModel(project, selection, entries, entrySelection, playback);
        timeline.AttachDocument(document);
        selection.SelectedElements = [element];
        // With one element selected, adding the fade-in preset yields exactly one entry.
        var entry = Assert.Single(inspector.AddAnimation(AnimationPresetCatalog.FindById("fade.in")!));
        var before = entry.Delay;
        Assert.Equal("1", timeline.Rows.Single(row => ReferenceEquals(row.Entry, entry) && row.IsEntryRow).PhaseLabel);

        var panel = new AnimationTimelinePanel { DataContext = timeline };
        var window = new Window { Width = 1000, Height = 400, Content = panel };
        // Showing the window and running the queued jobs performs layout, so that the canvas has
        // bounds for TranslatePoint.
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var canvas = panel.FindControl<AnimationTimelineCanvas>("Canvas")!;
        canvas.PixelsPerSecond = 100;
        Dispatcher.UIThread.RunJobs();
        // The rows are stacked below the ruler, so the entry row's top is the ruler height plus
        // the heights of every row above it.
        var y = AnimationTimelineCanvas.RulerHeight;
        foreach (var row in timeline.Rows.TakeWhile(row => !ReferenceEquals(row.Entry, entry) || !row.IsEntryRow))
            y += row.Height;
        // Presses 8 px inside the bar's left edge, halfway down the entry row; for example, with a
        // zero delay x is 8.
        var start = canvas.TranslatePoint(new Point(before.TotalSeconds * 100 + 8, y + AnimationTimelineRow.EntryHeight / 2), window)!.Value;

        // Two moves of 50 px, 100 px in all, equal one second at 100 px a second; the step is
        // checked as a single undo below.
        window.MouseDown(start, MouseButton.Left);
        window.MouseMove(start + new Point(50, 0));
        window.MouseMove(start + new Point(100, 0));
        window.MouseUp(start + new Point(100, 0), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(before + TimeSpan.FromSeconds(1), entry.Delay);
        // Undo rebuilds the scene's entries from the recorded set, so the live entry is found by id.
        document.UndoServices.Manager.Undo();
        Assert.Equal(before, Assert.Single(document.Project.CurrentScene!.AnimationStore.Entries, e => e.Id == entry.Id).Delay);
        window.Close();
    }

    [AvaloniaFact]
    public Task PressingAndDraggingOnTheRulerMovesThePlayhead() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        var (canvas, _) = await ShapeWithAFadeInOnTheTimeline(window, viewModel, expand: false);
        var playback = viewModel.AnimationTimelineVm.Playback;
        // Turns a time into a window point halfway down the ruler, for example 0.5 s into canvas x
        // 50.
        Point Ruler(double seconds) => canvas.TranslatePoint(new Point(seconds * 100, AnimationTimelineCanvas.RulerHeight / 2), window)!.Value;

        window.MouseDown(Ruler(0.5), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        var pressed = playback.CurrentTime;
        window.MouseMove(Ruler(0.2));
        window.MouseUp(Ruler(0.2), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        var dragged = playback.CurrentTime;
        // The services are disposed off the UI thread after the test: the canvas lets go of the playback first.
        canvas.DataContext = null;

        // Pressing at 50 px sets the playhead to 500 ms, and dragging back to 20 px gives 200 ms,
        // within 1 ms.
        Assert.Equal(500, pressed.TotalMilliseconds, 1);
        Assert.Equal(200, dragged.TotalMilliseconds, 1);
    });

    [AvaloniaFact]
    public Task AKeyFramesEasingSubmenuListsTheLocalizedCurveNames() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        var (canvas, entry) = await ShapeWithAFadeInOnTheTimeline(window, viewModel, expand: true);
        var timeline = viewModel.AnimationTimelineVm;
        var track = timeline.Rows.First(row => row.IsPropertyRow);
        // The y is the vertical middle of the first property track, found by adding the ruler
        // height to the heights of the rows above it.
        var y = AnimationTimelineCanvas.RulerHeight + timeline.Rows.TakeWhile(row => row != track).Sum(row => row.Height) + track.Height / 2;
        Assert.True(AnimationTimelineGeometry.TryGetClip(viewModel.Project.CurrentScene!.AnimationStore.Schedule, entry, out var clip));
        // A key frame's time is relative to its clip, so the clip start is added before scaling to
        // pixels.
        var key = canvas.TranslatePoint(new Point((clip.Start + track.KeyFrames[0].KeyTime).TotalSeconds * 100, y), window)!.Value;

        ContextMenu? opened = null;
        // A class handler catches whichever context menu opens; disposing the subscription keeps
        // it from outliving this test.
        using (MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, _) => opened = menu))
        {
            window.MouseDown(key, MouseButton.Right);
            window.MouseUp(key, MouseButton.Right);
            await ProgramWindow.PumpUntil(() => opened is not null, TimeSpan.FromSeconds(2));
        }
        // The easing submenu is found by its localized header, so the lookup follows the culture
        // the program is running in.
        var easing = opened!.Items.OfType<MenuItem>().Single(item => Equals(item.Header, LocalizationManager.Instance.Get("AnimationEditEasing")));
        var headers = easing.Items.OfType<MenuItem>().Select(item => item.Header).ToList();
        opened.Close();
        canvas.DataContext = null;

        Assert.Contains(LocalizationManager.Instance.Get("EasingSmoothStep"), headers);
        // Showing no raw enum name confirms that the submenu lists the localized labels, not the
        // EasingType identifiers.
        Assert.DoesNotContain(nameof(CallaVia.Studio.Domain.Animations.EasingType.EaseInOut), headers);
    });

    /// <summary>A shape with a fade-in on the current slide, its entry expanded if asked, on the timeline tab at 100 px a second.</summary>
    static async Task<(AnimationTimelineCanvas Canvas, CallaVia.Studio.Domain.Animations.AnimationEntry Entry)> ShapeWithAFadeInOnTheTimeline(MainWindow window, MainViewModel viewModel, bool expand)
    {
        var element = ElementTypeRegistry.Instance.CreateNewElement(ElementType.Shape, new Rect2D(100, 100, 300, 150))!;
        // Adding the element through UndoableOps puts it on the current slide the way the editor
        // does.
        viewModel.Project.UndoableOps.AddElement(viewModel.Project.CurrentScene!, element);
        viewModel.Selection.SelectedElements = [element];
        Dispatcher.UIThread.RunJobs();
        var entry = Assert.Single(viewModel.AnimationInspectorVm.AddAnimation(AnimationPresetCatalog.FindById("fade.in")!));
        var timeline = viewModel.AnimationTimelineVm;
        // Waits until playback is no longer running before the timeline rows are used or the entry
        // is expanded.
        await ProgramWindow.PumpUntil(() => !timeline.Playback.IsPlaying);
        if (expand) timeline.ToggleExpanded(timeline.Rows.Single(row => ReferenceEquals(row.Entry, entry) && row.IsEntryRow));
        // Index 1 of the first TabControl in the bottom dock is the timeline tab; the canvas only
        // enters the visual tree once that tab is shown.
        window.GetLogicalDescendants().OfType<BottomDock>().Single().GetLogicalDescendants().OfType<TabControl>().First().SelectedIndex = 1;
        await ProgramWindow.PumpUntil(() => window.GetVisualDescendants().OfType<AnimationTimelineCanvas>().Any());
        var canvas = window.GetVisualDescendants().OfType<AnimationTimelineCanvas>().Single();
        canvas.PixelsPerSecond = 100;
        Dispatcher.UIThread.RunJobs();
        return (canvas, entry);
    }
}
