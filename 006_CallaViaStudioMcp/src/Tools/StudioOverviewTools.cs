/*
 * Exposes one MCP tool that reads a snapshot of live Studio state through the host bridge and
 * returns it as JSON. The snapshot is only available when the injected bridge also implements
 * IMcpStudioOverviewHostBridge. It is gathered on the UI thread and wrapped with constant
 * assessment labels. Unavailability is reported as an OVERVIEW_UNAVAILABLE error result rather
 * than an exception.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Mcp.StudioControl;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>Read-only native getting-started overview; never opens devices or changes application/content state.</summary>
[McpServerToolType]
public sealed class StudioOverviewTools(IMcpHostBridge bridge)
{
    [McpServerTool(Name = "studio_get_overview", ReadOnly = true, OpenWorld = false), Description("Read the current Studio/document, bounded native element identities, playback, selected configured preferences and published aggregate recording/streaming/projection states. Does not open devices, initialize media, record, or change settings. Configured is not detected/open/producing frames; absent output observations are unknown, not inactive. No secrets, device URLs or file paths. This is not recording preflight or a complete output inventory. Requires Studio.")]
    public async Task<CallToolResult> Get(CancellationToken cancellationToken = default)
    {
        // A bridge without overview support cannot change between calls, so this case is reported
        // as not retryable.
        if (bridge is not IMcpStudioOverviewHostBridge nativeBridge) return Unavailable(retryable: false);
        // An InvalidOperationException during the UI-thread call is treated as transient and
        // reported as retryable; other exceptions propagate.
        try
        {
            // GetStudioOverview is passed as a method group and runs on the UI thread; its result
            // is serialized together with constant labels.
            var overview = await bridge.InvokeOnUiThreadAsync(nativeBridge.GetStudioOverview, cancellationToken).ConfigureAwait(false);
            return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new
            {
                overview,
                assessment = "unassessed",
                evidenceSources = "independent-native-observations",
                recommendedTopic = "getting-started"
            }, StudioCapabilityCatalog.JsonOptions));
        }
        catch (InvalidOperationException) { return Unavailable(retryable: true); }
    }

    /// <summary>
    /// Both failure paths share this payload and differ only in the retryable flag.
    /// </summary>
    private static CallToolResult Unavailable(bool retryable) => MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new
    {
        assessment = "unassessed",
        error = new { code = "OVERVIEW_UNAVAILABLE", retryable, hint = "Live Studio state is unavailable from this host. Read studio_get_guide for connection guidance; never infer device or recording readiness from a catalog." }
    }, StudioCapabilityCatalog.JsonOptions), isError: true);
}
