/*
 * Exposes one MCP tool that lists the rendering host's font families. It passes the filter and
 * pagination values to the bridge and serializes its answer with web JSON defaults.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace CallaVia.Studio.Mcp.Tools;

/// <summary>Discovery of the rendering host's font catalog.</summary>
[McpServerToolType]
public sealed class MotionFontTools(IMcpHostBridge bridge)
{
    private readonly IMcpHostBridge _bridge = bridge;

    [McpServerTool(Name = "motion_list_fonts", ReadOnly = true, OpenWorld = false)]
    [Description("List font families on the Studio rendering host, including bundled theme fonts. filter matches family substrings, offset/limit paginate 1..100 entries. Availability does not guarantee glyph coverage or exact weight; motion_preview inspection.text.fonts reports the physical faces and missing glyph counts used by native layout for each UTF-16 range.")]
    public CallToolResult List(string? filter = null, int offset = 0, int limit = 100)
    {
        // The cast happens on every call. A bridge without font support causes
        // NotSupportedException instead of an error result.
        IMcpFontHostBridge fonts = _bridge as IMcpFontHostBridge ??
            throw new NotSupportedException("The Studio host does not support font discovery.");
        // filter, offset and limit reach the bridge unchecked. The result is serialized with fresh
        // web options and is never flagged as an error.
        return MotionAuthoringTools.Result(JsonSerializer.SerializeToElement(
            fonts.ListFonts(filter, offset, limit), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
    }
}
