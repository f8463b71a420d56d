using System.Collections.Generic;

namespace CallaVia.Studio.Camera.Filters;

/// <summary>
/// FFmpeg 滤镜基类 - 所有滤镜的父类
/// </summary>
public class Filter
{
    /// <summary>滤镜名称（对应 FFmpeg 滤镜名称）</summary>
    public string Name { get; }

    /// <summary>滤镜选项 键值对</summary>
    public Dictionary<string, string> Options { get; }

    /// <summary>
    /// 创建滤镜
    /// </summary>
    /// <param name="name">FFmpeg 滤镜名称</param>
    /// <param name="options">滤镜选项，可选</param>
    public Filter(string name, Dictionary<string, string>? options = null)
    {
        Name = name;
        Options = options ?? new Dictionary<string, string>();
    }

    /// <summary>
    /// 生成滤镜字符串（用于 FFmpeg 滤镜图）
    /// </summary>
    public virtual string GetFilterString()
    {
        // With no options, the bare name is emitted, which FFmpeg accepts for option-less filters.
        if (Options.Count == 0)
            return Name;

        var parts = new List<string>();
        foreach (var kv in Options)
            parts.Add($"{kv.Key}={kv.Value}");

        // Options are joined with ':' in dictionary enumeration order, with no escaping of keys or
        // values.
        return $"{Name}=" + string.Join(":", parts);
    }
}
