using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.DependencyInjection;
using CallaVia.Studio.Services.StreamDeck;
using CallaVia.Studio.Startup;
using CallaVia.Studio.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CallaVia.Studio;

/// <summary>
/// Loads the settings, builds the services, applies culture and theme and opens the licence gate
/// (<see cref="AuthLauncherWindow"/>); owns the ordered application shutdown.
/// </summary>
public partial class App : Application
{
    private static readonly TimeSpan WatchdogPulseInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan SlowShutdownStage = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ShutdownStageTimeout = TimeSpan.FromSeconds(10);

    private readonly ApplicationLaunchPolicy _launchPolicy;
    private readonly SingleInstanceFileOpenRelay? _fileOpenRelay;
    private readonly ApplicationCloseDiagnostics _closeDiagnostics = new(
        ApplicationCloseDiagnostics.IsEnabled(DevelopmentEnvironment.GetVariable("CALLAVIA_CLOSE_DIAGNOSTICS")),
        breadcrumb => DiagnosticsLogger.Log("ApplicationClose", breadcrumb.ToString()));
    private ServiceProvider? _serviceProvider;
    private DispatcherTimer? _watchdogPulse;
    private int _shutdownStarted;
    private bool _licensedStartupCompleted;

    /// <summary>Designer entry: a normal launch without a file-open relay.</summary>
    public App()
        : this(ApplicationLaunchPolicy.CreateNormalMode(), null)
    {
    }

    internal App(ApplicationLaunchPolicy launchPolicy, SingleInstanceFileOpenRelay? fileOpenRelay)
    {
        ArgumentNullException.ThrowIfNull(launchPolicy);
        _launchPolicy = launchPolicy;
        _fileOpenRelay = fileOpenRelay;
    }

    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>The document named on the command line; MainWindow clears it once opened.</summary>
    public static string? StartupFilePath { get; set; }

    internal bool IsShutdownCompleted { get; private set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandledException;
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var settings = AppSettings.Load();
            if (settings.Status != AppSettingsLoadStatus.Loaded && settings.Status != AppSettingsLoadStatus.Missing)
                DiagnosticsLogger.Warn(nameof(App), AppSettingsDiagnostics.FormatLoad(settings, StudioDataPaths.GetFilePath(AppSettings.FileName)));
            ApplyCultureAndTheme(settings.Settings);

            var services = new ServiceCollection();
            services.AddBrireVia(_launchPolicy, settings);
            _serviceProvider = services.BuildServiceProvider();
            Services = _serviceProvider;
            StartupFilePath = _launchPolicy.StartupFilePath;

            StartWatchdogPulse();
            var launcher = new AuthLauncherWindow();
            desktop.MainWindow = launcher;
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void ApplyCultureAndTheme(AppSettings settings)
    {
        LocalizationManager.Instance.SetCulture(settings.UiLanguage is "en" ? "en" : "ru");
        RequestedThemeVariant = settings.UiThemeMode switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            "auto" => ThemeVariant.Default,
            _ => settings.UiDarkTheme ? ThemeVariant.Dark : ThemeVariant.Default
        };
    }

