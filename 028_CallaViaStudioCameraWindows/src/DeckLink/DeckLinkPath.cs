using System.Globalization;

namespace CallaVia.Studio.Camera.Windows.DeckLink;

/// <summary>
/// The <c>decklink://</c> address grammar, pure over strings so it is tested
/// without a board.
/// </summary>
public static class DeckLinkPath
{
    /// <summary>The reserved scheme every minted path starts with.</summary>
    public const string Scheme = "decklink://";

    /// <summary>The address for a device key: <c>decklink://KEY</c>.</summary>
    public static string Format(string key)
    {
        // A blank key would produce the bare scheme, which TryParse rejects, so it is refused at
        // the point of creation.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return Scheme + key;
    }

    /// <summary>True when <paramref name="path"/> is a DeckLink device address.</summary>
    public static bool IsDeckLink(string? path) =>
        path is not null && path.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Extracts the device key from an address. False for any address that is
    /// well-formed but is not a DeckLink one — the caller falls through to the
    /// everything-else branch rather than this throwing over a path it does not
    /// own.
    /// </summary>
    public static bool TryParse(string? path, out string key)
    {
        key = "";
        if (!IsDeckLink(path))
        {
            return false;
        }

        // The scheme is matched case-insensitively, but the key is kept exactly as written.
        key = path![Scheme.Length..];
        return key.Length > 0;
    }

    /// <summary>
    /// The device key: the persistent ID when the device reports one, else the
    /// topological ID, else the enumeration index.
    /// </summary>
    internal static string KeyOf(long? persistentId, long? topologicalId, int index)
    {
        // The prefixes keep the three key sources apart. A topological ID or an index can never
        // parse as a persistent ID key, because those keys have no prefix.
        if (persistentId is { } persistent)
        {
            return persistent.ToString("X8", CultureInfo.InvariantCulture);
        }
        if (topologicalId is { } topological)
        {
            return "topo-" + topological.ToString("X", CultureInfo.InvariantCulture);
        }
        return "index-" + index.ToString(CultureInfo.InvariantCulture);
    }
}
