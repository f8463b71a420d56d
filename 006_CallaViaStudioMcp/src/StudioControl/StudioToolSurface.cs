namespace CallaVia.Studio.Mcp.StudioControl;

/// <summary>
/// The transport a tool set is served on. The catalogue projects entries per surface: native HTTP
/// hides local-only entries and presents HTTP tool names.
/// </summary>
public sealed class StudioToolSurface
{
    private StudioToolSurface(string name, bool isNativeHttp) => (Name, IsNativeHttp) = (name, isNativeHttp);

    /// <summary>The in-process streamable HTTP server that Studio hosts on loopback.</summary>
    public static StudioToolSurface NativeHttp { get; } = new("nativeHttp", true);

    /// <summary>The stdio connection that launches or proxies to Studio.</summary>
    public static StudioToolSurface Stdio { get; } = new("stdio", false);

    public string Name { get; }

    public bool IsNativeHttp { get; }

    public override string ToString() => Name;
}

internal static class StudioToolNames
{
    /// <summary>
    /// The native HTTP host registers every tool under the catalogue's own name, so the HTTP name
    /// is the name itself; entries with no HTTP equivalent are handled by the catalogue.
    /// </summary>
    internal static string ForHttp(string name) => name;
}
