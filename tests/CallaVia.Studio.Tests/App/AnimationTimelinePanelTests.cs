using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using CallaVia.Studio.Controls.Animation;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Resources.Repository;
using CallaVia.Studio.Domain.Resources.Storage;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Animation;
using CallaVia.Studio.ViewModels.Managers;
using CallaVia.Studio.ViewModels.Project;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class AnimationTimelinePanelTests
{
    [AvaloniaFact]
    public void DraggingAnEntryBarOnTheCanvasMovesItsDelayAsOneUndoableStep()
    {
        var project = SlideAndAnimationViewModelTests.NewProjectViewModel();
        var folder = Directory.CreateTempSubdirectory("callavia-timeline-").FullName;
        var sessionId = Guid.NewGuid();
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
        using var inspector = new AnimationInspectorViewModel(project, selection, entries, playback, entrySelection);
        inspector.AttachDocument(document);
        using var timeline = new AnimationTimelineViewModel(project, selection, entries, entrySelection, playback);
        timeline.AttachDocument(document);
        selection.SelectedElements = [element];
        var entry = Assert.Single(inspector.AddAnimation(AnimationPresetCatalog.FindById("fade.in")!));
        var before = entry.Delay;
        Assert.Equal("1", timeline.Rows.Single(row => ReferenceEquals(row.Entry, entry) && row.IsEntryRow).PhaseLabel);

        var panel = new AnimationTimelinePanel { DataContext = timeline };
        var window = new Window { Width = 1000, Height = 400, Content = panel };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var canvas = panel.FindControl<AnimationTimelineCanvas>("Canvas")!;
        canvas.PixelsPerSecond = 100;
        Dispatcher.UIThread.RunJobs();
        var y = AnimationTimelineCanvas.RulerHeight;
        foreach (var row in timeline.Rows.TakeWhile(row => !ReferenceEquals(row.Entry, entry) || !row.IsEntryRow))
            y += row.Height;
        var start = canvas.TranslatePoint(new Point(before.TotalSeconds * 100 + 8, y + AnimationTimelineRow.EntryHeight / 2), window)!.Value;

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
}
