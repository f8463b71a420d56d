/*
 * Exposes one filter's merged settings for a clip through typed getters. Each getter looks a key
 * up in the dictionary and returns the caller's fallback when the key is missing or its boxed
 * value has another type. FilterRegistry.CreateInstance builds that dictionary and passes it in.
 */
namespace CallaVia.Studio.Engine.Filters;

/// <summary>
/// Effective filter configuration for a clip at evaluation time.
/// Descriptor defaults merged with per-clip overrides.
/// </summary>
public interface IFilterInstance
{
    IFilterDescriptor Descriptor { get; }
    bool Enabled { get; }
    IReadOnlyDictionary<string, object> EffectiveSettings { get; }

    float GetFloat(string key, float fallback = 0f);
    int GetInt(string key, int fallback = 0);
    bool GetBool(string key, bool fallback = false);
    string GetString(string key, string fallback = "");
}

internal sealed class FilterInstance : IFilterInstance
{
    private readonly Dictionary<string, object> _effective;

    public IFilterDescriptor Descriptor { get; }
    public bool Enabled { get; }

    public IReadOnlyDictionary<string, object> EffectiveSettings => _effective;

    internal FilterInstance(
        IFilterDescriptor descriptor,
        bool enabled,
        Dictionary<string, object> effective)
    {
        Descriptor = descriptor;
        Enabled = enabled;
        _effective = effective;
    }

    /// <summary>
    /// Numbers are read only as boxed double, so a value stored as float or int yields the fallback
    /// rather than being converted.
    /// </summary>
    public float GetFloat(string key, float fallback = 0f) =>
        _effective.TryGetValue(key, out var v) && v is double d ? (float)d : fallback;

    /// <summary>
    /// The cast truncates toward zero: a stored 2.7 gives 2 and -2.7 gives -2.
    /// </summary>
    public int GetInt(string key, int fallback = 0) =>
        _effective.TryGetValue(key, out var v) && v is double d ? (int)d : fallback;

    public bool GetBool(string key, bool fallback = false) =>
        _effective.TryGetValue(key, out var v) && v is bool b ? b : fallback;

    public string GetString(string key, string fallback = "") =>
        _effective.TryGetValue(key, out var v) && v is string s ? s : fallback;
}
