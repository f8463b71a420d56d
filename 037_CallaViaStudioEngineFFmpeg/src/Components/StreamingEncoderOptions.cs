/*
 * Shared rules for streaming encoder customization. ValidateUncustomized rejects any setting
 * beyond the defaults for encoders that cannot honor it. Parse turns the free-form custom
 * parameter text into a key/value map, which platform code then checks against its own allow-list.
 */
namespace CallaVia.Studio.Engine.FFmpeg.Components;

/// <summary>
/// Platform-neutral, native-side contract for streaming encoder tuning. A selected
/// FFmpeg encoder must either implement a value exactly or reject customization.
/// </summary>
internal static class StreamingEncoderOptions
{
    internal static void ValidateUncustomized(StreamingSettings settings)
    {
        // && binds tighter than ||, so a profile fails only when it is nonblank and not "high",
        // which is accepted as the default.
        if (settings.MaxBFrames != 0 ||
            !string.IsNullOrWhiteSpace(settings.StreamingPreset) ||
            !string.IsNullOrWhiteSpace(settings.CustomEncoderParams) ||
            !string.IsNullOrWhiteSpace(settings.EncoderProfile) &&
            settings.EncoderProfile != "high")
        {
            throw new NotSupportedException(
                "The selected encoder cannot preserve customized preset, profile, B-frame or encoder options.");
        }
    }

    internal static Dictionary<string, string> Parse(string? parameters)
    {
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        // Null or blank text yields an empty map.
        if (string.IsNullOrWhiteSpace(parameters)) return result;

        // Text over 4096 characters or containing a NUL character is refused before splitting.
        if (parameters.Length > 4096 || parameters.Contains('\0'))
            throw new ArgumentException("Custom encoder parameters exceed the supported text format.");
        // Spaces, colons, tabs and newlines all separate entries, so "qp=23:spatial-aq=1
        // nonref_p=1" yields three entries.
        foreach (var item in parameters.Split(
                     [' ', ':', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var assignment = item.IndexOf('=');
            // Exactly one '=' that is neither first nor last, so "=1", "qp=" and "a=b=c" are all
            // rejected.
            if (assignment <= 0 || assignment == item.Length - 1 || item.IndexOf('=', assignment + 1) >= 0)
                throw new ArgumentException(
                    "Custom encoder parameters require unquoted key=value entries separated by spaces or colons.");

            var key = item[..assignment];
            // Only the key is restricted. A value can contain any character except the separators.
            if (!key.All(character => char.IsAsciiLetterOrDigit(character) ||
                                      character is '-' or '_'))
                throw new ArgumentException(
                    "Custom encoder option names must contain only ASCII letters, digits, hyphens or underscores.");
            // Keys are compared ordinally, so "QP" and "qp" are distinct entries, while a repeated
            // "qp" throws.
            if (!result.TryAdd(key, item[(assignment + 1)..]))
                throw new ArgumentException($"Custom encoder option '{key}' is specified more than once.");
        }
        return result;
    }
}
