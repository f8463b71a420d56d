/*
 * Drives the running main window's scene canvas with headless mouse, key and drag-drop input, and
 * checks the scene, selection and undo history afterwards. OnCanvas opens the program window,
 * finds the current scene canvas and hands it to each test. Drag, Press and ChooseFromCanvasMenu
 * turn canvas coordinates into window input and run UI jobs after each gesture, so the canvas has
 * handled it before the asserts. Some tests save the project to JSON and rebuild it, checking that
 * placed elements survive. The last tests use a bare InkCanvas in its own window, or property
 * classes with no window at all.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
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
        // The rail's shape tool turns into the rectangle tool on the canvas.
        viewModel.SetToolCommand.Execute(InkTool.GeometricShape);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(InkTool.Rectangle, canvas.CurrentTool);

        // Dragging from 100,100 to 300,250 gives the shape's start and end points; rounding to 6
        // places absorbs small floating-point error.
        Drag(window, canvas, new Point(100, 100), new Point(300, 250));

        var shape = Assert.Single(canvas.Scene!.Elements, e => e.Type == ElementType.Shape);
        var geometry = shape.GetProperties<GeometricProperties>();
        Assert.Equal([100d, 100d, 300d, 250d], new[] { geometry.StartX, geometry.StartY, geometry.EndX, geometry.EndY }.Select(v => Math.Round(v, 6)));
        // The bounds a reopened file rebuilds from the endpoints: other bounds refit the shape to them.
        Assert.Equal(geometry.ComputeBounds(shape.Type), shape.Bounds);
        // The whole drag counts as exactly one undo step, and undoing it removes the shape.
        Assert.Equal(undoSteps + 1, history.UndoCount);
        history.Undo();
        Assert.DoesNotContain(shape, canvas.Scene.Elements);
    });

    [AvaloniaFact]
    public Task ClickingSelectsAnElementAndDraggingMovesItUndoably() => OnCanvas((window, viewModel, canvas) =>
    {
        // The text fills 200,200 to 600,320; a click at 300,250 lands inside it.
        var text = ElementTypeRegistry.Instance.CreateNewElement(ElementType.Text, new Rect2D(200, 200, 400, 120))!;
        viewModel.Project.UndoableOps.AddElement(canvas.Scene!, text);
        viewModel.SetToolCommand.Execute(InkTool.Selection);
        Dispatcher.UIThread.RunJobs();

        // Selecting text opens its properties, whose rich-text editor needs the program's template.
        Drag(window, canvas, new Point(300, 250), new Point(300, 250));
        Assert.Contains(text, viewModel.Selection.SelectedElements);

        // Away from the click, so the press is no double-click (which edits the text).
        Drag(window, canvas, new Point(400, 280), new Point(460, 320));
        // The drag moves by (460−400, 320−280) = (60, 40), so the origin goes from 200,200 to
        // 260,240.
        Assert.Equal((260d, 240d), (Math.Round(text.Bounds.X, 6), Math.Round(text.Bounds.Y, 6)));
        viewModel.Project.UndoRedoManager.Undo();
        // One undo restores the bounds from before the move.
        Assert.Equal(new Rect2D(200, 200, 400, 120), text.Bounds);
    });

    [AvaloniaFact]
    public Task TheEditorOfARotatedTextTurnsAboutTheTextsCentre() => OnCanvas((window, viewModel, canvas) =>
    {
        var text = ElementTypeRegistry.Instance.CreateNewElement(ElementType.Text, new Rect2D(200, 200, 400, 120))!;
        text.Rotation = 90;
        viewModel.Project.UndoableOps.AddElement(canvas.Scene!, text);
        canvas.StartTextEditing(text);
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();

        var editor = Assert.Single(AdornerLayer.GetAdornerLayer(canvas)!.GetVisualDescendants().OfType<TextBox>());
        // The editor stands at the text's bounds in its layer and turns about its own centre, as the text does.
        var centre = editor.TranslatePoint(new Point(editor.Bounds.Width / 2, editor.Bounds.Height / 2), (Visual)editor.GetVisualParent()!)!.Value;
        // The text's centre is (200 + 400/2, 200 + 120/2) = (400, 260). Turning the editor about
        // its own centre must leave that point there in the parent's coordinates, even at 90°.
        Assert.Equal((400d, 260d), (Math.Round(centre.X, 3), Math.Round(centre.Y, 3)));
    });

    [AvaloniaFact]
    public Task TheEditorOfAFormattedTextLaysOutItsBoldRedWordBoldAndRed() => OnCanvas((window, viewModel, canvas) =>
    {
        var text = ElementTypeRegistry.Instance.CreateNewElement(ElementType.Text, new Rect2D(200, 200, 800, 200))!;
        // Three runs, only the middle one bold and red (#FF0000).
        text.GetProperties<TextProperties>()!.SetRuns([new TextRun("Hello "), new TextRun("world", Bold: true, ColorHex: "#FF0000"), new TextRun(" red")]);
        viewModel.Project.UndoableOps.AddElement(canvas.Scene!, text);
        canvas.StartTextEditing(text);
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();

        var editor = Assert.Single(AdornerLayer.GetAdornerLayer(canvas)!.GetVisualDescendants().OfType<RichTextBox>());
        // Reads the runs the presenter actually laid out, not the document model, so the check
        // covers formatting as shown.
        var runs = editor.GetVisualDescendants().OfType<RichTextPresenter>().Single().TextLayout.TextLines.SelectMany(line => line.TextRuns);
        var world = Assert.Single(runs, run => run.Text.ToString() == "world").Properties!;
        Assert.Equal((Avalonia.Media.FontWeight.Bold, Avalonia.Media.Colors.Red), (world.Typeface.Weight, ((Avalonia.Media.ISolidColorBrush)world.ForegroundBrush!).Color));
    });

    [AvaloniaFact]
    public Task AnEditInTheCanvasEditorIsOneUndoStep() => OnCanvas(async (window, viewModel, canvas) =>
    {
        var text = ElementTypeRegistry.Instance.CreateNewElement(ElementType.Text, new Rect2D(200, 200, 400, 120))!;
        var properties = text.GetProperties<TextProperties>();
        viewModel.Project.UndoableOps.AddElement(canvas.Scene!, text);
        var before = properties.Text;
        canvas.StartTextEditing(text);
        Dispatcher.UIThread.RunJobs();

        // End puts the caret after the existing text, so the typed " abc" is appended.
        Press(window, PhysicalKey.End, RawInputModifiers.None);
        window.KeyTextInput(" abc");
        // Past the history recorder's pause, which ends a burst of property changes as a step.
        await ProgramWindow.PumpUntil(() => false, TimeSpan.FromMilliseconds(700));
        // Escape ends editing; the second pause lets the change be recorded before the checks.
        Press(window, PhysicalKey.Escape, RawInputModifiers.None);
        await ProgramWindow.PumpUntil(() => false, TimeSpan.FromMilliseconds(700));
        Assert.Equal(before + " abc", properties.Text);

        // The first undo removes the typed text and the second removes the element, so the edit
        // and the add are separate single steps.
        viewModel.Project.Undo();
        Assert.Equal(before, properties.Text);
        viewModel.Project.Undo();
        Assert.DoesNotContain(text, canvas.Scene!.Elements);
    });

    [AvaloniaFact]
    public Task EachRailPlacementToolPlacesItsElement() => OnCanvas((window, viewModel, canvas) =>
    {
        (InkTool Tool, ElementType Type)[] tools =
        [
            (InkTool.Text, ElementType.Text), (InkTool.Image, ElementType.Image), (InkTool.Media, ElementType.Video),
            (InkTool.Camera, ElementType.Camera), (InkTool.NdiSource, ElementType.NdiSource),
            (InkTool.WebRtc, ElementType.WebRtcSource), (InkTool.Model3D, ElementType.Model3D),
        ];
        foreach (var (tool, type) in tools)
        {
            viewModel.SetToolCommand.Execute(tool);
            Dispatcher.UIThread.RunJobs();
            // A drag from 100,100 to 500,400 places an element at 100,100 with size 400×300.
            Drag(window, canvas, new Point(100, 100), new Point(500, 400));
            var placed = canvas.Scene!.Elements.Last();
            Assert.Equal((type, new Rect2D(100, 100, 400, 300)), (placed.Type, placed.Bounds));
            // The element just placed becomes the only selected element.
            Assert.Same(placed, Assert.Single(viewModel.Selection.SelectedElements));
        }
    });

    [AvaloniaFact]
    public Task ANativeModelPlacedWithItsToolOpensAgainAsANativeModel() => OnCanvas((window, viewModel, canvas) =>
    {
        viewModel.SetToolCommand.Execute(InkTool.NativeModel3D);
        Dispatcher.UIThread.RunJobs();
        Drag(window, canvas, new Point(100, 100), new Point(500, 400));
        var placed = Assert.Single(canvas.Scene!.Elements);
        Assert.Equal(ElementType.NativeModel3D, placed.Type);
        // A value set after placement, which must come back after saving and rebuilding the
        // project.
        placed.GetProperties<NativeModel3DProperties>().Zoom = 2.5f;

        // Serializes the active project to JSON, then deserializes it and builds a presentation
        // from it, as when a file is opened again.
        var serializer = new CallaVia.Studio.Domain.Serialization.ProjectSerializer(new CallaVia.Studio.UI.Serialization.UIElementSerializer());
        var json = serializer.SerializeToJson(viewModel.Project.ActiveDocument!.Project);
        var reopened = new CallaVia.Studio.Domain.Serialization.ProjectDeserializer(new CallaVia.Studio.Serialization.UIElementFactory())
            .CreatePresentation(serializer.DeserializeFromJson(json));
        var loaded = Assert.Single(reopened.Scenes.SelectMany(scene => scene.Elements));
        Assert.Equal((ElementType.NativeModel3D, 2.5f), (loaded.Type, loaded.GetProperties<NativeModel3DProperties>().Zoom));
    });

    [AvaloniaFact]
    public Task DraggingACornerHandleResizesAsOneUndoStep() => OnCanvas((window, viewModel, canvas) =>
    {
        var history = viewModel.Project.UndoRedoManager;
        var image = AddSelectedImage(window, viewModel, canvas);
        var undoSteps = history.UndoCount;

        // The image's bottom-right corner is at 600,400; dragging it to 700,500 grows it by 100
        // each way, to 500×300, with the origin kept.
        Drag(window, canvas, new Point(600, 400), new Point(700, 500));

        var b = image.Bounds;
        Assert.Equal([200d, 200d, 500d, 300d], new[] { b.X, b.Y, b.Width, b.Height }.Select(v => Math.Round(v, 6)));
        Assert.Equal(undoSteps + 1, history.UndoCount);
        history.Undo();
        // One undo puts the original 400×200 bounds back.
        Assert.Equal(new Rect2D(200, 200, 400, 200), image.Bounds);
    });

    [AvaloniaFact]
    public Task CanvasKeysDuplicateSelectAllAndDelete() => OnCanvas((window, viewModel, canvas) =>
    {
        AddSelectedImage(window, viewModel, canvas);

        // Ctrl+D duplicates the selected image, and the copy sits above the original.
        Press(window, PhysicalKey.D, RawInputModifiers.Control);
        Assert.Equal(2, canvas.Scene!.Elements.Count);
        Assert.True(canvas.Scene.Elements[1].ZIndex > canvas.Scene.Elements[0].ZIndex);
        Press(window, PhysicalKey.A, RawInputModifiers.Control);
        // Ctrl+A selects both elements, read here from the canvas's own selection field.
        Assert.Equal(2, canvas._selection.Count);
        // Delete removes everything selected, so the scene ends empty.
        Press(window, PhysicalKey.Delete, RawInputModifiers.None);
        Assert.Empty(canvas.Scene.Elements);
    });

    [AvaloniaFact]
    public Task CanvasKeysCopyPasteAndCutAndPlainVPicksSelection() => OnCanvas(async (window, viewModel, canvas) =>
    {
        var image = AddSelectedImage(window, viewModel, canvas);
        var scene = canvas.Scene!;

        Press(window, PhysicalKey.C, RawInputModifiers.Control);
        // Pumps for 300 ms after copying, so the copy completes before the paste reads it.
        await ProgramWindow.PumpUntil(() => false, TimeSpan.FromMilliseconds(300));
        Press(window, PhysicalKey.V, RawInputModifiers.Control);
        // The paste is done only once a second element exists and is selected.
        await ProgramWindow.PumpUntil(() => scene.Elements.Count == 2 && viewModel.Selection.SelectedElements.Contains(scene.Elements.Last()));
        Assert.NotSame(image, scene.Elements.Last());

        // Ctrl+X cuts the selected pasted copy, leaving only the original.
        Press(window, PhysicalKey.X, RawInputModifiers.Control);
        await ProgramWindow.PumpUntil(() => scene.Elements.Count == 1);
        Assert.Same(image, Assert.Single(scene.Elements));

        viewModel.SetToolCommand.Execute(InkTool.GeometricShape);
        Dispatcher.UIThread.RunJobs();
        // A plain V with no modifier switches the canvas to the selection tool.
        Press(window, PhysicalKey.V, RawInputModifiers.None);
        Assert.Equal(InkTool.Selection, canvas.CurrentTool);
    });

    [AvaloniaFact]
    public Task CanvasMenuCopiesPastesAndCuts() => OnCanvas(async (window, viewModel, canvas) =>
    {
        var image = AddSelectedImage(window, viewModel, canvas);
        var scene = canvas.Scene!;

        // Copies the selected image through its context menu, then pastes the copy.
        ChooseFromCanvasMenu(window, canvas, "Копировать");
        await ProgramWindow.PumpUntil(() => false, TimeSpan.FromMilliseconds(300));
        ChooseFromCanvasMenu(window, canvas, "Вставить");
        // The paste selects what it pasted once the elements are in.
        await ProgramWindow.PumpUntil(() => scene.Elements.Count == 2 && viewModel.Selection.SelectedElements.Contains(scene.Elements.Last()));
        var pasted = scene.Elements.Last();
        Assert.Equal(ElementType.Image, pasted.Type);
        Assert.NotSame(image, pasted);
        Assert.True(pasted.ZIndex > image.ZIndex);
        Assert.Same(pasted, Assert.Single(viewModel.Selection.SelectedElements));

        // Cutting through the menu removes the selected pasted copy.
        ChooseFromCanvasMenu(window, canvas, "Вырезать");
        await ProgramWindow.PumpUntil(() => scene.Elements.Count == 1);
        Assert.Same(image, Assert.Single(scene.Elements));
        // A right click on the unselected image selects it, so its menu duplicates it.
        ChooseFromCanvasMenu(window, canvas, "Дублировать");
        Assert.Equal(2, scene.Elements.Count);
    });

    [AvaloniaFact]
    public Task DroppingAnObjFileAddsA3DModelElement() => OnCanvas(async (window, viewModel, canvas) =>
    {
        // A unique name in the temp directory, deleted in finally.
        var path = Path.Combine(Path.GetTempPath(), $"callavia-drop-{Guid.NewGuid():N}.obj");
        // A minimal OBJ: three vertices and one triangular face.
        await File.WriteAllTextAsync(path, "v 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
        try
        {
            var file = await window.StorageProvider.TryGetFileFromPathAsync(path);
            using var data = new DataTransfer();
            data.Add(DataTransferItem.CreateFile(file!));
            // The canvas point 960,540 converted to window coordinates, where drag events are
            // delivered.
            var at = canvas.TranslatePoint(new Point(960, 540), window)!.Value;
            // Enter, over and drop are sent in order, as a real drag would deliver them.
            foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
                window.DragDrop(at, step, data, DragDropEffects.Copy, RawInputModifiers.None);
            await ProgramWindow.PumpUntil(() => canvas.Scene!.Elements.Count > 0);

            var model = Assert.Single(canvas.Scene!.Elements);
            Assert.Equal((ElementType.Model3D, path), (model.Type, model.GetProperties<Model3DProperties>().SourcePath));
            // The drop adds exactly one undo step, to a history the test expects empty before the
            // drop.
            Assert.Equal(1, viewModel.Project.UndoRedoManager.UndoCount);
        }
        finally
        {
            File.Delete(path);
        }
    });

    [AvaloniaFact]
    public Task AShiftMarqueeAddsItsElementsToTheSelection() => OnCanvas((window, viewModel, canvas) =>
    {
        // This second image spans 800..1000 by 450..550 and is left unselected; the first image is
        // then added and selected.
        var second = ElementTypeRegistry.Instance.CreateNewElement(ElementType.Image, new Rect2D(800, 450, 200, 100))!;
        viewModel.Project.UndoableOps.AddElement(canvas.Scene!, second);
        var first = AddSelectedImage(window, viewModel, canvas);

        // The marquee from 750,420 to 1050,600 starts on empty canvas and encloses only the second
        // image. Holding Shift adds that image to the current selection instead of replacing it.
        Drag(window, canvas, new Point(750, 420), new Point(1050, 600), RawInputModifiers.Shift);

        Assert.Equal(new HashSet<SceneElement> { first, second }, viewModel.Selection.SelectedElements.ToHashSet());
    });

    // Adds an image at 200,200 (400x200) and selects it with a click, which also focuses the canvas.
    private static SceneElement AddSelectedImage(MainWindow window, MainViewModel viewModel, SceneCanvas canvas)
    {
        // A click at 400,300 is the image's centre: (200 + 400/2, 200 + 200/2).
        var image = ElementTypeRegistry.Instance.CreateNewElement(ElementType.Image, new Rect2D(200, 200, 400, 200))!;
        viewModel.Project.UndoableOps.AddElement(canvas.Scene!, image);
        viewModel.SetToolCommand.Execute(InkTool.Selection);
        Dispatcher.UIThread.RunJobs();
        Drag(window, canvas, new Point(400, 300), new Point(400, 300));
        Assert.Equal([image], viewModel.Selection.SelectedElements);
        return image;
    }

    [AvaloniaFact]
    public Task AStrokeCutByTheAreaEraserOpensAgainWithItsPointsAndCut() => OnCanvas((window, viewModel, canvas) =>
    {
        viewModel.SetToolCommand.Execute(InkTool.VectorBrush);
        Dispatcher.UIThread.RunJobs();
        // A horizontal stroke from 100,200 to 500,200, then a vertical erase at x = 300 across it.
        Drag(window, canvas, new Point(100, 200), new Point(500, 200));
        viewModel.SetToolCommand.Execute(InkTool.EraserArea);
        Dispatcher.UIThread.RunJobs();
        Drag(window, canvas, new Point(300, 150), new Point(300, 250));
        var stroke = Assert.Single(canvas.Scene!.Elements, e => e.Type == ElementType.Stroke).GetProperties<StrokeProperties>();
        // The eraser cuts the stroke by recording erase contours, not by removing it.
        Assert.True(stroke.EraseContourCount > 0);

        var serializer = new CallaVia.Studio.Domain.Serialization.ProjectSerializer(new CallaVia.Studio.UI.Serialization.UIElementSerializer());
        var json = serializer.SerializeToJson(viewModel.Project.ActiveDocument!.Project);
        var reopened = new CallaVia.Studio.Domain.Serialization.ProjectDeserializer(new CallaVia.Studio.Serialization.UIElementFactory())
            .CreatePresentation(serializer.DeserializeFromJson(json));
        var loaded = reopened.Scenes.SelectMany(scene => scene.Elements).Single(e => e.Type == ElementType.Stroke).GetProperties<StrokeProperties>();
        // Both the points and the erase contour count come back after saving and rebuilding the
        // project.
        Assert.Equal(stroke.Points.ToArray(), loaded.Points.ToArray());
        Assert.Equal(stroke.EraseContourCount, loaded.EraseContourCount);
    });

    [AvaloniaFact]
    public async Task AnInkCanvasShownAgainStillReportsTheElementDraggedOnIt()
    {
        // A bare ink canvas in its own window, not the main window.
        var canvas = new InkCanvas { CurrentTool = InkTool.Interact };
        var window = new Window { Width = 400, Height = 300, Content = canvas };
        window.Show();
        // The canvas is detached and attached again before use, so the drag runs on a canvas shown
        // a second time.
        window.Content = null;
        window.Content = canvas;
        window.UpdateLayout();
        var shape = new Interfaces.RectangleElement(new Point(50, 50), new Point(150, 150), Avalonia.Media.Brushes.Black, 2);
        canvas.AddElement(shape);
        canvas.SetSelectedElements([shape]);
        var moved = false;
        // Or-assignment keeps the flag once any ElementMoved change arrives.
        canvas.ElementsChanged += (_, e) => moved |= e.ChangeType == Interfaces.CanvasChangeType.ElementMoved;

        // The press at 100,100 falls inside the rectangle's 50..150 square, and the drag moves it
        // by 30,20.
        window.MouseDown(new Point(100, 100), MouseButton.Left);
        window.MouseMove(new Point(130, 120), RawInputModifiers.LeftMouseButton);
        window.MouseUp(new Point(130, 120), MouseButton.Left);
        await ProgramWindow.PumpUntil(() => moved, TimeSpan.FromSeconds(3));
        Assert.True(moved);
        window.Close();
    }

    [AvaloniaFact]
    public void ASpaceTypedInAnEmbeddedTextBoxUnderTheNoneToolKeepsTheToolAndTheControlsLive()
    {
        var canvas = new InkCanvas { CurrentTool = InkTool.None };
        var window = new Window { Width = 400, Height = 300, Content = canvas };
        window.Show();
        var textBox = new TextBox();
        // The text box is hosted on the canvas as an element; focusing it sends the Space key to
        // the box.
        var element = new ControlElement(textBox, new Rect(20, 20, 200, 40));
        canvas.AddElement(element);
        window.UpdateLayout();
        textBox.Focus();

        window.KeyPressQwerty(PhysicalKey.Space, RawInputModifiers.None);
        window.KeyReleaseQwerty(PhysicalKey.Space, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();

        // The tool stays None and the hosted control is still interactive after the key.
        Assert.Equal((InkTool.None, true), (canvas.CurrentTool, element.IsInteractionEnabled));
        window.Close();
    }

    [Fact]
    public void CalloutTextTypedWithoutAnAnchorReadsBackOverAnEarlierStartText()
    {
        var settings = new DrawingSettings { StartCalloutText = "start" };
        var shape = new GeometricProperties { StartCalloutText = "start" };

        // A chained assignment sets shape.CalloutText first, and settings.CalloutText receives the
        // assigned value, not a re-read of the shape's getter. Each property must then read back
        // "typed" even though a start text was already set.
        settings.CalloutText = shape.CalloutText = "typed";

        Assert.Equal(("typed", "typed"), (settings.CalloutText, shape.CalloutText));
    }

    [Fact]
    public void AColorWithANonHexDigitLeavesTheShapeAndStrokeColorsAsTheyWere()
    {
        var shape = new GeometricProperties { ColorHex = "#FF112233" };
        var stroke = new StrokeProperties { ColorHex = "#FF112233" };

        // G is not a hex digit, so each setter is expected to keep the previous color.
        shape.ColorHex = stroke.ColorHex = "#FF11223G";

        Assert.Equal(("#FF112233", "#FF112233"), (shape.ColorHex, stroke.ColorHex));
    }

    /// <summary>
    /// Presses and releases a key, then runs UI jobs so its handlers finish before the caller
    /// continues.
    /// </summary>
    private static void Press(MainWindow window, PhysicalKey key, RawInputModifiers modifiers)
    {
        window.KeyPressQwerty(key, modifiers);
        window.KeyReleaseQwerty(key, modifiers);
        Dispatcher.UIThread.RunJobs();
    }

    // Opens the canvas menu with a right click on the selection and clicks the item of that header.
    private static void ChooseFromCanvasMenu(MainWindow window, SceneCanvas canvas, string header)
    {
        // The point 400,300 is the centre of the image AddSelectedImage places, so the right click
        // lands on it.
        var at = canvas.TranslatePoint(new Point(400, 300), window)!.Value;
        window.MouseDown(at, MouseButton.Right);
        window.MouseUp(at, MouseButton.Right);
        Dispatcher.UIThread.RunJobs();
        // Single throws unless exactly one item has this header.
        var item = canvas.ContextMenu!.Items.OfType<MenuItem>().Single(i => Equals(i.Header, header));
        // The click is raised on the item directly, without pointing at the open menu.
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The menu is closed so the next right click opens it afresh.
        canvas.ContextMenu.Close();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Wraps a synchronous edit so both overloads share one runner.
    /// </summary>
    private static Task OnCanvas(Action<MainWindow, MainViewModel, SceneCanvas> edit)
        => OnCanvas((window, viewModel, canvas) => { edit(window, viewModel, canvas); return Task.CompletedTask; });

    private static Task OnCanvas(Func<MainWindow, MainViewModel, SceneCanvas, Task> edit) => ProgramWindow.RunAsync((window, viewModel) =>
    {
        // The window must hold exactly one scene navigator; the test works on its current scene's
        // canvas.
        var canvas = window.GetLogicalDescendants().OfType<SceneNavigator>().Single().GetCurrentSceneCanvas();
        Assert.NotNull(canvas);
        return edit(window, viewModel, canvas);
    });

    // Presses, moves in steps and releases the left button at canvas coordinates.
    private static void Drag(MainWindow window, SceneCanvas canvas, Point from, Point to, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // Canvas coordinates converted to window coordinates, where input is delivered.
        Point At(Point p) => canvas.TranslatePoint(p, window)!.Value;
        window.MouseDown(At(from), MouseButton.Left, modifiers);
        // Jobs run after the press, so its handlers finish before the moves.
        Dispatcher.UIThread.RunJobs();
        // Four moves at quarter steps end on the target: 100,100 to 300,250 passes 150,137.5,
        // 200,175 and 250,212.5. When from equals to, every move stays put and the gesture is a
        // click.
        for (var step = 1; step <= 4; step++)
            window.MouseMove(At(from + (to - from) * (step / 4.0)), modifiers);
        window.MouseUp(At(to), MouseButton.Left, modifiers);
        Dispatcher.UIThread.RunJobs();
    }
}
