using System.Collections.Immutable;

using CallaVia.Studio.Domain;

namespace CallaVia.Studio.Mcp;

/// <summary>
/// Observation used to verify the public studio MCP surface.
/// </summary>
/// <param name="ApplicationVersion">Application semantic version.</param>
/// <param name="Platform">Operating-system platform.</param>
/// <param name="Workspace">Observed workspace state.</param>
/// <param name="Document">Observed document state.</param>
/// <param name="Playback">Observed playback state.</param>
/// <param name="Runtime">Observed preferences and render-resource state.</param>
/// <param name="UnassessedAspects">Requested aspects without evidence.</param>
public sealed record McpStudioOverview(
    string ApplicationVersion,
    string Platform,
    McpStudioWorkspaceObservation Workspace,
    McpStudioDocumentObservation Document,
    McpPlaybackState Playback,
    McpStudioRuntimeObservation Runtime,
    ImmutableArray<string> UnassessedAspects);
