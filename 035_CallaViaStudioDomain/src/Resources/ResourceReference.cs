/*
 * Models a reference to a media or document file as a path plus a ResourceType, and keeps its JSON
 * form stable across load and save. The type is written through WireType, which holds the raw JSON
 * text captured when the type was set. The isEmpty value and any unrecognised properties are held
 * and written back unchanged. The extension class walks a ProjectDto's scenes, taking each
 * background resource and then each element resource, to list, check on disk or rewrite those
 * paths against a base directory.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Resources;

public record ResourceReference
{
    /// <summary>
    /// 资源路径，默认为空字符串。
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get => field; init => field = value; } = string.Empty;

    /// <summary>
    /// 资源类型，默认值为 <see cref="ResourceType.Unknown"/>。
    /// 序列化时由 <see cref="WireType"/> 写出类型标记。
    /// </summary>
    [JsonIgnore]
    public ResourceType Type
    {
        get => _type;
        init
        {
            // Rejects values outside the enum, such as a cast from 99, so every instance holds a
            // named type. The (type, path) constructor and all the factories pass through this
            // check.
            if (!Enum.IsDefined(value))
                throw new ArgumentOutOfRangeException(nameof(value));

            _type = value;
            // Stores the enum's integer code as invariant text so WireType emits a number. Setting
            // _emitWireType makes the "type" property appear on write.
            _wireTypeJson = ((int)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            _emitWireType = true;
        }
    }

    private ResourceType _type;

    /// <summary>
    /// When _emitWireType is false, the getter returns default(JsonElement). WhenWritingDefault
    /// treats that as absent, so no "type" property is written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonPropertyName("type")]
    public JsonElement WireType
    {
        get
        {
            if (!_emitWireType)
                return default;

            // The stored text is parsed again on every read and the root is cloned. Without the
            // clone, the element would point into the document that is disposed when this getter
            // ends.
            using var document = JsonDocument.Parse(_wireTypeJson);
            return document.RootElement.Clone();
        }

        init
        {
            // The deserializer calls this with the raw "type" value. Parse maps unknown numbers or
            // names to Unknown and throws JsonException for any other JSON kind. The raw text is
            // kept verbatim, so a value read as a name such as "image" is written back as that
            // same string, not as a number.
            _type = ResourceTypeWireJsonConverter.Parse(value);
            _wireTypeJson = value.GetRawText();
            _emitWireType = true;
        }
    }

    /// <summary>
    /// Starts as "0" so that an instance whose type was never set still counts as Unknown in
    /// IsEmpty.
    /// </summary>
    private string _wireTypeJson = "0";
    private bool _emitWireType;

    /// <summary>
    /// 原始 wire isEmpty 值，用于往返写出。
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("isEmpty")]
    public JsonElement? WireIsEmpty
    {
        get => _wireIsEmpty;
        // Cloned so the stored value does not depend on the reader's JsonDocument once
        // deserialization ends.
        init => _wireIsEmpty = value?.Clone();
    }

    private JsonElement? _wireIsEmpty;

    /// <summary>
    /// 元数据字典
    /// </summary>
    [JsonPropertyName("metadata")]
    public Dictionary<string, object>? Metadata
    {
        get => field;
        init => field = value;
    }

    /// <summary>
    /// 未知 JSON 属性，用于安全往返。
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData
    {
        get;
        init;
    }

    [JsonConstructor]
    public ResourceReference()
    {
        Type = ResourceType.Unknown;
        Path = string.Empty;
        // Undoes the flag that the Type init just set, so an object read from JSON without a
        // "type" property writes none back. If the JSON does carry one, the WireType init runs
        // after this constructor and sets the flag again.
        _emitWireType = false;
    }

    public ResourceReference(ResourceType type, string path, Dictionary<string, object>? metadata = null)
    {
        Type = type;
        // A null path becomes empty, which makes the reference count as empty.
        Path = path ?? string.Empty;
        Metadata = metadata;
    }

    /// <summary>
    /// 特殊的空资源实例，表示没有资源
    /// </summary>
    public static ResourceReference Empty => new(ResourceType.Unknown, string.Empty);

    /// <summary>
    /// 静态工厂方法
    /// </summary>
    public static ResourceReference Image(string path, Dictionary<string, object>? metadata = null) =>
        new(ResourceType.Image, path, metadata);

    public static ResourceReference Gif(string path, Dictionary<string, object>? metadata = null) =>
        new(ResourceType.Gif, path, metadata);

    public static ResourceReference Video(string path, Dictionary<string, object>? metadata = null) =>
        new(ResourceType.Video, path, metadata);

    public static ResourceReference Audio(string path, Dictionary<string, object>? metadata = null) =>
        new(ResourceType.Audio, path, metadata);

    /// <summary>
    /// 检查是否为空资源
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(Path) ||
                          Type == ResourceType.Unknown &&
                          (string.Equals(_wireTypeJson, "0", StringComparison.Ordinal) ||
                           string.Equals(_wireTypeJson, "\"Unknown\"", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 获取绝对路径：Path 为相对路径且给定基准路径时拼接基准路径；否则返回路径本身。
    /// </summary>
    public string GetAbsolutePath(string basePath)
    {
        if (string.IsNullOrEmpty(Path)) return string.Empty;

        if (System.IO.Path.IsPathRooted(Path))
            return Path;

        if (string.IsNullOrEmpty(basePath))
            return Path;

        // Example: Path "images/a.png" with basePath "proj" gives "proj/images/a.png", using the
        // platform separator.
        return System.IO.Path.Combine(basePath, Path);
    }

    /// <summary>
    /// 转换为相对路径（如果可能）
    /// </summary>
    public ResourceReference ToRelativePath(string basePath)
    {
        // IsEmpty holds when Path is blank, or when Type is Unknown and the raw type text is "0"
        // or "Unknown"; the && binds before the ||. A wire value of 99 also reads as Unknown but
        // keeps the text "99", so that reference is not empty.
        if (IsEmpty || string.IsNullOrEmpty(basePath))
            return this;

        // Only rooted paths are converted; a path that is already relative is returned as it is.
        if (!System.IO.Path.IsPathRooted(Path))
            return this;

        try
        {
            // GetRelativePath can throw on invalid arguments, and any failure keeps the original
            // reference. The with-copy carries over every private field, so the captured wire type
            // text survives.
            var relativePath = System.IO.Path.GetRelativePath(basePath, Path);
            return this with { Path = relativePath };
        }
        catch
        {
            return this;
        }
    }

    public override string ToString()
    {
        return IsEmpty ? "[Empty Resource]" : $"{Type}: {Path}";
    }
}

public static class ResourceReferenceExtensions
{
    /// <summary>
    /// 获取 presentation 中所有对资源的引用
    /// </summary>
    public static IEnumerable<ResourceReference> GetAllResourceReferences(
        this CallaVia.Studio.Domain.Serialization.ProjectDto presentationDto)
    {
        // Runs lazily, so nothing is read until the result is enumerated, and a null project or
        // scene list yields nothing. Null and empty references are skipped, and a path used
        // several times is yielded each time.
        if (presentationDto?.Scenes == null)
            yield break;

        foreach (var scene in presentationDto.Scenes)
        {
            // 场景背景资源
            if (scene.BackgroundResource != null && !scene.BackgroundResource.IsEmpty)
                yield return scene.BackgroundResource;

            // 场景元素资源
            if (scene.Elements != null)
            {
                foreach (var element in scene.Elements)
                {
                    if (element.Resource != null && !element.Resource.IsEmpty)
                        yield return element.Resource;
                }
            }
        }
    }

    /// <summary>
    /// 获取所有唯一的资源路径
    /// </summary>
    public static HashSet<string> GetAllResourcePaths(
        this CallaVia.Studio.Domain.Serialization.ProjectDto presentationDto, string? basePath = null)
    {
        // A relative path resolves against basePath when one is given, as it does when saving.
        // Duplicates are dropped ignoring case.
        return presentationDto.GetAllResourceReferences()
            .Where(r => !r.IsEmpty && File.Exists(r.GetAbsolutePath(basePath ?? string.Empty)))
            .Select(r => r.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 创建资源副本并转换为相对路径
    /// </summary>
    public static ResourceReference ToRelativePath(
        this ResourceReference resource,
        string basePath)
    {
        if (resource.IsEmpty || string.IsNullOrEmpty(basePath))
            return resource;

        try
        {
            // Unlike the instance ToRelativePath, this makes no rootedness check, so
            // GetRelativePath first resolves a relative Path against the current directory.
            var relativePath = Path.GetRelativePath(basePath, resource.Path);
            return resource with { Path = relativePath };
        }
        catch
        {
            return resource;
        }
    }

    /// <summary>
    /// 批量更新 presentation 中的资源路径
    /// </summary>
    public static int UpdateResourcePaths(
        this CallaVia.Studio.Domain.Serialization.ProjectDto presentationDto,
        Dictionary<string, string> pathMapping)
    {
        // Returns how many references were replaced; a missing scene list or an empty mapping
        // changes nothing.
        if (presentationDto?.Scenes == null || pathMapping.Count == 0)
            return 0;

        int updatedCount = 0;

        foreach (var scene in presentationDto.Scenes)
        {
            // 更新场景背景
            if (scene.BackgroundResource != null &&
                pathMapping.TryGetValue(scene.BackgroundResource.Path, out var newPath))
            {
                // Keys must match Path exactly under the dictionary's comparer. Records are
                // immutable here, so a modified copy is stored back into the scene. Empty
                // references are not skipped, and every matching reference counts, so one path
                // shared by two elements adds two.
                scene.BackgroundResource = scene.BackgroundResource with { Path = newPath };
                updatedCount++;
            }

            // 更新场景元素
            if (scene.Elements != null)
            {
                foreach (var element in scene.Elements)
                {
                    if (element.Resource != null &&
                        pathMapping.TryGetValue(element.Resource.Path, out var elementNewPath))
                    {
                        element.Resource = element.Resource with { Path = elementNewPath };
                        updatedCount++;
                    }
                }
            }
        }

        return updatedCount;
    }

    /// <summary>
    /// 获取缺失的资源列表
    /// </summary>
    public static List<string> GetMissingResources(
        this CallaVia.Studio.Domain.Serialization.ProjectDto presentationDto,
        string basePath)
    {
        var missing = new List<string>();

        foreach (var resource in presentationDto.GetAllResourceReferences())
        {
            if (resource.IsEmpty)
                continue;

            // Resolves the path the same way GetAbsolutePath does. The stored Path, not the
            // absolute one, is reported once per reference, so a missing file used twice appears
            // twice.
            var absolutePath = Path.IsPathRooted(resource.Path)
                ? resource.Path
                : Path.Combine(basePath, resource.Path);

            if (!File.Exists(absolutePath))
            {
                missing.Add(resource.Path);
            }
        }

        return missing;
    }
}
