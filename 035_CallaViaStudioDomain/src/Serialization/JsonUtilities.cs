using System.Text.Json;

namespace CallaVia.Studio.Domain.Serialization;

/// <summary>
/// Utility methods for JSON manipulation and validation.
/// </summary>
public static class JsonUtilities
{
    /// <summary>Validates whether a string is valid JSON.</summary>
    /// <param name="json">The JSON string to validate.</param>
    /// <returns>True if valid JSON, false otherwise.</returns>
    public static bool IsValidJson(string json)
    {
        // Null, empty and whitespace-only strings count as invalid without parsing.
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            // The document is disposed straight away; only whether parsing succeeds matters.
            using var doc = JsonDocument.Parse(json);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
    /// <summary>Parses a JSON string and extracts a specific property value.</summary>
    /// <param name="json">The JSON string.</param>
    /// <param name="propertyName">The property name to extract.</param>
    /// <returns>The property value, or null if not found.</returns>
    public static string? GetPropertyValue(string json, string propertyName)
    {
        // Returns null for bad JSON, a missing property or a JSON null; a root that is not an
        // object, or a non-string value, makes TryGetProperty or GetString throw
        // InvalidOperationException, which is not caught here.
        if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(propertyName))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.TryGetProperty(propertyName, out var property))
            {
                return property.GetString();
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
    /// <summary>Checks whether a JSON string contains all required properties.</summary>
    /// <param name="json">The JSON string to check.</param>
    /// <param name="requiredProperties">Array of required property names.</param>
    /// <returns>True if all properties exist, false otherwise.</returns>
    public static bool HasRequiredProperties(string json, params string[] requiredProperties)
    {
        // An empty list of required names returns false, not true.
        if (string.IsNullOrWhiteSpace(json) || requiredProperties == null || requiredProperties.Length == 0)
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            foreach (var prop in requiredProperties)
            {
                // Only top-level properties are checked, and the match is case-sensitive.
                if (!root.TryGetProperty(prop, out _))
                {
                    return false;
                }
            }

            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
    /// <summary>Formats a JSON string with proper indentation.</summary>
    /// <param name="json">The JSON string to format.</param>
    /// <returns>Formatted JSON string, or original if invalid.</returns>
    public static string FormatJson(string json)
    {
        // Null or blank input is returned as it is, so null stays null.
        if (string.IsNullOrWhiteSpace(json))
        {
            return json;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var options = new JsonSerializerOptions { WriteIndented = true };
            // The JsonDocument is written back out with new indentation; invalid input is returned
            // unchanged.
            return JsonSerializer.Serialize(doc, options);
        }
        catch (JsonException)
        {
            return json;
        }
    }
    /// <summary>Minifies a JSON string by removing whitespace.</summary>
    /// <param name="json">The JSON string to minify.</param>
    /// <returns>Minified JSON string, or original if invalid.</returns>
    public static string MinifyJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return json;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var options = new JsonSerializerOptions { WriteIndented = false };
            return JsonSerializer.Serialize(doc, options);
        }
        catch (JsonException)
        {
            return json;
        }
    }
}
