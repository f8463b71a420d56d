/*
 * Maps user-typed key names onto RemoteKeyCode values through an index built once by reflection
 * over the enum's public fields. Each value is stored under its protobuf wire name and under that
 * name without the KEYCODE_ prefix. Both keys are normalised by removing underscores and spaces
 * and upper-casing. Lookups normalise the input in the same way, so "enter", "Enter" and
 * "KEYCODE_ENTER" all meet the same entry.
 */
using System.Reflection;
using Google.Protobuf.Reflection;
using BelreLio.Protocol.Remote;

namespace BelreLio.Protocol;

/// <summary>
/// Resolves key codes by the names the boxes themselves use, so every accepted value
/// provably exists in <see cref="RemoteKeyCode"/>.
/// </summary>
public static class KeyCodes
{
    /// <summary>
    /// This must stay above Names, because static initialisers run in textual order and Names reads
    /// Index.
    /// </summary>
    private static readonly Dictionary<string, RemoteKeyCode> Index = BuildIndex();

    public static IReadOnlyList<string> Names { get; } =
    [
        .. Index.Values
            .Distinct()
            .Select(NameOf)
            .Order(StringComparer.Ordinal)
    ];

    public static bool TryResolve(string name, out RemoteKeyCode keyCode)
    {
        keyCode = RemoteKeyCode.KeycodeUnknown;
        // Null or blank input returns false without touching the index.
        return !string.IsNullOrWhiteSpace(name) && Index.TryGetValue(Normalise(name), out keyCode);
    }

    /// <exception cref="ArgumentException">The name is not a known key code.</exception>
    public static RemoteKeyCode Resolve(string name)
    {
        if (!TryResolve(name, out var keyCode))
        {
            throw new ArgumentException($"Unknown key '{name}'.", nameof(name));
        }

        return keyCode;
    }

    /// <summary>The wire name for a value, e.g. KEYCODE_ENTER.</summary>
    public static string NameOf(RemoteKeyCode keyCode)
    {
        var field = typeof(RemoteKeyCode).GetField(keyCode.ToString());
        // An undefined value or a field without OriginalNameAttribute falls back to the enum's own
        // ToString text.
        return field?.GetCustomAttribute<OriginalNameAttribute>()?.Name ?? keyCode.ToString();
    }

    private static Dictionary<string, RemoteKeyCode> BuildIndex()
    {
        var index = new Dictionary<string, RemoteKeyCode>(StringComparer.Ordinal);

        foreach (var field in typeof(RemoteKeyCode).GetFields(BindingFlags.Static | BindingFlags.Public))
        {
            if (field.FieldType != typeof(RemoteKeyCode))
            {
                continue;
            }

            var value = (RemoteKeyCode)field.GetValue(null)!;
            var wireName = field.GetCustomAttribute<OriginalNameAttribute>()?.Name ?? field.Name;
            var shortName = wireName.StartsWith("KEYCODE_", StringComparison.Ordinal)
                ? wireName["KEYCODE_".Length..]
                : wireName;

            // If two fields normalise to the same key, the later field overwrites the earlier one.
            index[Normalise(wireName)] = value;
            index[Normalise(shortName)] = value;
        }

        return index;
    }

    private static string Normalise(string name)
        => name.Replace("_", string.Empty, StringComparison.Ordinal)
               .Replace(" ", string.Empty, StringComparison.Ordinal)
               .ToUpperInvariant();
}
