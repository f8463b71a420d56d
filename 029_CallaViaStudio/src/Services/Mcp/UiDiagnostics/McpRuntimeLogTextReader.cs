/*
 * Reads one page of rendered runtime log text and serializes it with process and timing fields,
 * returning the result together with the page's Generation. The page is bounded by the request's
 * AfterSequence, Limit, MaximumLogTextCharacters and TextEpoch. Text lengths are declared as
 * UTF-16 code units.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog.Events;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal static class McpRuntimeLogTextReader
{
    /// <summary>
    /// Only the log level and lifecycle enums get camelCase string converters. Any other enum in
    /// the page is written in System.Text.Json's default numeric form.
    /// </summary>
    private static readonly JsonSerializerOptions s_options = new(JsonSerializerDefaults.Web)
    {
        Converters =
        {
            new JsonStringEnumConverter<LogEventLevel>(JsonNamingPolicy.CamelCase),
            new JsonStringEnumConverter<RuntimeDiagnosticLogLifecycle>(JsonNamingPolicy.CamelCase),
        }
    };

    internal static (McpUiDiagnosticsResult Result, long Generation) Capture(
        McpUiDiagnosticsRequest request,
        RuntimeRenderedLogSource source,
        System.Threading.CancellationToken cancellationToken)
    {
        var started = MonotonicClock.NowNs;
        var page = source.TryCapturePage(
            request.AfterSequence,
            request.Limit,
            request.MaximumLogTextCharacters,
            request.TextEpoch,
            cancellationToken);
        var completed = MonotonicClock.NowNs;
        cancellationToken.ThrowIfCancellationRequested();
        var data = JsonSerializer.SerializeToElement(new
        {
            adapterVersion = 1,
            process = Environment.ProcessId,
            surface = "rendered_runtime_file_text",
            clockDomain = "dotnet_stopwatch_nanoseconds",
            startedNs = started,
            completedNs = completed,
            textLengthUnit = "utf16_code_units",
            textOriginKnown = true,
            containsPrivateText = true,
            page,
        }, s_options);
        cancellationToken.ThrowIfCancellationRequested();
        // Generation is read from the page after serialization and returned beside the result for
        // the caller.
        return (new McpUiDiagnosticsResult(data, false, null), page.Generation);
    }
}
