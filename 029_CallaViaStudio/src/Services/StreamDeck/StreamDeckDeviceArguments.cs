/*
 * Formats and parses Stream Deck key arguments that join a "device:" or "group:" prefix to a GUID
 * in hyphenated "D" form.
 */
namespace CallaVia.Studio.Services.StreamDeck;

internal static class StreamDeckDeviceArguments
{
    internal static string Device(Guid id) => "device:" + id.ToString("D");
    internal static string Group(Guid id) => "group:" + id.ToString("D");

    internal static bool TryParse(string? argument, out Guid id, out bool isGroup)
    {
        id = Guid.Empty;
        isGroup = argument?.StartsWith("group:", StringComparison.Ordinal) == true;
        var index = isGroup ? "group:".Length : "device:".Length;
        if (!isGroup && argument?.StartsWith("device:", StringComparison.Ordinal) != true) return false;
        // Exactly 36 characters must follow the prefix, so braces or trailing text fail, and
        // Guid.Empty is rejected even when well formed.
        return argument!.Length == index + Guid.Empty.ToString("D").Length &&
               Guid.TryParseExact(argument.AsSpan(index), "D", out id) && id != Guid.Empty;
    }
}
