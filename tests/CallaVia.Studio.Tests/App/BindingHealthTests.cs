using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using StudioApp = CallaVia.Studio.App;

namespace CallaVia.Studio.Tests.App;

[Collection(AppProfileCollection.Name)]
public class BindingHealthTests
{
    // Once recording, collects the bindings outside the main window whose path names a member their
    // data context lacks.
    private sealed class MissingMemberSink : ILogSink
    {
        public bool Recording { get; set; }
        public List<string> Errors { get; } = [];
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) { }
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            var text = string.Join(" | ", propertyValues);
            if (Recording && source is ILogical control && !control.GetLogicalAncestors().OfType<MainWindow>().Any()
                && text.Contains("Could not find a matching property accessor", StringComparison.Ordinal))
                Errors.Add(text);
        }
    }

    [AvaloniaFact]
    public async Task EverySettingsPageBindsToMembersItsViewModelHas()
    {
        var profile = Directory.CreateTempSubdirectory("callavia-bind-").FullName;
        var previousUrl = Environment.GetEnvironmentVariable(CallaViaWebApiOptions.BaseUrlEnvironmentVariable);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable(CallaViaWebApiOptions.BaseUrlEnvironmentVariable, $"http://127.0.0.1:{port}/");
        var scope = StudioDataPaths.UseProfileRoot(profile);
        var previousServices = StudioApp.Services;
        var previousSink = Logger.Sink;
        var sink = new MissingMemberSink();
        var app = new StudioApp { ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime() };
        MainWindow? window = null;
        try
        {
            Logger.Sink = sink;
            app.OnFrameworkInitializationCompleted();
            window = StudioApp.Services.GetRequiredService<MainWindow>();
            window.Show();
            var viewModel = Assert.IsType<MainViewModel>(window.DataContext);
            await PumpUntil(() => viewModel.Workspace.Documents.Count == 1);

            // The title bar's settings entry: one window, whose list switches the page shown.
            sink.Recording = true;
            window.OpenSettingsWindow();
            for (var page = 0; page < viewModel.Settings.Pages.Count; page++)
            {
                viewModel.Settings.SelectedPageIndex = page;
                await PumpUntil(() => false, TimeSpan.FromMilliseconds(300));
            }

            Assert.Empty(sink.Errors);
        }
        finally
        {
            Logger.Sink = previousSink;
            window?.Close();
            await PumpUntil(() => false, TimeSpan.FromSeconds(1));
            var disposal = ((IAsyncDisposable)StudioApp.Services).DisposeAsync().AsTask();
            await PumpUntil(() => disposal.IsCompleted);
            await disposal;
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
}
