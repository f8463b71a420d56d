using System.Text;

namespace CallaVia.Studio.Services.StudyMaterials;

/// <summary>
/// Builds the Markdown transcript material from the raw input: each SubRip cue becomes a
/// paragraph led by its start time, plain text is kept as it stands, trimmed.
/// </summary>
public static class TranscriptFormatter
{
    public static string Format(string rawSrtOrText)
    {
        ArgumentNullException.ThrowIfNull(rawSrtOrText);
        if (!rawSrtOrText.Contains("-->", StringComparison.Ordinal))
            return rawSrtOrText.Trim();
        var markdown = new StringBuilder();
        string? start = null;
        var text = new StringBuilder();
        foreach (var line in rawSrtOrText.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').Append(string.Empty))
        {
            var trimmed = line.Trim();
            var arrow = trimmed.IndexOf("-->", StringComparison.Ordinal);
            if (arrow >= 0)
            {
                Flush();
                // "00:01:02,500" is shown as "00:01:02".
                start = trimmed[..arrow].Trim().Split(',', '.')[0];
            }
            else if (trimmed.Length == 0) Flush();
            else if (start is not null) text.Append(text.Length > 0 ? " " : string.Empty).Append(trimmed);
        }
        return markdown.ToString().Trim();

        void Flush()
        {
            if (start is not null && text.Length > 0)
                markdown.Append("**[").Append(start).Append("]** ").Append(text).Append("\n\n");
            start = null;
            text.Clear();
        }
    }
}
