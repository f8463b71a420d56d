/*
 * Reads and replaces string values addressed by dot-separated paths such as "style.font.family" in
 * nested property dictionaries whose values may be plain dictionaries or System.Text.Json
 * elements. Both public methods split the path with Parse. Reading walks the tree without changing
 * anything. Rewriting recurses through TryRewriteNode and TryRewriteDictionary, turning JSON
 * elements on the path into mutable Dictionary and List copies and cloning read-only dictionaries.
 * Each level is written only after the deeper step succeeds, so a failed rewrite writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace CallaVia.Studio.Domain.Serialization;

public static class ResourcePropertyPath
{
    public static bool TryReadString(
        IReadOnlyDictionary<string, object> properties,
        string propertyPath,
        out string? value)
    {
        ArgumentNullException.ThrowIfNull(properties);

        var segments = Parse(propertyPath);
        object current = properties;
        // Each segment must name a key of a dictionary or a member of a JSON object; a missing
        // key, or a step onto an array, number or string, returns false with a null value.
        foreach (var segment in segments)
        {
            if (!TryGetChild(current, segment, out current!))
            {
                value = null;
                return false;
            }
        }

        // The final node counts only if it is a .NET string or a JSON string; numbers, booleans
        // and JSON null give false.
        return TryExtractString(current, out value);
    }

    public static bool TryRewriteString(Dictionary<string, object> properties, string propertyPath, string value)
    {
        ArgumentNullException.ThrowIfNull(properties);
        ArgumentNullException.ThrowIfNull(value);

        var segments = Parse(propertyPath);
        // The top-level dictionary is edited in place. The leaf must already exist and hold a
        // string, so the method never creates keys or converts other types.
        return TryRewriteNode(properties, segments, 0, value, out _);
    }

    private static string[] Parse(string propertyPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(propertyPath);
        // Segments are trimmed, so " a . b " yields ["a","b"]. A path such as "a..b" or ".a" has
        // an empty segment and throws rather than returning false.
        var segments = propertyPath.Split('.', StringSplitOptions.TrimEntries);
        if (segments.Length == 0 || segments.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException("Resource property path must contain non-empty segments.", nameof(propertyPath));
        }

        return segments;
    }

    /// <summary>
    /// Arrays and non-object JSON values have no children here, so a path cannot index into a list.
    /// </summary>
    private static bool TryGetChild(object current, string segment, out object child)
    {
        if (current is IReadOnlyDictionary<string, object> dictionary)
        {
            return dictionary.TryGetValue(segment, out child!);
        }

        if (current is JsonElement element && element.ValueKind == JsonValueKind.Object && element.TryGetProperty(segment, out var jsonChild))
        {
            child = jsonChild;
            return true;
        }

        child = null!;
        return false;
    }

    private static bool TryExtractString(object value, out string? result)
    {
        if (value is string stringValue)
        {
            result = stringValue;
            return true;
        }

        if (value is JsonElement element && element.ValueKind == JsonValueKind.String)
        {
            result = element.GetString();
            return result is not null;
        }

        result = null;
        return false;
    }

    /// <summary>
    /// Dispatches on the container kind. A JSON element is materialized and retried, a mutable
    /// dictionary is edited directly, and a read-only dictionary is copied with ordinal keys first.
    /// Anything else, including the List built from a JSON array, ends the rewrite with false.
    /// </summary>
    private static bool TryRewriteNode(
        object current,
        IReadOnlyList<string> segments,
        int segmentIndex,
        string value,
        out object rewritten)
    {
        if (current is JsonElement jsonCurrent)
        {
            var materialized = MaterializeJsonElement(jsonCurrent);
            // A JSON null or undefined value materializes to null and cannot hold the rest of the
            // path.
            if (materialized is null)
            {
                rewritten = current;
                return false;
            }

            return TryRewriteNode(materialized, segments, segmentIndex, value, out rewritten);
        }

        if (current is IDictionary<string, object> dictionary)
        {
            return TryRewriteDictionary(dictionary, segments, segmentIndex, value, out rewritten);
        }

        if (current is IReadOnlyDictionary<string, object> readonlyDictionary)
        {
            var clone = new Dictionary<string, object>(readonlyDictionary, StringComparer.Ordinal);
            return TryRewriteDictionary(clone, segments, segmentIndex, value, out rewritten);
        }

        rewritten = current;
        return false;
    }

    private static bool TryRewriteDictionary(
        IDictionary<string, object> dictionary,
        IReadOnlyList<string> segments,
        int segmentIndex,
        string value,
        out object rewritten)
    {
        // segmentIndex picks this level's key. For "a.b", the call at index 0 descends into "a",
        // and the call at index 1 is the leaf.
        var segment = segments[segmentIndex];
        if (!dictionary.TryGetValue(segment, out var child))
        {
            rewritten = dictionary;
            return false;
        }

        if (segmentIndex == segments.Count - 1)
        {
            // A JSON string leaf is accepted and replaced by a plain .NET string.
            if (!TryExtractString(child, out _))
            {
                rewritten = dictionary;
                return false;
            }

            dictionary[segment] = value;
            rewritten = dictionary;
            return true;
        }

        // The child is copied before descending. It is stored back only when the deeper rewrite
        // succeeds, so a failure leaves this level untouched.
        if (!TryRewriteNode(CloneContainerForRewrite(child), segments, segmentIndex + 1, value, out var rewrittenChild))
        {
            rewritten = dictionary;
            return false;
        }

        dictionary[segment] = rewrittenChild;
        rewritten = dictionary;
        return true;
    }

    /// <summary>
    /// Numbers become double, so an integer 3 comes back as 3.0 inside any rewritten container.
    /// Kinds outside this switch throw.
    /// </summary>
    private static object? MaterializeJsonElement(JsonElement element) =>
        element.ValueKind switch
        {
            JsonValueKind.Object => MaterializeJsonObject(element),
            JsonValueKind.Array => MaterializeJsonArray(element),
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => throw new InvalidOperationException($"Unsupported JSON value kind: {element.ValueKind}."),
        };

    /// <summary>
    /// Materializes JSON objects recursively, dropping <c>null</c> members to match
    /// the format document's nullable-value semantics.
    /// </summary>
    private static Dictionary<string, object> MaterializeJsonObject(JsonElement element)
    {
        // Keep the same ordinal member semantics as SceneElementDto/SceneDto
        // dictionary projections so resource path rewrites treat casing as meaningful.
        var result = new Dictionary<string, object>(StringComparer.Ordinal);
        // With duplicate member names the last value wins, because assignment overwrites.
        foreach (var property in element.EnumerateObject())
        {
            var materialized = MaterializeJsonElement(property.Value);
            if (materialized is not null)
            {
                result[property.Name] = materialized;
            }
        }

        return result;
    }

    /// <summary>
    /// A Dictionary&lt;string, object&gt; also matches the read-only arm and is copied. A JSON null
    /// child reaches the last arm unchanged, and TryRewriteNode then rejects it.
    /// </summary>
    private static object? CloneContainerForRewrite(object value) =>
        value switch
        {
            JsonElement element when MaterializeJsonElement(element) is { } materialized => materialized,
            IReadOnlyDictionary<string, object> readonlyDictionary => new Dictionary<string, object>(readonlyDictionary, StringComparer.Ordinal),
            _ => value,
        };

    /// <summary>
    /// JSON null items are dropped, so positions can shift: [1,null,2] becomes a two-item list of
    /// 1.0 and 2.0.
    /// </summary>
    private static List<object> MaterializeJsonArray(JsonElement element)
    {
        var items = new List<object>();
        foreach (var item in element.EnumerateArray())
        {
            var materialized = MaterializeJsonElement(item);
            if (materialized is not null)
            {
                items.Add(materialized);
            }
        }

        return items;
    }
}
