using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Engine.Subtitles.GigaAm;

/// <summary>
/// Конфигурация ONNX-модели GigaAM-E2E CTC (sherpa-onnx layout).
///
/// <para>
/// Архитектура: Conformer-Large v3 encoder + CTC head + SentencePiece 256 vocab + BlankId=256.
/// Two-file sherpa-onnx layout:
/// <list type="bullet">
///  <item><c>preprocessor.onnx</c> — feature extractor (log-mel-spec).</item>
///  <item><c>encoder_ctc_head.onnx</c> — Conformer encoder + CTC linear projection.</item>
///  <item><c>tokenizer.model</c> — SentencePiece.</item>
/// </list>
/// </para>
/// </summary>
public sealed class GigaAmConfig
{
    /// <summary>Центрирование окон STFT.</summary>
    [JsonPropertyName("center")]
    public bool Center { get; init; }

    /// <summary>Identifier модели (<c>"v3_e2e_ctc"</c>). Audit-only.</summary>
    [JsonPropertyName("model_variant")]
    public string ModelVariant { get; init; } = "v3_e2e_ctc";

    /// <summary>Target sample rate. GigaAM: 16 кГц.</summary>
    [JsonPropertyName("sample_rate")]
    public int SampleRate { get; init; } = 16000;

    /// <summary>Число mel-banks. GigaAM: 64.</summary>
    [JsonPropertyName("n_mels")]
    public int NMels { get; init; } = 64;

    /// <summary>Win length STFT в сэмплах. 320 = 20 мс при 16 кГц.</summary>
    [JsonPropertyName("win_length")]
    public int WinLength { get; init; } = 320;

    /// <summary>Hop length STFT в сэмплах. 160 = 10 мс при 16 кГц.</summary>
    [JsonPropertyName("hop_length")]
    public int HopLength { get; init; } = 160;

    /// <summary>n_fft STFT.</summary>
    [JsonPropertyName("n_fft")]
    public int NFft { get; init; } = 320;

    /// <summary>Log clamp min (численная стабильность).</summary>
    [JsonPropertyName("log_clamp_min")]
    public float LogClampMin { get; init; } = 1e-9f;

    /// <summary>Log clamp max.</summary>
    [JsonPropertyName("log_clamp_max")]
    public float LogClampMax { get; init; } = 1e9f;

    /// <summary>Тип токенайзера: <c>"sentencepiece"</c>.</summary>
    [JsonPropertyName("tokenizer_type")]
    public string TokenizerType { get; init; } = "sentencepiece";

    /// <summary>Размер словаря (без blank-id). GigaAM E2E CTC: 256.</summary>
    [JsonPropertyName("vocab_size")]
    public int VocabSize { get; init; } = 256;

    /// <summary>Blank token id для CTC. Convention: <c>blank_id = vocab_size</c> (256 real tokens 0..255 + blank at 256).</summary>
    [JsonPropertyName("blank_id")]
    public int BlankId { get; init; } = 256;

