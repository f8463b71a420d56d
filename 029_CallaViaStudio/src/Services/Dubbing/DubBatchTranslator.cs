using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Engine.Subtitles.Nmt;

namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Translates a transcript segment by segment with the installed Marian models of the language
/// route (chained through a pivot language when there is no direct pair) and writes the result as
/// SRT. A segment the model fails on keeps its source text and is counted; nothing is downloaded
/// here, so a missing model fails the call.
/// </summary>
public sealed class DubBatchTranslator(NmtModelStore? store = null) : IDubBatchTranslator
{
    private readonly NmtModelStore _store = store ?? new NmtModelStore();

    public Task<DubBatchTranslationResult> TranslateAsync(IReadOnlyList<SubtitleSegment> segments, string sourceLanguage,
        string targetLanguage, string? outputSrtPath = null, IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceLanguage);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetLanguage);
        return Task.Run(() =>
        {
            var translated = new List<SubtitleSegment>(segments.Count);
            var failed = 0;
            if (string.Equals(sourceLanguage, targetLanguage, StringComparison.OrdinalIgnoreCase))
            {
                translated.AddRange(segments);
            }
            else
            {
                using var translator = CreateTranslator(sourceLanguage, targetLanguage);
                for (var index = 0; index < segments.Count; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var segment = segments[index];
                    try
                    {
                        translated.Add(segment with { Text = translator.Translate(segment.Text) });
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        translated.Add(segment);
                        failed++;
                    }
                    progress?.Report((index + 1) / (float)segments.Count);
                }
            }
            var path = outputSrtPath ?? Path.Combine(Path.GetTempPath(), $"dub-translation-{Guid.NewGuid():N}.srt");
            DubSrtWriter.Write(translated, path);
            return new DubBatchTranslationResult(translated, File.ReadAllText(path), path, failed);
        }, cancellationToken);
    }

    private ITranslator CreateTranslator(string sourceLanguage, string targetLanguage)
    {
        var route = NmtModelRegistry.FindRoute(sourceLanguage, targetLanguage);
        if (route.IsDefaultOrEmpty)
            throw new NotSupportedException($"Нет модели перевода {sourceLanguage} → {targetLanguage}.");
        var legs = new List<ITranslator>();
        try
        {
            foreach (var pair in route)
            {
                if (!_store.IsDownloaded(pair))
                    throw new InvalidOperationException($"Установите модель перевода {pair.DisplayName} в Настройки → Зависимости.");
                legs.Add(new MarianTranslator(_store.GetPairDirectory(pair)));
            }
            return legs.Count == 1 ? legs[0] : new ChainedTranslator(legs);
        }
        catch
        {
            foreach (var leg in legs) leg.Dispose();
            throw;
        }
    }
}
