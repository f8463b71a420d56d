/*
 * Measures how closely a dubbed audio track matches its reference text. The file is checked first,
 * then decoded into a uniquely named temp WAV, converted to PCM, transcribed by a fresh
 * transcriber from the factory, and the joined segment texts are scored with DubbingWerMetric. A
 * missing file or a failed decode is logged and returns null. The temp WAV is deleted in every
 * exit path. The constructor settles the ASR model once and rejects any model whose engine is not
 * Whisper.
 */
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.FFmpeg.Audio;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.Engine.Subtitles.Registry;

namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Round-trip WER-гейт дубляжа: dub-дорожка прогоняется через Whisper
/// (<see cref="WhisperStreamingTranscriber"/>, <c>whisper-small</c>) и сопоставляется с
/// эталонным текстом через <see cref="DubbingWerMetric"/>. Транскрайбер подменяется
/// через <see cref="TranscriberFactory"/>.
/// </summary>
public sealed class DubRoundTripWer : IDubRoundTripWer {

    private readonly IDubAudioExtractor _extractor;
    private readonly SubtitleModelEntry _asrModel;

    /// <summary>Фабрика Whisper-транскрайбера.</summary>
    internal Func<IStreamingTranscriber> TranscriberFactory { get; set; }
        = () => new WhisperStreamingTranscriber(null, false);

    /// <summary>asrModel — паспортная запись <c>whisper-small</c>; по умолчанию из реестра.</summary>
    public DubRoundTripWer(IDubAudioExtractor? extractor = null, SubtitleModelEntry? asrModel = null) {
        _extractor  = extractor ?? new DubAudioExtractor();
        // Fallback order: the explicit model, then the registry entry by id, otherwise an
        // exception, so a missing registry entry fails at construction rather than during
        // measurement.
        _asrModel   = asrModel
            ?? SubtitleModelRegistry.GetById("whisper-small")
            ?? throw new InvalidOperationException("ASR-модель whisper-small отсутствует в реестре");
        if(_asrModel.Engine != SubtitleEngine.Whisper) {
            throw new ArgumentException($"WER-гейт требует Whisper-модель, получено {_asrModel.Engine}", nameof(asrModel));
        }
    }

    /// <summary>
    /// Транскрибирует дубляж-дорожку (декод → 16k mono) и считает WER относительно
    /// эталонного текста на языке дубляжа. Отсутствующая дорожка или
    /// не извлекаемый аудиопоток — log + <c>null</c>, без throw.
    /// </summary>
    public async Task<DubWerResult?> MeasureAsync(
        string dubTrackWavPath,
        string referenceText,
        string language,
        CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(dubTrackWavPath);

        if(!File.Exists(dubTrackWavPath)) {
            DiagnosticsLogger.Warn("DubWer", $"дорожка для WER-замера не найдена: {dubTrackWavPath}");
            return null;
        }
        // The path is built before the try block so the finally cleanup always has it; the GUID
        // keeps concurrent measurements from sharing one temp file.
        string wav16 = Path.Combine(Path.GetTempPath(), $"vl_dubwer_{Guid.NewGuid():N}.wav");
        try {
            bool decoded = await _extractor
                .ExtractToWavAsync(dubTrackWavPath, wav16, cancellationToken)
                .ConfigureAwait(false);
            if(!decoded) {
                DiagnosticsLogger.Warn("DubWer", "не удалось извлечь аудио дубляж-дорожки — WER не замерян");
                return null;
            }

            byte[] wavBytes = await File.ReadAllBytesAsync(wav16, cancellationToken).ConfigureAwait(false);
            var pcm16 = DubWavPcm16.FromWav(wavBytes);
            using var pcmStream = new MemoryStream(pcm16, writable: false);

            // A new transcriber is made for each call and disposed asynchronously when the try
            // block exits, before the finally step deletes the temp WAV.
            await using IStreamingTranscriber transcriber = TranscriberFactory();
            // A blank language becomes "auto" for the transcriber.
            string asrLanguage = string.IsNullOrWhiteSpace(language) ? "auto" : language;
            IReadOnlyList<CallaVia.Studio.Domain.Subtitles.SubtitleSegment> segments =
                await transcriber.TranscribeAsync(pcmStream, _asrModel, asrLanguage, null, cancellationToken)
                    .ConfigureAwait(false);

            // Segments are joined with a space so adjacent words stay separate tokens: "hello" and
            // "world" would otherwise score as one word, "helloworld".
            string hypothesis = string.Join(" ",
                segments.Select(s => s.Text).Where(t => !string.IsNullOrWhiteSpace(t)));
            // With an empty reference and any spoken word, WER is 1.0; for example, 2 edits
            // against 8 reference words give 0.25.
            DubbingWerMetric.WerResult detail = DubbingWerMetric.ComputeDetailed(referenceText, hypothesis);
            return new DubWerResult(
                detail.Wer, detail.ReferenceWordCount, detail.HypothesisWordCount,
                detail.EditDistance, hypothesis);
        } finally {
            TryDeleteTemp(wav16);
        }
    }

    /// <summary>
    /// All exceptions are swallowed, so a failed cleanup never replaces the result or the original
    /// exception.
    /// </summary>
    private static void TryDeleteTemp(string path) {
        try {
            if(File.Exists(path)) {
                File.Delete(path);
            }
        } catch(Exception) {
            // best-effort: не удалённый временный WAV остаётся в temp
        }
    }
}
