using System.Net;
using System.Net.Sockets;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using StudioApp = CallaVia.Studio.App;

namespace CallaVia.Studio.Tests.App;

/// <summary>
/// Behind the licence gate: App builds the services as at start, then the window the gate opens, on a
/// temporary profile with the web API on an unused loopback port. Tests using it are in AppProfileCollection.
/// </summary>
internal static class ProgramWindow
{
    /// <summary>Stands in for a finished sign-in: a session left in the sign-in service's own store, which the program restores.</summary>
    public static Task SaveSessionAsync(CallaVia.Studio.Auth.TokenSet session)
    {
        const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        var service = CallaVia.Studio.Auth.AuthManager.Service;
        // As at a new start: an earlier test's sign-out does not carry over in this shared process.
        typeof(CallaVia.Studio.Auth.OidcAuthService).GetField("_localSessionCleared", Private)!.SetValue(service, false);
        return ((CallaVia.Studio.Auth.ITokenStore)typeof(CallaVia.Studio.Auth.OidcAuthService).GetField("_tokenStore", Private)!.GetValue(service)!).SaveAsync(session);
    }

    /// <param name="settingsJson">The profile's saved settings, when the test needs some.</param>
    public static async Task RunAsync(Func<MainWindow, MainViewModel, Task> use, string? settingsJson = null)
    {
        var profile = Directory.CreateTempSubdirectory("callavia-start-").FullName;
        if (settingsJson is not null)
            File.WriteAllText(Path.Combine(profile, AppSettings.FileName), settingsJson);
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
            // As the gate does once a lease validates.
            app.CompleteLicensedStartup();
            // The program's own styles (App.axaml), which the headless test application lacks.
            window.Styles.Add(new StyleInclude(new Uri("avares://BrireVia/")) { Source = new Uri("avares://BrireVia/Themes/Styles.axaml") });
            window.Show();
            var viewModel = Assert.IsType<MainViewModel>(window.DataContext);
            // Once loaded, the window opens the workspace: with nothing to restore, a new presentation,
            // which the editor then attaches.
            await PumpUntil(() => viewModel.Workspace.Documents.Count == 1
                && ReferenceEquals(viewModel.Project.ActiveDocument, viewModel.Workspace.Documents[0]));
            await use(window, viewModel);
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

    public static async Task PumpUntil(Func<bool> done, TimeSpan? timeout = null)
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
