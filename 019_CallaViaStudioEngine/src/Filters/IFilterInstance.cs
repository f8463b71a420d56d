/*
 * Exposes one configured use of a filter: its descriptor, whether it is enabled, and its effective
 * settings keyed by string, read through typed getters that each take a fallback value.
 */
namespace CallaVia.Studio.Engine.Filters;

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
