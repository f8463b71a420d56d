namespace CallaVia.Studio.Mcp;

/// <summary>Defaults for the MCP bearer authentication scheme.</summary>
public static class McpBearerDefaults
{
    /// <summary>Authentication scheme name.</summary>
    public const string Scheme = "McpBearer";
}
