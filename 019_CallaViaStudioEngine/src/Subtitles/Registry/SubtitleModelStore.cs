/*
 * Routes model queries for catalog entries to the store for each entry's engine, converting the
 * entry's id into that engine's model enum. Whisper entries have two paths. Entries with mirrors
 * are treated as a flat file named by EngineSpecific inside the Whisper models directory, while
 * the rest go through the enum-based Whisper store. The three underlying stores are fixed at
 * construction and exposed directly, so the transcriber factory works over the same instances.
 */
namespace CallaVia.Studio.Engine.Subtitles.Registry;

using CallaVia.Studio.Engine.Subtitles.GigaAm;

/// <summary>
/// Coordinator over engine-specific model stores. Each engine keeps its own
/// download URLs / file layout; this façade presents a uniform API.
///
/// Whisper: IsDownloaded / GetLocalPath / EnsureDownloadedAsync use
/// WhisperModelStore.
///
/// Vosk: VoskModelStore. GigaAM: GigaAmModelStore.
/// </summary>
public sealed class SubtitleModelStore : ISubtitleModelStore
{
    private readonly WhisperModelStore _whisperStore;
    private readonly VoskModelStore _voskStore;
    private readonly GigaAmModelStore _gigaAmStore;

    /// <summary>
    /// A null argument is replaced by a default-constructed store, so calling with no arguments
    /// gives three fresh stores.
    /// </summary>
    public SubtitleModelStore(WhisperModelStore? whisperStore = null, VoskModelStore? voskStore = null, GigaAmModelStore? gigaAmStore = null)
    {
        _whisperStore = whisperStore ?? new WhisperModelStore();
        _voskStore = voskStore ?? new VoskModelStore();
        _gigaAmStore = gigaAmStore ?? new GigaAmModelStore();
    }

    /// <summary>
    /// An unknown engine yields false here, while GetLocalPath and EnsureDownloadedAsync throw. An
    /// id that its engine's mapping doesn't know throws InvalidOperationException in all three
    /// methods.
    /// </summary>
    public bool IsDownloaded(SubtitleModelEntry entry) => entry.Engine switch
    {
        SubtitleEngine.Whisper => IsWhisperDownloaded(entry),
        SubtitleEngine.Vosk => _voskStore.IsDownloaded(MapToVoskEnum(entry)),
        SubtitleEngine.GigaAm => _gigaAmStore.IsDownloaded(MapToGigaAmEnum(entry)),
        _ => false,
    };

    public string GetLocalPath(SubtitleModelEntry entry) => entry.Engine switch
    {
        SubtitleEngine.Whisper => GetWhisperLocalPath(entry),
        SubtitleEngine.Vosk => _voskStore.GetModelDirectory(MapToVoskEnum(entry)),
        SubtitleEngine.GigaAm => _gigaAmStore.GetVariantDirectory(MapToGigaAmEnum(entry)),
        _ => throw new InvalidOperationException($"Unknown engine: {entry.Engine}"),
    };

    public Task<string> EnsureDownloadedAsync(
        SubtitleModelEntry entry,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default) => entry.Engine switch
    {
        SubtitleEngine.Whisper => EnsureWhisperDownloadedAsync(entry, progress, cancellationToken),
        SubtitleEngine.Vosk => _voskStore.EnsureDownloadedAsync(MapToVoskEnum(entry), progress, cancellationToken),
        SubtitleEngine.GigaAm => _gigaAmStore.EnsureDownloadedAsync(MapToGigaAmEnum(entry), progress, cancellationToken),
        _ => throw new InvalidOperationException($"Unknown engine: {entry.Engine}"),
    };

    // ── Whisper-specific paths (mirror-aware vs enum-based store) ──

