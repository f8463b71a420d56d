namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Перевод двухбуквенного кода языка (ISO 639-1) в трёхбуквенный тег дорожки Matroska
/// (ISO 639-2/T) — одна копия для всех потребителей дубляжа и субтитров.
/// </summary>
internal static class DubLanguageTags {

    /// <summary>ISO 639-1 → ISO 639-2/T (тег дорожки/файла MKV); неизвестное — "und".</summary>
    public static string ToIso6392(string? iso6391) => (iso6391 ?? string.Empty).Trim().ToLowerInvariant() switch {
        "en" => "eng",
        "es" => "spa",
        "ar" => "ara",
        "ru" => "rus",
        "de" => "deu",
        "fr" => "fra",
        "it" => "ita",
        "pt" => "por",
        "uk" => "ukr",
        "pl" => "pol",
        "tr" => "tur",
        "nl" => "nld",
        "cs" => "ces",
        "hi" => "hin",
        "id" => "ind",
        "ja" => "jpn",
        "ko" => "kor",
        _ => "und",
    };
}