    /// <summary>
    /// Called by the licence gate once a valid licence is in place: background work that needs a
    /// licensed session starts here, never before.
    /// </summary>
    internal void CompleteLicensedStartup()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_licensedStartupCompleted)
            return;
        _licensedStartupCompleted = true;
        Services.GetRequiredService<AppSettingsPersistenceCoordinator>().Start();
        Services.GetRequiredService<LicenseMaintenanceService>().Start();
        Services.GetRequiredService<StreamDeckIntegrationService>().Start();
        _ = Services.GetRequiredService<AiIntegrationSettingsViewModel>().ApplySavedStateAsync();
    }

    /// <summary>Files sent by later launches open in this window from now on.</summary>
    internal void AttachMainWindowForFileOpen(MainWindow mainWindow)
    {
        ArgumentNullException.ThrowIfNull(mainWindow);
        _fileOpenRelay?.Attach(request =>
            Dispatcher.UIThread.Post(() => _ = OpenRequestedFileAsync(mainWindow, request)));
    }

    private static async Task OpenRequestedFileAsync(MainWindow mainWindow, SingleInstanceLaunchRequest request)
    {
        try
        {
            if (mainWindow.WindowState == WindowState.Minimized)
                mainWindow.WindowState = WindowState.Normal;
            mainWindow.Activate();
            if (!string.IsNullOrWhiteSpace(request.StartupFilePath) && mainWindow.DataContext is MainViewModel viewModel)
                await viewModel.OpenPresentationFromExternalRequestAsync(request.StartupFilePath);
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(nameof(App), exception);
        }
    }

    internal static void ReportWindowClose(
        ApplicationClosePhase phase,
        CancelEventArgs eventArgs,
        bool exitConfirmed,
        bool confirmationOpen,
        bool? confirmationResult = null)
    {
        if (Current is not App app)
            return;
        var closing = eventArgs as WindowClosingEventArgs;
        app._closeDiagnostics.Record(
            phase,
            "MainWindow",
            closing?.CloseReason,
            closing?.IsProgrammatic,
            eventArgs.Cancel,
            exitConfirmed,
            confirmationOpen,
            confirmationResult,
            Volatile.Read(ref app._shutdownStarted) != 0,
            app.IsShutdownCompleted);
    }

    /// <summary>Logs a shutdown stage that took longer than half a second.</summary>
    internal static void ReportSlowShutdownStage(string stage, long startTimestamp)
    {
        var elapsed = Stopwatch.GetElapsedTime(startTimestamp);
        if (elapsed >= SlowShutdownStage)
            DiagnosticsLogger.Warn("ApplicationShutdown", $"Slow shutdown stage {stage}: {elapsed.TotalMilliseconds:F0} ms");
    }

    /// <summary>
    /// Relaunches the program after this process has exited and released its single-instance
    /// lease. Throws when the executable path is unknown; the caller then only shuts down.
    /// </summary>
    internal static void RequestRestart(IClassicDesktopStyleApplicationLifetime lifetime)
    {
        ArgumentNullException.ThrowIfNull(lifetime);
        var path = Environment.ProcessPath
            ?? throw new InvalidOperationException("The executable path of this process is unknown.");
        var startInfo = new ProcessStartInfo(path) { UseShellExecute = false };
        // Under the dotnet host the entry assembly is the first argument.
        if (Path.GetFileNameWithoutExtension(path).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            startInfo.ArgumentList.Add(typeof(Program).Assembly.Location);
        Program.ScheduleRestart(startInfo);
        RequestShutdown(lifetime, nameof(RequestRestart));
    }

    /// <summary>
    /// The single way the application ends: tears the main window down, flushes the settings,
    /// retires the shared graphics and disposes the services, then ends the desktop lifetime.
    /// A request made while one is running is deferred to it.
    /// </summary>
    internal static void RequestShutdown(IClassicDesktopStyleApplicationLifetime? lifetime, string source)
    {
        if (Current is not App app)
        {
            lifetime?.Shutdown();
            return;
        }
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => RequestShutdown(lifetime, source));
            return;
        }
        app._closeDiagnostics.Record(ApplicationClosePhase.ShutdownRequest, source,
            shuttingDown: Volatile.Read(ref app._shutdownStarted) != 0, shutdownCompleted: app.IsShutdownCompleted);
        if (lifetime is null)
            return;
        if (Interlocked.Exchange(ref app._shutdownStarted, 1) != 0)
        {
            app._closeDiagnostics.Record(ApplicationClosePhase.ShutdownDeferred, source, shuttingDown: true);
            return;
        }
        app._closeDiagnostics.Record(ApplicationClosePhase.ShutdownRequested, source, shuttingDown: true);
        _ = app.ShutdownAsync(lifetime, source);
    }

    private async Task ShutdownAsync(IClassicDesktopStyleApplicationLifetime lifetime, string source)
    {
        _closeDiagnostics.Record(ApplicationClosePhase.ShutdownCoreStarted, source, shuttingDown: true);
        try
        {
            if (lifetime.MainWindow is MainWindow mainWindow)
                RunStage("main-window", mainWindow.CompleteApplicationShutdown);
            if (_serviceProvider is not null)
            {
                RunStage("settings-flush", () =>
                {
                    var flush = _serviceProvider.GetRequiredService<AppSettingsPersistenceCoordinator>().StopAndFlush();
                    if (!flush.Succeeded)
                        DiagnosticsLogger.Warn("ApplicationShutdown", AppSettingsDiagnostics.FormatSave(flush));
                });
                if (_serviceProvider.GetService<ApplicationGraphicsOwner>() is { } graphics)
                    await RunStageAsync("graphics", graphics.ShutdownAsync);
                await RunStageAsync("services", () => _serviceProvider.DisposeAsync().AsTask());
            }
        }
        catch (Exception exception)
        {
            _closeDiagnostics.Record(ApplicationClosePhase.ShutdownPreparationFailed, source, shuttingDown: true);
            DiagnosticsLogger.Error("ApplicationShutdown", exception);
        }
        finally
        {
            _watchdogPulse?.Stop();
            IsShutdownCompleted = true;
            _fileOpenRelay?.Dispose();
            _closeDiagnostics.Record(ApplicationClosePhase.ShutdownCoreCompleted, source,
                shuttingDown: true, shutdownCompleted: true);
            lifetime.Shutdown();
        }
    }

    private static void RunStage(string stage, Action action)
    {
        var started = Stopwatch.GetTimestamp();
        try { action(); }
        catch (Exception exception) { DiagnosticsLogger.Error("ApplicationShutdown", exception); }
        finally { ReportSlowShutdownStage(stage, started); }
    }

    private static async Task RunStageAsync(string stage, Func<Task> action)
    {
        var started = Stopwatch.GetTimestamp();
        try
        {
            // A stage that never completes must not keep the process alive.
            await action().WaitAsync(ShutdownStageTimeout);
        }
        catch (Exception exception) { DiagnosticsLogger.Error("ApplicationShutdown", exception); }
        finally { ReportSlowShutdownStage(stage, started); }
    }

    private void StartWatchdogPulse()
    {
        // The pulse runs on the UI thread, so a blocked dispatcher stops it and the native
        // watchdog reports the hang.
        _watchdogPulse = new DispatcherTimer(WatchdogPulseInterval, DispatcherPriority.Background,
            (_, _) => Program.PulseUiHangWatchdog());
        _watchdogPulse.Start();
    }

    private static void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        DiagnosticsLogger.Error("Dispatcher", e.Exception);
        Program.ReportAvaloniaDispatcherFailure(e.Exception);
    }
}
