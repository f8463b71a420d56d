/*
 * Declares one asynchronous call that turns a diagnostics request into a diagnostics result and
 * takes a cancellation token.
 */
namespace CallaVia.Studio.Mcp.UiDiagnostics;

public interface IMcpUiDiagnosticsBridge
{
    Task<McpUiDiagnosticsResult> ExecuteAsync(
        McpUiDiagnosticsRequest request,
        CancellationToken cancellationToken);
}
