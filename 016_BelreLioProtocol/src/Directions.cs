using BelreLio.Protocol.Remote;

namespace BelreLio.Protocol;

public static class Directions
{
    /// <summary>Accepts <c>SHORT</c> and <c>KEY_DIR_SHORT</c> spellings alike.</summary>
    public static bool TryParse(string? value, out KeyDirection direction)
    {
        // A missing or blank direction means a short press.
        if (string.IsNullOrWhiteSpace(value))
        {
            direction = KeyDirection.Short;
            return true;
        }

        // Underscores are dropped and case is ignored, so "start_long", "STARTLONG" and
        // "StartLong" all match; KEY_DIR_ prefixed spellings match once the cleaned prefix is dropped.
        var cleaned = value.Replace("_", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        if (cleaned.StartsWith("KEYDIR", StringComparison.Ordinal))
        {
            cleaned = cleaned.Substring("KEYDIR".Length);
        }

        direction = cleaned switch
        {
            "SHORT" => KeyDirection.Short,
            "STARTLONG" => KeyDirection.StartLong,
            "ENDLONG" => KeyDirection.EndLong,
            _ => (KeyDirection)(-1),
        };

        return direction != (KeyDirection)(-1);
    }

    /// <exception cref="ArgumentException">The value is not a known direction.</exception>
    public static KeyDirection Parse(string value)
    {
        if (!TryParse(value, out var direction))
        {
            throw new ArgumentException($"Unknown key direction '{value}'.", nameof(value));
        }

        return direction;
    }
}
