/*
 * Reports identity metadata of the running process as one MCP tool result: the entry assembly, the
 * assembly holding this class, any loaded Avalonia.Base and the runtime. Get calls Capture, which
 * reads only reflection and environment data, then serializes the snapshot once. Free-text values
 * pass through Safe, so an unusual string comes out as null rather than raw text.
 */
using System.ComponentModel;
using System.Reflection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace CallaVia.Studio.Mcp.Tools;

public sealed record RuntimeInfoSnapshot(
    int DiagnosticsContractVersion,
    int ProcessId,
    string? ProductAssemblyName,
    string? ProductAssemblyVersion,
    Guid? ProductModuleMvid,
    string? McpAssemblyName,
    string? McpAssemblyVersion,
    Guid McpModuleMvid,
    string? AvaloniaBaseVersion,
    string AvaloniaBaseState,
    string RuntimeVersion,
    string? FrameworkInformationalVersion,
    string FrameworkDescription);

[McpServerToolType]
public sealed class RuntimeInfoTools
{
    /// <summary>
    /// Web defaults give camelCase property names, so the JSON keys differ from the record's
    /// PascalCase members.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    [McpServerTool(Name = "studio_get_runtime_info", ReadOnly = true, OpenWorld = false)]
    [Description("Read process and already-loaded assembly identity metadata without UI access, document reads, device initialization, capture or consent changes. Reports product/MCP version and module MVID, loaded Avalonia.Base version when unambiguous, and framework version. Metadata access does not grant UI inspection/control or prove device readiness.")]
    public static CallToolResult Get()
    {
        // Text content and structured content are both taken from this one serialized element, so
        // they carry identical JSON.
        var structured = System.Text.Json.JsonSerializer.SerializeToElement(Capture(), JsonOptions);
        return new CallToolResult
        {
            Content = [new TextContentBlock { Text = structured.GetRawText() }],
            StructuredContent = structured
        };
    }

    internal static RuntimeInfoSnapshot Capture()
    {
        // This can be null; then every product field in the snapshot is null.
        var entry = Assembly.GetEntryAssembly();
        var mcp = typeof(RuntimeInfoTools).Assembly;
        var avaloniaVersions = AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic
                && assembly.GetName().Name == "Avalonia.Base")
            .Select(assembly => assembly.GetName().Version?.ToString())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return new RuntimeInfoSnapshot(
            1,
            System.Environment.ProcessId,
            Safe(entry?.GetName().Name),
            entry?.GetName().Version?.ToString(),
            entry?.ManifestModule.ModuleVersionId,
            mcp.GetName().Name,
            mcp.GetName().Version?.ToString(),
            mcp.ManifestModule.ModuleVersionId,
            avaloniaVersions.Length == 1 ? avaloniaVersions[0] : null,
            avaloniaVersions.Length switch
            {
                0 => "not_loaded",
                1 => "loaded",
                _ => "multiple_versions"
            },
            System.Environment.Version.ToString(),
            Safe(typeof(object).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                .InformationalVersion),
            Safe(System.Runtime.InteropServices.RuntimeInformation
                .FrameworkDescription, allowSpaces: true) ?? "unknown");
    }

    private static string? Safe(string? value, bool allowSpaces = false)
    {
        // Accepts only 1 to 128 ASCII letters, digits and . _ - +, plus space and parentheses when
        // allowSpaces is set; anything else, including an empty string, becomes null, which for
        // the framework description turns into "unknown".
        return value is { Length: > 0 and <= 128 }
            && value.All(character => char.IsAsciiLetterOrDigit(character)
                || character is '.' or '_' or '-' or '+'
                || (allowSpaces && character is ' ' or '(' or ')'))
                ? value
                : null;
    }
}
