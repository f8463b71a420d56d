/*
 * Runs the main window headlessly through ProgramWindow.RunAsync and drives it as a user would. It
 * covers clicks, drags and right-clicks on slide cards and layer rows, selection changes that swap
 * the properties panel, animation menu items and tool switches, plus one direct test of
 * SlideThumbnailService. ProgramWindow.PumpUntil keeps the UI running until a condition holds or
 * an optional time limit passes. AddElement adds a new element through the undoable operations.
 * Row, Center and Click find a layer row's border, a point inside a control, and a full press and
 * release at that point.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CallaVia.Studio.Controls.Animation;
using CallaVia.Studio.Controls.Layout;
using CallaVia.Studio.Controls.Properties;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Layers;
using Xunit;

namespace CallaVia.Studio.Tests.App;

/// <summary>The slides list, the layers list, the Properties tab and the animation menu on the main window.</summary>
[Collection(AppProfileCollection.Name)]
public class SidebarAndInspectorTests
{
    [AvaloniaFact]
    public Task ClickingASlideCardOpensThatSlide() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        // Two slides are added to the starting one, so the wait below expects three scenes with
        // the last one open.
        viewModel.Project.CreateSlideCommand.Execute(null);
        // The command ignores a second run while the first still saves.
        await ProgramWindow.PumpUntil(() => viewModel.Project.CreateSlideCommand.CanExecute(null));
        viewModel.Project.CreateSlideCommand.Execute(null);
        await ProgramWindow.PumpUntil(() => viewModel.Project.Scenes.Count == 3 && viewModel.Project.CurrentSceneIndex == 2);
        var list = window.GetLogicalDescendants().OfType<SlidesPanel>().Single().FindControl<ListBox>("SlidesList")!;
        // The card of the slide a new slide opened is highlighted.
        await ProgramWindow.PumpUntil(() => list.SelectedItems is [var only] && only == viewModel.Project.Project.CurrentScene);
        Assert.Same(viewModel.Project.Project.CurrentScene, Assert.Single(list.SelectedItems!.Cast<object>()));

        // A left click on card 0 opens slide 0.
        Click(window, list.ContainerFromIndex(0)!, MouseButton.Left);
        await ProgramWindow.PumpUntil(() => viewModel.Project.CurrentSceneIndex == 0);

        Assert.Equal(0, viewModel.Project.CurrentSceneIndex);
        // A right-click opens that slide too, so its card menu acts on it.
        Click(window, list.ContainerFromIndex(1)!, MouseButton.Right);
        // Checked without pumping, so the switch must already have happened within Click's
        // RunJobs.
        Assert.Equal(1, viewModel.Project.CurrentSceneIndex);
    });

    [AvaloniaFact]
    public Task ALayerRowSelectsDragsToReorderAndOpensItsMenu() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        AddElement(viewModel, ElementType.Shape);
        AddElement(viewModel, ElementType.Text);
        // The program's theme (App.axaml), whose row shades make the rows pressable across their width.
        window.Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://BrireVia/")) { Source = new Uri("avares://BrireVia/Themes/Theme.axaml") });
        // Switches to the Elements tab, so the layers panel can become visible as the next wait
        // requires.
        window.GetLogicalDescendants().OfType<WorkspaceSidebar>().Single().ActiveTabIndex = WorkspaceSidebar.ElementsTabIndex;
        var panel = window.GetLogicalDescendants().OfType<ElementsLayersPanel>().Single();
        await ProgramWindow.PumpUntil(() => panel.IsEffectivelyVisible && Row(panel, 1) is not null);
        // DisplayRows is the list the rows show, and the checks below read it rather than the
        // controls.
        var rows = ((ElementsPanelViewModel)panel.DataContext!).DisplayRows;

        // A press selects the row; moving on drags it above the top row.
        var dragged = rows[1].Element;
        var from = Center(window, Row(panel, 1)!);
        // Ten pixels above the top row's anchor point, so the drop lands above that row.
        var to = Center(window, Row(panel, 0)!) - new Vector(0, 10);
        window.MouseDown(from, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.Same(dragged, Assert.Single(viewModel.Selection.SelectedElements));
        // Two moves with the left button held: a small one off the press point, then one to the
        // target.
        window.MouseMove(from - new Vector(0, 10), RawInputModifiers.LeftMouseButton);
        window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        window.MouseUp(to, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        // After the drop, the dragged element is the first row.
        Assert.Same(dragged, rows[0].Element);

        // A condition that never holds makes PumpUntil just run the UI for 200 ms before the
        // right-click.
        await ProgramWindow.PumpUntil(() => false, TimeSpan.FromMilliseconds(200));
        ContextMenu? opened = null;
        // The class handler catches any ContextMenu that opens while the using block is active,
        // and disposing it removes the handler.
        using (MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, _) => opened = menu))
        {
            Click(window, Row(panel, 0)!, MouseButton.Right);
            await ProgramWindow.PumpUntil(() => opened is not null, TimeSpan.FromSeconds(2));
        }
        Assert.True(opened?.IsOpen);
    });

    [AvaloniaFact]
    public Task ADeletedElementsRowIsBackAfterUndo() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        var shape = AddElement(viewModel, ElementType.Shape);
        AddElement(viewModel, ElementType.Shape);
        var rows = ((ElementsPanelViewModel)window.GetLogicalDescendants().OfType<ElementsLayersPanel>().Single().DataContext!).DisplayRows;
        // Reads the current display names, so the order before the delete and after the undo can
        // be compared.
        string[] Names() => rows.Select(row => row.DisplayName).ToArray();
        await ProgramWindow.PumpUntil(() => rows.Count == 2);
        var before = Names();

        // The element is removed through the undoable operations, so the UndoRedoManager can bring
        // it back.
        viewModel.Project.UndoableOps.RemoveElement(viewModel.Project.CurrentScene!, shape);
        await ProgramWindow.PumpUntil(() => rows.Count == 1);
        viewModel.Project.UndoRedoManager.Undo();
        await ProgramWindow.PumpUntil(() => rows.Count == 2, TimeSpan.FromSeconds(2));

        Assert.Contains(rows, row => ReferenceEquals(row.Element, shape));
        // Undo must restore the same element object and the same row order.
        Assert.Equal(before, Names());
    });

    [AvaloniaFact]
    public Task AGroupsLayerRowsAreIndented() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        // Both new elements are grouped together.
        viewModel.Project.UndoableOps.GroupElements([AddElement(viewModel, ElementType.Shape), AddElement(viewModel, ElementType.Text)]);
        window.GetLogicalDescendants().OfType<WorkspaceSidebar>().Single().ActiveTabIndex = WorkspaceSidebar.ElementsTabIndex;
        var panel = window.GetLogicalDescendants().OfType<ElementsLayersPanel>().Single();
        await ProgramWindow.PumpUntil(() => panel.IsEffectivelyVisible && Row(panel, 1) is not null);

        // Rows 0 and 1 must both have a left margin of 26 on the Grid inside their Border.
        Assert.All([Row(panel, 0)!, Row(panel, 1)!], row => Assert.Equal(26, ((Grid)((Border)row).Child!).Margin.Left));
    });

    [AvaloniaFact]
    public Task SelectingShapeThenTextThenShapeShowsEachPropertiesPanel() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        var shape = AddElement(viewModel, ElementType.Shape);
        var text = AddElement(viewModel, ElementType.Text);
        var properties = window.GetLogicalDescendants().OfType<ElementPropertiesPanel>().Single();

        // Shape, text, then shape again, so a return to a panel type shown before is also checked.
        foreach (var (element, panelType) in new[] { (shape, typeof(GeometricPropertiesPanel)), (text, typeof(TextPropertiesPanel)), (shape, typeof(GeometricPropertiesPanel)) })
        {
            viewModel.Selection.SelectedElements = [element];
            // Gives the properties panel 300 ms of UI time to switch.
            await ProgramWindow.PumpUntil(() => false, TimeSpan.FromMilliseconds(300));
            Assert.Contains(properties.GetVisualDescendants(), c => c.GetType() == panelType && c.IsEffectivelyVisible);
        }
    });

    [AvaloniaFact]
    public Task ChoosingThePulseEmphasisAddsItToTheTimeline() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        var shape = AddElement(viewModel, ElementType.Shape);
        viewModel.Selection.SelectedElements = [shape];
        Dispatcher.UIThread.RunJobs();

        // Index 1 of the built menu holds the emphasis items. The Pulse item is found by either of
        // two header strings.
        var emphasis = AnimationInspectorPanel.BuildAddMenuItems(viewModel.AnimationInspectorVm)[1];
        var pulse = emphasis.Items.OfType<MenuItem>().Single(item => Equals(item.Header, "Пульсация") || Equals(item.Header, "Pulse"));
        // Raising ClickEvent runs the item as a click would.
        pulse.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await ProgramWindow.PumpUntil(() => viewModel.AnimationTimelineVm.Rows.Any(row => row.IsEntryRow));

        var entry = Assert.Single(viewModel.Project.CurrentScene!.AnimationStore.Entries);
        Assert.Equal("pulse.emphasis", entry.PresetId);
        // The new entry has the pulse preset and appears on the timeline as an emphasis row.
        Assert.Contains(viewModel.AnimationTimelineVm.Rows, row => ReferenceEquals(row.Entry, entry) && row.IsEmphasisPhase);
    });

    [AvaloniaFact]
    public Task TheEntryEditorOffersNoTimingForAnEffectEntry() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        viewModel.Selection.SelectedElements = [AddElement(viewModel, ElementType.Shape)];
        Dispatcher.UIThread.RunJobs();
        // The first item of group 0 adds an animation, and the wait below needs it to become the
        // selected entry.
        AnimationInspectorPanel.BuildAddMenuItems(viewModel.AnimationInspectorVm)[0].Items.OfType<MenuItem>().First()
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await ProgramWindow.PumpUntil(() => viewModel.AnimationInspectorVm.HasSelectedEntry);
        // The timeline's edit button shows this editor in a flyout.
        var restore = new AnimationEntryEditor { DataContext = viewModel.AnimationInspectorVm }.FindControl<CheckBox>("RestoreAfterEffectInput")!;

        // The restore box is disabled, and setting RestoreAfterEffect from the view model still
        // leaves the entry's Timing at its default.
        Assert.False(restore.IsEffectivelyEnabled);
        viewModel.AnimationInspectorVm.RestoreAfterEffect = true;
        Assert.Equal(AnimationTimingOptions.Default, Assert.Single(viewModel.Project.CurrentScene!.AnimationStore.Entries).Timing);
    });

    [AvaloniaFact]
    public Task DeleteInTheEntryEditorRemovesTheSelectedAnimation() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        viewModel.Selection.SelectedElements = [AddElement(viewModel, ElementType.Shape)];
        Dispatcher.UIThread.RunJobs();
        AnimationInspectorPanel.BuildAddMenuItems(viewModel.AnimationInspectorVm)[0].Items.OfType<MenuItem>().First()
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await ProgramWindow.PumpUntil(() => viewModel.AnimationInspectorVm.HasSelectedEntry);
        var editor = new AnimationEntryEditor { DataContext = viewModel.AnimationInspectorVm };

        // Delete is raised on the editor itself, without going through a focused window.
        editor.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Delete });
        Dispatcher.UIThread.RunJobs();

        Assert.Empty(viewModel.Project.CurrentScene!.AnimationStore.Entries);
    });

    [AvaloniaFact]
    public Task TeleprompterPlaybackIsEnabledOnlyOnceThePresentationHasAScript() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        // Choosing the teleprompter tool makes its options show in the tool bar.
        viewModel.SetToolCommand.Execute(InkTool.Teleprompter);
        var options = window.GetLogicalDescendants().OfType<ToolOptionsBar>().Single().FindControl<StackPanel>("TeleprompterOptions")!;
        await ProgramWindow.PumpUntil(() => options.IsEffectivelyVisible);
        var play = options.Children.OfType<Button>().First();
        // The first button in the options is the play button, and with no script text it starts
        // disabled.
        Assert.False(play.IsEffectivelyEnabled);

        // Setting script text enables the button once the UI jobs have run.
        viewModel.Teleprompter.GlobalTeleprompter.Text = "Добрый день";
        Dispatcher.UIThread.RunJobs();
        Assert.True(play.IsEffectivelyEnabled);
    });

    [AvaloniaFact]
    public Task TheMediaToolsOptionsBarNamesTheMediaTool() => ProgramWindow.RunAsync(async (window, viewModel) =>
    {
        viewModel.SetToolCommand.Execute(InkTool.Media);
        var bar = window.GetLogicalDescendants().OfType<ToolOptionsBar>().Single();
        await ProgramWindow.PumpUntil(() => false, TimeSpan.FromMilliseconds(200));

        // The title must equal the ToolMedia resource as looked up from the bar.
        Assert.Equal(bar.FindResource("ToolMedia"), bar.FindControl<TextBlock>("ToolTitle")!.Text);
    });

    [AvaloniaFact]
    public void ASlideCardResizedWhileItsThumbnailRendersIsRenderedAgainAtTheNewSize()
    {
        var sizes = new List<PixelSize>();
        // With startTimer false, the test drives passes itself through RunSchedulingPass. Jobs run
        // at once, and each render records its pixel size and returns a bitmap of that size.
        using var service = new SlideThumbnailService(startTimer: false, runJob: job => { job(); return Task.CompletedTask; },
            render: (_, size, _, _, _) => { sizes.Add(size); return new Avalonia.Media.Imaging.WriteableBitmap(size, new Vector(96, 96)); });
        var scene = new CallaVia.Studio.Domain.Project.Scene();
        service.Activate(scene, new PixelSize(160, 90));
        // The second pass renders the content the first one saw; the card grows meanwhile.
        service.RunSchedulingPass();
        service.RunSchedulingPass();
        // After both passes the card is resized to 320 by 180, and the final pass must render
        // again at that size.
        service.Activate(scene, new PixelSize(320, 180));
        Dispatcher.UIThread.RunJobs();
        service.RunSchedulingPass();

        // Exactly two renders: the first at 160 by 90 and one more at the new size.
        Assert.Equal([new PixelSize(160, 90), new PixelSize(320, 180)], sizes);
    }

    private static SceneElement AddElement(MainViewModel viewModel, ElementType type)
    {
        // Fixed position and size, so every test's element sits at the same place on the slide.
        var element = ElementTypeRegistry.Instance.CreateNewElement(type, new Rect2D(100, 100, 300, 150))!;
        viewModel.Project.UndoableOps.AddElement(viewModel.Project.CurrentScene!, element);
        // RunJobs lets the UI react to the added element before the caller goes on.
        Dispatcher.UIThread.RunJobs();
        return element;
    }

    /// <summary>
    /// Returns the Border with class layer-row inside the container at that index. It is null while
    /// that container is not realized.
    /// </summary>
    private static Control? Row(ElementsLayersPanel panel, int index) =>
        (panel.FindControl<ItemsControl>("LayersList")!.ContainerFromIndex(index) as Control)?
            .GetVisualDescendants().OfType<Border>().FirstOrDefault(b => b.Classes.Contains("layer-row"));

    private static Point Center(Window window, Visual target) =>
        target.TranslatePoint(new Point(target.Bounds.Width / 3, target.Bounds.Height / 2), window)!.Value;

    private static void Click(Window window, Visual target, MouseButton button)
    {
        var at = Center(window, target);
        window.MouseDown(at, button);
        window.MouseUp(at, button);
        // RunJobs after the release lets the click's effects land before the caller checks them.
        Dispatcher.UIThread.RunJobs();
    }
}
