using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// Shared property-bag mapper for DTOs such as <see cref="CameraEffectsDto"/> and
/// <see cref="CameraHardwareDto"/>. Reflects over every [JsonPropertyName]-annotated
/// public instance get+set property, so the JSON name is also the bag key.
/// </summary>
public static class DtoPropertyBag {
    /// <summary>
    /// One cached property list per DTO type; guarded by the lock because reflection results are
    /// filled on first use from any thread.
    /// </summary>
    private static readonly Dictionary<Type, (PropertyInfo Prop, string Key)[]> _cache = [];
    private static readonly Lock _cacheLock = new();

    private static (PropertyInfo Prop, string Key)[] GetSerializableProps(Type type) {
        using Lock.Scope _ = _cacheLock.EnterScope();
        // A cache hit skips reflection; the list is built once and then never changed.
        if (_cache.TryGetValue(type, out (PropertyInfo, string)[]? cached)) {
            return cached;
        }

        List<(PropertyInfo, string)> result = [];
        foreach (PropertyInfo prop in type.GetProperties(
            BindingFlags.Public | BindingFlags.Instance)) {
            // Indexers are skipped because GetValue and SetValue without index arguments would
            // throw on them.
            if (!prop.CanRead || !prop.CanWrite || prop.GetIndexParameters().Length > 0) {
                continue; // setter-only/getter-only DTO props have no bag-mapper role
            }

            JsonPropertyNameAttribute? attr = prop.GetCustomAttribute<JsonPropertyNameAttribute>();
            if (attr is null) {
                continue; // never annotated → never part of the bag keyset either
            }

            result.Add((prop, attr.Name));
        }

        (PropertyInfo, string)[] cacheArray = [.. result];
        _cache[type] = cacheArray;
        return cacheArray;
    }

    /// <summary>Reads every non-null property of <paramref name="dto"/> into a bag.
    /// Bools and strings are kept as they are, longs become a numeric
    /// <see cref="JsonElement"/> so they keep full precision, and every other
    /// value is converted to double.</summary>
    public static Dictionary<string, object> ToDict(object dto) {
        ArgumentNullException.ThrowIfNull(dto);
        Dictionary<string, object> bag = [];
        foreach ((PropertyInfo prop, string key) in GetSerializableProps(dto.GetType())) {
            object? val = prop.GetValue(dto);
            if (val is null) {
                continue;
            }

            bag[key] = val switch {
                bool b => b,
                string s => s,
                long l => JsonSerializer.SerializeToElement(l), // → JsonElement, not double
                _ => Convert.ToDouble(val, System.Globalization.CultureInfo.InvariantCulture),
            };
        }
        return bag;
    }

    /// <summary>Writes every bag key matching <paramref name="dto"/>'s property
    /// set back into it, converted per the property's own (nullable-underlying)
    /// type — keys missing from the bag leave their property untouched.</summary>
    public static void Apply(object dto, IReadOnlyDictionary<string, object> bag) {
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(bag);
        foreach ((PropertyInfo prop, string key) in GetSerializableProps(dto.GetType())) {
            // Missing keys leave the property at its current value, such as a property initializer
            // default.
            if (!bag.TryGetValue(key, out object? value)) {
                continue;
            }

            Type propType = prop.PropertyType;
            Type underlying = Nullable.GetUnderlyingType(propType) ?? propType;

            if (underlying == typeof(string)) {
                if (value is string s) {
                    prop.SetValue(dto, s);
                }
            } else if (underlying == typeof(bool)) {
                if (value is bool b) {
                    prop.SetValue(dto, b);
                }
            } else {
                // A long property may come back as the lossless numeric JsonElement
                // that ToDict writes for longs.
                if (underlying == typeof(long) && value is JsonElement { ValueKind: JsonValueKind.Number } je && je.TryGetInt64(out long le)) {
                    prop.SetValue(dto, le);
                    continue;
                }
                // Numbers must arrive as double, as both ToDict and the JSON converter produce;
                // ints or strings in the bag are skipped silently.
                if (value is not double d) {
                    continue;
                }

                if (underlying == typeof(double)) {
                    prop.SetValue(dto, d);
                } else if (underlying == typeof(int)) {
                    // The cast truncates toward zero, so 2.9 becomes 2.
                    prop.SetValue(dto, (int)d);
                } else if (underlying == typeof(uint) && double.IsFinite(d) && d >= 0 && d <= uint.MaxValue && Math.Truncate(d) == d) {
                    prop.SetValue(dto, (uint)d);
                } else if (underlying == typeof(byte)) {
                    // Clamped so 300 becomes 255 and -5 becomes 0 instead of wrapping.
                    prop.SetValue(dto, (byte)Math.Clamp(d, 0, 255));
                } else if (underlying == typeof(float)) {
                    prop.SetValue(dto, (float)d);
                } else if (underlying == typeof(long) && double.IsFinite(d) && Math.Abs(d) <= 9007199254740991.0 && Math.Truncate(d) == d) {
                    prop.SetValue(dto, (long)d);
                } else if (underlying.IsEnum && Enum.IsDefined(underlying, (int)d)) {
                    prop.SetValue(dto, Enum.ToObject(underlying, (int)d));
                }
            }
        }
    }
}
