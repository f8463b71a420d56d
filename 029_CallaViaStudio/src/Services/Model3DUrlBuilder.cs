using System.Text.Json;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

/// <summary>
/// Builds the address of the browser-hosted 3D viewer page and the script that hands it changed
/// settings. The page itself (model3d/viewer.html beside the program) is not in the tree.
/// </summary>
internal static class Model3DUrlBuilder
{
    private const string ViewerPage = "model3d/viewer.html";

    public static string BuildUrl(Model3DProperties properties) =>
        new Uri(Path.Combine(AppContext.BaseDirectory, ViewerPage)).AbsoluteUri
        + "?settings=" + Uri.EscapeDataString(SettingsJson(properties));

    public static string BuildApplySettingsScript(Model3DProperties properties) =>
        $"window.applyModel3DSettings?.({SettingsJson(properties)});";

    private static string SettingsJson(Model3DProperties properties) =>
        JsonSerializer.Serialize(properties.ExportProperties());
}
