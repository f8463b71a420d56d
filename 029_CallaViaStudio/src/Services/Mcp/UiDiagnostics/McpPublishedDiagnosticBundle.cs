/*
 * Builds one combined diagnostics snapshot by calling each published provider in turn: engine
 * metrics, GC memory counters, output sessions, audio drivers, runtime events and, when a hub is
 * supplied, output admission. It wraps their results in a single anonymous object returned as a
 * successful result. The providers are read one after another without a shared lock, which is why
 * the bundle reports crossProviderAtomic as false and gives a basis label for each section.
 */
using System;
using System.Diagnostics;
using System.Threading;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Mcp.UiDiagnostics;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal static class McpPublishedDiagnosticBundle
{
    internal static McpUiDiagnosticsResult Capture(
        McpUiDiagnosticsRequest request,
        RuntimeDiagnosticLogSource logs,
        CancellationToken cancellationToken,
        ProjectLiveOutputStateHub? outputAdmission = null)
    {
        // Cancellation is checked before any provider runs, again after the last one, and once
        // more after the object is built. A cancellation noticed at any of these points throws
        // instead of returning a bundle.
        cancellationToken.ThrowIfCancellationRequested();
        // Started and completed values are raw Stopwatch ticks, as the clockDomain label says, and
        // ticksPerSecond lets a reader convert them. For example, a difference equal to Frequency
        // ticks is one second.
        var started = Stopwatch.GetTimestamp();
        var app = PublishedEngineMetrics.Capture(cancellationToken);
        var memory = McpRuntimeMemoryDiagnostics.Capture(cancellationToken);
        var outputs = McpPublishedRuntimeDiagnostics.CaptureOutputs(request, cancellationToken);
        var audio = McpPublishedRuntimeDiagnostics.CaptureAudio(request, cancellationToken);
        var events = McpRuntimeEventReader.Capture(request, logs, cancellationToken);
        // A null hub gives null here as well. The status field below separates the cases: no hub
        // is "unavailable", a hub that returns null is "busy", and any returned diagnostics are
        // "available".
        var admission = outputAdmission?.TryCaptureAdmissionDiagnostics();
        cancellationToken.ThrowIfCancellationRequested();
        var data = new
        {
            adapterVersion = 1,
            process = Environment.ProcessId,
            clockDomain = "dotnet_stopwatch_ticks",
            startedNs = started,
            completedNs = Stopwatch.GetTimestamp(),
            ticksPerSecond = Stopwatch.Frequency,
            captureCompatibilityTruncated = false,
            captureTruncated = true,
            privacyClassification = "unknown",
            textOriginKnown = "unknown",
            processFreshness = "not_assessed",
            limit = request.Limit,
            coherenceBasis = new
            {
                app = "fixed_published_fields",
                memory = "passive_current_process_gc_counters",
                events = "first_registry_page",
                outputs = "first_registry_page",
                audio = "oldest_retained_forward_page",
                outputAdmission = "cached_gate_counters_and_three_known_providers",
                crossProviderAtomic = false,
            },
            app,
            memory = memory.Data,
            outputs,
            audio,
            events = events.Data,
            outputAdmission = new
            {
                status = outputAdmission is null ? "unavailable" : admission is null ? "busy" : "available",
                valid = admission is not null, captureTruncated = false,
                privacyClassification = "unknown", scope = "presentation_work_and_output_start_barriers_only",
                admission,
            },
        };
        cancellationToken.ThrowIfCancellationRequested();
        return McpUiDiagnosticsResult.Success(data);
    }
}
