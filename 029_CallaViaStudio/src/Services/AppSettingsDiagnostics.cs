/*
 * Turns settings load and save outcomes into multi-line diagnostic text, and defines the result
 * and exception types that carry them. FormatLoad and FormatSave write a header from a result's
 * status, code and paths, then pass its Failure to DescribeFailure, which walks the exception and
 * its inners breadth first under count and length caps. A blocked-write exception carries a failed
 * load's code and text, so a blocked save also reports the load failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace CallaVia.Studio.Services;

internal static class AppSettingsDiagnostics
{
    /// <summary>
    /// Caps how many exceptions DescribeFailure writes, counting the outer one and every inner or
    /// aggregated exception reached.
    /// </summary>
    private const int MaxExceptionCount = 16;

    /// <summary>
    /// Character cap on the description; the truncation marker is appended after trimming, so the
    /// result can run slightly longer.
    /// </summary>
    private const int MaxTextLength = 16384;

    internal static string FormatLoad(
        AppSettingsLoadResult result,
        string settingsPath)
    {
        // A null code or recovery path prints as "none", so the header always has the same fields.
        return
            $"Settings load: status={result.Status}, code={result.DiagnosticCode ?? "none"}, " +
            $"settingsPath={settingsPath}, recoveryPath={result.RecoveryArtifactPath ?? "none"}.\n" +
            DescribeFailure(result.Failure);
    }

    internal static string FormatSave(AppSettingsSaveResult result)
    {
        return
            $"Settings save: code={result.DiagnosticCode ?? "none"}.\n" +
            DescribeFailure(result.Failure);
    }

    internal static string DescribeFailure(Exception? failure)
    {
        if (failure is null)
        {
            return "exception=none";
        }

        var builder = new StringBuilder();
        // A queue makes the walk breadth first: all direct inners of an aggregate are described
        // before any of their own inners.
        var pending = new Queue<Exception>();
        pending.Enqueue(failure);
        var count = 0;
        var truncated = false;
        while (count < MaxExceptionCount &&
               pending.TryDequeue(out var current))
        {
            // Casting to uint prints a negative HResult as eight hex digits, e.g. -1 becomes
            // 0xFFFFFFFF, rather than with a sign.
            builder.Append("exception[").Append(count++).Append("]=")
                .Append(current.GetType().FullName)
                .Append("; HRESULT=0x")
                .Append(((uint)current.HResult).ToString("X8"));
            if (current is JsonException jsonException)
            {
                builder.Append("; jsonLine=")
                    .Append(jsonException.LineNumber)
                    .Append("; jsonByte=")
                    .Append(jsonException.BytePositionInLine);
            }
            if (current is AppSettingsWriteBlockedException blocked)
            {
                builder.Append("; loadCode=").Append(blocked.LoadDiagnosticCode)
                    .AppendLine()
                    .Append(blocked.LoadFailureDiagnostic);
            }
            builder.AppendLine().AppendLine(current.StackTrace);
            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    // Queued plus written must stay under the cap: with count 15 and an empty
                    // queue, one inner is queued, and the next sets truncated.
                    if (pending.Count + count >= MaxExceptionCount)
                    {
                        truncated = true;
                        break;
                    }
                    pending.Enqueue(inner);
                }
            }
            else if (current.InnerException is not null)
            {
                pending.Enqueue(current.InnerException);
            }

            // Stops after the exception that reaches the length cap; anything still queued is left
            // undescribed.
            if (builder.Length >= MaxTextLength)
            {
                break;
            }
        }
        if (builder.Length > MaxTextLength)
        {
            builder.Length = MaxTextLength;
        }
        // The marker is added when inners were dropped, exceptions remain queued, or the text sits
        // exactly at the cap.
        if (truncated || pending.Count > 0 || builder.Length == MaxTextLength)
        {
            builder.AppendLine("[diagnostic truncated]");
        }
        return builder.ToString();
    }
}

/// <summary>
/// Thrown to refuse a save while a failed load is unresolved; DescribeFailure prints its load code
/// and diagnostic.
/// </summary>
internal sealed class AppSettingsWriteBlockedException : InvalidOperationException
{
    internal AppSettingsWriteBlockedException(
        string loadDiagnosticCode,
        string? loadFailureDiagnostic = null)
        : base("Settings persistence is blocked until the failed load is resolved. " +
               $"Load code: {loadDiagnosticCode}.")
    {
        LoadDiagnosticCode = loadDiagnosticCode;
        LoadFailureDiagnostic = loadFailureDiagnostic;
    }

    public string LoadDiagnosticCode { get; }

    public string? LoadFailureDiagnostic { get; }
}

#pragma warning disable CA1716
/// <summary>
/// Immutable outcome of one settings load; Settings is declared non-nullable, so callers expect a
/// settings object whatever the status.
/// </summary>
internal sealed class AppSettingsLoadResult
{
    internal AppSettingsLoadResult(
        AppSettingsLoadStatus status,
        AppSettings settings,
        string? diagnosticCode = null,
        string? recoveryArtifactPath = null,
        Exception? failure = null)
    {
        Status = status;
        Settings = settings;
        DiagnosticCode = diagnosticCode;
        RecoveryArtifactPath = recoveryArtifactPath;
        Failure = failure;
    }

    public AppSettingsLoadStatus Status { get; }

    public AppSettings Settings { get; }

    public string? DiagnosticCode { get; }

    public string? RecoveryArtifactPath { get; }

    public Exception? Failure { get; }

    public override string ToString()
        => $"Status={Status}, DiagnosticCode={DiagnosticCode ?? "none"}, " +
           $"FailureType={Failure?.GetType().Name ?? "none"}";
}
#pragma warning restore CA1716

internal sealed class AppSettingsSaveResult
{
    /// <summary>
    /// Private so results come only from Success, with no code or failure, or Failed, which
    /// requires both.
    /// </summary>
    private AppSettingsSaveResult(
        bool succeeded,
        string? diagnosticCode,
        Exception? failure,
        string? failureStage = null,
        bool outcomeUncertain = false,
        string? recoveryArtifactPath = null)
    {
        Succeeded = succeeded;
        DiagnosticCode = diagnosticCode;
        Failure = failure;
        FailureStage = failureStage;
        OutcomeUncertain = outcomeUncertain;
        RecoveryArtifactPath = recoveryArtifactPath;
    }

    public bool Succeeded { get; }

    public string? DiagnosticCode { get; }

    public Exception? Failure { get; }

    public string? FailureStage { get; }

    public bool OutcomeUncertain { get; }

    public string? RecoveryArtifactPath { get; }

    internal static AppSettingsSaveResult Success() => new(true, null, null);

    internal static AppSettingsSaveResult Failed(
        string diagnosticCode,
        Exception failure,
        string? failureStage = null,
        bool outcomeUncertain = false,
        string? recoveryArtifactPath = null)
        => new(
            false,
            diagnosticCode,
            failure,
            failureStage,
            outcomeUncertain,
            recoveryArtifactPath);

    /// <summary>
    /// Short summary with only the failure type's simple name; FormatSave gives the full chain.
    /// </summary>
    public override string ToString()
        => $"Succeeded={Succeeded}, DiagnosticCode={DiagnosticCode ?? "none"}, " +
           $"FailureType={Failure?.GetType().Name ?? "none"}";
}
