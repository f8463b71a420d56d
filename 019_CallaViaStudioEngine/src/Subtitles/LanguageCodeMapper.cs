/*
 * Converts a two-letter code to the three-letter Matroska track tag. It lower-cases first, so "RU"
 * and "ru" both give "rus", and it uses bibliographic forms such as "ger" and "fre". Any code not
 * listed, including the empty string, gives "und".
 */
namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>Maps ISO 639-1 subtitle language codes to ISO 639-2/B Matroska
/// track tags. Unknown codes map to `und` (undefined).</summary>
public static class LanguageCodeMapper
{
    public static string ToIso639_2(string iso639_1) => iso639_1.ToLowerInvariant() switch
    {
        "ru" => "rus",
        "en" => "eng",
        "es" => "spa",
        "fr" => "fre",
        "de" => "ger",
        "zh" => "chi",
        "ja" => "jpn",
        "ko" => "kor",
        "it" => "ita",
        "pt" => "por",
        "ar" => "ara",
        "hi" => "hin",
        "tr" => "tur",
        "pl" => "pol",
        "nl" => "dut",
        "sv" => "swe",
        "no" => "nor",
        "da" => "dan",
        "fi" => "fin",
        "uk" => "ukr",
        "cs" => "cze",
        "ro" => "rum",
        "el" => "gre",
        "he" => "heb",
        "th" => "tha",
        "vi" => "vie",
        "id" => "ind",
        "ms" => "may",
        _ => "und",
    };
}
