using Microsoft.ML.Tokenizers;

namespace CallaVia.Studio.Engine.Subtitles.Nmt;

/// <summary>
/// Токенайзер Marian-моделей (OPUS-MT): source.spm (SentencePiece) + vocab.json (piece→id),
/// специальные токены из config.json (eos/decoder_start). Вход encoder'а = <c>spm piece-ids + EOS</c>;
/// декодер стартует с <see cref="DecoderStartId"/> и генерит до <see cref="EosId"/>.
/// Неизвестный piece мапится на <see cref="UnkId"/>.
/// </summary>
public sealed class MarianTokenizer : IDisposable
{
    private readonly SentencePieceTokenizer _spm;
    private readonly Stream _spmStream;
    private readonly Dictionary<string, int> _vocab;
    private readonly string[] _inverse;

    public int EosId { get; }
    public int UnkId { get; }
    public int DecoderStartId { get; }
    public int VocabSize => _vocab.Count;

    public MarianTokenizer(string modelDir)
    {
        _vocab = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(
            File.ReadAllText(Path.Combine(modelDir, "vocab.json")))
            ?? throw new InvalidDataException("vocab.json: пустой словарь");
        // The array is sized by the largest id, not by the count, so gaps in the ids leave null
        // slots. Decode skips those. An empty vocab.json makes Max throw here.
        _inverse = new string[_vocab.Values.Max() + 1];
        foreach (var (piece, id) in _vocab)
        {
            _inverse[id] = piece;
        }
        using (var cfg = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(modelDir, "config.json"))))
        {
            EosId = cfg.RootElement.GetProperty("eos_token_id").GetInt32();
            DecoderStartId = cfg.RootElement.GetProperty("decoder_start_token_id").GetInt32();
        }
        // If vocab.json has no "<unk>" entry, id 1 is assumed.
        UnkId = _vocab.TryGetValue("<unk>", out var unk) ? unk : 1;
        // The stream stays open for the tokenizer's lifetime and is closed in Dispose. If Create
        // fails, it is closed right away.
        _spmStream = File.OpenRead(Path.Combine(modelDir, "source.spm"));
        try
        {
            _spm = SentencePieceTokenizer.Create(_spmStream, false, false);
        }
        catch
        {
            _spmStream.Dispose();
            throw;
        }
    }

    /// <summary>source-текст → id-последовательность для encoder (с завершающим EOS).</summary>
    /// <remarks>
    /// Id берутся не из SentencePiece, а по строке piece из vocab.json.
    /// </remarks>
    public int[] Encode(string text)
    {
        // The ids come from vocab.json by piece string, not from SentencePiece ids, because the
        // two numberings may differ. For example, 3 pieces become 4 ids with EOS last.
        var pieces = _spm.EncodeToTokens(text, out _, false, false);
        var ids = new int[pieces.Count + 1];
        for (var i = 0; i < pieces.Count; i++)
        {
            ids[i] = MapPiece(pieces[i].Value);
        }
        ids[^1] = EosId;
        return ids;
    }

    /// <summary>Piece string → id. Неизвестный piece → <see cref="UnkId"/> (vocab <c>"&lt;unk&gt;"</c>, иначе 1).</summary>
    public int MapPiece(string piece) => _vocab.TryGetValue(piece, out var id) ? id : UnkId;

    /// <summary>id-последовательность (без специальных) → target-текст.</summary>
    public string Decode(IReadOnlyList<int> ids)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var id in ids)
        {
            // Special ids and ids outside the array are dropped, so passing a raw generated
            // sequence that starts with DecoderStartId is fine.
            if (id == EosId || id == DecoderStartId || id < 0 || id >= _inverse.Length)
            {
                continue;
            }
            var p = _inverse[id];
            if (p is null)
            {
                continue;  // id вне vocab.json — piece неизвестен, пропускаем
            }
            sb.Append(p.Replace('▁', ' '));  // ▁ = word-boundary маркер SentencePiece
        }
        return sb.ToString().Trim();
    }

    public void Dispose() => _spmStream.Dispose();
}
