/*
 * Converts paths between absolute form and form relative to a fixed base directory, and offers
 * static checks for rooted, relative and URL-like strings plus separator normalization. Every
 * method except the constructor turns null or empty input into an empty string or false instead of
 * throwing; the constructor rejects a null base.
 */
namespace CallaVia.Studio.Domain.Resources;

/// <summary>
/// 资源路径解析器
/// </summary>
/// <remarks>
/// 提供路径标准化功能，支持跨平台路径处理。
/// </remarks>
public class ResourcePathResolver
{
    private readonly string _basePath;

    /// <summary>
    /// 初始化资源路径解析器
    /// </summary>
    public ResourcePathResolver(string basePath)
    {
        _basePath = basePath ?? throw new ArgumentNullException(nameof(basePath));
    }

    /// <summary>
    /// 获取基础路径
    /// </summary>
    public string BasePath => _basePath;

    /// <summary>
    /// 转换为相对路径
    /// </summary>
    /// <param name="absolutePath">绝对路径</param>
    /// <returns>相对路径</returns>
    public string ToRelative(string absolutePath)
    {
        if (string.IsNullOrEmpty(absolutePath))
            return string.Empty;

        // A path that is not rooted is returned unchanged. With base "/data", "/data/media/a.png"
        // becomes "media/a.png" and "/other/x" becomes "../other/x".
        if (!Path.IsPathRooted(absolutePath))
            return absolutePath;

        try
        {
            return Path.GetRelativePath(_basePath, absolutePath);
        }
        catch
        {
            // Any exception from GetRelativePath falls back to the original absolute path.
            return absolutePath;
        }
    }

    /// <summary>
    /// 转换为绝对路径
    /// </summary>
    /// <param name="relativePath">相对路径</param>
    /// <returns>绝对路径</returns>
    public string ToAbsolute(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath))
            return string.Empty;

        // Rooted input is returned as is; otherwise it is joined to the base, e.g. "media/a.png"
        // with base "/data" becomes "/data/media/a.png".
        if (Path.IsPathRooted(relativePath))
            return relativePath;

        return Path.Combine(_basePath, relativePath);
    }

    /// <summary>
    /// 检查路径是否为相对路径
    /// </summary>
    public static bool IsRelative(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        return !Path.IsPathRooted(path);
    }

    /// <summary>
    /// 检查路径是否为绝对路径
    /// </summary>
    public static bool IsAbsolute(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        return Path.IsPathRooted(path);
    }

    /// <summary>
    /// 检查相对路径的文件是否存在
    /// </summary>
    public bool FileExists(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        // Relative paths are resolved against the base before the check, while rooted paths are
        // checked directly.
        var fullPath = ToAbsolute(path);
        return File.Exists(fullPath);
    }

    /// <summary>
    /// 检查路径是否为 URL
    /// </summary>
    public static bool IsUrl(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        // Only these four schemes count, matched case-insensitively; any other scheme returns
        // false.
        return path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 标准化路径分隔符
    /// </summary>
    public static string NormalizePath(string path)
    {
        // Both separators become the current platform's, so a\b/c becomes a/b/c on Unix and a\b\c
        // on Windows.
        if (string.IsNullOrEmpty(path))
            return string.Empty;

        // 统一使用当前平台的路径分隔符
        return path
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// 标准化为 Unix 风格路径（用于 ZIP 存档等）
    /// </summary>
    public static string NormalizeForArchive(string path)
    {
        if (string.IsNullOrEmpty(path))
            return string.Empty;

        // Only backslashes are replaced, giving forward slashes whatever the current platform.
        return path.Replace('\\', '/');
    }
}
