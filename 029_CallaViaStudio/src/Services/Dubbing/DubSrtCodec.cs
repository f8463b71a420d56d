using System.Globalization;
using System.Text;
using CallaVia.Studio.Domain.Subtitles;
using CallaVia.Studio.Engine.Subtitles;

namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Снисходительный разбор SRT-дорожки дубляжа: любые переносы строк, строки
/// внутри cue склеиваются пробелом. Нечитаемый cue пропускается с
/// предупреждением, остальные загружаются.
/// </summary>
internal static class DubSrtParser
{
    /// <summary>Разбирает SRT в список сегментов (таймкоды в нс). Cue с нечитаемым
    /// или перевёрнутым таймкодом и пустые блоки пропускаются.</summary>
    public static IReadOnlyList<SubtitleSegment> Parse(string? srtContent, Action<string>? onWarn = null)
    {
        var list = new List<SubtitleSegment>();
        // Null, empty or whitespace-only input returns an empty list without calling onWarn.
        if (string.IsNullOrWhiteSpace(srtContent)) return list;

        // Нормализуем концы строк — cue ищем построчно.
        var lines = srtContent.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        int i = 0;
        while (i < lines.Length)
        {
            int arrow = lines[i].IndexOf("-->", StringComparison.Ordinal);
            if (arrow < 0) { i++; continue; }

            string timeLine = lines[i];
            i++;
            // Текст cue — до пустой строки; строки внутри склеиваются через пробел.
            var sb = new StringBuilder(64);
            // The inner loop stops at a blank line or at another line containing "-->". A cue
            // without a blank separator therefore does not absorb the next timing line. That line
            // is not consumed here, so the outer loop examines it again.
            while (i < lines.Length && lines[i].Trim().Length > 0 && !lines[i].Contains("-->", StringComparison.Ordinal))
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(lines[i].Trim());
                i++;
            }

            // The text lines are consumed before the timecode is checked, so a rejected cue's text
            // is skipped rather than rescanned as possible timing lines.
            if (!TryParseCueTimecodes(timeLine, arrow, out var startNs, out var endNs))
            {
                onWarn?.Invoke($"SRT: пропущен cue с нечитаемым таймкодом «{timeLine.Trim()}»");
                continue;
            }
            if (endNs < startNs)
            {
                onWarn?.Invoke($"SRT: пропущен cue с перевёрнутым таймкодом (end<start) «{timeLine.Trim()}»");
                continue;
            }
            string text = sb.ToString();
            // A block with no text is dropped silently, without a warning. A cue whose end equals
            // its start is still kept.
            if (text.Length == 0) continue; // пустой блок
            list.Add(new SubtitleSegment(text, startNs, endNs, 1f));
        }
        return list;
    }

    /// <summary>Разбирает «начало --> конец» (с опциями после конца) в пару ns.
    /// Таймкод: <c>[[hh:]mm:]ss[,|.]d…</c>, разделители запятая/точка.</summary>
    private static bool TryParseCueTimecodes(string line, int arrowIndex, out long startNs, out long endNs)
    {
        startNs = endNs = 0;
        // «Начало» — последний токен до стрелки (мусор слева отбрасывается).
        var tail = line.AsSpan(0, arrowIndex).Trim();
        // If there is no space, the whole trimmed span before the arrow is the start token.
        var startTok = LastToken(tail);
        // The offset arrowIndex + 3 skips the "-->" itself.
        var rest = line.AsSpan(arrowIndex + 3).Trim();
        // Конец — первый токен после стрелки (опции после него игнорируются).
        var endTok = FirstToken(rest);
        return TryParseTimecode(startTok, out startNs) && TryParseTimecode(endTok, out endNs);
    }

    private static bool TryParseTimecode(ReadOnlySpan<char> raw, out long ns)
    {
        ns = 0;
        var span = raw.Trim();
        if (span.IsEmpty) return false;

        long ms = 0;
        // Дробная часть — всё после последней запятой/точки (секунды).
        int frac = span.LastIndexOfAny(',', '.');
        ReadOnlySpan<char> clock = span;
        if (frac >= 0)
        {
            if (!TryParseFraction(span[(frac + 1)..], out ms)) return false;
            clock = span[..frac];
        }

        // Часы:минуты:секунды — не больше трёх частей.
        long h = 0, m = 0, s = 0;
        int count = 0;
        var rest = clock;
        Span<long> parts = stackalloc long[3];
        while (!rest.IsEmpty)
        {
            int colon = rest.IndexOf(':');
            var part = colon < 0 ? rest : rest[..colon];
            // An empty part, as in "::5" or "5:", fails TryParse. A fourth colon-separated part is
            // rejected.
            if (count >= 3
                || !long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) || v < 0)
                return false;
            parts[count++] = v;
            rest = colon < 0 ? ReadOnlySpan<char>.Empty : rest[(colon + 1)..];
        }
        switch (count)
        {
            case 3: h = parts[0]; m = parts[1]; s = parts[2]; break;
            case 2: m = parts[0]; s = parts[1]; break;
            case 1: s = parts[0]; break;
            default: return false;
        }
        // Hours have no upper bound, but minutes and seconds must be 0..59. A bare "75" is
        // rejected because it is read as seconds.
        if (m > 59 || s > 59) return false;

        // For example, "01:02:03,5" gives (3600 + 120 + 3) * 1000 + 500 = 3723500 ms, which is
        // 3723500000000 ns.
        long totalMs = (h * 3600 + m * 60 + s) * 1000 + ms;
        ns = totalMs * 1_000_000L;
        return true;
    }

    /// <summary>Дробь после разделителя → мс: «5» = 500 мс, «50» = 500 мс, «500» = 500.
    /// Больше 3 знаков — усечение; не цифра — ошибка.</summary>
    private static bool TryParseFraction(ReadOnlySpan<char> frac, out long ms)
    {
        ms = 0;
        frac = frac.Trim();
        // A trailing separator with nothing after it, as in "5,", counts as 0 ms.
        if (frac.IsEmpty) return true; // ms=0
        foreach (var ch in frac)
            if (ch < '0' || ch > '9') return false;
        // Берём первые 3 цифры (остальное — доли мс, отбрасываем).
        var num = frac.Length > 3 ? frac[..3] : frac;
        if (!long.TryParse(num, NumberStyles.None, CultureInfo.InvariantCulture, out var v)) return false;
        // Дополняем до 3 цифр: "5" → 500, "50" → 500, "500" → 500.
        ms = num.Length switch { 1 => v * 100, 2 => v * 10, _ => v };
        return true;
    }

    /// <summary>Первый пробел-обособленный токен.</summary>
    private static ReadOnlySpan<char> FirstToken(ReadOnlySpan<char> s)
    {
        int sp = s.IndexOf(' ');
        return sp < 0 ? s : s[..sp];
    }

    /// <summary>Последний пробел-обособленный токен (для таймкода до стрелки —
    /// отбрасывает всё, что стоит слева от него).</summary>
    private static ReadOnlySpan<char> LastToken(ReadOnlySpan<char> s)
    {
        int sp = s.LastIndexOf(' ');
        return sp < 0 ? s : s[(sp + 1)..];
    }
}

/// <summary>
/// Запись SRT-дорожки дубляжа через <c>SrtAccumulator</c>.
/// </summary>
internal static class DubSrtWriter
{
    /// <summary>
    /// Пишет сегменты в SRT-файл в кодировке UTF-8 без BOM; null — пустая дорожка.
    /// </summary>
    public static void Write(IReadOnlyList<SubtitleSegment>? segments, string path)
    {
        var acc = new SrtAccumulator();
        if (segments is not null)
            foreach (var source in segments)
            {
                // Append takes the segment by ref, so the loop variable is copied into a local
                // first.
                var s = source;
                acc.Append(ref s);
            }
        // A null segment list still creates or overwrites the file with whatever an empty
        // accumulator produces.
        File.WriteAllText(path, acc.ToSrtString(), new UTF8Encoding(false));
    }
}
