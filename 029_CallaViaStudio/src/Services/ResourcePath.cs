/*
 * Rewrites absolute resource paths in scenes and their elements into paths relative to a project
 * base directory, and leaves paths outside that directory unchanged. RelativizeLiveScene sends
 * each element through RelativizeLiveElement and the background through RelativizeLivePath, which
 * builds on MakeRelative. The results are new records, and the inputs keep their values.
 */
using System.IO;
using System.Text.Json;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Services;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services;

/// <summary>
/// 项目页面资源路径在相对与绝对格式间归一化的工具方法。
/// </summary>
internal static class ResourcePath
{
    public static SceneDto RelativizeLiveScene(SceneDto scene, string basePath)
    {
        // The elements are rewritten on a copy, and the background is set on that copy afterwards.
        // A null or empty background is carried over as it is.
        var result = scene with { Elements = [.. scene.Elements.Select(element => RelativizeLiveElement(element, basePath))] };
        var background = scene.BackgroundResource;
        result.BackgroundResource = background is null || background.IsEmpty
            ? scene.BackgroundResource
            : background with { Path = RelativizeLivePath(basePath, background.Path) };
        return result;
    }

    public static SceneElementDto RelativizeLiveElement(SceneElementDto element, string basePath)
    {
        var resource = element.Resource;
        if (resource is not null && !resource.IsEmpty)
            resource = resource with { Path = RelativizeLivePath(basePath, resource.Path) };

        Dictionary<string, object>? properties = null;
        string value;
        // Only the keys that the schema reports for this element are treated as paths, and other
        // string properties are left alone.
        foreach (var key in SerializedElementResourceSchema.GetTrustedResourcePropertyKeys(element))
        {
            if (!ResourcePropertyPath.TryReadString(element.Properties, key, out value) || string.IsNullOrWhiteSpace(value))
                continue;

            var normalized = RelativizeLivePath(basePath, value);
            // Unchanged values are skipped, so an element with no path to rewrite keeps its
            // original properties dictionary.
            if (string.Equals(value, normalized, StringComparison.Ordinal)) continue;
            // The dictionary is copied once, on the first real change, so the caller's dictionary
            // is not edited in place.
            properties ??= new(element.Properties);
            if (!ResourcePropertyPath.TryRewriteString(properties, key, normalized))
                throw new InvalidOperationException($"Resource property '{key}' could not be normalized.");
        }

        return element with { Resource = resource, Properties = properties ?? element.Properties };
    }

    /// <summary>
    /// Converts in-page resource paths to durable form while preserving paths outside the project tree.
    /// </summary>
    public static string RelativizeLivePath(string basePath, string path)
    {
        // A blank or relative input on either side is returned as is.
        if (string.IsNullOrWhiteSpace(basePath) || !Path.IsPathFullyQualified(basePath) ||
            !Path.IsPathFullyQualified(path)) return path;
        var relative = MakeRelative(basePath, path);
        // A rooted result means there is no relative route, for example across Windows drives, and
        // a leading .. means the file lies above the base. In both cases the absolute path is
        // kept. Example: with base C:\proj, C:\proj\img\a.png gives img/a.png, while
        // C:\other\b.png gives ../other/b.png and so stays absolute.
        return Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith("../", StringComparison.Ordinal)
            ? path
            : relative;
    }

    /// <summary>Normalizes a path into a base-relative slash form, or returns the original value when unrelated.</summary>
    public static string MakeRelative(string basePath, string fullPath)
    {
        if (string.IsNullOrEmpty(basePath) || string.IsNullOrEmpty(fullPath)) return fullPath;
        // Both paths are made full first, so that . and .. segments cancel out, and backslashes
        // become forward slashes.
        return Path.GetRelativePath(Path.GetFullPath(basePath), Path.GetFullPath(fullPath)).Replace('\\', '/');
    }

    public static string? ExtractString(object? value) => value switch
    {
        string text => text,
        JsonElement { ValueKind: JsonValueKind.String } jsonElement => jsonElement.GetString(),
        _ => null
    };
    /// <summary>
    /// Matching ignores case and covers only the http, https, rtmp and rtsp prefixes.
    /// </summary>
    public static bool IsUrl(string path) =>
        path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase);
    /// <summary>Compares normalized local paths with the platform's native filesystem case rules.</summary>
    public static bool PathsEqual(string firstPath, string secondPath) =>
        string.Equals(Path.GetFullPath(firstPath), Path.GetFullPath(secondPath),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
