/*
 * Reads one page of runtime diagnostic events and serializes it to a JsonElement inside a small
 * envelope of process and timing fields. The page comes from the supplied log source when one is
 * given, and otherwise from the global DiagnosticsLogger. Both are queried with the request's
 * AfterSequence, Limit and LogEpoch.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog.Events;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal static class McpRuntimeEventReader
{
    /// <summary>
    /// Web defaults give camelCase property names. Each listed enum is written as a string, in
    /// camelCase, except RuntimeDiagnosticComponent, which keeps its member names as declared.
    /// </summary>
    private static readonly JsonSerializerOptions s_options = new(JsonSerializerDefaults.Web)
    {
        Converters =
        {
            new JsonStringEnumConverter<LogEventLevel>(JsonNamingPolicy.CamelCase),
            new JsonStringEnumConverter<RuntimeDiagnosticLogLifecycle>(JsonNamingPolicy.CamelCase),
            new JsonStringEnumConverter<RuntimeDiagnosticTemplateFamily>(JsonNamingPolicy.CamelCase),
            new JsonStringEnumConverter<RuntimeDiagnosticComponent>(),
            new JsonStringEnumConverter<RuntimeDiagnosticEventOrigin>(JsonNamingPolicy.CamelCase),
            new JsonStringEnumConverter<RuntimeDiagnosticLogFailure>(JsonNamingPolicy.CamelCase),
            new JsonStringEnumConverter<RuntimeLogStorageFailureReason>(JsonNamingPolicy.CamelCase),
        }
    };

    internal static McpUiDiagnosticsResult Capture(
        McpUiDiagnosticsRequest request,
        RuntimeDiagnosticLogSource source,
        System.Threading.CancellationToken cancellationToken)
    {
        // Times only the page fetch, in monotonic nanoseconds.
        var started = MonotonicClock.NowNs;
        var page = source is null
            ? DiagnosticsLogger.GetPublishedRuntimeEvents(
                request.AfterSequence, request.Limit, request.LogEpoch, cancellationToken)
            : source.TryCapturePage(
                request.AfterSequence, request.Limit, request.LogEpoch, cancellationToken);
        var completed = MonotonicClock.NowNs;
        cancellationToken.ThrowIfCancellationRequested();
        var envelope = new
        {
            process = Environment.ProcessId,
            surface = "runtime",
            clockDomain = "dotnet_stopwatch_nanoseconds",
            startedNs = started,
            completedNs = completed,
            captureCompatibilityTruncated = false,
            captureTruncated = false,
            textOriginKnown = false,
            processFreshnessAssessed = false,
            privacyClassification = "unknown",
            page,
        };
        // Serializing at this point fixes the enum string forms chosen in s_options into the
        // returned data.
        var data = JsonSerializer.SerializeToElement(envelope, s_options);
        cancellationToken.ThrowIfCancellationRequested();
        return new McpUiDiagnosticsResult(data, false, null);
    }
}