    private bool IsWhisperDownloaded(SubtitleModelEntry entry)
    {
        // Entry с зеркалами — плоский файл в ModelsDirectory.
        if (entry.Mirrors.Length > 0)
        {
            var path = Path.Combine(_whisperStore.ModelsDirectory, entry.EngineSpecific);
            // A mirror file counts as present only if it is larger than 1,000,000 bytes, so a
            // truncated file of a few kilobytes reads as not downloaded.
            return File.Exists(path) && new FileInfo(path).Length > 1000000L;
        }
        return _whisperStore.IsDownloaded(MapToWhisperEnum(entry));
    }

    private string GetWhisperLocalPath(SubtitleModelEntry entry)
    {
        // This must produce the same path that IsWhisperDownloaded checks; both combine
        // ModelsDirectory with EngineSpecific.
        if (entry.Mirrors.Length > 0)
            return Path.Combine(_whisperStore.ModelsDirectory, entry.EngineSpecific);
        return _whisperStore.GetModelPath(MapToWhisperEnum(entry));
    }

    private Task<string> EnsureWhisperDownloadedAsync(SubtitleModelEntry entry, IProgress<float>? progress, CancellationToken ct)
    {
        if (entry.Mirrors.Length > 0)
        {
            // The URL list keeps the entry's mirror order.
            var urls = new List<string>(entry.Mirrors.Length);
            foreach (var m in entry.Mirrors)
            {
                urls.Add(m.Url);
            }
            // For example, a SizeMB of 466 gives 466 × 1,048,576 = 488,636,416 expected bytes. The
            // long factors keep multi-gigabyte sizes from overflowing.
            var expectedBytes = entry.SizeMB * 1024L * 1024L;
            return _whisperStore.EnsureDownloadedFromMirrorsAsync(entry.EngineSpecific, urls, expectedBytes, progress, ct);
        }
        return _whisperStore.EnsureDownloadedAsync(MapToWhisperEnum(entry), progress, ct);
    }

    /// <summary>Direct accessors: ViewModel may need engine-specific download APIs.</summary>
    public WhisperModelStore WhisperStore => _whisperStore;
    public VoskModelStore VoskStore => _voskStore;
    public GigaAmModelStore GigaAmStore => _gigaAmStore;

    // ── Engine-enum mapping ──────────────────────────────────────────────

    private static SubtitleModelType MapToWhisperEnum(SubtitleModelEntry entry) => entry.Id switch
    {
        "whisper-tiny" => SubtitleModelType.Tiny,
        "whisper-base" => SubtitleModelType.Base,
        "whisper-small" => SubtitleModelType.Small,
        "whisper-medium" => SubtitleModelType.Medium,
        "whisper-large" => SubtitleModelType.Large,
        "whisper-large-v2" => SubtitleModelType.LargeV2,
        "whisper-large-v3" => SubtitleModelType.LargeV3,
        "whisper-large-v3-turbo" => SubtitleModelType.LargeV3Turbo,
        _ => throw new InvalidOperationException("Unknown Whisper model id: " + entry.Id),
    };

    /// <summary>
    /// Ids are compared case-sensitively against the Vosk ids in the catalog. A Vosk entry whose id
    /// isn't listed here throws instead of being reported as not downloaded.
    /// </summary>
    private static VoskModelType MapToVoskEnum(SubtitleModelEntry entry) => entry.Id switch
    {
        "vosk-small-ru-0.22" => VoskModelType.SmallRu,
        "vosk-big-ru-0.42" => VoskModelType.BigRu,
        "vosk-small-en-0.15" => VoskModelType.SmallEn,
        "vosk-big-en-0.22" => VoskModelType.BigEn,
        _ => throw new InvalidOperationException("Unknown Vosk model id: " + entry.Id),
    };

    /// <summary>
    /// Only the single GigaAM catalog id maps to a variant, so any new GigaAM entry needs its own
    /// case here.
    /// </summary>
    private static GigaAmModelType MapToGigaAmEnum(SubtitleModelEntry entry) => entry.Id switch
    {
        "gigaam-v3-e2e-ctc" => GigaAmModelType.V3EndToEndCtc,
        _ => throw new InvalidOperationException("Unknown GigaAM model id: " + entry.Id),
    };
}
