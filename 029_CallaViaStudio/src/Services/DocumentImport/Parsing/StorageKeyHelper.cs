using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Helpers for extracting storageKey identifiers from element properties
/// and resolving them into presigned URLs.
/// </summary>
public static class StorageKeyHelper
{
    /// <summary>
    /// Determines whether a value looks like a storageKey (not a real URL).
    /// Returns true for asset-xxx format, false for http/https/data URIs.
    /// </summary>
    public static bool IsStorageKey(string url)
    {
        // Null and empty are never keys, so callers can pass unchecked values.
        if (string.IsNullOrEmpty(url))
            return false;

        // Real URLs start with http:// or https://
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return false;

        // Everything else is treated as a storageKey (e.g. asset-abc123)
        return true;
    }

    /// <summary>
    /// Extracts a storageKey from properties JSON string.
    /// Reads the explicit "storageKey" field.
    /// Returns null if no storageKey can be determined.
    /// </summary>
    public static string? ExtractStorageKey(string propsJson)
    {
        try
        {
            // Parse throws JsonException on malformed input, which the catch below turns into
            // null.
            using var doc = JsonDocument.Parse(propsJson);
            var root = doc.RootElement;

            // Prefer explicit storageKey
            if (root.TryGetProperty("storageKey", out var storageKeyProp))
            {
                // GetString throws InvalidOperationException when storageKey is a number, object
                // or other non-string non-null value, and that exception is not caught here. A
                // JSON null gives null and falls through to return null.
                var val = storageKeyProp.GetString();
                if (!string.IsNullOrEmpty(val))
                    return val;
            }

            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Extracts a storageKey from a serialized-properties dictionary.
    /// </summary>
    public static string? ExtractStorageKey(Dictionary<string, object> properties)
    {
        // An explicit non-empty storageKey wins over a key-like "url".
        if (properties.TryGetValue("storageKey", out var sk) && sk is string skStr && !string.IsNullOrEmpty(skStr))
            return skStr;

        // A "url" counts only when it is not http, https or data, so a stored key in "url" is
        // still found.
        if (properties.TryGetValue("url", out var url) && url is string urlStr && IsStorageKey(urlStr))
            return urlStr;

        return null;
    }

    /// <summary>
    /// Extracts all storageKeys from a properties JSON string, including originalGifKey.
    /// Returns an empty list if no storageKeys can be found.
    /// </summary>
    public static List<string> ExtractStorageKeys(string propsJson)
    {
        var keys = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(propsJson);
            var root = doc.RootElement;

            // storageKey is added whenever it is non-empty, while originalGifKey must also pass
            // IsStorageKey, because an already-resolved GIF link should not be treated as a key.
            if (root.TryGetProperty("storageKey", out var sk) && sk.ValueKind == JsonValueKind.String)
            {
                var val = sk.GetString();
                if (!string.IsNullOrEmpty(val))
                    keys.Add(val);
            }

            if (root.TryGetProperty("originalGifKey", out var ok) && ok.ValueKind == JsonValueKind.String)
            {
                var val = ok.GetString();
                if (IsStorageKey(val))
                    keys.Add(val!);
            }
        }
        catch (JsonException)
        {
            // ignore
        }
        // On malformed JSON the keys gathered before the error are returned, which may be none.
        return keys;
    }

    /// <summary>
    /// Resolves storageKeys in propsJson back into presigned URLs.
    /// Looks up storageKey and originalGifKey in the presignedUrls dictionary.
    /// The "url" property is also updated when storageKey resolves successfully.
    /// Other fields remain unchanged.
    /// </summary>
    public static string ResolveStorageUrls(
        string propsJson,
        IReadOnlyDictionary<string, string> presignedUrls)
    {
        try
        {
            // Use dictionary round-trip to preserve all original fields
            var props = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(propsJson);
            var changed = false;
            var resolved = new Dictionary<string, object>(props.Count);

            foreach (var kv in props)
            {
                if (kv.Key == "originalGifKey")
                {
                    if (kv.Value.ValueKind == JsonValueKind.String)
                    {
                        var sk = kv.Value.GetString();
                        if (IsStorageKey(sk) && presignedUrls.TryGetValue(sk!, out var presigned))
                        {
                            resolved[kv.Key] = presigned;
                            changed = true;
                            continue;
                        }
                    }
                }

                resolved[kv.Key] = kv.Value;
            }

            // Update "url" when a storageKey exists and maps to a presigned URL
            if (props.TryGetValue("storageKey", out var skElem) && skElem.ValueKind == JsonValueKind.String)
            {
                var key = skElem.GetString();
                if (!string.IsNullOrEmpty(key) && presignedUrls.TryGetValue(key!, out var presignedUrl))
                {
                    // "url" is overwritten or added, while "storageKey" stays as it was. Example:
                    // {"storageKey":"asset-1","url":"x"} with asset-1 mapped becomes
                    // {"storageKey":"asset-1","url":"<presigned>"}.
                    resolved["url"] = presignedUrl;
                    changed = true;
                }
            }

            // Unchanged input is returned as the same string, so callers keep its exact formatting
            // when nothing resolved.
            return changed
                ? JsonSerializer.Serialize(resolved)
                : propsJson;
        }
        catch (JsonException)
        {
            return propsJson;
        }
    }

    /// <summary>
    /// Extracts all image storageKeys from detached elements JSON.
    /// </summary>
    public static List<string> ExtractDetachedStorageKeys(string detachedJson)
    {
        var keys = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(detachedJson);
            var root = doc.RootElement;

            // A non-array root yields an empty list rather than an error.
            if (root.ValueKind != JsonValueKind.Array)
                return keys;

            foreach (var elem in root.EnumerateArray())
            {
                // Only elements whose "type" is the string "image" are considered; the storageKey
                // sits under "content", not at the element's top level.
                if (elem.ValueKind != JsonValueKind.Object ||
                    !elem.TryGetProperty("type", out var typeProp) ||
                    typeProp.ValueKind != JsonValueKind.String ||
                    typeProp.GetString() != "image")
                    continue;

                if (!elem.TryGetProperty("content", out var content) ||
                    content.ValueKind != JsonValueKind.Object ||
                    !content.TryGetProperty("storageKey", out var sk) ||
                    sk.ValueKind != JsonValueKind.String)
                    continue;

                var key = sk.GetString();
                if (!string.IsNullOrEmpty(key))
                    keys.Add(key!);
            }
        }
        catch (JsonException)
        {
            // ignore
        }
        return keys;
    }

