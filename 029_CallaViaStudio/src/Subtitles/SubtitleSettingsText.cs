/*
 * Avalonia value converters that turn subtitle models, languages and translation targets into
 * display text for bindings. Each converter shows an empty string for null input and prefers
 * localized text where a key exists.
 */
using Avalonia.Data.Converters;
using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.Subtitles;

public static class SubtitleSettingsText
{
    public static readonly IValueConverter ModelDescription = new FuncValueConverter<SubtitleModelEntry?, string>(DescribeModel);
    public static readonly IValueConverter LanguageName = new FuncValueConverter<SubtitleLanguage?, string>(DescribeLanguage);
    public static readonly IValueConverter TranslationName = new FuncValueConverter<SubtitleSettingsViewModel.TranslationTargetItem?, string>(DescribeTranslation);

    private static string DescribeModel(SubtitleModelEntry? model)
    {
        if (model is null) return "";
        var key = "SubtitleModel_" + model.Id;
        var loc = LocalizationManager.Instance.Get(key);
        // A lookup that returns the key itself counts as missing, so the model's own description
        // is shown instead.
        return loc != key ? loc : model.Description;
    }

    private static string DescribeLanguage(SubtitleLanguage? language)
        => language?.Code == "auto"
            ? LocalizationManager.Instance.Get("Subtitles_AutoLanguage")
            : language?.NativeName ?? "";

    /// <summary>
    /// A null target makes Code.Length null rather than 0, so it falls through to the empty string;
    /// only an empty code shows the localized "no translation" text.
    /// </summary>
    private static string DescribeTranslation(SubtitleSettingsViewModel.TranslationTargetItem? target)
        => target?.Code.Length == 0
            ? LocalizationManager.Instance.Get("Subtitles_NoTranslation")
            : target?.Display ?? "";
}
