using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Controls.Layout;
using CallaVia.Studio.CrashRecovery.Windows;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Layers;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using StudioApp = CallaVia.Studio.App;

namespace CallaVia.Studio.Tests.App;

[Collection(AppProfileCollection.Name)]
public class StartupTests
{
    // Behind the licence gate: App builds the services as at start, then the window the gate opens.
    [AvaloniaFact]
    public async Task MainWindowOpensWithANewProjectAndShowsAnAddedText()
    {
        var profile = Directory.CreateTempSubdirectory("callavia-start-").FullName;
        var previousUrl = Environment.GetEnvironmentVariable(CallaViaWebApiOptions.BaseUrlEnvironmentVariable);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable(CallaViaWebApiOptions.BaseUrlEnvironmentVariable, $"http://127.0.0.1:{port}/");
        var scope = StudioDataPaths.UseProfileRoot(profile);
        var previousServices = StudioApp.Services;
        var app = new StudioApp { ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime() };
        MainWindow? window = null;
        try
        {
            app.OnFrameworkInitializationCompleted();
            window = StudioApp.Services.GetRequiredService<MainWindow>();
            window.Show();
            var viewModel = Assert.IsType<MainViewModel>(window.DataContext);
            // Once loaded, the window opens the workspace: with nothing to restore, a new presentation.
            await PumpUntil(() => viewModel.Workspace.Documents.Count == 1);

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
            Dispatcher.UIThread.RunJobs();

            Assert.Contains(text, canvas.Elements);
            var layers = controls.OfType<ElementsLayersPanel>().Single().FindControl<ItemsControl>("LayersList")!;
            Assert.Contains(layers.Items.OfType<ElementLayerRowViewModel>(), row => ReferenceEquals(row.Element, text));
        }
        finally
        {
            window?.Close();
            await PumpUntil(() => false, TimeSpan.FromSeconds(1));
            var disposal = ((IAsyncDisposable)StudioApp.Services).DisposeAsync().AsTask();
            await PumpUntil(() => disposal.IsCompleted);
            await disposal;
            // App.Services is process-wide; the other tests run without the program's services.
            typeof(StudioApp).GetProperty(nameof(StudioApp.Services))!.SetValue(null, previousServices);
            scope.Dispose();
            Environment.SetEnvironmentVariable(CallaViaWebApiOptions.BaseUrlEnvironmentVariable, previousUrl);
            Directory.Delete(profile, recursive: true);
        }
    }

    private static async Task PumpUntil(Func<bool> done, TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(20));
        while (!done() && DateTime.UtcNow < deadline)
        {
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    [Fact]
    public void CrashDumperChildReturnsAtOnceOffWindows()
    {
        Assert.SkipWhen(OperatingSystem.IsWindows(), "Off Windows only: on Windows the child goes on to read its arguments.");
        Assert.Equal(2, Program.Main([WindowsNativeCrashDumperChild.RequestFlag, "--token", Guid.NewGuid().ToString("N")]));
    }
}
