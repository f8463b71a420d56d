/*
 * Exposes four MCP tools that start, read, cancel and check the status of native document import
 * and export jobs, each by forwarding its arguments to the host bridge. Every tool first gets the
 * job-capable bridge interface through Require, which fails when the injected host bridge does not
 * implement it. Import and Export share one start call and differ only in the job-kind string they
 * pass. Each bridge result then goes through Convert, which turns it into an MCP tool result. The
 * class holds no state other than the injected bridge.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Mcp.UiDiagnostics;

namespace CallaVia.Studio.Mcp.Tools;

[McpServerToolType]
public sealed class ApplicationJobTools
{
    /// <summary>
    /// Job support is checked on each call rather than here, so the class can be built for any host
    /// and fails only when one of its tools is invoked.
    /// </summary>
    private readonly IMcpHostBridge _bridge;
    public ApplicationJobTools(IMcpHostBridge bridge) => _bridge = bridge;

    /// <summary>
    /// The job-kind string "converter_import" selects the direction. optionsJson is neither parsed
    /// nor validated in this method and reaches the bridge as given.
    /// </summary>
    [McpServerTool(Name = "studio_import_document", ReadOnly = false, Destructive = true, OpenWorld = false)]
    [Description("Start an owned native PPTX/PDF/JPRES import without an OS file picker. Requires current controlSession, unique operationId and active documentToken/revision. optionsJson: format=pptx|pdf|jpres, absolute local inputPath, destination=current|new, placement=afterCurrent|beginning|end, firstPage>=1, optional lastPage, mode=editable|images, dpi72..600. The result is an accepted handle, not completed import. No automatic replay after an uncertain start; inspect ui_get_operation using the same session/operation ID.")]
    public Task<CallToolResult> Import(string controlSession, string operationId, string documentToken, long expectedRevision, string optionsJson, CancellationToken cancellationToken = default)
        => Convert(Require().StartApplicationJobAsync(new McpApplicationJobRequest(controlSession, operationId, "converter_import", documentToken, expectedRevision, optionsJson), cancellationToken));

    /// <summary>
    /// This is the same start call as Import with the job kind "converter_export", so both share
    /// one request record and one result path.
    /// </summary>
    [McpServerTool(Name = "studio_export_document", ReadOnly = false, Destructive = true, OpenWorld = false)]
    [Description("Start an owned native PPTX/PDF/JPRES export from a captured document revision. optionsJson: format=pptx|pdf|jpres, new absolute local outputPath, optional compressImages. Never overwrites an existing file. Requires current controlSession, unique operationId and documentToken/revision. Poll the issued job handle for actual converter and artifact completion; acceptance is not a successful export or native picker qualification.")]
    public Task<CallToolResult> Export(string controlSession, string operationId, string documentToken, long expectedRevision, string optionsJson, CancellationToken cancellationToken = default)
        => Convert(Require().StartApplicationJobAsync(new McpApplicationJobRequest(controlSession, operationId, "converter_export", documentToken, expectedRevision, optionsJson), cancellationToken));

    /// <summary>
    /// waitForTerminalMs is forwarded unchanged; the range of 0 to 10000 given in the description
    /// is not enforced in this method.
    /// </summary>
    [McpServerTool(Name = "studio_get_application_job", ReadOnly = true, OpenWorld = false)]
    [Description("Read one opaque issued application-job handle with its original controlSession. waitForTerminalMs0..10000 waits off UI; zero reads immediately. Cancellation/timeout of this read does not cancel the job. Completion and cleanup are separate, truthful fields. Private input/output/document results require current control consent.")]
    public Task<CallToolResult> Get(string controlSession, string handle, int waitForTerminalMs = 0, CancellationToken cancellationToken = default)
        => Convert(Require().GetApplicationJobAsync(controlSession, handle, waitForTerminalMs, cancellationToken));

    /// <summary>
    /// Cancellation is addressed by handle plus the original controlSession, with its own
    /// operationId, and returns whatever the bridge reports without waiting for the job to stop.
    /// </summary>
    [McpServerTool(Name = "studio_cancel_application_job", ReadOnly = false, Destructive = true, OpenWorld = false)]
    [Description("Request cancellation of exactly one issued application job using its original controlSession and a unique operationId. Does not claim cancellation acknowledgement: poll until the converter and owned cleanup settle. A converter that cannot interrupt remains owned until it returns. Does not cancel user/recording/other-session work.")]
    public Task<CallToolResult> Cancel(string controlSession, string operationId, string handle, CancellationToken cancellationToken = default)
        => Convert(Require().CancelApplicationJobAsync(controlSession, operationId, handle, cancellationToken));

    /// <summary>
    /// Unlike Get, this takes no controlSession, only the handle, so it can be called by a client
    /// that no longer holds control.
    /// </summary>
    [McpServerTool(Name = "studio_get_application_job_status", ReadOnly = true, OpenWorld = false)]
    [Description("Read metadata-only status for one issued application-job handle using inspection consent, including after control revoke. Excludes document identity, input/output paths and job result. waitForTerminalMs0..10000 has bounded waiter capacity and changes no operation. Unknown handles never authorize replay or cleanup of another owner.")]
    public Task<CallToolResult> Status(string handle, int waitForTerminalMs = 0, CancellationToken cancellationToken = default)
        => Convert(Require().GetApplicationJobStatusAsync(handle, waitForTerminalMs, cancellationToken));

    /// <summary>
    /// The "as" cast yields null for a bridge without job support, and ?? turns that into
    /// NotSupportedException. The tool methods are not async, so this is thrown synchronously from
    /// the tool method before any task exists, instead of becoming an IsError result.
    /// </summary>
    private IMcpApplicationJobHostBridge Require()
        => _bridge as IMcpApplicationJobHostBridge ?? throw new NotSupportedException("This Studio host has no application jobs.");

    /// <summary>
    /// Exceptions from the pending bridge task propagate out of the await. Only a completed result
    /// is wrapped, and its IsError flag is copied as is.
    /// </summary>
    private static async Task<CallToolResult> Convert(Task<McpUiDiagnosticsResult> pending)
    {
        // ConfigureAwait(false) keeps the continuation off any captured context, because only a
        // plain object is built after the await.
        var result = await pending.ConfigureAwait(false);
        // The same JSON element is sent twice, as raw text for clients that read text content and
        // as structured content for clients that read that.
        return new()
        {
            Content = [new TextContentBlock { Text = result.Data.GetRawText() }],
            StructuredContent = result.Data,
            IsError = result.IsError
        };
    }
}
