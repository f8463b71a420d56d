using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using CallaVia.Studio.CrashRecovery.Windows;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Mcp.UiDiagnostics;
using CallaVia.Studio.Services.StreamDeck;
using CallaVia.Studio.Startup;
using CallaVia.Studio.Shared;
using CallaVia.Studio.WebRtc;
using CallaVia.Studio;
using CallaVia.Studio.Camera.Windows;

namespace CallaVia.Studio;

class Program
{
    /// <summary>
    /// Fifteen seconds without a watchdog pulse counts as a UI hang once the watchdog is armed.
    /// </summary>
    private static readonly TimeSpan UiHangTimeout = TimeSpan.FromSeconds(15);
    private static ManagedCrashHooks? _managedCrashHooks;
    private static ProcessStartInfo? _restartAfterExit;
    private static WindowsNativeCrashHandler? _nativeCrashHandler;

    /// <summary>
    /// Schedules a replacement process to launch when <see cref="Main"/> returns, once this
    /// process and its single-instance lease have fully released. The relaunch never changes
    /// <see cref="Main"/>'s return value.
    /// </summary>
    internal static void ScheduleRestart(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        // The last scheduled restart wins, because only one relaunch is taken from the field when
        // Main exits.
        Interlocked.Exchange(ref _restartAfterExit, startInfo);
    }

