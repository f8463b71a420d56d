/*
 * Holds one runtime diagnostic log event's metadata: sequence, timestamps, Serilog level, template
 * family, component, origin, and exception type and HResult.
 */
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Engine.Diagnostics;

internal readonly record struct RuntimeDiagnosticLogEvent(
    long Sequence,
    DateTimeOffset TimestampUtc,
    long SourceRecordedMonoNs,
    Serilog.Events.LogEventLevel Level,
    RuntimeDiagnosticTemplateFamily TemplateFamily,
    RuntimeDiagnosticComponent Component,
    bool ExceptionPresent,
    string? ExceptionType,
    int? ExceptionHResult,
    RuntimeDiagnosticEventOrigin Origin);
