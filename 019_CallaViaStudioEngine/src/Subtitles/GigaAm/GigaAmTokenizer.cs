using System.Collections.Immutable;
using System.Text;

namespace CallaVia.Studio.Engine.Subtitles.GigaAm;

/// <summary>
/// Turns CTC token ids into text through the SentencePiece vocabulary of config.json: pieces are
/// joined and the word marker U+2581 becomes a space.
/// </summary>
public sealed class GigaAmTokenizer
{
    private const char WordMarker = '\u2581';
    private readonly ImmutableArray<string> _vocab;

    public GigaAmTokenizer(ImmutableArray<string> vocab)
    {
        if (vocab.IsDefaultOrEmpty) throw new ArgumentException("The GigaAM vocabulary is empty.", nameof(vocab));
        _vocab = vocab;
    }

    /// <summary>Ids outside the vocabulary (such as the blank) are skipped.</summary>
    public string Decode(IReadOnlyList<int> ids)
    {
        var text = new StringBuilder();
        foreach (var id in ids)
        {
            if ((uint)id >= (uint)_vocab.Length) continue;
            text.Append(_vocab[id]);
        }
        return text.Replace(WordMarker, ' ').ToString().Trim();
    }
}
