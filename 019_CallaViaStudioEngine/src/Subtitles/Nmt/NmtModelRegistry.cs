/*
 * Holds the fixed table of translation language pairs and resolves a source/target request into an
 * ordered route of one or two pairs. Each pair lists its model files in a fixed order, and each
 * file lists its download URLs in priority order. The download store walks both lists in that same
 * order. EstimatedTotalBytes is close to the sum of the per-file sizes: for ru-en that sum is
 * 113_997_661, recorded as 114_000_000. The table is frozen once at type initialization and never
 * changes, and FindRoute builds every route from Find over it.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Engine.Subtitles.Nmt;

/// <summary>
/// Runtime-описание одного шага маршрута перевода (источник → цель). Files — неизменяемый список файлов модели пары.
/// </summary>
public sealed record NmtPairEntry(string PairId, string SourceLanguage, string TargetLanguage, string DisplayName,
    string TargetDisplayName, long EstimatedTotalBytes, ImmutableArray<NmtPairEntry.ModelFile> Files)
{
    /// <summary>Один файл пары (encoder/decoder/source.spm/vocab.json/config.json). MirrorUrls priority order: первый URL — остальные fallback.</summary>
    public readonly record struct ModelFile(string FileName, long EstimatedBytes, params string[] MirrorUrls);
}

/// <summary>
/// Реестр пар OPUS-MT (quantized int8 ONNX) для встроенного перевода субтитров: RU→EN, RU→ES, EN→RU, EN→AR.
/// Порядок файлов = порядок проверок IsDownloaded.
/// </summary>
public static class NmtModelRegistry
{
    /// <summary>
    /// Зеркала файлов моделей: сначала CDN, затем Hugging Face как fallback.
    /// </summary>
    private const string Cdn = "https://models.example/shared/models/nmt";
    /// <summary>
    /// Hugging Face base paths, one per pair. The ONNX models sit under the onnx subfolder, while
    /// the tokenizer, vocabulary and config sit at the root, and the URL templates follow that
    /// layout.
    /// </summary>
    private const string HfRuEn = "https://huggingface.co/Xenova/opus-mt-ru-en/resolve/main";
    private const string HfRuEs = "https://huggingface.co/Xenova/opus-mt-ru-es/resolve/main";
    private const string HfEnRu = "https://huggingface.co/Xenova/opus-mt-en-ru/resolve/main";
    private const string HfEnAr = "https://huggingface.co/Xenova/opus-mt-en-ar/resolve/main";

    /// <summary>
    /// Реестр пар (Helsinki-NLP Opus-MT, ONNX-quantized via Xenova). EstimatedTotalBytes — информационный итог;
    /// размер каждого файла задан отдельно.
    /// </summary>
    public static readonly FrozenDictionary<string, NmtPairEntry> Pairs = new Dictionary<string, NmtPairEntry>
    {
        ["ru-en"] = new("ru-en", "ru", "en", "Русский → English (OPUS-MT)", "English", 114_000_000L,
            ImmutableCollectionsMarshal.AsImmutableArray(new[]
            {
                new NmtPairEntry.ModelFile("encoder_model_quantized.onnx", 51_628_446L,
                    $"{Cdn}/ru-en/encoder_model_quantized.onnx", $"{HfRuEn}/onnx/encoder_model_quantized.onnx"),
                new NmtPairEntry.ModelFile("decoder_model_quantized.onnx", 58_560_874L,
                    $"{Cdn}/ru-en/decoder_model_quantized.onnx", $"{HfRuEn}/onnx/decoder_model_quantized.onnx"),
                new NmtPairEntry.ModelFile("source.spm", 1_080_169L,
                    $"{Cdn}/ru-en/source.spm", $"{HfRuEn}/source.spm"),
                new NmtPairEntry.ModelFile("vocab.json", 2_726_796L,
                    $"{Cdn}/ru-en/vocab.json", $"{HfRuEn}/vocab.json"),
                new NmtPairEntry.ModelFile("config.json", 1376L,
                    $"{Cdn}/ru-en/config.json", $"{HfRuEn}/config.json"),
            })),

        ["ru-es"] = new("ru-es", "ru", "es", "Русский → Español (OPUS-MT)", "Español", 115_000_000L,
            ImmutableCollectionsMarshal.AsImmutableArray(new[]
            {
                new NmtPairEntry.ModelFile("encoder_model_quantized.onnx", 52_095_390L,
                    $"{Cdn}/ru-es/encoder_model_quantized.onnx", $"{HfRuEs}/onnx/encoder_model_quantized.onnx"),
                new NmtPairEntry.ModelFile("decoder_model_quantized.onnx", 59_031_466L,
                    $"{Cdn}/ru-es/decoder_model_quantized.onnx", $"{HfRuEs}/onnx/decoder_model_quantized.onnx"),
                new NmtPairEntry.ModelFile("source.spm", 1_060_731L,
                    $"{Cdn}/ru-es/source.spm", $"{HfRuEs}/source.spm"),
                new NmtPairEntry.ModelFile("vocab.json", 2_746_317L,
                    $"{Cdn}/ru-es/vocab.json", $"{HfRuEs}/vocab.json"),
                new NmtPairEntry.ModelFile("config.json", 1376L,
                    $"{Cdn}/ru-es/config.json", $"{HfRuEs}/config.json"),
            })),

        ["en-ru"] = new("en-ru", "en", "ru", "English → Русский (OPUS-MT)", "Русский", 114_000_000L,
            ImmutableCollectionsMarshal.AsImmutableArray(new[]
            {
                new NmtPairEntry.ModelFile("encoder_model_quantized.onnx", 51_628_446L,
                    $"{Cdn}/en-ru/encoder_model_quantized.onnx", $"{HfEnRu}/onnx/encoder_model_quantized.onnx"),
                new NmtPairEntry.ModelFile("decoder_model_quantized.onnx", 58_560_874L,
                    $"{Cdn}/en-ru/decoder_model_quantized.onnx", $"{HfEnRu}/onnx/decoder_model_quantized.onnx"),
                new NmtPairEntry.ModelFile("source.spm", 802_781L,
                    $"{Cdn}/en-ru/source.spm", $"{HfEnRu}/source.spm"),
                new NmtPairEntry.ModelFile("vocab.json", 2_726_796L,
                    $"{Cdn}/en-ru/vocab.json", $"{HfEnRu}/vocab.json"),
                new NmtPairEntry.ModelFile("config.json", 1376L,
                    $"{Cdn}/en-ru/config.json", $"{HfEnRu}/config.json"),
            })),

        ["en-ar"] = new("en-ar", "en", "ar", "English → العربية (OPUS-MT)", "العربية", 114_000_000L,
            ImmutableCollectionsMarshal.AsImmutableArray(new[]
            {
                new NmtPairEntry.ModelFile("encoder_model_quantized.onnx", 51_773_854L,
                    $"{Cdn}/en-ar/encoder_model_quantized.onnx", $"{HfEnAr}/onnx/encoder_model_quantized.onnx"),
                new NmtPairEntry.ModelFile("decoder_model_quantized.onnx", 58_707_418L,
                    $"{Cdn}/en-ar/decoder_model_quantized.onnx", $"{HfEnAr}/onnx/decoder_model_quantized.onnx"),
                new NmtPairEntry.ModelFile("source.spm", 801_074L,
                    $"{Cdn}/en-ar/source.spm", $"{HfEnAr}/source.spm"),
                new NmtPairEntry.ModelFile("vocab.json", 2_243_581L,
                    $"{Cdn}/en-ar/vocab.json", $"{HfEnAr}/vocab.json"),
                new NmtPairEntry.ModelFile("config.json", 1389L,
                    $"{Cdn}/en-ar/config.json", $"{HfEnAr}/config.json"),
            })),
    }.ToFrozenDictionary();

    /// <summary>Прямая пара source→target (без учёта регистра) или null.</summary>
    public static NmtPairEntry? Find(string sourceLanguage, string targetLanguage)
    {
        // The dictionary keys are pair ids, not languages, so a lookup by language scans the
        // values with a case-insensitive match; with four entries the scan costs nothing
        // noticeable.
        foreach (var e in Pairs.Values)
            if (string.Equals(e.SourceLanguage, sourceLanguage, StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.TargetLanguage, targetLanguage, StringComparison.OrdinalIgnoreCase))
                return e;
        return null;
    }

    /// <summary>Прямая пара, если есть; иначе для non-EN source→target пивот через EN (source→en→target), только если оба ребра есть в реестре — иначе пусто.</summary>
    public static ImmutableArray<NmtPairEntry> FindRoute(string sourceLanguage, string targetLanguage)
    {
        // A same-language request gives an empty route rather than an identity step.
        if (string.Equals(sourceLanguage, targetLanguage, StringComparison.OrdinalIgnoreCase)) return ImmutableArray<NmtPairEntry>.Empty;
        // AsImmutableArray wraps the new array without copying it; nothing else holds that array,
        // so the route cannot change afterwards.
        if (Find(sourceLanguage, targetLanguage) is { } direct) return ImmutableCollectionsMarshal.AsImmutableArray(new[] { direct });
        // Pivoting applies only when neither side is English. For ru→ar there is no direct pair,
        // so ru-en and en-ar are found and the route becomes [ru-en, en-ar]. For en→es there is no
        // direct pair and the source is English, so the result is empty.
        if (!IsEnglish(sourceLanguage) && !IsEnglish(targetLanguage))
        {
            var toEn = Find(sourceLanguage, "en");
            var fromEn = Find("en", targetLanguage);
            // The order is significant: the first step translates into English and the second
            // translates out of it.
            if (toEn is not null && fromEn is not null) return ImmutableCollectionsMarshal.AsImmutableArray(new[] { toEn, fromEn });
        }
        // Empty means no route exists; callers receive no null here.
        return ImmutableArray<NmtPairEntry>.Empty;
    }

    /// <summary>
    /// Compares only the exact code "en", ignoring case.
    /// </summary>
    private static bool IsEnglish(string lang) => string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
}
