/*
 * These tests build a ProjectViewModel from real scene, undo and settings services, with proxies
 * that throw on any call for the import and slide clipboard services. They check three things:
 * that slide creation, moves and deletion are undoable steps, that the animation inspector adds an
 * entry for the selected text and edits its duration as one history step, and that inspector rows
 * survive a detach and re-attach of the document. The shared helpers build the view model and a
 * document with one selected text element for the inspector tests.
 */
using System.Reflection;
using Avalonia.Headless.XUnit;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Resources.Repository;
using CallaVia.Studio.Domain.Resources.Storage;
using CallaVia.Studio.Serialization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.UI.Serialization;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Animation;
using CallaVia.Studio.ViewModels.Managers;
using CallaVia.Studio.ViewModels.Project;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class SlideAndAnimationViewModelTests
{
    /// <summary>Stands for a service the test never reaches: any call fails the test.</summary>
    public class Unreached : DispatchProxy
    {
        /// <summary>
        /// The exception message carries the called member's name, so a failure shows which service
        /// method the test reached.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new InvalidOperationException(targetMethod?.Name + " is not part of this test.");
    }

    /// <summary>
    /// One UndoRedoManager and one HistoryRecorder attached to the project are handed to every
    /// scene operation helper, so all their steps land in a single history.
    /// </summary>
    private static UndoServicesBundle Undo(CallaVia.Studio.Domain.Project.Project project)
    {
        var manager = new UndoRedoManager();
        var recorder = new HistoryRecorder(manager);
        recorder.AttachProject(project);
        return new UndoServicesBundle(manager, recorder, new UndoableSceneOperations(manager, recorder),
            new SceneOperationScopes(manager, recorder, project), new UndoableSceneAnimationOperations(manager));
    }

    /// <summary>
    /// The scene management service is passed for two constructor parameters, and the import and
    /// clipboard services are throwing proxies, so any test using this must stay off import and
    /// clipboard paths.
    /// </summary>
    internal static ProjectViewModel NewProjectViewModel()
    {
        var scenes = new SceneManagementService(new UIElementSerializer(), new UIElementFactory());
        return new ProjectViewModel(
            new NotificationService(),
            DispatchProxy.Create<IProjectImportService, Unreached>(),
            new ProjectResourceTransfer(),
            scenes,
            DispatchProxy.Create<ISlideClipboardService, Unreached>(),
            scenes,
            new AppSettings(),
            Undo(new CallaVia.Studio.Domain.Project.Project()));
    }

    [AvaloniaFact]
    public async Task SlidesAreAddedMovedAndRemovedAsUndoableSteps()
    {
        var vm = NewProjectViewModel();
        // A new view model starts with one slide, taken here as the first.
        var first = vm.Project.Scenes[0];

        // The cast gives an awaitable ExecuteAsync, and propagateExceptions: true lets a failure
        // inside the command reach the test.
        await ((AsyncCommand)vm.CreateSlideCommand).ExecuteAsync(propagateExceptions: true);
        Assert.Equal(2, vm.Project.Scenes.Count);
        var added = vm.Project.Scenes[1];
        Assert.Same(added, vm.Project.CurrentScene);

        // Moving index 1 to 0 turns [first, added] into [added, first].
        vm.MoveSlideToIndex(1, 0);
        Assert.Equal([added, first], vm.Project.Scenes);

        // The delete removes the added slide, which is still the current one, leaving [first].
        await ((AsyncCommand)vm.DeleteSlideCommand).ExecuteAsync(propagateExceptions: true);
        Assert.Equal([first], vm.Project.Scenes);

        // Each undo reverts one step, latest first: the delete is undone to [added, first], then
        // the move to [first, added].
        vm.UndoRedoManager.Undo();
        Assert.Equal([added, first], vm.Project.Scenes);
        vm.UndoRedoManager.Undo();
        Assert.Equal([first, added], vm.Project.Scenes);
    }

    /// <summary>A document with a text on its slide, attached to a new project view model and to an inspector that has the text selected.</summary>
    private static AnimationInspectorViewModel InspectorWithASelectedText(out PresentationDocumentSession document, out SceneElement element)
    {
        var vm = NewProjectViewModel();
        // A new temp folder backs the file resource storage, so each run writes to its own
        // directory.
        var folder = Directory.CreateTempSubdirectory("callavia-inspector-").FullName;
        var sessionId = Guid.NewGuid();
        // The same session id goes into the storage context and the document session built from
        // it.
        var storage = new ProjectStorageContext(sessionId, "test", folder,
            new ResourceManager(new FileSystemResourceStorage(folder), new InMemoryResourceRepository()));
        document = new PresentationDocumentSession(sessionId, null, "Test", new CallaVia.Studio.Domain.Project.Project(), storage);
        // CreateNewSlide gives the document's project a current scene for the text element to be
        // added to.
        document.Project.CreateNewSlide();
        element = new SceneElement("title", ElementType.Text, new Rect2D(0, 0, 200, 80), new TextProperties { Text = "Hello" });
        document.Project.CurrentScene!.AddElement(element);
        vm.AttachDocument(document);

        var selection = new SelectionManager(vm);
        var inspector = new AnimationInspectorViewModel(vm, selection,
            new AnimationEntryService(new SceneAnimationPresetService()),
            new AnimationPlaybackController(vm), new AnimationEntrySelection());
        // The selection is set only after the inspector is attached to the document, so the
        // inspector starts with the text selected.
        inspector.AttachDocument(document);
        selection.SelectedElements = [element];
        return inspector;
    }

    [AvaloniaFact]
    public void AnimationIsAddedAndItsDurationEditedThroughTheInspector()
    {
        // The using disposes the inspector when the test ends.
        using var inspector = InspectorWithASelectedText(out var document, out var element);

        // With one element selected, adding the preset yields exactly one entry, which also
        // becomes the inspector's selected entry.
        var created = inspector.AddAnimation(AnimationPresetCatalog.FindById("fade.in")!);
        var entry = Assert.Single(created);
        Assert.Equal(element.Id, entry.ElementId);
        Assert.Same(entry, inspector.SelectedEntry?.Entry);

        // Setting DurationSeconds to 2.5 writes a TimeSpan of 2.5 seconds to the selected entry.
        inspector.DurationSeconds = 2.5;
        Assert.Equal(TimeSpan.FromSeconds(2.5), entry.Duration);

        // The edit is one history step: undo gives the default duration back, and the entry stays.
        // Undo rebuilds the scene's entries from the recorded set, so the live entry is found by id.
        document.UndoServices.Manager.Undo();
        var restored = Assert.Single(document.Project.CurrentScene!.AnimationStore.Entries, e => e.Id == entry.Id);
        Assert.NotEqual(TimeSpan.FromSeconds(2.5), restored.Duration);
    }

    [AvaloniaFact]
    public void InspectorRowsComeBackWhenTheDocumentIsAttachedAgain()
    {
        using var inspector = InspectorWithASelectedText(out var document, out _);
        inspector.AddAnimation(AnimationPresetCatalog.FindById("fade.in")!);

        // The selection stays while the document is detached and attached again.
        inspector.DetachDocument(document);
        inspector.AttachDocument(document);

        // The one animation added before the detach shows as one row again.
        Assert.Single(inspector.Entries);
    }
}
