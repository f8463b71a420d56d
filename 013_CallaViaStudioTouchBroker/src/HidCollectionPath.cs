/*
 * Compares HID device interface paths and scales HID logical coordinates. IsSameCollection matches
 * one collection written in either path form. IsSibling finds the other collections of the same
 * device instance. Normalize maps a raw axis value onto a shared 0 to 1,048,576 scale.
 */
using System.Diagnostics;

namespace CallaVia.Studio.TouchBroker;

internal static class HidCollectionPath
{
    internal const byte NormalizedFlag = 4;
    internal const int NormalizedMax = 1_048_576;

    internal static bool IsSameCollection(string selected, string candidate) =>
        string.Equals(NormalizeIdentity(selected), NormalizeIdentity(candidate), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims the value, drops a leading winpointer: prefix in any case and turns every # into a
    /// backslash. With the caller's case-insensitive test, winpointer:HID#A and hid\a therefore
    /// compare equal.
    /// </summary>
    private static string NormalizeIdentity(string value)
    {
        var identity = value.Trim();
        if (identity.StartsWith("winpointer:", StringComparison.OrdinalIgnoreCase))
            identity = identity["winpointer:".Length..];
        return identity.Replace('#', '\\');
    }

    /// <summary>
    /// Splits both paths on # and requires exactly four parts. Siblings share part 0 and part 3,
    /// part 1 up to its last &amp;Col, and part 2 up to its last &amp;, yet differ as whole paths.
    /// For example, p#dev&amp;Col01#in&amp;0000#g and p#dev&amp;Col02#in&amp;0001#g match on dev
    /// and in. A missing marker, or one at index 0, rejects the pair, and a path is never its own
    /// sibling.
    /// </summary>
    internal static bool IsSibling(string touchCollectionPath, string candidatePath)
    {
        var selected = touchCollectionPath.Split('#');
        var candidate = candidatePath.Split('#');
        if (selected.Length != 4 || candidate.Length != 4) return false;
        var selectedCollection = selected[1].LastIndexOf("&Col", StringComparison.OrdinalIgnoreCase);
        var candidateCollection = candidate[1].LastIndexOf("&Col", StringComparison.OrdinalIgnoreCase);
        var selectedInstance = selected[2].LastIndexOf('&');
        var candidateInstance = candidate[2].LastIndexOf('&');
        return selectedCollection > 0 && candidateCollection > 0 && selectedInstance > 0 && candidateInstance > 0 &&
               string.Equals(selected[0], candidate[0], StringComparison.OrdinalIgnoreCase) &&
               string.Equals(selected[1][..selectedCollection], candidate[1][..candidateCollection], StringComparison.OrdinalIgnoreCase) &&
               string.Equals(selected[2][..selectedInstance], candidate[2][..candidateInstance], StringComparison.OrdinalIgnoreCase) &&
               string.Equals(selected[3], candidate[3], StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(touchCollectionPath, candidatePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Converts HID logical coordinates to the normalized unsigned range,
    /// accepting non-zero minimums and asymmetric logical ranges.
    /// </summary>
    internal static int Normalize(int value, int minimum, int maximum)
    {
        if (maximum <= minimum) throw new ArgumentOutOfRangeException(nameof(maximum), "Logical range must be non-empty.");
        var clamped = Math.Clamp(value, minimum, maximum);
        // The long arithmetic keeps the product from overflowing int. Value 50 in 0..100 gives 50
        // * 1,048,576 / 100 = 524,288, and the maximum maps to exactly 1,048,576.
        return (int)(((long)clamped - minimum) * NormalizedMax / (maximum - minimum));
    }

    [Conditional("DEBUG_VERBOSE")]
    private static void Log(string message)
    {
    }
}
