/*
 * Declares three asynchronous preview calls: load a request, read state and request shutdown. All
 * three return the same diagnostics result type and take a cancellation token.
 */
namespace CallaVia.Studio.Mcp.UiDiagnostics;

public interface IMcpUiPreviewBridge
{
    Task<McpUiDiagnosticsResult> LoadAsync(
        McpUiPreviewRequest request,
        CancellationToken cancellationToken);

    Task<McpUiDiagnosticsResult> GetStateAsync(
        CancellationToken cancellationToken);

    Task<McpUiDiagnosticsResult> RequestShutdownAsync(
        CancellationToken cancellationToken);
}
