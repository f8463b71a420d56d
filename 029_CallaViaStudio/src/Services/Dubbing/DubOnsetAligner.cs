using CallaVia.Studio.Domain.Subtitles;

namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Выравнивание дубляжа по началу речи: слоты кьюов
/// (таймкоды SRT/VTT) — не настоящие границы фразы, а разброс 20–500 мс — ловит глаз. Чистая
/// функция над таймкодами: для каждого кьюа находит VAD-регион максимального перекрытия и
/// переносит СТАРТ кьюа на начало этого региона (не дальше <paramref name="maxShiftNs"/>,
/// раньше конца кьюа и позже старта предыдущего кьюа; конец кьюа не меняется).
///
/// <para>Без зависимостей (ни VAD-движка, ни Matroska): детект регионов — на
/// ответственности <see cref="DubSpeechRegions"/>, тут только сопоставление.</para>
/// </summary>
internal static class DubOnsetAligner {

    /// <summary>Потолок сдвига по умолчанию: 0.7 с.</summary>
    public const long DefaultMaxShiftNs = 700_000_000L;

    /// <summary>
    /// Сдвигает старты кьюов к ближайшему старту речи. <paramref name="cues"/> должны быть
    /// отсортированы по StartNs (так дают и IVideoTranscriptService, и Matroska-экстрактор);
    /// <paramref name="regions"/> — тоже. Без регионов, без кьюов или нулевого потолка —
    /// возвращает кьюи без изменений (тот же массив).
    /// </summary>
    public static IReadOnlyList<SubtitleSegment> SnapStartsToSpeech(
        IReadOnlyList<SubtitleSegment> cues,
        IReadOnlyList<DubSpeechRegion> regions,
        long maxShiftNs = DefaultMaxShiftNs) {
        // Passing null cues returns an empty list; in the other cases the same instance comes back
        // unchanged.
        if(cues is null || cues.Count == 0 || regions is null || regions.Count == 0 || maxShiftNs <= 0) {
            return cues ?? [];
        }

        SubtitleSegment[]? adjusted  = null;   // лениво: копируется только при реальных сдвигах
        // Поиск региона для следующего кьюа начинается после региона, занятого сдвинутым кьюом.
        int nextRegion   = 0;

        for(int i = 0; i < cues.Count; i++) {
            var cue = cues[i];
            // The search starts after the region used by the previous snapped cue, so two cues
            // never take the same region.
            int regionIndex = FindRegion(regions, nextRegion, in cue);
            if(regionIndex < 0) {
                continue;                       // подходящего региона нет
            }

            long regionStart = regions[regionIndex].StartNs;
            // Example: cue at 1.00 s, region at 1.90 s gives a 0.9 s shift, above the 0.7 s
            // ceiling, so the cue stays put.
            if(Math.Abs(regionStart - cue.StartNs) > maxShiftNs) {
                continue;                       // за потолком
            }
            // The previous cue's start is taken after its own shift, so starts stay strictly
            // increasing.
            long prevStart = i == 0 ? long.MinValue : (adjusted?[i - 1] ?? cues[i - 1]).StartNs;
            // The new start must stay before the cue's end, otherwise the cue would have zero or
            // negative length.
            if(regionStart < cue.EndNs && regionStart > prevStart) {
                adjusted ??= ToArray(cues);
                adjusted[i] = cue with { StartNs = regionStart };
                // nextRegion advances only on a real shift; a skipped cue can still use the same
                // region.
                nextRegion = regionIndex + 1;
            }
        }

        return (IReadOnlyList<SubtitleSegment>?)adjusted ?? cues;
    }

    /// <summary>Регион максимального перекрытия с кьюом, начиная с <paramref name="from"/>;
    /// без перекрытия — регион с ближайшим к кьюу стартом; -1 — регионов не осталось.</summary>
    private static int FindRegion(
        IReadOnlyList<DubSpeechRegion> regions,
        int from,
        in SubtitleSegment cue) {
        int byOverlap = -1; long overlap = 0;
        int byNearest = -1; long bestDiff = long.MaxValue;
        for(int r = from; r < regions.Count; r++) {
            // Negative when they do not intersect; only a positive overlap counts.
            long o = Math.Min(cue.EndNs, regions[r].EndNs) - Math.Max(cue.StartNs, regions[r].StartNs);
            if(o > overlap) { overlap = o; byOverlap = r; }
            long diff = Math.Abs(regions[r].StartNs - cue.StartNs);
            if(diff < bestDiff) { bestDiff = diff; byNearest = r; }
            else if(regions[r].StartNs > cue.EndNs) {
                break;  // дальше регионы только позже кьюа
            }
        }
        // Overlap wins over the nearest start, since the nearest start may belong to the
        // neighbouring phrase.
        return byOverlap >= 0 ? byOverlap : byNearest;
    }

    private static SubtitleSegment[] ToArray(IReadOnlyList<SubtitleSegment> cues) {
        var array = new SubtitleSegment[cues.Count];
        for(int i = 0; i < cues.Count; i++) {
            array[i] = cues[i];
        }
        return array;
    }
}
