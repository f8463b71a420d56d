using Avalonia.Headless.XUnit;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Services;
using Xunit;

namespace CallaVia.Studio.Tests.App;

public class EditingHistoryTests
{
    private static (UndoRedoManager History, SceneOperationScopes Scopes, UndoableSceneOperations Ops, Scene Scene, SceneElement Element) Editor()
    {
        var history = new UndoRedoManager();
        var recorder = new HistoryRecorder(history);
        var scene = new Scene();
        var element = new SceneElement("box", ElementType.Text, new Rect2D(10, 20, 100, 50), new TextProperties());
        scene.AddElement(element);
        return (history, new SceneOperationScopes(history, recorder), new UndoableSceneOperations(history, recorder), scene, element);
    }

    [Fact]
    public void MoveIsUndoneAndRedoneAsOneStep()
    {
        var (history, scopes, _, scene, element) = Editor();

        using (scopes.BeginMoveOperation(scene, [element]))
        {
            // A drag writes many intermediate positions; the scope records one step.
            element.Move(new Vector2D(5, 5));
            element.Move(new Vector2D(25, 15));
        }

        Assert.Equal(new Rect2D(40, 40, 100, 50), element.Bounds);
        history.Undo();
        Assert.Equal(new Rect2D(10, 20, 100, 50), element.Bounds);
        Assert.False(history.CanUndo);
        history.Redo();
        Assert.Equal(new Rect2D(40, 40, 100, 50), element.Bounds);
    }

    [Fact]
    public void PropertyChangeIsUndoneAndRedone()
    {
        var (history, scopes, _, scene, element) = Editor();

        using (scopes.BeginPropertyOperation(scene, [element], "Opacity"))
            element.Opacity = 0.25f;

        history.Undo();
        Assert.Equal(1f, element.Opacity);
        history.Redo();
        Assert.Equal(0.25f, element.Opacity);
    }

    [Fact]
    public void RolledBackScopeRestoresTheElementAndLeavesNoStep()
    {
        var (history, scopes, _, scene, element) = Editor();

        using (var scope = scopes.BeginMoveOperation(scene, [element]))
        {
            element.Move(new Vector2D(30, 30));
            scope.Rollback();
        }

        Assert.Equal(new Rect2D(10, 20, 100, 50), element.Bounds);
        Assert.False(history.CanUndo);
    }

    [Fact]
    public void RenameThroughTheOperationsIsUndoneAndANewEditClearsRedo()
    {
        var (history, _, ops, _, element) = Editor();

        ops.SetElementName(element, "Title");
        history.Undo();
        Assert.NotEqual("Title", element.Name);
        Assert.True(history.CanRedo);

        ops.SetElementLocked(element, true);
        Assert.False(history.CanRedo);
        Assert.True(element.IsLocked);
    }

    [AvaloniaFact]
    public void RedoWithAnEditStillWaitingToBeRecordedKeepsTheEditAndDropsRedo()
    {
        var history = new UndoRedoManager();
        using var recorder = new HistoryRecorder(history);
        var scene = new Scene();
        var element = new SceneElement("box", ElementType.Text, new Rect2D(10, 20, 100, 50), new TextProperties());
        scene.AddElement(element);
        recorder.AttachScene(scene);
        new UndoableSceneOperations(history, recorder).SetElementName(element, "Title");
        history.Undo();

        // The pending edit is recorded at the redo's start, which makes it a new edit.
        element.Opacity = 0.25f;
        history.Redo();

        Assert.NotEqual("Title", element.Name);
        Assert.Equal(0.25f, element.Opacity);
        Assert.False(history.CanRedo);
        Assert.True(history.CanUndo);
    }

    [Fact]
    public void BringToFrontMovesTheElementAboveTheOthersAndUndoRestoresTheOrder()
    {
        var (history, _, ops, scene, bottom) = Editor();
        var top = new SceneElement("top", ElementType.Text, new Rect2D(0, 0, 10, 10), new TextProperties()) { ZIndex = 1 };
        scene.AddElement(top);

        ops.BringElementsToFront(scene, [bottom]);
        Assert.True(bottom.ZIndex > top.ZIndex);

        history.Undo();
        Assert.True(bottom.ZIndex < top.ZIndex);
    }

    [AvaloniaFact]
    public void RefreshedShadowDropsAnEditStillWaitingToBeRecorded()
    {
        var history = new UndoRedoManager();
        using var recorder = new HistoryRecorder(history);
        var scene = new Scene();
        var element = new SceneElement("box", ElementType.Text, new Rect2D(10, 20, 100, 50), new TextProperties());
        scene.AddElement(element);
        recorder.AttachScene(scene);

        // The edit still waits out its debounce when the refresh makes it the new baseline.
        element.Opacity = 0.25f;
        recorder.RefreshShadows([element]);
        recorder.Flush();

        Assert.False(history.CanUndo);
    }
}
