/*
 * One headless test opens the main window through ProgramWindow and checks that the main panels
 * exist and that the canvas shows the single new scene. It then adds a text through the undoable
 * operations and checks that the element reaches both the canvas and the layers list once queued
 * UI jobs have run. A second test checks that Program.Main returns at once with the crash-dumper
 * flag when not on Windows. The collection attribute keeps these tests from running in parallel
 * with the other tests of AppProfileCollection.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Controls.Layout;
using CallaVia.Studio.CrashRecovery.Windows;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Layers;
using Xunit;

namespace CallaVia.Studio.Tests.App;

[Collection(AppProfileCollection.Name)]
public class StartupTests
{
    // Behind the licence gate (ProgramWindow): App builds the services as at start, then the window the gate opens.
    [AvaloniaFact]
    public Task MainWindowOpensWithANewProjectAndShowsAnAddedText() => ProgramWindow.RunAsync((window, viewModel) =>
    {
        var controls = window.GetLogicalDescendants().ToList();
        Assert.Contains(controls, c => c is TitleBarFileMenu { Name: "TitleBarFileMenu" });
        Assert.Contains(controls, c => c is ToolsRail);
        Assert.Contains(controls, c => c is SlidesPanel);
        Assert.Contains(controls, c => c is RightPanel);
        Assert.Contains(controls, c => c is StatusBarPanel);
        var scene = Assert.Single(viewModel.Project.Scenes);
        var navigator = controls.OfType<SceneNavigator>().Single();
        var canvas = navigator.GetCurrentSceneCanvas();
        Assert.NotNull(canvas);
        Assert.Same(scene, canvas.Scene);

        var text = ElementTypeRegistry.Instance.CreateNewElement(ElementType.Text, new Rect2D(100, 100, 400, 120))!;
        viewModel.Project.UndoableOps.AddElement(viewModel.Project.CurrentScene!, text);
        // Running the queued dispatcher jobs lets the canvas and the layers list pick up the added
        // element before the asserts.
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(text, canvas.Elements);
        var layers = controls.OfType<ElementsLayersPanel>().Single().FindControl<ItemsControl>("LayersList")!;
        Assert.Contains(layers.Items.OfType<ElementLayerRowViewModel>(), row => ReferenceEquals(row.Element, text));
        return Task.CompletedTask;
    });

    [Fact]
    public void CrashDumperChildReturnsAtOnceOffWindows()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "Off Windows only: on Windows the child goes on to read its arguments.");
        // The request flag with a random token sends Main down the crash-dumper child path, which
        // off Windows returns exit code 2.
        Assert.Equal(2, Program.Main([WindowsNativeCrashDumperChild.RequestFlag, "--token", Guid.NewGuid().ToString("N")]));
    }
}
