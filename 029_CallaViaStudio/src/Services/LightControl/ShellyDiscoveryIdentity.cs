/*
 * Turns a device's JSON identity reply into a discovery candidate for an IPv4 address. A missing
 * or numeric gen field selects between two shapes. Generation 1 needs type, fw and auth; later
 * generations need id, model, fw_id, ver, app and auth_en. Text and Boolean read the required
 * fields with type and length checks, and any failed check makes TryRead return false with a null
 * candidate.
 */
namespace CallaVia.Studio.Services.LightControl;

using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

/// <summary>Bounded unauthenticated Gen1/Gen2 identity parser.</summary>
internal static class ShellyDiscoveryIdentity
{
    internal static bool TryRead(
        ReadOnlyMemory<byte> json, string address,
        [NotNullWhen(true)] out ShellyDiscoveryCandidate? candidate)
    {
        candidate = null;
        // Two bytes is the smallest JSON object; only IPv4 addresses are accepted.
        if (json.Length is < 2 or > 65536
            || !IPAddress.TryParse(address, out var parsed)
            || parsed.AddressFamily != AddressFamily.InterNetwork) return false;
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
            JsonElement root = document.RootElement;
            // The MAC must be exactly 12 hex digits and is then uppercased, so replies differing
            // only in case yield the same value.
            if (root.ValueKind != JsonValueKind.Object
                || !Text(root, "mac", out string mac)
                || mac.Length != 12 || !mac.All(char.IsAsciiHexDigit))
                return false;
            mac = mac.ToUpperInvariant();
            // A missing gen means generation 1; a present gen must be an integer of at least 1,
            // and any value from 2 up takes the second shape.
            int generation = 1;
            if (root.TryGetProperty("gen", out var gen))
            {
                if (gen.ValueKind != JsonValueKind.Number
                    || !gen.TryGetInt32(out generation)
                    || generation < 1) return false;
            }
            string name;
            bool authentication;
            if (generation == 1)
            {
                if (!Text(root, "type", out string model) || !Text(root, "fw", out _)
                    || !Boolean(root, "auth", out authentication)) return false;
                // For example, type "abc" with MAC "A1B2C3D4E5F6" gives "abc-D4E5F6".
                name = model + "-" + mac[^6..];
            }
            else
            {
                if (!Text(root, "id", out string id)
                    || !Text(root, "model", out _) || !Text(root, "fw_id", out _)
                    || !Text(root, "ver", out _) || !Text(root, "app", out _)
                    || !Boolean(root, "auth_en", out authentication)) return false;
                // Falls back to id when name is missing, empty after trimming, too long or holds
                // control characters.
                if (!Text(root, "name", out string supplied)) supplied = id;
                name = supplied;
        }
        // Cuts the name to 128 UTF-16 units and drops a trailing high surrogate so no half pair is
        // kept.
        if (name.Length > 128)
        {
            name = name[..128];
            if (char.IsHighSurrogate(name[^1])) name = name[..^1];
        }
        // Stores the parsed address's own string form, not the caller's text.
        candidate = new(name, parsed.ToString(), mac, generation, authentication);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            // Treated like malformed JSON, so the caller still gets false instead of an exception.
            return false;
        }
    }

    /// <summary>
    /// Accepts only JSON strings, trimmed, 1 to 256 characters long and free of control characters;
    /// on failure value is "".
    /// </summary>
    private static bool Text(JsonElement root, string property,
        [NotNullWhen(true)] out string value)
    {
        value = "";
        if (!root.TryGetProperty(property, out var element)
            || element.ValueKind != JsonValueKind.String)
            return false;
        string candidate = element.GetString()!.Trim();
        if (candidate.Length is 0 or > 256
            || candidate.Any(char.IsControl))
            return false;
        value = candidate;
        return true;
    }

    /// <summary>
    /// Only JSON true or false counts; strings or numbers such as "true" or 1 return false.
    /// </summary>
    private static bool Boolean(JsonElement root, string property, out bool value)
    {
        value = false;
        if (!root.TryGetProperty(property, out var element)
            || element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return false;
        value = element.GetBoolean();
        return true;
    }
}
