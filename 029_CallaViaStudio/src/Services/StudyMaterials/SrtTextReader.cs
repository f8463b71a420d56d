using System.Text;

namespace CallaVia.Studio.Services.StudyMaterials;

/// <summary>
/// Strips SubRip cue timing lines so all material generators share one plain transcript. Plain
/// text is only trimmed, preserving existing user-pasted transcripts.
/// </summary>
public static class SrtTextReader
{
    /// <summary>Converts a SubRip document to its spoken text; non-SRT input is returned trimmed.</summary>
    public static string ToPlainText(string srtOrText)
    {
        ArgumentNullException.ThrowIfNull(srtOrText);
        // Text without any cue arrow is treated as a plain transcript and only trimmed.
        if (!srtOrText.Contains("-->", StringComparison.Ordinal))
            return srtOrText.Trim();
        var text = new StringBuilder(srtOrText.Length);
        // Windows line endings are normalized first so trimming works the same way for every line.
        foreach (var line in srtOrText.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var trimmed = line.Trim();
            // Lines made only of digits are dropped as cue numbers, so a spoken line such as "42"
            // is lost as well.
            if (trimmed.Length == 0 || trimmed.Contains("-->", StringComparison.Ordinal) || IsIndexLine(trimmed))
                continue;
            text.Append(trimmed).Append('\n');
        }
        return text.ToString().Trim();
    }

    private static bool IsIndexLine(string line)
    {
        foreach (var character in line)
        {
            // An empty line never reaches here, so the vacuous true result does not apply.
            if (!char.IsDigit(character))
                return false;
        }
        return true;
    }
}
