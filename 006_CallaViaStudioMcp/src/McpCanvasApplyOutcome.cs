/*
 * Reports how a canvas apply ended, with optional error details.
 */
namespace CallaVia.Studio.Mcp;

public sealed record McpCanvasApplyOutcome(
    McpCanvasApplyState State,
    bool CleanupConfirmed,
    string? ErrorType = null,
    int? ErrorHResult = null);
