/*
 * Describes a stored resource and provides a factory that fills the record from a file name, size
 * and content hash. CreateNew derives the lowercase extension, picks a MIME type from it, and uses
 * the hash as the Id when one is supplied. Only LastAccessed, ReferenceCount and StoragePath are
 * settable after creation.
 */
namespace CallaVia.Studio.Domain.Resources;

/// <summary>
/// 资源元数据 - 用于存储资源的基本信息和统计信息
/// </summary>
public record ResourceMetadata
{
    /// <summary>
    /// 资源的唯一标识符 (通常基于内容哈希)
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// 资源类型
    /// </summary>
    public ResourceType Type { get; init; }

    /// <summary>
    /// 资源内容的SHA256哈希值
    /// </summary>
    public string ContentHash { get; init; } = string.Empty;

    /// <summary>
    /// 资源文件大小（字节）
    /// </summary>
    public long Size { get; init; }

    /// <summary>
    /// 原始文件名
    /// </summary>
    public string OriginalFileName { get; init; } = string.Empty;

    /// <summary>
    /// 文件扩展名
    /// </summary>
    public string Extension { get; init; } = string.Empty;

    /// <summary>
    /// MIME类型
    /// </summary>
    public string MimeType { get; init; } = string.Empty;

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime Created { get; init; }

    /// <summary>
    /// 最后访问时间
    /// </summary>
    public DateTime LastAccessed { get; set; }

    /// <summary>
    /// 引用计数 - 记录有多少个对象引用此资源
    /// </summary>
    public int ReferenceCount { get; set; }

    /// <summary>
    /// 存储路径
    /// </summary>
    public string StoragePath { get; set; } = string.Empty;

    /// <summary>
    /// 额外属性
    /// </summary>
    public Dictionary<string, object> Properties { get; init; } = [];

    /// <summary>
    /// 创建一个新的ResourceMetadata实例
    /// </summary>
    public static ResourceMetadata CreateNew(
        ResourceType type,
        string originalFileName,
        long size,
        string contentHash)
    {
        // Lowercasing makes the lookup case-insensitive, so "Clip.OGG" becomes ".ogg". A name
        // without an extension gives an empty string, which falls through to
        // application/octet-stream.
        string extension = Path.GetExtension(originalFileName).ToLowerInvariant();

        // Id equals ContentHash when a hash is given, so identical hashes share one Id; otherwise
        // it is a fresh GUID. ReferenceCount starts at 1 and StoragePath stays empty. In
        // GetMimeType, the guarded ".ogg" arm must stay above the audio arm: ".ogg" with
        // ResourceType.Video gives video/ogg, and any other type gives audio/ogg.
        return new ResourceMetadata
        {
            Id = string.IsNullOrEmpty(contentHash) ? Guid.NewGuid().ToString() : contentHash,
            Type = type,
            OriginalFileName = originalFileName,
            Extension = extension,
            Size = size,
            ContentHash = contentHash,
            Created = DateTime.UtcNow,
            LastAccessed = DateTime.UtcNow,
            ReferenceCount = 1,
            MimeType = GetMimeType(extension, type)
        };
    }

    /// <summary>
    /// 根据扩展名和类型获取MIME类型
    /// </summary>
    private static string GetMimeType(string extension, ResourceType type) => extension switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".svg" => "image/svg+xml",
        ".webp" => "image/webp",
        ".mp4" => "video/mp4",
        ".webm" => "video/webm",
        ".avi" => "video/x-msvideo",
        ".mov" => "video/quicktime",
        ".ogv" => "video/ogg",
        ".ogg" when type == ResourceType.Video => "video/ogg",
        ".ogg" or ".oga" or ".opus" => "audio/ogg",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".pdf" => "application/pdf",
        _ => "application/octet-stream"
    };
}
