/*
 * Holds a fixed, in-memory catalog of speech-to-text models for subtitles, keyed by
 * case-insensitive id, along with the list of selectable languages. BuildCatalog assembles
 * thirteen entries: eight from the Whisper helper, four from the Vosk helper and one GigaAM entry
 * written out directly. The result is frozen once at type initialization. Lookups by id, engine
 * and language all read that same frozen dictionary, and Default returns the medium Whisper entry.
 * Static members initialize in textual order, so the language sets must stay above All.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Linq;

namespace CallaVia.Studio.Engine.Subtitles.Registry;

/// <summary>
/// Static catalog of all available subtitle models:
/// • Whisper family (8) — Multilingual, word-level timestamps
/// • GigaAM v3 e2e CTC (1) — русский, ONNX FP16 GPU
/// • Vosk family (4) — offline RU/EN engine
///
/// Каждый SubtitleModelEntry содержит всё необходимое для download + display + selection
/// в UI без обращения к per-engine каталогам.
///
/// Sizes — в мегабайтах.
/// </summary>
public static class SubtitleModelRegistry
{
    public static ImmutableArray<SubtitleLanguage> AllLanguages { get; } = ImmutableArray.Create(
        new SubtitleLanguage("ru", "Русский"),
        new SubtitleLanguage("en", "English"),
        new SubtitleLanguage("es", "Español"),
        new SubtitleLanguage("fr", "Français"),
        new SubtitleLanguage("de", "Deutsch"),
        new SubtitleLanguage("zh", "中文"),
        new SubtitleLanguage("ja", "日本語"),
        new SubtitleLanguage("ko", "한국어"),
        new SubtitleLanguage("it", "Italiano"),
        new SubtitleLanguage("pt", "Português"),
        new SubtitleLanguage("uk", "Українська"),
        new SubtitleLanguage("tr", "Türkçe"),
        new SubtitleLanguage("ar", "العربية"),
        new SubtitleLanguage("auto", "(автоопределение)")
    );

    /// <summary>
    /// Built from AllLanguages, so every Whisper entry accepts all fourteen codes, "auto" included.
    /// Adding a language to AllLanguages also adds it to every Whisper entry.
    /// </summary>
    private static readonly FrozenSet<string> WhisperLanguages = AllLanguages.Select(l => l.Code).ToFrozenSet();
    private static readonly FrozenSet<string> Ru = new[] { "ru" }.ToFrozenSet();
    private static readonly FrozenSet<string> En = new[] { "en" }.ToFrozenSet();

    /// <summary>
    /// Static initializers run in textual order, so this runs after WhisperLanguages, Ru and En. If
    /// it were moved above them, the entries would get null language sets. Duplicate ids would make
    /// building the dictionary throw during type initialization.
    /// </summary>
    public static FrozenDictionary<string, SubtitleModelEntry> All { get; } =
        BuildCatalog().ToFrozenDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null or empty id returns null without a lookup. Matching ignores case, so "Whisper-Medium"
    /// finds the whisper-medium entry.
    /// </summary>
    public static SubtitleModelEntry? GetById(string id) =>
        string.IsNullOrEmpty(id) || !All.TryGetValue(id, out var e) ? null : e;

    /// <summary>
    /// Filters lazily on every enumeration. The order is that of the frozen dictionary, which isn't
    /// guaranteed to match BuildCatalog.
    /// </summary>
    public static IEnumerable<SubtitleModelEntry> ByEngine(SubtitleEngine engine) =>
        All.Values.Where(e => e.Engine == engine);

    /// <summary>
    /// Membership is decided by each entry's SupportsLanguage, so one code can match every Whisper
    /// entry as well as a single-language Vosk or GigaAM entry.
    /// </summary>
    public static IEnumerable<SubtitleModelEntry> ByLanguage(string languageCode) =>
        All.Values.Where(e => e.SupportsLanguage(languageCode));

    /// <summary>
    /// Recommended default — medium.
    /// </summary>
    public static SubtitleModelEntry Default => All["whisper-medium"];

    /// <summary>
    /// Sizes are in megabytes. The store turns them into an expected byte count by multiplying by
    /// 1024 × 1024 when a Whisper entry has mirrors; for example, 1500 becomes 1,572,864,000.
    /// </summary>
    private static SubtitleModelEntry[] BuildCatalog() => new[]
    {
        // ── Whisper family (8 моделей, Multilingual) ────────────
        // EngineSpecific — filename (ggml-*.bin).
        Whisper("whisper-tiny",     "Whisper Tiny",     "Самая быстрая, низкое качество",                         75L,  "ggml-tiny.bin"),
        Whisper("whisper-base",     "Whisper Base",     "Быстрая, среднее качество",                               142L, "ggml-base.bin"),
        Whisper("whisper-small",    "Whisper Small",    "Хорошее качество",                                        466L, "ggml-small.bin"),
        Whisper("whisper-medium",   "Whisper Medium",   "Default. GPU 2-3 сек load, ru WER ~7-10%",               1500L, "ggml-medium.bin"),
        Whisper("whisper-large-v3-turbo", "Whisper Large v3 Turbo", "Быстрее Large при сравнимом качестве",       1500L, "ggml-large-v3-turbo.bin"),
        Whisper("whisper-large",    "Whisper Large",    "Максимальное качество (v1)",                             2900L, "ggml-large.bin"),
        Whisper("whisper-large-v2", "Whisper Large v2", "Large v2",                                                2900L, "ggml-large-v2.bin"),
        Whisper("whisper-large-v3", "Whisper Large v3", "Large v3 (новейший)",                                     2900L, "ggml-large-v3.bin"),

        // ── GigaAM v3 family ────
        // EngineSpecific = variant key для GigaAmModelStore.
        new SubtitleModelEntry(
            "gigaam-v3-e2e-ctc",
            SubtitleEngine.GigaAm,
            "GigaAM v3 RU (e2e CTC)",
            "SoTA русский ASR с пунктуацией, WER 2-3%, GPU CUDA FP16",
            425, Ru, "ru",
            ImmutableArray<DownloadMirror>.Empty,
            SubtitleModelCapabilities.WordTimestamps |
            SubtitleModelCapabilities.PunctuationCapitalization |
            SubtitleModelCapabilities.GpuAccelerated,
            EngineSpecific: "v3_e2e_ctc"),

        // ── Vosk family (RU + EN small/big) ──
        // EngineSpecific — имя папки модели.
        Vosk("vosk-small-ru-0.22", "Vosk Small RU 0.22",
            "Быстрая русская модель, для тестов",
            45, "vosk-model-small-ru-0.22", Ru, "ru",
            new DownloadMirror("https://dl.models-mirror.example/shared/models/vosk/vosk-model-small-ru-0.22.zip", ".zip"),
            new DownloadMirror("https://huggingface.co/rhasspy/vosk-models/resolve/main/ru/vosk-model-small-ru-0.22.zip", ".zip"),
            new DownloadMirror("https://mirror.example/vosk-models/stt/ru/vosk-model-small-ru-0.22.7z", ".7z"),
            new DownloadMirror("https://alphacephei.com/vosk/models/vosk-model-small-ru-0.22.zip", ".zip")),
        Vosk("vosk-big-ru-0.42", "Vosk Big RU 0.42",
            "Top-accuracy для русского (WER 4.5%); 60-90 сек первый load, ~2 GB RAM",
            1500, "vosk-model-ru-0.42", Ru, "ru",
            new DownloadMirror("https://dl.models-mirror.example/shared/models/vosk/vosk-model-ru-0.42.zip", ".zip"),
            new DownloadMirror("https://mirror.example/vosk-models/stt/ru/vosk-model-ru-0.42.7z", ".7z"),
            new DownloadMirror("https://alphacephei.com/vosk/models/vosk-model-ru-0.42.zip", ".zip")),
        Vosk("vosk-small-en-0.15", "Vosk Small EN 0.15",
            "Быстрая английская",
            40, "vosk-model-small-en-us-0.15", En, "en",
            new DownloadMirror("https://dl.models-mirror.example/shared/models/vosk/vosk-model-small-en-us-0.15.zip", ".zip"),
            new DownloadMirror("https://huggingface.co/rhasspy/vosk-models/resolve/main/en/vosk-model-small-en-us-0.15.zip", ".zip"),
            new DownloadMirror("https://mirror.example/vosk-models/stt/en-us/vosk-model-small-en-us-0.15.7z", ".7z"),
            new DownloadMirror("https://alphacephei.com/vosk/models/vosk-model-small-en-us-0.15.zip", ".zip")),
        Vosk("vosk-big-en-0.22", "Vosk Big EN 0.22",
            "Top-accuracy для английского",
            1560, "vosk-model-en-us-0.22", En, "en",
            new DownloadMirror("https://dl.models-mirror.example/shared/models/vosk/vosk-model-en-us-0.22.zip", ".zip"),
            new DownloadMirror("https://mirror.example/vosk-models/stt/en-us/vosk-model-en-us-0.22.7z", ".7z"),
            new DownloadMirror("https://alphacephei.com/vosk/models/vosk-model-en-us-0.22.zip", ".zip")),
    };

    /// <summary>
    /// Every Whisper entry shares the full language set, defaults to "ru", has no mirrors and
    /// claims all four capabilities. The ggml file name goes into EngineSpecific. Because there are
    /// no mirrors, the store resolves these entries through its id-to-enum mapping rather than by
    /// file name.
    /// </summary>
    private static SubtitleModelEntry Whisper(string id, string display, string desc, long sizeMB, string ggmlFile) =>
        new(id, SubtitleEngine.Whisper, display, desc, sizeMB, WhisperLanguages, "ru",
            ImmutableArray<DownloadMirror>.Empty,
            SubtitleModelCapabilities.Multilingual |
            SubtitleModelCapabilities.WordTimestamps |
            SubtitleModelCapabilities.PunctuationCapitalization |
            SubtitleModelCapabilities.GpuAccelerated,
            ggmlFile);

    /// <summary>
    /// Vosk entries carry only the word-timestamp capability, keep their mirrors in the order
    /// given, and store the model folder name in EngineSpecific.
    /// </summary>
    private static SubtitleModelEntry Vosk(string id, string display, string desc, long sizeMB, string folderName, FrozenSet<string> langs, string defaultLang, params DownloadMirror[] mirrors) =>
        new(id, SubtitleEngine.Vosk, display, desc, sizeMB, langs, defaultLang,
            mirrors.ToImmutableArray(),
            SubtitleModelCapabilities.WordTimestamps,
            folderName);
}