    [STAThread]
    public static int Main(string[] args)
    {
        // The native crash dumper child writes its dump out of process and exits. This runs
        // before the single-instance lease, the WebRTC preload and the normal app startup.
        if (WindowsNativeCrashDumperChild.IsRequested(args))
        {
            // The child process returns its own exit code.
            return WindowsNativeCrashDumperChild.Run(args);
        }

        // The Stream Deck broker role runs on its own and short-circuits before the
        // single-instance gate below; it takes no other part of startup.
        if (StreamDeckBrokerServer.IsRequested(args))
        {
            return StreamDeckBrokerServer.Run(args);
        }

        // Test-only scope: a valid local-sync test profile is honoured before the first
        // profile-rooted touch.
        LocalSyncTestProfile localSyncTestProfile;
        try
        {
            localSyncTestProfile = LocalSyncTestLaunch.Profile;
        }
        catch (InvalidOperationException)
        {
            // Reject an invalid test launch configuration without opening any profile.
            Console.Error.WriteLine("Invalid local test launch configuration.");
            // Exit code 2 keeps a bad test launch configuration apart from the runtime failure
            // code 1.
            return 2;
        }
        string? crashRecoveryRoot = null;

        try
        {
            // Profile initialization is a non-UI role: it creates the profile and exits before any
            // application service touches it, and it takes no single-instance lease.
            if (args.Contains(
                    "--initialize-local-sync-test-profile",
                    StringComparer.Ordinal))
            {
                // The initialization flag must be the only argument.
                if (args.Length != 1)
                {
                    throw new ArgumentException(
                        "Profile initialization cannot be combined with application arguments.",
                        nameof(args));
                }

                return LocalSyncTestProfileInitializer.Run(localSyncTestProfile);
            }

            // The profile scope opens before the lease, so the lease and pipe names come from the
            // active test profile.
            using var profileScope = LocalSyncTestProfileScope.Open(localSyncTestProfile);
            using var singleInstance = SingleInstanceLease.TryAcquire(
                localSyncTestProfile.InstanceName);

            if (!singleInstance.IsPrimary)
            {
                // A secondary instance never offers or prompts for safe mode. Only the startup
                // file path is forwarded to the primary instance.
                var request = new SingleInstanceLaunchRequest(
                    ApplicationLaunchPolicyResolver.Resolve(
                        args,
                        safeModeAvailable: false,
                        promptSafeMode: () => SafeModePromptDecision.NormalMode).StartupFilePath);
                var pipeName = localSyncTestProfile.PipeName;

                // This blocks on the async send, since Main is synchronous and runs on the STA
                // thread.
                var opened = SingleInstanceFileOpenRelay.TrySendAsync(
                    request,
                    null,
                    pipeName).GetAwaiter().GetResult();
                if (!localSyncTestProfile.Enabled)
                {
                    // Default requests may focus the existing instance. A named profile must never
                    // do that, because its responding window belongs to another profile.
                    WindowsExistingInstanceActivator.TryActivate();
                }

                // Never fall through to a second GUI.
                return opened ? 0 : 1;
            }

            // The relay server starts before crash recovery and the UI, so files sent by later
            // launches are not refused while this instance starts.
            using var fileOpenRelay = SingleInstanceFileOpenRelay.StartServer(
                localSyncTestProfile.PipeName);

            DiagnosticsLogger.Initialize(logDirectory: StudioDataPaths.LogsDirectory);
            crashRecoveryRoot = GetCrashRecoveryRoot();
            // The sentinel must exist before artifact recovery and launch policy, because both
            // read what it recorded about earlier runs.
            var crashSentinel = BeginCrashSession(crashRecoveryRoot);
            RecoverNativeCrashArtifacts(crashRecoveryRoot, crashSentinel);
            // Safe mode is offered only when the sentinel reports that an earlier run warrants it.
            var launchPolicy = ResolveApplicationLaunchPolicy(args, crashSentinel);

            // The native crash handler and its UI hang watchdog are installed only after the
            // single-instance gate, so a second instance never contends for them.
            // Native crash capture exists only on Windows; elsewhere the managed hooks below report.
            var nativeCrashHandler = !OperatingSystem.IsWindows() ? null : WindowsNativeCrashHandler.Install(
                Path.Combine(crashRecoveryRoot, "dumps"),
                crashSentinel.CurrentRun.RunId,
                NativeCrashHelperLaunch.ForCurrentProcess(typeof(Program).Assembly));
            nativeCrashHandler?.ArmHangWatchdog(UiHangTimeout);
            // Publishing with a volatile write lets the static pulse and disarm helpers, called
            // from other threads, see the installed handler.
            Volatile.Write(ref _nativeCrashHandler, nativeCrashHandler);

            using var crashHooks = ManagedCrashHooks.Install(Path.Combine(crashRecoveryRoot, "reports"));
            Volatile.Write(ref _managedCrashHooks, crashHooks);
            try
            {
                return RunGuarded(
                    crashSentinel,
                    () => RunApplication(launchPolicy, fileOpenRelay),
                    exception => ReportTopLevelFailure(crashHooks, exception),
                    () =>
                    {
                        nativeCrashHandler?.CompleteCleanShutdown();
                    });
            }
            finally
            {
                // Both fields are cleared before the crash hooks are disposed, so later static
                // calls see nothing installed and do not reach a torn-down instance.
                Volatile.Write(ref _nativeCrashHandler, null);
                Volatile.Write(ref _managedCrashHooks, null);
            }
        }
        catch (Exception exception)
        {
            // A null root means the failure came before crash recovery was set up, so only the
            // console can take it.
            if (crashRecoveryRoot is not null)
            {
                ReportTopLevelFailureDirect(crashRecoveryRoot, exception);
            }
            else
            {
                Console.Error.WriteLine(
                    $"Studio startup failed before crash reporting: {exception.GetType().FullName} (0x{exception.HResult:X8}).");
            }
            return EXIT_FAILURE;
        }
        finally
        {
            // By here the Avalonia loop has ended, the single-instance lease and profile scope
            // are disposed, and the crash-evidence catches have already finished — the earliest
            // moment a relaunched process cannot race any of that.
            var restart = Interlocked.Exchange(ref _restartAfterExit, null);
            if (restart is not null)
            {
                try
                {
                    using var process = Process.Start(restart)
                        ?? throw new InvalidOperationException("Could not restart Studio.");
                }
                catch (Exception exception)
                {
                    // A lost relaunch must never change the exit code or mask the crash evidence.
                    DiagnosticsLogger.Error("ApplicationRestart", exception);
                }
            }
            DiagnosticsLogger.Shutdown();
        }
    }

