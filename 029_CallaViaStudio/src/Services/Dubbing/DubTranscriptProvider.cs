/*
 * Supplies a recording's source transcript as segments to two callers with different rules. The
 * dubbing entry takes the .srt beside the video when it has at least two non-blank cues, and
 * otherwise recognises with a downloaded model chosen by PickLocalModel. The subtitle entry takes
 * that .srt only when the metadata store confirms it, and otherwise recognises with the requested
 * or default model, downloading it unless local models are required. Both recognition paths go
 * through RecogniseAsync, whose per-instance cache means the same recording, model and language
 * are recognised once.
 */
using System.Collections.Concurrent;
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.Services.Subtitles;

namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// The original transcript of a recording, for dubbing and for subtitle files alike: the .srt
/// beside the video when it is usable, else recognition with a local model (audio extracted to a
/// 16 kHz WAV first). Recognised segments are cached under dub_* keys of the recording's identity,
/// model and language, so both consumers share one recognition.
/// </summary>
public sealed class DubTranscriptProvider(
    IDubAudioExtractor extractor,
    ITranscriberFactory transcribers,
    ISubtitleModelStore modelStore,
    SubtitleArtifactMetadataStore metadataStore) : IDubTranscriptProvider, IVideoTranscriptService
{
    /// <summary>
    /// Keyed by the string built in RecogniseAsync; ordinal comparison keeps paths that differ only
    /// in case as separate entries. A result is stored only after recognition succeeds, so failures
    /// are retried on the next call.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<SubtitleSegment>> _recognised = new(StringComparer.Ordinal);

    /// <summary>A sidecar is usable with at least two non-blank cues.</summary>
    public static bool HasUsableSidecar(string videoPath) => ReadSidecar(videoPath) is { Count: > 1 };

    public async Task<DubTranscriptResult> GetTranscriptAsync(
        string videoPath,
        string? languageHint = null,
        SubtitleModelEntry? asrModel = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(videoPath);
        // One cue is not enough here, so a recording whose .srt holds a single non-blank cue is
        // recognised anew.
        if (ReadSidecar(videoPath) is { Count: > 1 } sidecar)
            return new DubTranscriptResult(sidecar, DubTranscriptSource.SrtSidecar);
        // An explicit model skips the choice, but RecogniseAsync still throws if that model is not
        // downloaded, because requireLocal is true.
        var model = asrModel ?? PickLocalModel(languageHint);
        var segments = await RecogniseAsync(videoPath, model, languageHint, requireLocal: true, cancellationToken).ConfigureAwait(false);
        return new DubTranscriptResult(segments, DubTranscriptSource.ReAsr);
    }

    public async Task<VideoTranscriptResult> GetTranscriptAsync(VideoTranscriptRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.VideoPath);
        var srtPath = Path.ChangeExtension(request.VideoPath, ".srt");
        // Only an SRT this program wrote for the current recording stands in for recognition.
        if (request.ExistingSubtitlePolicy == ExistingSubtitlePolicy.UseVerifiedExisting
            && await metadataStore.IsOwnedAndCurrentAsync(request.VideoPath, srtPath, cancellationToken).ConfigureAwait(false)
            && ReadSidecar(request.VideoPath) is { Count: > 0 } existing)
        {
            return new VideoTranscriptResult(existing, VideoTranscriptSource.ExistingSrt);
        }
        // The default model is taken without PickLocalModel's downloaded-and-language check;
        // RequireLocalModels decides whether a missing model throws or is downloaded.
        var model = request.Model ?? SubtitleModelRegistry.Default;
        var segments = await RecogniseAsync(request.VideoPath, model, request.LanguageHint, request.RequireLocalModels, cancellationToken)
            .ConfigureAwait(false);
        return new VideoTranscriptResult(segments, VideoTranscriptSource.Recognition);
    }

    private static IReadOnlyList<SubtitleSegment>? ReadSidecar(string videoPath)
    {
        var srtPath = Path.ChangeExtension(videoPath, ".srt");
        if (!File.Exists(srtPath)) return null;
        // Blank cues are dropped before the callers count, so an .srt of three cues, two of them
        // empty, counts as one.
        return [.. DubSrtParser.Parse(File.ReadAllText(srtPath)).Where(segment => !string.IsNullOrWhiteSpace(segment.Text))];
    }

    private SubtitleModelEntry PickLocalModel(string? language)
    {
        // A blank language accepts any downloaded model; otherwise the model must also support
        // that language.
        bool Fits(SubtitleModelEntry model) =>
            modelStore.IsDownloaded(model) && (string.IsNullOrWhiteSpace(language) || model.SupportsLanguage(language));
        if (Fits(SubtitleModelRegistry.Default)) return SubtitleModelRegistry.Default;
        // The fallback order is display name by ordinal comparison, so the first fitting name
        // wins. When no model fits, an InvalidOperationException is thrown.
        return SubtitleModelRegistry.All.Values.OrderBy(model => model.DisplayName, StringComparer.Ordinal).FirstOrDefault(Fits)
            ?? throw new InvalidOperationException("Нет установленной модели распознавания для этого языка: установите её в Настройки → Зависимости → Субтитры.");
    }

    private async Task<IReadOnlyList<SubtitleSegment>> RecogniseAsync(
        string videoPath, SubtitleModelEntry model, string? language, bool requireLocal, CancellationToken cancellationToken)
    {
        var source = SubtitleArtifactMetadataStore.CaptureSource(videoPath);
        // A missing hint is passed to the transcriber as "auto" and keyed the same way, so a null
        // hint and a blank hint share one cache entry.
        var asrLanguage = string.IsNullOrWhiteSpace(language) ? "auto" : language;
        // File length and last write time are part of the key, so a video rewritten at the same
        // path misses the cache and is recognised again.
        var key = $"dub_{source.Path}|{source.Length}|{source.LastWriteTimeUtcTicks}|{model.Id}|{asrLanguage}";
        if (_recognised.TryGetValue(key, out var cached)) return cached;

        if (!modelStore.IsDownloaded(model))
        {
            if (requireLocal)
                throw new InvalidOperationException($"Модель {model.DisplayName} не установлена: установите её в Настройки → Зависимости → Субтитры.");
            await modelStore.EnsureDownloadedAsync(model, null, cancellationToken).ConfigureAwait(false);
        }

        // A fresh GUID name keeps concurrent recognitions from sharing one temp WAV.
        var wav16 = Path.Combine(Path.GetTempPath(), $"vl_dubasr_{Guid.NewGuid():N}.wav");
        try
        {
            // The extractor reports failure by returning false, which is turned into an
            // InvalidOperationException here.
            if (!await extractor.ExtractToWavAsync(videoPath, wav16, cancellationToken).ConfigureAwait(false))
                throw new InvalidOperationException("Не удалось извлечь аудиодорожку из видео.");
            var pcm16 = DubWavPcm16.FromWav(await File.ReadAllBytesAsync(wav16, cancellationToken).ConfigureAwait(false));
            using var pcmStream = new MemoryStream(pcm16, writable: false);
            await using var transcriber = transcribers.Create(model);
            var segments = await transcriber.TranscribeAsync(pcmStream, model, asrLanguage, null, cancellationToken).ConfigureAwait(false);
            // Segments are filtered for blank text and sorted by start time before caching, so
            // both consumers get the same ordered list.
            IReadOnlyList<SubtitleSegment> result = [.. segments.Where(segment => !string.IsNullOrWhiteSpace(segment.Text)).OrderBy(segment => segment.StartNs)];
            _recognised[key] = result;
            return result;
        }
        finally
        {
            // Deletion failures are swallowed so they cannot replace the recognition result or its
            // exception.
            try { if (File.Exists(wav16)) File.Delete(wav16); }
            catch (Exception) { }
        }
    }
}
