using CallaVia.Studio.Engine.Subtitles.GigaAm;

namespace CallaVia.Studio.Engine.Subtitles.Registry;

/// <summary>
/// Factory creates a per-engine IStreamingTranscriber from a SubtitleModelEntry.
/// Whisper and Vosk each get their own concrete instance over the relevant
/// model store. GigaAm — через GigaAmStore + GigaAmStreamingTranscriber.
/// </summary>
public sealed class TranscriberFactory : ITranscriberFactory, ILocalOnlyTranscriberFactory
{
    private readonly CallaVia.Studio.Engine.Subtitles.Registry.SubtitleModelStore _store;

    public TranscriberFactory(CallaVia.Studio.Engine.Subtitles.Registry.SubtitleModelStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>Новые сессии субтитров (рендер/экспорт).</summary>
    public IStreamingTranscriber Create(SubtitleModelEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Both entry points pass allowModelDownload: false, so a transcriber made here never
        // fetches a model from the network.
        return CreateCore(entry, allowModelDownload: false);
    }

    /// <summary>
    /// Только уже скачанная модель (загрузка с диска в <c>InitializeAsync</c>).
    /// Сеть для загрузки по URL НЕ используется.
    /// </summary>
    public IStreamingTranscriber CreateLocalOnly(SubtitleModelEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return CreateCore(entry, allowModelDownload: false);
    }

    /// <summary>
    /// Only the engine is read from the entry. Which model to load is left to the transcriber's own
    /// initialisation.
    /// </summary>
    private IStreamingTranscriber CreateCore(SubtitleModelEntry entry, bool allowModelDownload)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return entry.Engine switch
        {
            SubtitleEngine.Whisper => new WhisperStreamingTranscriber(_store.WhisperStore, allowModelDownload),
            SubtitleEngine.Vosk => new VoskStreamingTranscriber(_store.VoskStore, allowModelDownload),
            SubtitleEngine.GigaAm => new GigaAmStreamingTranscriber(_store.GigaAmStore, sessionFactory: null, allowModelDownload),
            _ => throw new InvalidOperationException($"Unsupported engine: {entry.Engine}"),
        };
    }
}
