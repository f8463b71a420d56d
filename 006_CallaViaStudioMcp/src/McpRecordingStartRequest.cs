/*
 * Carries the inputs needed to start a recording, including expected document revision and
 * configuration token.
 */
namespace CallaVia.Studio.Mcp;

public sealed record McpRecordingStartRequest(
    string ControlSession,
    string? OperationId,
    string DocumentToken,
    long ExpectedRevision,
    string ExpectedConfigurationToken,
    string OutputDirectory,
    int DurationMs);