    internal static int RunGuarded(
        CrashSessionSentinel sentinel,
        Action runApplication,
        Action<Exception> reportFailure,
        Action completeNativeCrashShutdown)
    {
        ArgumentNullException.ThrowIfNull(sentinel);
        ArgumentNullException.ThrowIfNull(runApplication);
        ArgumentNullException.ThrowIfNull(reportFailure);
        ArgumentNullException.ThrowIfNull(completeNativeCrashShutdown);

        try
        {
            // A throw from here skips both clean-shutdown calls, so the sentinel keeps this run
            // marked as not cleanly finished.
            runApplication();
            // The native handler completes its clean shutdown before the sentinel marks the run
            // clean; a failure leaves the run uncleared.
            completeNativeCrashShutdown();
            sentinel.CompleteCleanShutdown();
            return EXIT_SUCCESS;
        }
        catch (Exception exception)
        {
            try
            {
                reportFailure(exception);
            }
            catch (Exception)
            {
                // No report path can mask the fatal exit code.
            }

            // Any exception from the application gives exit code 1, whether or not the report was
            // written.
            return EXIT_FAILURE;
        }
    }

    private static void RunApplication(
        ApplicationLaunchPolicy launchPolicy,
        SingleInstanceFileOpenRelay fileOpenRelay)
    {
        ArgumentNullException.ThrowIfNull(fileOpenRelay);
        RunApplication(
            launchPolicy,
            () =>
            {
                // Load the data-channel WebRTC native backend before anything can load an
                // alternate one.
                WebRtcNativeCompatibilityBootstrap.EnsureDataChannelLoadedFirst();
                // The DirectShow host preload follows the WebRTC preload, inside the same
                // native-compatibility step.
                PreloadDirectShowNativeHost();
            },
            () => FFmpegInit.Initialise(
                FfmpegLogLevelEnum.AV_LOG_WARNING,
                FFmpegOptions.LibDirPath),
            policy => BuildAvaloniaApp(policy, fileOpenRelay)
                .StartWithClassicDesktopLifetime(
                    policy.AvaloniaArguments.ToArray()));
    }

    private static void PreloadDirectShowNativeHost()
    {
        // Non-fatal: when the native host cannot be preloaded, DirectShow cameras are
        // unavailable.
        var preloadError = DirectShowNativeHost.EnsurePreloaded();
        if (preloadError is not null)
        {
            DiagnosticsLogger.Warn(
                nameof(Program),
                $"DirectShow native host unavailable ({preloadError}); DirectShow cameras will not load.");
        }
    }

    internal static void RunApplication(
        ApplicationLaunchPolicy launchPolicy,
        Action initializeNativeCompatibility,
        Action initializeFfmpeg,
        Action<ApplicationLaunchPolicy> startAvalonia)
    {
        ArgumentNullException.ThrowIfNull(launchPolicy);
        ArgumentNullException.ThrowIfNull(initializeNativeCompatibility);
        ArgumentNullException.ThrowIfNull(initializeFfmpeg);
        ArgumentNullException.ThrowIfNull(startAvalonia);

        // Native libraries load first, then FFmpeg, then Avalonia. The Avalonia call blocks until
        // the UI loop ends.
        initializeNativeCompatibility();
        initializeFfmpeg();
        startAvalonia(launchPolicy);
    }

    private static CrashSessionSentinel BeginCrashSession(string crashRecoveryRoot)
    {
        using var process = Process.GetCurrentProcess();
        var run = new CrashRunIdentity(
            Guid.NewGuid(),
            process.Id,
            process.StartTime.ToUniversalTime().Ticks,
            DateTimeOffset.UtcNow,
            ResolveProductVersion());
        return CrashSessionSentinel.Begin(
            Path.Combine(crashRecoveryRoot, "run-state"),
            run,
            new RuntimeCrashProcessProbe());
    }

