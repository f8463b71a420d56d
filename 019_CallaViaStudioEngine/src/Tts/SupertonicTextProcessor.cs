using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CallaVia.Studio.Engine.Tts;

/// <summary>
/// Text front end of Supertonic: normalizes the text, wraps it in its language tag and maps each
/// character to a token id through unicode_indexer.json (an array indexed by code point, -1 for
/// characters the model does not know, which are dropped).
/// </summary>
internal sealed class SupertonicTextProcessor
{
    private readonly long[] _indexer;

    private SupertonicTextProcessor(long[] indexer) => _indexer = indexer;

    public static SupertonicTextProcessor FromIndexerFile(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        return new SupertonicTextProcessor(doc.RootElement.EnumerateArray().Select(e => e.GetInt64()).ToArray());
    }

    public long[] Encode(string text, string language)
    {
        var normalized = Normalize(text);
        var tagged = string.IsNullOrEmpty(language) ? normalized : $"<{language}>{normalized}</{language}>";
        var ids = new List<long>(tagged.Length);
        foreach (var rune in tagged.EnumerateRunes())
        {
            var value = rune.Value;
            if (value < _indexer.Length && _indexer[value] >= 0) ids.Add(_indexer[value]);
        }
        if (ids.Count == 0) throw new InvalidOperationException("The text has no characters the voice model knows.");
        return ids.ToArray();
    }

    /// <summary>
    /// Splits text into pieces of at most <paramref name="maxLength"/> characters, at sentence ends
    /// where possible, then at spaces; blank pieces are dropped.
    /// </summary>
    public static List<string> ChunkText(string text, int maxLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxLength);
        var chunks = new List<string>();
        var current = new StringBuilder();
        foreach (var sentence in Regex.Split(text.Trim(), @"(?<=[.!?。！？])\s+"))
        {
            foreach (var word in sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                for (var piece = word; piece.Length > 0;)
                {
                    var take = piece[..Math.Min(piece.Length, maxLength)];
                    piece = piece[take.Length..];
                    if (current.Length > 0 && current.Length + 1 + take.Length > maxLength) Flush();
                    if (current.Length > 0) current.Append(' ');
                    current.Append(take);
                }
            }
            if (current.Length > 0 && current.Length >= maxLength / 2) Flush();
        }
        Flush();
        return chunks;

        void Flush()
        {
            if (current.Length > 0 && !string.IsNullOrWhiteSpace(current.ToString())) chunks.Add(current.ToString().Trim());
            current.Clear();
        }
    }

    private static string Normalize(string text)
    {
        var s = text.Normalize(NormalizationForm.FormKD);
        s = Regex.Replace(s, @"\s+", " ").Trim();
        if (s.Length > 0 && !char.IsPunctuation(s[^1])) s += ".";
        return s;
    }
}
