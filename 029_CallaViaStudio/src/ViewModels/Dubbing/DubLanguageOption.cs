namespace CallaVia.Studio.ViewModels.Dubbing;

using System.Collections.Immutable;

/// <summary>One entry in the ASR/translate language picker — the ISO code plus a native-script label.</summary>
public sealed record DubLanguageOption(string Code, string Autonym)
{
    /// <summary>Languages the ASR models and Google Translate both handle. Arabic is a first-class citizen
    /// (its own right-to-left script+translation+model pipeline — not a retrofit).</summary>
    public static readonly ImmutableArray<DubLanguageOption> Supported =
    [
        new("ru", "Русский"),
        new("en", "English"),
        new("es", "Español"),
        new("ar", "العربية"),
    ];
}
