namespace CallaVia.Studio.Localization;

/// <summary>
/// Typed names of the localized strings that are looked up by key (nameof) through
/// <see cref="LocalizationManager"/>; the history labels of the animation inspector's edits.
/// </summary>
public interface ILocalizationService
{
    string AnimationEditEffect { get; }
    string AnimationEditStart { get; }
    string AnimationEditDelay { get; }
    string AnimationEditDuration { get; }
    string AnimationEditTimingHistory { get; }
    string AnimationEditEasing { get; }
    string AnimationEditTriggerSource { get; }
}
