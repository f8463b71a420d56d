using System.Text.Json;

namespace CallaVia.Studio.Mcp;

internal static class McpDiscoveryLocation
{
    /// <summary>
    /// Resolves under the per-user local app data folder, giving CallaVia/Studio/mcp.json.
    /// </summary>
    internal static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "CallaVia", "Studio", "mcp.json");
}