    private static ApplicationLaunchPolicy ResolveApplicationLaunchPolicy(
        string[] args,
        CrashSessionSentinel sentinel)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(sentinel);
        var safeModeAvailable = sentinel.ShouldOfferSafeMode;
        var policy = ApplicationLaunchPolicyResolver.Resolve(
            args,
            safeModeAvailable,
            PromptForSafeMode);
        _ = policy.RecoveryDiagnostic;
        return policy;
    }

    private static SafeModePromptDecision PromptForSafeMode()
    {
        return WindowsSafeModePrompt.Show();
    }

    private static void RecoverNativeCrashArtifacts(
        string crashRecoveryRoot,
        CrashSessionSentinel sentinel)
    {
        // Only runs that vanished without a clean shutdown, and that have a known identity, are
        // passed on. Distinct sends each run id once.
        var affectedRunIds = sentinel.PriorRunEvidence
            .Where(evidence =>
                evidence.Kind == CrashRunEvidenceKind.Disappeared &&
                evidence.Run is not null)
            .Select(evidence => evidence.Run!.RunId)
            .Distinct()
            .ToArray();
        // The recovery is enumerated for its side effects; its results are not used here.
        foreach (var recovery in NativeCrashArtifactRecovery.Recover(
            Path.Combine(crashRecoveryRoot, "dumps"),
            affectedRunIds))
        {
        }
    }

    private static string GetCrashRecoveryRoot()
    {
        return Path.Combine(StudioDataPaths.LogsDirectory, "CrashRecovery");
    }

    private static string ResolveProductVersion()
    {
        var assembly = typeof(Program).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            return informational;
        }

        // If both version sources are missing, the run is recorded as "unknown".
        return assembly.GetName().Version?.ToString() ?? "unknown";
    }

    private static void ReportTopLevelFailure(ManagedCrashHooks crashHooks, Exception exception)
    {
        DiagnosticsLogger.Error(nameof(Program), exception);
        LogEmergencyReportFailure(crashHooks.ObserveTopLevel(exception));
    }

    private static void ReportTopLevelFailureDirect(string crashRecoveryRoot, Exception exception)
    {
        DiagnosticsLogger.Error(nameof(Program), exception);
        // The report is written directly, since the crash hooks may not be installed yet.
        LogEmergencyReportFailure(EmergencyCrashReportWriter.TryWrite(
            Path.Combine(crashRecoveryRoot, "reports"),
            ManagedCrashKind.StartupFailed,
            exception,
            isTerminating: true));
    }

    internal static void ReportAvaloniaDispatcherFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Before the hooks are installed, and after teardown, dispatcher failures are dropped
        // without a report.
        var crashHooks = Volatile.Read(ref _managedCrashHooks);
        if (crashHooks is null)
        {
            return;
        }
        LogEmergencyReportFailure(crashHooks.ObserveAvaloniaDispatcher(exception));
    }

    /// <summary>
    /// Pulses the native crash handler's UI hang watchdog. Safe to call when no handler is
    /// installed, which reports <see cref="HangWatchdogPulseResult.NotInstalled"/>.
    /// </summary>
    internal static HangWatchdogPulseResult PulseUiHangWatchdog()
    {
        var handler = Volatile.Read(ref _nativeCrashHandler);
        return handler?.PulseHangWatchdog() ?? HangWatchdogPulseResult.NotInstalled;
    }

    /// <summary>
    /// Disarms the hang watchdog for a deliberate blocking region. Safe to call without an
    /// installed handler.
    /// </summary>
    internal static void DisarmUiHangWatchdog()
    {
        Volatile.Read(ref _nativeCrashHandler)?.DisarmHangWatchdog();
    }

    private static void LogEmergencyReportFailure(EmergencyCrashReportResult result)
    {
        _ = result.IsSuccess;
    }

    private const int EXIT_SUCCESS = 0;
    private const int EXIT_FAILURE = 1;

    // Avalonia configuration, also used by visual designers.
    public static AppBuilder BuildAvaloniaApp() => BuildAvaloniaApp(
        ApplicationLaunchPolicy.CreateNormalMode(ApplicationLaunchReason.NormalLaunch));

    internal static AppBuilder BuildAvaloniaApp(
        ApplicationLaunchPolicy launchPolicy,
        SingleInstanceFileOpenRelay? fileOpenRelay = null)
    {
        ArgumentNullException.ThrowIfNull(launchPolicy);

        // The App receives the launch policy and the relay. Designers pass no relay.
        var builder = AppBuilder.Configure(() => new App(launchPolicy, fileOpenRelay))
            .UsePlatformDetect()
            .UseCallaViaPlatformGraphics()
            .WithInterFont()
            .With(new Avalonia.Media.FontManagerOptions
            {
                DefaultFamilyName = OperatingSystem.IsWindows() ? "Segoe UI" : "avares://Avalonia.Fonts.Inter/Assets#Inter"
            })
            .LogToTrace();

        // This runs on every build call, including the designer entry point.
        McpAvaloniaBindingLogSource.Install();
        return builder;
    }
}
