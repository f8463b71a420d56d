/*
 * Dispatches a log-archive request by its Operation string and returns the serialized result
 * together with the archive stamp the reader reports. "runtime_log_files" lists the catalog, and
 * "runtime_log_file_release" releases one file by id and reports whether it was open. Any other
 * operation reads text from a file at a byte offset, up to a character limit.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal static class McpRuntimeLogArchiveReader
{
    private static readonly JsonSerializerOptions s_options = new(JsonSerializerDefaults.Web);

    internal static async Task<(McpUiDiagnosticsResult Result, RuntimeLogArchiveStamp Stamp)>
        CaptureAsync(
            McpUiDiagnosticsRequest request,
            RuntimeLogArchiveReader reader,
            CancellationToken token)
    {
        var started = MonotonicClock.NowNs;
        object page;
        RuntimeLogArchiveStamp stamp;
        // Operation is compared with exact, case-sensitive equality, so an unrecognized or null
        // operation falls through to the read branch.
        if (request.Operation == "runtime_log_files")
        {
            var result = reader.Catalog(token);
            page = result.Page;
            stamp = result.Stamp;
        }
        else if (request.Operation == "runtime_log_file_release")
        {
            // For a release, the stamp is captured before Release runs, so it reflects the archive
            // state ahead of the release.
            stamp = reader.CaptureStamp();
            page = new
            {
                logFileId = request.LogFileId,
                wasOpen = reader.Release(request.LogFileId),
            };
        }
        else
        {
            var result = await reader.ReadAsync(
                request.LogFileId,
                request.LogByteOffset,
                request.MaximumLogTextCharacters,
                token).ConfigureAwait(false);
            page = result.Page;
            stamp = result.Stamp;
        }
        // Checked after the awaited work, so a cancelled request throws instead of returning a
        // result.
        token.ThrowIfCancellationRequested();

        var envelope = new
        {
            adapterVersion = 1,
            process = Environment.ProcessId,
            surface = "managed_runtime_log_archive",
            untrustedText = true,
            privacyClassification = "untrusted-private-log-text",
            textOriginKnown = false,
            clockDomain = "dotnet_stopwatch_nanoseconds",
            startedNs = started,
            completedNs = MonotonicClock.NowNs,
            page,
        };
        // Only the web defaults apply here: property names become camelCase and no enum converters
        // are registered.
        var data = JsonSerializer.SerializeToElement(envelope, s_options);
        token.ThrowIfCancellationRequested();
        return (new McpUiDiagnosticsResult(data, false, null), stamp);
    }
}