    /// <summary>
    /// Resolves storageKeys in detached elements JSON into presigned URLs.
    /// Only updates "url" inside content for image elements; other elements unchanged.
    /// </summary>
    public static string ResolveDetachedStorageUrls(
        string detachedJson,
        IReadOnlyDictionary<string, string> presignedUrls)
    {
        try
        {
            // JsonNode allows in-place edits so every other field and element is kept; a non-array
            // root such as an object or a literal is returned unchanged.
            var arr = JsonNode.Parse(detachedJson) as JsonArray;
            if (arr == null)
                return detachedJson;

            var changed = false;
            foreach (var node in arr)
            {
                if (node is not JsonObject obj)
                    continue;

                // TryGetValue<string> fails for numbers and booleans, so those elements are
                // skipped and do not throw.
                if (obj["type"] is not JsonValue typeVal ||
                    !typeVal.TryGetValue<string>(out var type) ||
                    type != "image")
                    continue;

                if (obj["content"] is not JsonObject content)
                    continue;

                if (content["storageKey"] is not JsonValue keyVal ||
                    !keyVal.TryGetValue<string>(out var key) ||
                    string.IsNullOrEmpty(key))
                    continue;

                // Keys missing from the dictionary leave "url" untouched, so partial maps resolve
                // what they can.
                if (presignedUrls.TryGetValue(key!, out var presignedUrl))
                {
                    content["url"] = presignedUrl;
                    changed = true;
                }
            }

            // Returning the original string when nothing changed avoids reformatting it.
            return changed ? arr.ToJsonString() : detachedJson;
        }
        catch (JsonException)
        {
            return detachedJson;
        }
    }
}
