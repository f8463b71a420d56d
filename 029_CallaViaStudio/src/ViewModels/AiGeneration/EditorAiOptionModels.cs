/*
 * Option records for the AI-generation pickers, each pairing a value with display text; ToString
 * returns that text so list controls show the name rather than the record.
 */
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.ViewModels.AiGeneration;

public sealed record LayoutModeOption(
    LayoutMode Value,
    string LocalizationKey)
{
    /// <summary>
    /// Name is looked up on every read, so it follows the current localization rather than a value
    /// fixed when the record was built.
    /// </summary>
    public string Name => LocalizationManager.Instance.Get(LocalizationKey);

    public override string ToString() => Name;
}

public sealed record SpeakerPositionOption(
    SpeakerZonePosition Value,
    string LocalizationKey)
{
    public string Name => LocalizationManager.Instance.Get(LocalizationKey);

    public override string ToString() => Name;
}

public sealed record ThemeOption(
    string Id,
    string LocalizationKey)
{
    public string Name => LocalizationManager.Instance.Get(LocalizationKey);

    public override string ToString() => Name;
}

/// <summary>
/// Unlike the options above, this name is passed in ready-made and never goes through localization.
/// </summary>
public sealed record LanguageOption(
    GenerationLanguage Value,
    string Name)
{
    public override string ToString() => Name;
}

public sealed record PresentationStyleOption(
    PresentationStyle Value,
    string Name)
{
    public override string ToString() => Name;
}
