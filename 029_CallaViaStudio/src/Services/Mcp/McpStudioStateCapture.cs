/*
 * Builds one point-in-time observation for the MCP layer: a UTC timestamp, a snapshot of selected
 * persisted settings, and the live output states from an optional source. When the source is
 * absent, the observation still forms, with an empty output list and a false availability flag.
 */
using System.Collections.Immutable;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.Mcp;

/// <summary>Captures persisted configuration separately from process-local output-live facts.</summary>
internal static class McpStudioStateCapture
{
    internal static McpStudioRuntimeObservation Capture(
        AppSettings settings, IProjectLiveOutputStateSource? outputs)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var captured = outputs?.Capture() ?? [];
        return new McpStudioRuntimeObservation(
            DateTimeOffset.UtcNow,
            new McpStudioConfigurationObservation(
                settings.UiLanguage is "ru" or "en" ? settings.UiLanguage : "unknown",
                settings.UiDarkTheme,
                settings.EnableMcpServer,
                settings.RecordingWidth,
                settings.RecordingHeight,
                settings.RecordingFrameRate),
            outputs is not null,
            captured
                .Where(output => output.ProviderId is "recording" or "streaming" or "projection")
                .Select(output => new McpStudioOutputObservation(
                    output.ProviderId,
                    Enum.IsDefined(output.State) ? output.State.ToString().ToLowerInvariant() : "unknown",
                    output.TransitionVersion,
                    output.BlocksMutation))
                .ToImmutableArray(),
            false);
    }
}
