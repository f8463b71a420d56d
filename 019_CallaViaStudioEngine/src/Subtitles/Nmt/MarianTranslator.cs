/*
 * Translates text with a Marian encoder–decoder pair in ONNX form by greedy decoding. The
 * tokenizer turns text into source ids, the encoder runs once to produce hidden states, and the
 * decoder then runs repeatedly on the growing output prefix, taking the highest-scoring next token
 * each time until EOS or the token limit. The tokenizer and both sessions are created together in
 * the constructor and released together in Dispose.
 */
using System.Numerics.Tensors;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace CallaVia.Studio.Engine.Subtitles.Nmt;

/// <summary>
/// Marian NMT (OPUS-MT, quantized ONNX): encoder_model_quantized.onnx + decoder_model_quantized.onnx.
/// Массивы и тензоры per-Translate локальные.
/// </summary>
public sealed class MarianTranslator : ITranslator
{
    private const int MaxSourceTokens = 512;
    private const int MaxNewTokens = 256;
    private readonly MarianTokenizer _tokenizer;
    private readonly InferenceSession _encoder;
    private readonly InferenceSession _decoder;
    private volatile bool _disposed;

    public MarianTranslator(string modelDir)
    {
        _tokenizer = new MarianTokenizer(modelDir);
        try
        {
            _encoder = new InferenceSession(Path.Combine(modelDir, "encoder_model_quantized.onnx"));
            _decoder = new InferenceSession(Path.Combine(modelDir, "decoder_model_quantized.onnx"));
        }
        catch
        {
            // If the decoder session fails, the already-created encoder is released. If the
            // encoder itself failed, _encoder is still null and only the tokenizer is disposed.
            _encoder?.Dispose();
            _tokenizer.Dispose();
            throw;
        }
    }

    /// <summary>greedy-декодирование: encoder один раз, decoder step-by-step до EOS / лимита токенов.</summary>
    public string Translate(string text)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var srcIds = _tokenizer.Encode(text);
        // Longer sources are cut to their first 512 ids. The mask is all ones because a single
        // sequence with no padding is fed.
        var n = Math.Min(srcIds.Length, MaxSourceTokens);
        var inputIds = new DenseTensor<long>(new[] { 1, n });
        var attention = new DenseTensor<long>(new[] { 1, n });
        for (var i = 0; i < n; i++)
        {
            inputIds[0, i] = srcIds[i];
            attention[0, i] = 1;
        }

        using var encOut = _encoder.Run(new[]
        {
            NamedOnnxValue.CreateFromTensor("input_ids", inputIds),
            NamedOnnxValue.CreateFromTensor("attention_mask", attention),
        });
        var hidden = encOut.First(v => v.Name == "last_hidden_state").AsTensor<float>().ToDenseTensor();

        var generated = new List<int>(64) { _tokenizer.DecoderStartId };
        // generated starts with the one start id, so the loop runs while the count is 1 through
        // 256 and adds at most 256 new tokens, stopping once the count reaches 257.
        while (generated.Count <= MaxNewTokens)
        {
            // The whole prefix is fed on every step, so the decoder reprocesses all earlier tokens
            // each time.
            var dec = new DenseTensor<long>(new[] { 1, generated.Count });
            for (var i = 0; i < generated.Count; i++)
            {
                dec[0, i] = generated[i];
            }
            using var decOut = _decoder.Run(new[]
            {
                NamedOnnxValue.CreateFromTensor("input_ids", dec),
                NamedOnnxValue.CreateFromTensor("encoder_attention_mask", attention),
                NamedOnnxValue.CreateFromTensor("encoder_hidden_states", hidden),
            });
            var logits = decOut.First(v => v.Name == "logits").AsTensor<float>().ToDenseTensor();
            // argmax по последней позиции (буфер непрерывен [1,T,V])
            var next = TensorPrimitives.IndexOfMax(logits.Buffer.Span.Slice((generated.Count - 1) * _tokenizer.VocabSize, _tokenizer.VocabSize));
            generated.Add(next);
            if (next == _tokenizer.EosId)
            {
                break;
            }
        }
        // Decode drops the start and EOS ids, so they never reach the returned text.
        return _tokenizer.Decode(generated);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first, so a second Dispose returns early and any later Translate throws
        // ObjectDisposedException.
        _disposed = true;
        _encoder.Dispose();
        _decoder.Dispose();
        _tokenizer.Dispose();
    }
}