    /// <summary>
    /// Список 256 SentencePiece-токенов в порядке их id (0..255).
    /// Required — без него нельзя конвертить id → текст.
    /// </summary>
    [JsonPropertyName("vocab")]
    [JsonConverter(typeof(NullToDefaultImmutableStringArrayConverter))]
    public ImmutableArray<string> Vocab { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>ONNX layout format. <c>"two_files"</c> — sherpa-onnx layout (единственный поддерживаемый).</summary>
    [JsonPropertyName("onnx_layout")]
    public string OnnxLayout { get; init; } = "two_files";

    /// <summary>Имя preprocessor файла (relative path) для <c>two_files</c> layout. Default: <c>"preprocessor.onnx"</c>.</summary>
    [JsonPropertyName("preprocessor_onnx")]
    public string PreprocessorOnnx { get; init; } = "preprocessor.onnx";

    /// <summary>Имя encoder+head файла (relative path) для <c>two_files</c> layout. Default: <c>"encoder_ctc_head.onnx"</c>.</summary>
    [JsonPropertyName("encoder_onnx")]
    public string EncoderOnnx { get; init; } = "encoder_ctc_head.onnx";

    /// <summary>Encoder precision ("fp32" default). Optional. Audit-only.</summary>
    [JsonPropertyName("encoder_precision")]
    public string EncoderPrecision { get; init; } = "fp32";

    /// <summary>
    /// Проверяет invariants конфигурации. Бросает <see cref="InvalidOperationException"/>,
    /// если конфиг некорректен.
    /// </summary>
    public void Validate()
    {
        // Checked first so a mismatched export fails before the vocab checks. With the defaults,
        // the 256 real tokens take ids 0..255 and the blank takes 256, so the blank is the one id
        // that never indexes Vocab.
        if (BlankId != VocabSize)
            throw new InvalidOperationException(
                $"GigaAM config invariant violation: blank_id={BlankId} != vocab_size={VocabSize}. " +
                "CTC convention requires blank_id = vocab_size. Re-export модель через export_ctc_full.py.");

        // A default ImmutableArray (what the converter returns for JSON null) would throw on
        // Length, so this check must come before the length comparison below; it also rejects an
        // empty array.
        if (Vocab.IsDefaultOrEmpty)
            throw new InvalidOperationException(
                "GigaAM config: vocab пустой или null. Re-export модель.");

        // Each token id indexes Vocab directly when ids are turned into text, so the lengths must
        // match exactly. A 255-entry vocab with vocab_size=256 would leave id 255 without text.
        if (Vocab.Length != VocabSize)
            throw new InvalidOperationException(
                $"GigaAM config invariant violation: vocab.Length={Vocab.Length} != vocab_size={VocabSize}");

        // Only "two_files" is accepted, and the comparison is exact and case-sensitive, so
        // "Two_Files" is refused.
        if (OnnxLayout != "two_files")
            throw new InvalidOperationException(
                $"GigaAM config: onnx_layout='{OnnxLayout}' не поддерживается (ожидается 'two_files'). " +
                "Single-file layout deprecated в Phase 12.5.");

        // Only the sign is checked here. Window and hop lengths are not compared against the rate,
        // so 320/160 mean 20/10 ms only at 16 kHz.
        if (SampleRate <= 0)
            throw new InvalidOperationException(
                $"GigaAM config: sample_rate должен быть > 0, got {SampleRate}");

        if (NMels <= 0)
            throw new InvalidOperationException(
                $"GigaAM config: n_mels должен быть > 0, got {NMels}");

        // The NaN test must precede the ordering test: every comparison with NaN is false, so min
        // >= max alone would let a NaN bound through.
        if (float.IsNaN(LogClampMin) || float.IsNaN(LogClampMax) ||
            float.IsInfinity(LogClampMin) || float.IsInfinity(LogClampMax))
            throw new InvalidOperationException(
                $"GigaAM config: log_clamp values must be finite, got min={LogClampMin}, max={LogClampMax}");

        // Equal bounds are refused as well, so the clamp range always has some width. The defaults
        // give 1e-9 < 1e9.
        if (LogClampMin >= LogClampMax)
            throw new InvalidOperationException(
                $"GigaAM config: log_clamp_min ({LogClampMin}) должен быть < log_clamp_max ({LogClampMax})");

        // Whitespace-only names are refused too. Only emptiness is checked here, not whether the
        // file exists.
        if (string.IsNullOrWhiteSpace(PreprocessorOnnx))
            throw new InvalidOperationException("GigaAM config: preprocessor_onnx field missing/empty");

        if (string.IsNullOrWhiteSpace(EncoderOnnx))
            throw new InvalidOperationException("GigaAM config: encoder_onnx field missing/empty");
    }
}

/// <summary>
/// Converter для <c>vocab</c> field: JSON может содержать <c>null</c> — мы
/// десериализуем этот случай в default <see cref="ImmutableArray{String}"/>, который
/// затем отлавливает <c>Validate()</c>.
/// </summary>
internal sealed class NullToDefaultImmutableStringArrayConverter : JsonConverter<ImmutableArray<string>>
{
    public override ImmutableArray<string> Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null becomes a default array rather than Empty, so both a null and an empty list
        // fail the same IsDefaultOrEmpty check in Validate.
        if (reader.TokenType == JsonTokenType.Null)
            return default;

        // На не-null-токене делегируем дефолтному array-десериализатору.
        var plain = JsonSerializer.Deserialize<string[]>(ref reader, options);
        // Guards the case where the deserializer still returns null. The default array it produces
        // is then rejected by Validate, just like a literal null.
        return plain is null ? default(ImmutableArray<string>) : ImmutableArray.Create(plain);
    }

    public override void Write(
        Utf8JsonWriter writer, ImmutableArray<string> value, JsonSerializerOptions options)
    {
        // Writes null for a default array, so Read turns it back into a default array. Enumerating
        // a default ImmutableArray would throw.
        if (value.IsDefault)
        {
            writer.WriteNullValue();
            return;
        }
        // Делегируем стандартному сериализатору.
        JsonSerializer.Serialize(writer, value.AsEnumerable(), options);
    }
}
