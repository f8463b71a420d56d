using System;
using System.Diagnostics;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services;

/// <summary>Scoped wall-clock measurement for one document lifecycle stage. Threshold crossings
/// log only the session id, stage name and elapsed time, without project paths, resources, or timeline data.</summary>
internal sealed class DocumentLifecycleTiming : IDisposable
{
    /// <summary>
    /// Stages taking at least this long, inclusive, are logged.
    /// </summary>
    internal const double WarningThresholdMilliseconds = 100;

    private readonly Guid _sessionId;
    private readonly string _stage;
    private readonly long _started = Stopwatch.GetTimestamp();

    internal DocumentLifecycleTiming(Guid sessionId, string stage) { _sessionId = sessionId; _stage = stage; }

    public void Dispose()
    {
        // Elapsed time is measured from construction, so the scope covers the whole using block.
        var warning = FormatSlowStage(_sessionId, _stage, Stopwatch.GetElapsedTime(_started));
        if (warning is not null)
            DiagnosticsLogger.Warn("DocumentLifecycle", warning);
    }

    /// <summary>
    /// Example: 123.456 ms gives "elapsedMs=123.5"; 99.9 ms gives null.
    /// </summary>
    internal static string? FormatSlowStage(Guid sessionId, string stage, TimeSpan elapsed)
        => elapsed.TotalMilliseconds is var milliseconds && milliseconds >= WarningThresholdMilliseconds
            ? FormattableString.Invariant($"Slow document lifecycle: session={sessionId}, stage={stage}, elapsedMs={milliseconds:F1}")
            : null;
}
