/*
 * Exposes read-only discovery of Studio capabilities and packaged guidance as MCP tools.
 * StudioCapabilityTools passes each request to StudioCapabilityCatalog together with the injected
 * StudioToolSurface. It then serializes the answer to JSON with the catalog's shared options.
 * StudioGuideTools does the same for StudioKnowledgeCatalog.Read, using a static method and no
 * state. In both classes an ArgumentException from the catalog becomes a non-retryable error
 * result with a hint instead of a thrown exception.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CallaVia.Studio.Mcp.Authoring;
using CallaVia.Studio.Mcp.StudioControl;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>Offline native Studio capability discovery without opening devices or probing live runtimes.</summary>
[McpServerToolType]
public sealed class StudioCapabilityTools(StudioToolSurface surface)
{
    [McpServerTool(Name = "studio_search_capabilities", ReadOnly = true, OpenWorld = false), Description("Discover CallaVia functions from RU/EN intent: recording/запись, camera/камера, audio/звук, settings/настройки, sources, outputs and editing. Read this product map before choosing a workflow. Returns exact capability IDs, current MCP exposure and relevant tools; unexposed control is explicit. Never opens devices or changes Studio; works offline. Empty query lists the bounded catalog.")]
    public CallToolResult Search([Description("RU/EN intent, at most256 characters; empty lists all capabilities.")] string query = "", [Description("Empty or one exact scope: application, document, scene, element, output.")] string scope = "", [Description("Nonnegative offset within the selected results; use nextOffset from the previous page.")] int offset = 0, [Description("Page size from1 to20.")] int limit = 20)
    {
        // An empty scope is passed as null, so no scope filter applies. Query length, limit, scope
        // and offset are checked inside the catalog, and any ArgumentException it raises is
        // answered with the combined hint below.
        try { return Result(StudioCapabilityCatalog.Search(query, string.IsNullOrEmpty(scope) ? null : scope, offset, limit, surface)); }
        catch (ArgumentException) { return Invalid("Use a query of at most 256 characters, limit 1..20, a valid scope and an offset within the selected result count."); }
    }

    [McpServerTool(Name = "studio_get_capability", ReadOnly = true, OpenWorld = false), Description("Describe one exact capability ID returned by studio_search_capabilities. Explains native function, scopes, current MCP read/create/configure/execute coverage, related tools and guide topic. Catalog availability is not a live device, license or recording-readiness probe. Read-only and available without Studio.")]
    public CallToolResult Get(string capabilityId)
    {
        // The capability is wrapped with a fixed fingerprint field and a catalogFingerprint
        // computed from the same surface. An ArgumentException from either call yields the
        // invalid-request result.
        try { return Result(new { fingerprint = 1, catalogFingerprint = StudioCapabilityCatalog.GetFingerprint(surface), capability = StudioCapabilityCatalog.Get(capabilityId, surface) }); }
        catch (ArgumentException) { return Invalid("Discover an exact capability ID with studio_search_capabilities; arbitrary paths, URLs and native method names are not selectors."); }
    }

    /// <summary>
    /// Both tools use this helper, so successes and errors share the same serializer options and
    /// result wrapper; error marks the result as a tool error.
    /// </summary>
    private static CallToolResult Result<T>(T value, bool error = false) =>
        MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(value, StudioCapabilityCatalog.JsonOptions), error);

    /// <summary>
    /// The error is returned as data flagged as a tool error, with a fixed code and
    /// retryable=false, so callers are told not to resend the same request unchanged.
    /// </summary>
    private static CallToolResult Invalid(string hint) =>
        Result(new { error = new { code = "INVALID_CAPABILITY_REQUEST", retryable = false, hint } }, error: true);
}

/// <summary>Read the packaged native Studio guidance without authority or side effects.</summary>
[McpServerToolType]
public sealed class StudioGuideTools
{
    [McpServerTool(Name = "studio_get_guide", ReadOnly = true, OpenWorld = false), Description("Read canonical CallaVia setup/operation guidance: first recording/записать урок, camera/камера, audio/микрофон, settings, media, documents, outputs, presentation or diagnostics. Empty selectors return the entry workflow and topic/recipe indexes. Choose one exact topic OR recipe. Same source as packaged skills/resources; works offline and without host Skills support. Does not execute steps or certify live readiness.")]
    public static CallToolResult Read(
        [Description("Exact topic ID from the index; empty returns the entry workflow. At most64 characters.")] string topic = "",
        [Description("Exact workflow recipe ID from the index; mutually exclusive with topic. At most64 characters.")] string recipe = "")
    {
        // Follows the same pattern as the capability tools, inlined. On success it returns the
        // serialized guide; on ArgumentException it returns an INVALID_GUIDE_SELECTOR error
        // flagged with isError.
        try { return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(StudioKnowledgeCatalog.Read(topic, recipe), StudioCapabilityCatalog.JsonOptions)); }
        catch (ArgumentException)
        { return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(new { error = new { code = "INVALID_GUIDE_SELECTOR", retryable = false, hint = "Select one exact topic or recipe ID from studio_get_guide with no selectors; each selector is at most 64 characters. Paths and URLs are not accepted." } }, StudioCapabilityCatalog.JsonOptions), isError: true); }
    }
}
