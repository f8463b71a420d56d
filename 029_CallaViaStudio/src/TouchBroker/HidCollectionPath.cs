using System;
using System.Diagnostics;

namespace CallaVia.Studio.TouchBroker;

/// <summary>
/// Pure identity and arithmetic helpers for the per-user HID broker. The browser names one
/// enumerated collection path; the broker opens only that exact identity and clamps readings
/// to its enumerated logical range.
/// </summary>
internal static class HidCollectionPath
{
    /// <summary>
    /// HID identity and arithmetic helpers. Identity comparisons ignore case.
    /// </summary>
    internal const byte NormalizedFlag = 4;
    internal const int NormalizedMax = 1_048_576;

    internal static bool IsSameCollection(string selected, string candidate)
    {
        static string NormalizeIdentity(string value)
        {
            // Trimming, stripping the "winpointer:" prefix and turning '#' into '\' make the
            // pointer and device-path spellings of one collection compare equal.
            var text = value.Trim();
            if (text.StartsWith("winpointer:", StringComparison.OrdinalIgnoreCase))
            {
                text = text["winpointer:".Length..];
            }

            return text.Replace('#', '\\');
        }

        return string.Equals(
            NormalizeIdentity(selected),
            NormalizeIdentity(candidate),
            StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsSibling(string touchCollectionPath, string candidatePath)
    {
        // A path takes part only if it splits into exactly four '#' segments. Any other shape is
        // never a sibling.
        var primary = touchCollectionPath.Split('#');
        var candidate = candidatePath.Split('#');
        if (primary.Length != 4 || candidate.Length != 4)
        {
            return false;
        }

        // The collection suffix starting at the last "&Col" is dropped before comparing. It must
        // start after index 0, so a segment that is only a suffix does not match.
        var primaryCollection = primary[1].LastIndexOf("&Col", StringComparison.OrdinalIgnoreCase);
        var candidateCollection = candidate[1].LastIndexOf("&Col", StringComparison.OrdinalIgnoreCase);
        // The second segment is compared without its final '&' part, so collections of the same
        // device instance match.
        var primaryInstance = primary[2].LastIndexOf('&');
        var candidateInstance = candidate[2].LastIndexOf('&');
        return primaryCollection > 0 &&
            candidateCollection > 0 &&
            primaryInstance > 0 &&
            candidateInstance > 0 &&
            string.Equals(primary[0], candidate[0], StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                primary[1][..primaryCollection],
                candidate[1][..candidateCollection],
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                primary[2][..primaryInstance],
                candidate[2][..candidateInstance],
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(primary[3], candidate[3], StringComparison.OrdinalIgnoreCase) &&
            // The selected collection itself is not its own sibling.
            !string.Equals(touchCollectionPath, candidatePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Converts a logical coordinate to the browser's fixed-domain normalized reading, clamping it
    /// to the logical range first. The result stays in [0, NormalizedMax].
    /// </summary>
    internal static int Normalize(int value, int minimum, int maximum)
    {
        if (maximum <= minimum)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximum),
                "Logical range must be non-empty.");
        }

        var clamped = Math.Clamp(value, minimum, maximum);
        // The long arithmetic keeps the scaled product from overflowing int. For example, value
        // 150 in range 100..300 gives 50 * 1048576 / 200 = 262144.
        return (int)(((long)clamped - minimum) * NormalizedMax / (maximum - minimum));
    }

    /// <summary>
    /// Calls to this method are compiled away unless DEBUG_VERBOSE is defined.
    /// </summary>
    [Conditional("DEBUG_VERBOSE")]
    private static void Log(string message)
    {
        global::System.Diagnostics.Debug.WriteLine(message);
    }
}
