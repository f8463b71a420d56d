namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Оценка «превышения» дубляжа: превышение есть, если озвучка не вмещается
/// в кьюе даже при максимально допустимом ускорении.
/// Длину озвучки заранее не знаем — используем эвристику по символам: скорость Supertonic ≈15
/// символов/с; потолок ускорения — 1.2.
/// Чистая функция: без IO/зависимостей, вызывается из пайплайна и UI-панели.
/// </summary>
internal static class DubOverflowEstimator {

    /// <summary>Эталонная скорость речи Supertonic, символов в секунду.</summary>
    public const double DefaultCharsPerSecond = 15.0;

    /// <summary>Потолок ускорения озвучки для реального вхождения в кьюе.</summary>
    public const double SpeedCap = 1.2;

    /// <summary>
    /// «Превышение» — оценочная длина озвучки больше длины кьюа, умноженной на потолок ускорения
    /// (оценка в символах/с без запуска движка; пустой текст — не превышение).
    /// </summary>
    public static bool IsLikelyOverflow(
        string text,
        long slotNs,
        double charsPerSecond = DefaultCharsPerSecond) {
        // Empty text, a non-positive slot or an invalid speed is never treated as an overflow.
        if(string.IsNullOrWhiteSpace(text) || slotNs <= 0 || charsPerSecond <= 0) {
            return false;
        }

        double slotSec = slotNs / 1_000_000_000.0;
        // Example: 40 characters at 15 char/s is about 2.67 s; a 2 s slot allows 2.4 s at 1.2×
        // speed, so this is an overflow.
        double estimatedSec = text.Trim().Length / charsPerSecond;
        return estimatedSec > SpeedCap * slotSec;
    }
}
