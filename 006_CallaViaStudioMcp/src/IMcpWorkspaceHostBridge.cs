namespace CallaVia.Studio.Mcp;

/// <summary>Applies one validated project workspace operation for the UI thread.</summary>
public interface IMcpWorkspaceHostBridge
{
    /// <summary>Captures the current project editor state.</summary>
    McpWorkspaceSnapshot GetProjectWorkspace();

    /// <summary>Runs a generation-checked create, open, save, or undo operation.</summary>
    Task<McpWorkspaceResult> ExecuteProjectWorkspaceAsync(McpWorkspaceRequest request, CancellationToken cancellationToken);
}
