using Avalonia;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;
using Avalonia.Headless.XUnit;
using Xunit;

namespace CallaVia.Studio.Tests.App;

/// <summary>Editing on the main window's scene canvas with the mouse, through the rail's tool command.</summary>
[Collection(AppProfileCollection.Name)]
public class CanvasEditingTests
{
    [AvaloniaFact]
    public Task DraggingWithTheShapeToolCreatesAShapeAsOneUndoStep() => OnCanvas((window, viewModel, canvas) =>
    {
        var history = viewModel.Project.UndoRedoManager;
        var undoSteps = history.UndoCount;
        viewModel.SetToolCommand.Execute(InkTool.GeometricShape);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(InkTool.Rectangle, canvas.CurrentTool);

        Drag(window, canvas, new Point(100, 100), new Point(300, 250));

        var shape = Assert.Single(canvas.Scene!.Elements, e => e.Type == ElementType.Shape);
        var geometry = shape.GetProperties<GeometricProperties>();
        Assert.Equal([100d, 100d, 300d, 250d], new[] { geometry.StartX, geometry.StartY, geometry.EndX, geometry.EndY }.Select(v => Math.Round(v, 6)));
        Assert.Equal(undoSteps + 1, history.UndoCount);
        history.Undo();
        Assert.DoesNotContain(shape, canvas.Scene.Elements);
    });

    [AvaloniaFact]
    public Task ClickingSelectsAnElementAndDraggingMovesItUndoably() => OnCanvas((window, viewModel, canvas) =>
    {
        var text = ElementTypeRegistry.Instance.CreateNewElement(ElementType.Text, new Rect2D(200, 200, 400, 120))!;
        viewModel.Project.UndoableOps.AddElement(canvas.Scene!, text);
        viewModel.SetToolCommand.Execute(InkTool.Selection);
        Dispatcher.UIThread.RunJobs();

        // Selecting text opens its properties, whose rich-text editor needs the program's template.
        Drag(window, canvas, new Point(300, 250), new Point(300, 250));
        Assert.Contains(text, viewModel.Selection.SelectedElements);

        // Away from the click, so the press is no double-click (which edits the text).
        Drag(window, canvas, new Point(400, 280), new Point(460, 320));
        Assert.Equal((260d, 240d), (Math.Round(text.Bounds.X, 6), Math.Round(text.Bounds.Y, 6)));
        viewModel.Project.UndoRedoManager.Undo();
        Assert.Equal(new Rect2D(200, 200, 400, 120), text.Bounds);
    });

    private static Task OnCanvas(Action<MainWindow, MainViewModel, SceneCanvas> edit) => ProgramWindow.RunAsync((window, viewModel) =>
    {
        var canvas = window.GetLogicalDescendants().OfType<SceneNavigator>().Single().GetCurrentSceneCanvas();
        Assert.NotNull(canvas);
        edit(window, viewModel, canvas);
        return Task.CompletedTask;
    });

    // Presses, moves in steps and releases the left button at canvas coordinates.
    private static void Drag(MainWindow window, SceneCanvas canvas, Point from, Point to)
    {
        Point At(Point p) => canvas.TranslatePoint(p, window)!.Value;
        window.MouseDown(At(from), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        for (var step = 1; step <= 4; step++)
            window.MouseMove(At(from + (to - from) * (step / 4.0)));
        window.MouseUp(At(to), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }
}
