/*
 * Holds one filter's identity, on/off flag and free-form settings, and converts it to and from a
 * string-keyed dictionary. The constructor, Clone and ToDict each copy the settings into a new
 * dictionary, so the copy and the source can gain or lose keys independently, though the setting
 * values themselves are shared. FromDict ignores any key whose value has the wrong runtime type
 * and leaves that field at its default. ContentEquals and SequenceContentEquals compare all of
 * these fields by value.
 */
namespace CallaVia.Studio.Domain.Filters;

using System.Text.Json.Serialization;

/// <summary>Single per-clip filter instance with arbitrary settings.</summary>
public sealed class FilterConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public Dictionary<string, object> Settings { get; set; } = new();

    public FilterConfig() { }

    public FilterConfig(string id, string name = "", bool enabled = true,
        Dictionary<string, object>? settings = null)
    {
        // Id must be non-empty here, though the parameterless constructor and FromDict can still
        // leave it as the empty string.
        ArgumentException.ThrowIfNullOrEmpty(id);
        Id = id;
        Name = name ?? "";
        Enabled = enabled;
        if (settings != null)
            Settings = new Dictionary<string, object>(settings);
    }

    public FilterConfig Clone() => new()
    {
        Id = Id,
        Name = Name,
        Enabled = Enabled,
        Settings = Settings != null ? new Dictionary<string, object>(Settings) : new(),
    };

    public Dictionary<string, object> ToDict() => new()
    {
        ["id"] = Id,
        ["name"] = Name,
        ["enabled"] = Enabled,
        ["settings"] = new Dictionary<string, object>(Settings),
    };

    public static FilterConfig FromDict(IReadOnlyDictionary<string, object> dict)
    {
        var cfg = new FilterConfig();
        // Each key is read only when it is present with the exact type; for example an "enabled"
        // value stored as the string "true" is skipped, and Enabled stays true.
        if (dict.TryGetValue("id", out var id) && id is string s) cfg.Id = s;
        if (dict.TryGetValue("name", out var name) && name is string n) cfg.Name = n;
        if (dict.TryGetValue("enabled", out var en) && en is bool b) cfg.Enabled = b;
        if (dict.TryGetValue("settings", out var settings) && settings is IDictionary<string, object> dic)
        {
            foreach (var (key, value) in dic)
                cfg.Settings[key] = value;
        }
        return cfg;
    }

    /// <summary>Value equality over every persisted field, comparing setting values structurally.</summary>
    public bool ContentEquals(FilterConfig? other)
    {
        if (other == null) return false;
        if (!string.Equals(Id, other.Id, StringComparison.Ordinal) ||
            !string.Equals(Name, other.Name, StringComparison.Ordinal) ||
            Enabled != other.Enabled)
        {
            return false;
        }
        // Equal counts, plus every left key being found on the right, means both key sets match,
        // so no reverse pass is needed.
        if (Settings.Count != other.Settings.Count) return false;
        foreach (var (key, value) in Settings)
        {
            if (!other.Settings.TryGetValue(key, out var right)) return false;
            // Structural comparison makes arrays, lists and dictionaries equal by their elements
            // rather than by reference.
            if (!Snapshots.ElementSnapshot.ValuesEqual(value, right))
                return false;
        }
        return true;
    }

    /// <summary>Element-wise <see cref="ContentEquals"/>, in order.</summary>
    public static bool SequenceContentEquals(IReadOnlyList<FilterConfig> left, IReadOnlyList<FilterConfig> right)
    {
        if (left.Count != right.Count) return false;
        for (int i = 0; i < left.Count; i++)
        {
            if (!left[i].ContentEquals(right[i])) return false;
        }
        return true;
    }
}
