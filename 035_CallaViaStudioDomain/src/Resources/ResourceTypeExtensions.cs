/*
 * Maps a file path to a ResourceType, trying the shared image, audio and video pattern lists first
 * and then a fixed extension table. It also maps a type to the name of the folder it is stored
 * under.
 */
namespace CallaVia.Studio.Domain.Resources;

public static class ResourceTypeExtensions
{
    /// <summary>
    /// 根据文件路径判断资源类型
    /// </summary>
    public static ResourceType DetermineFromPath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return ResourceType.Unknown;

        // Lowercased so the switch below matches ".PDF" as ".pdf"; the pattern checks receive the
        // original path instead.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();

        // 图片格式
        if (MediaFileFormats.Matches(filePath, MediaFileFormats.ImagePatterns))
            return ResourceType.Image;

        // Audio 格式
        if (MediaFileFormats.Matches(filePath, MediaFileFormats.AudioPatterns))
            return ResourceType.Audio;

        // 视频格式
        if (MediaFileFormats.Matches(filePath, MediaFileFormats.VideoPatterns))
            return ResourceType.Video;

        switch (extension)
        {
            // 文档格式
            case ".pdf":
            case ".rtf":
            case ".doc":
            case ".txt":
            case ".docx":
            // 3D 模型格式
            case ".3mf":
            case ".glb":
            case ".obj":
            case ".fbx":
            case ".stl":
            case ".ply":
            case ".dae":
            case ".vrm":
            case ".gltf":
            case ".usdz":
            case ".usda":
            case ".usdc":
                // 3D model files share the Document type with text formats, and no path ever
                // yields Gif here.
                return ResourceType.Document;

            // 字体格式
            case ".ttf":
            case ".otf":
                return ResourceType.Font;

            default:
                return ResourceType.Unknown;
        }
    }

    /// <summary>
    /// 获取资源类型的存储文件夹名称
    /// </summary>
    public static string GetFolderName(this ResourceType resourceType)
    {
        // Types without an entry, including Gif and Unknown, go to "unknown".
        return resourceType switch
        {
            ResourceType.Image => "images",
            ResourceType.Video => "videos",
            ResourceType.Audio => "audio",
            ResourceType.Document => "documents",
            ResourceType.Font => "fonts",
            _ => "unknown"
        };
    }
}
