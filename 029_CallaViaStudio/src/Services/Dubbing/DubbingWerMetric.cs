namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Метрика WER для гейта round-trip дубляжа:
/// классический word error rate — взвешенное расстояние Левенштейна на уровне слов,
/// делённое на длину эталона. Чистая функция без зависимостей; нормализация текста —
/// нижний регистр + схлопывание пунктуации/пробелов в одиночные пробелы
/// (см. <see cref="Tokenize"/>).
/// </summary>
public static class DubbingWerMetric {

    /// <summary>Результат с расшифровкой: сама метрика и её компоненты (для логов/UI).</summary>
    public readonly record struct WerResult(
        double Wer,
        int ReferenceWordCount,
        int HypothesisWordCount,
        int EditDistance);

    /// <summary>WER в долях (1.0 = 100%); = EditDistance / ReferenceWordCount.</summary>
    public static double Compute(string reference, string hypothesis)
        => ComputeDetailed(reference, hypothesis).Wer;

    /// <summary>
    /// WER с полной расшифровкой. Пустой эталон: пустая гипотеза — 0 (оба ничего не сказали),
    /// непустая — 1 (любое произнесённое слово — полная ошибка, деление на ноль запрещено).
    /// </summary>
    public static WerResult ComputeDetailed(string reference, string hypothesis) {
        var refWords  = Tokenize(reference);
        var hypWords  = Tokenize(hypothesis);
        int distance  = WordEditDistance(refWords, hypWords);
        // An empty reference would divide by zero, so WER is fixed at 0 when both sides are empty
        // and 1 when only the hypothesis has words.
        double wer    = refWords.Length == 0
            ? (hypWords.Length == 0 ? 0.0 : 1.0)
            : (double)distance / refWords.Length;
        return new WerResult(wer, refWords.Length, hypWords.Length, distance);
    }

    /// <summary>
    /// Нормализация: нижний регистр, пунктуация → пробелы,
    /// схлопывание пробелов, trim — затем split по пробелу. Пустой ввод — пустой массив.
    /// </summary>
    internal static string[] Tokenize(string? text) {
        if(string.IsNullOrWhiteSpace(text)) {
            return [];
        }
        var sb = new System.Text.StringBuilder(text.Length);
        foreach(var ch in text) {
            // Every non-letter, non-digit becomes a space, so "Hello, world!" turns into "hello
            // world " and splits into two tokens; apostrophes split words too.
            sb.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ');
        }
        return sb.ToString().Split(
            [' '],
            System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
    }

    /// <summary>Классическое расстояние Левенштейна на токенах. O(|ref|·|hyp|), две строки динамики.</summary>
    private static int WordEditDistance(string[] a, string[] b) {
        int n = a.Length;
        int m = b.Length;
        // An empty side means the distance is just the length of the other side (all insertions or
        // all deletions).
        if(n == 0) {
            return m;
        }

        if(m == 0) {
            return n;
        }

        // Two rows of length m+1 instead of the full n×m table; row i depends only on row i-1.
        var prev = new int[m + 1];
        var cur  = new int[m + 1];
        for(int j = 0; j <= m; j++) {
            prev[j] = j;
        }

        for(int i = 1; i <= n; i++) {
            // Turning the first i reference words into an empty hypothesis costs i deletions.
            cur[0] = i;
            for(int j = 1; j <= m; j++) {
                // Tokens are already lowercased, so an ordinal comparison is enough.
                int subst = string.Equals(a[i - 1], b[j - 1], System.StringComparison.Ordinal) ? 0 : 1;
                cur[j] = System.Math.Min(
                    System.Math.Min(prev[j] + 1,        // удаление
                                    cur[j - 1] + 1),    // вставка
                    prev[j - 1] + subst);               // замена/совпадение
            }
            (prev, cur) = (cur, prev);
        }
        // After the final swap the last computed row is in prev, so the answer is prev[m] and not
        // cur[m].
        return prev[m];
    }

    // Усечение для диагностических логов (полный текст не логируем).
    private static string Preview(string text)
        => string.IsNullOrEmpty(text) ? string.Empty
         : text.Length <= 40 ? text : string.Concat(text.AsSpan(0, 40), "…");
}
