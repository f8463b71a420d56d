/*
 * Provides one static, read-only MCP tool that returns authoring guidance text for a topic. It
 * delegates entirely to AuthoringKnowledgeCatalog and, unlike the other tool classes, needs no
 * host bridge.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using CallaVia.Studio.Mcp.Authoring;

namespace CallaVia.Studio.Mcp.Tools;

[McpServerToolType]
public sealed class AuthoringGuideTools
{
    /// <summary>
    /// The topic string is passed unchanged, so AuthoringKnowledgeCatalog decides how an unknown or
    /// empty topic is handled.
    /// </summary>
    [McpServerTool(Name = "design_get_guide", ReadOnly = true, OpenWorld = false)]
    [Description("Read CallaVia scene authoring guidance. Use overview first, presenter/composition for camera-aware layouts, motion/review for visual work, delivery for saving, or reference for full tool mapping and operational limits. Read-only; works through the CLI even when Studio is closed.")]
    public static string GetGuide(
        [Description("Guidance topic: overview, presenter, composition, motion, review, delivery or reference.")] string topic = "overview")
        => AuthoringKnowledgeCatalog.GetGuide(topic);
}
