using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Names the marker-file step that failed.
/// </summary>
internal enum CrashSentinelOperation
{
    CreateSentinelDirectory,
    EnumeratePriorMarkers,
    CreateCurrentMarker,
    ClaimPriorMarker,
    CompleteCleanShutdown
}

internal enum CrashRunEvidenceKind
{
    UncleanShutdown,
    CorruptMarker,
    UnsupportedSchema,
    UnreadableMarker,
    ProcessStateIndeterminate,
    /// <summary>The name the app's dump recovery reads: a run that ended without a clean shutdown.</summary>
    Disappeared = UncleanShutdown
}

internal enum CrashProcessObservationKind
{
    MatchesExpectedRun,
    NotRunning,
    DifferentProcess,
    Indeterminate
}

/// <summary>
/// The explicit values keep existing meanings if kinds are stored or compared numerically.
/// </summary>
internal enum ManagedCrashKind
{
    TopLevel = 0,
    AppDomainUnhandled = 1,
    AvaloniaDispatcherUnhandled = 2,
    UnobservedTask = 3,
    /// <summary>Written by the program itself when start-up fails before the crash hooks exist.</summary>
    StartupFailed = 4
}

internal interface ICrashProcessProbe
{
    CrashProcessObservation Observe(CrashRunIdentity identity);
}

internal interface IManagedCrashEventSource
{
    void Subscribe(
        UnhandledExceptionEventHandler unhandled,
        EventHandler<UnobservedTaskExceptionEventArgs> unobservedTask);

    void Unsubscribe(
        UnhandledExceptionEventHandler unhandled,
        EventHandler<UnobservedTaskExceptionEventArgs> unobservedTask);
}
