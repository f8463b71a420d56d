/*
 * Describes and checks one recorded run of the process. CrashRunIdentity holds what was recorded
 * about the run, including a process id and its UTC start ticks. RuntimeCrashProcessProbe looks up
 * that id on Windows and turns the result into a CrashProcessObservation: still running, not
 * running, replaced by another process with the same id, or unknown. CrashRunEvidence bundles a
 * verdict with its diagnostic code, marker path and, when known, the run and the actual start
 * ticks.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// The id alone is not enough to identify the run, because the probe also requires the start ticks
/// to match exactly.
/// </summary>
internal sealed record CrashRunIdentity(
    Guid RunId,
    int ProcessId,
    long ProcessStartUtcTicks,
    DateTimeOffset StartedUtc,
    string ProductVersion,
    int ConsecutiveUncleanShutdowns = 0);

internal readonly record struct CrashProcessObservation(
    CrashProcessObservationKind Kind,
    long? ActualProcessStartUtcTicks,
    string? DiagnosticCode)
{
    /// <summary>
    /// Only the matching case carries no diagnostic code. Every other factory sets one, so callers
    /// can log it without a null check.
    /// </summary>
    public static CrashProcessObservation MatchesExpectedRun() => new(
        CrashProcessObservationKind.MatchesExpectedRun,
        null,
        null);

    public static CrashProcessObservation NotRunning() => new(
        CrashProcessObservationKind.NotRunning,
        null,
        "process_not_running");

    public static CrashProcessObservation DifferentProcess(
        long actualProcessStartUtcTicks) => new(
        CrashProcessObservationKind.DifferentProcess,
        actualProcessStartUtcTicks,
        "process_identity_mismatch");

    public static CrashProcessObservation Indeterminate(
        string diagnosticCode)
    {
        // Throws on null, empty or whitespace, so an indeterminate result always explains itself.
        ArgumentException.ThrowIfNullOrWhiteSpace(diagnosticCode);
        return new CrashProcessObservation(
            CrashProcessObservationKind.Indeterminate,
            null,
            diagnosticCode);
    }
}

[SupportedOSPlatform("windows")]
internal sealed class RuntimeCrashProcessProbe : ICrashProcessProbe
{
    private const int AccessDeniedErrorCode = 5;

    public CrashProcessObservation Observe(CrashRunIdentity identity)
    {
        try
        {
            using var process = Process.GetProcessById(identity.ProcessId);
            // An exited process can still be found by id, so it is reported as not running before
            // StartTime is read.
            if (process.HasExited)
            {
                return CrashProcessObservation.NotRunning();
            }

            // Converted to UTC so it compares directly with the stored UTC ticks.
            var actualTicks = process.StartTime.ToUniversalTime().Ticks;
            return actualTicks == identity.ProcessStartUtcTicks
                ? CrashProcessObservation.MatchesExpectedRun()
                : CrashProcessObservation.DifferentProcess(actualTicks);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws this when no process has the id.
            return CrashProcessObservation.NotRunning();
        }
        catch (InvalidOperationException)
        {
            // Covers a process that goes away while it is being inspected.
            return CrashProcessObservation.NotRunning();
        }
        catch (Win32Exception exception) when (
            exception.NativeErrorCode == AccessDeniedErrorCode)
        {
            // This filter runs before the broader Win32 catch below, so access denied gets its own
            // code.
            return CrashProcessObservation.Indeterminate("process_access_denied");
        }
        catch (Exception exception) when (
            exception is Win32Exception or NotSupportedException)
        {
            // For example, HResult -2147467259 formats as "process_probe_failed_80004005".
            return CrashProcessObservation.Indeterminate(
                $"process_probe_failed_{exception.HResult:X8}");
        }
    }
}

internal sealed record CrashRunEvidence(
    CrashRunEvidenceKind Kind,
    string DiagnosticCode,
    string MarkerPath,
    string? EvidencePath,
    CrashRunIdentity? Run,
    long? ActualProcessStartUtcTicks);
