/*
 * Turns a subtitle tool call into a host application job. Start checks that the bridge can run
 * jobs, maps the public operation name to an internal job kind, serializes the file paths into a
 * JSON parameter string and submits one McpApplicationJobRequest. Result wraps the bridge's reply
 * the same way for both early errors and the job admission, so callers always get JSON text plus
 * structured content.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Protocol;

namespace CallaVia.Studio.Mcp.Tools;

#pragma warning disable LL0003
[ModelContextProtocol.Server.McpServerToolType]
public sealed class SubtitleJobTools(IMcpHostBridge bridge)
{
    private readonly IMcpHostBridge _bridge = bridge;

    [ModelContextProtocol.Server.McpServerTool(Name = "studio_start_subtitle_job", ReadOnly = false, Destructive = true, OpenWorld = false)]
    [Description("Start one owned file-based subtitle job: generateSrt or attachSoftSubs. Uses the configured local model/language; never downloads models or starts a microphone. Writes derivatives to a new job subdirectory inside the existing absolute outputDirectory, preserving original video and sidecars. attachSoftSubs accepts subtitlePath, otherwise uses the video's same-stem SRT. Requires UI inspection/control consent and current controlSession/unique operationId. Returns admission, not completion: observe studio_get_application_job; cancel only the exact owned handle. A separate existing subtitle operation is rejected rather than adopted.")]
    public async Task<CallToolResult> Start(
        string operation,
        string videoPath,
        string outputDirectory,
        string controlSession,
        string operationId,
        string? subtitlePath = null,
        CancellationToken cancellationToken = default)
    {
        // A host whose bridge lacks job support gets an error result instead of an exception,
        // before any argument is examined.
        if (_bridge is not IMcpApplicationJobHostBridge jobs)
            return Result(CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsResult.Error("APPLICATION_JOBS_UNAVAILABLE", "This host has no application jobs."));
        // The match is exact and case-sensitive, so "GenerateSrt" or an empty string falls to the
        // null arm and is rejected below.
        var kind = operation switch
        {
            "generateSrt" => "subtitles.generate",
            "attachSoftSubs" => "subtitles.attach",
            _ => null
        };
        if (kind == null)
            return Result(CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsResult.Error("SUBTITLE_JOB_OPERATION", "Use generateSrt or attachSoftSubs."));
        // Web defaults write camelCase property names, so the record's fields reach the host as
        // videoPath, outputDirectory and subtitlePath; a null subtitlePath is still written as a
        // null property.
        var parameters = JsonSerializer.Serialize(
            new McpSubtitleJobParameters(videoPath, outputDirectory, subtitlePath),
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The job is not bound to an open document, so no document token or expected revision is
        // sent; controlSession and operationId pass through untouched for the host to check.
        return Result(await jobs.StartApplicationJobAsync(new McpApplicationJobRequest(
                controlSession, operationId, kind, DocumentToken: null,
                ExpectedRevision: null, ParametersJson: parameters), cancellationToken)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// The same JsonElement is emitted twice, as raw text for text-only clients and as structured
    /// content, with the bridge's error flag copied unchanged.
    /// </summary>
    private static CallToolResult Result(CallaVia.Studio.Mcp.UiDiagnostics.McpUiDiagnosticsResult result)
    {
        return new CallToolResult
        {
            Content = [new TextContentBlock { Text = result.Data.GetRawText() }],
            StructuredContent = result.Data,
            IsError = result.IsError
        };
    }
}
