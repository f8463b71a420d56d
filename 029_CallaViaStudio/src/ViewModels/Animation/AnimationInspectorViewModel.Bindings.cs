/*
 * Exposes the inspector's editor members under the names the panel and the entry editor bind, with
 * each alias reading and writing its editor member. AliasesOf maps an editor member's name to the
 * aliases that follow it, so a change notification for one can be repeated for the others. Unknown
 * or null names map to an empty array. The file also adds a command that resets the selected
 * entry's timing.
 */
using System.Windows.Input;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;

namespace CallaVia.Studio.ViewModels.Animation;

/// <summary>The names the inspector panel and the entry editor bind, over the editor's members.</summary>
public sealed partial class AnimationInspectorViewModel
{
    /// <summary>
    /// Created on first read and then reused.
    /// </summary>
    private Command? _resetToDefaultsCommand;

    public bool IsVisible => HasSelection;
    public bool HasSelectedClip => HasSelection;
    /// <summary>The selection's heading holder; <see cref="DisplayName"/> is its title.</summary>
    public AnimationInspectorViewModel? SelectedClip => HasSelection ? this : null;
    public string DisplayName => SelectionTitle;

    // Nothing traces the inspector's edits; the diagnostic line stays hidden.
    public bool HasTracerDiagnostic => false;
    public string TracerDiagnosticMessage => string.Empty;

    /// <summary>
    /// Setters write through to the editor member, so the editor's own setter logic applies to
    /// changes made through these bindings.
    /// </summary>
    public IReadOnlyList<AnimationSequenceOption> Sequences => SequenceOptions;
    public AnimationSequenceOption? SelectedSequenceOption { get => SelectedSequence; set => SelectedSequence = value; }
    public AnimationRestartOption? SelectedRestartOption { get => SelectedRestart; set => SelectedRestart = value; }
    public AnimationTriggerOption? SelectedTriggerOption { get => SelectedTrigger; set => SelectedTrigger = value; }
    public IReadOnlyList<IAnimationPreset> Effects => EffectOptions;
    public IReadOnlyList<EasingOption> Easings => EasingOptions;
    public double SelectedDelaySeconds { get => DelaySeconds; set => DelaySeconds = value; }
    public double SelectedDurationSeconds { get => DurationSeconds; set => DurationSeconds = value; }
    public string RepeatCountInput { get => RepeatCountText; set => RepeatCountText = value; }
    /// <summary>
    /// Each of these flags is an alias of an editor effect-option flag and is listed in AliasesOf,
    /// so they refresh together.
    /// </summary>
    public bool RequiresTargetColorOrFont => HasEffectOptions;
    public bool RequiresTargetColor => HasColorOptions;
    public bool RequiresTargetFontPercent => HasFontSizeOptions;
    public bool CanApplyEffectOptions => HasEffectOptionsChanges;
    public ICommand PickTriggerTargetCommand => PickTriggerCommand;
    public ICommand CancelTriggerTargetPickCommand => CancelPickTriggerCommand;
    /// <summary>
    /// Up maps to earlier and down to later.
    /// </summary>
    public ICommand MoveUpCommand => MoveEarlierCommand;
    public ICommand MoveDownCommand => MoveLaterCommand;

    /// <summary>Puts the selected entry back to no delay and the default repeat options, as one history step.</summary>
    public ICommand ResetToDefaultsCommand => _resetToDefaultsCommand ??= new(_ =>
    {
        // With no selected entry the command does nothing, and its CanExecute is false.
        if (SelectedEntry is not { } item) return;
        Edit(item, "AnimationEditTimingHistory", entry =>
        {
            // Returns false without touching the entry when the delay is already zero and the
            // timing already default.
            if (entry.Delay == TimeSpan.Zero && entry.Timing == AnimationTimingOptions.Default) return false;
            entry.Delay = TimeSpan.Zero;
            entry.Timing = AnimationTimingOptions.Default;
            return true;
        });
        // Durations are recomputed and the editor is notified even when the edit changed nothing.
        _playback.RecomputeDurations();
        NotifyEditor();
    }, _ => SelectedEntry is not null);

    /// <summary>The binding names that follow each editor member.</summary>
    private static string[] AliasesOf(string? name) => name switch
    {
        nameof(HasSelection) => [nameof(IsVisible), nameof(HasSelectedClip), nameof(SelectedClip)],
        nameof(SelectionTitle) => [nameof(DisplayName)],
        nameof(SequenceOptions) => [nameof(Sequences)],
        nameof(SelectedSequence) => [nameof(SelectedSequenceOption)],
        nameof(SelectedRestart) => [nameof(SelectedRestartOption)],
        nameof(SelectedTrigger) => [nameof(SelectedTriggerOption)],
        nameof(EffectOptions) => [nameof(Effects)],
        nameof(DelaySeconds) => [nameof(SelectedDelaySeconds)],
        nameof(DurationSeconds) => [nameof(SelectedDurationSeconds)],
        nameof(RepeatCountText) => [nameof(RepeatCountInput)],
        nameof(HasEffectOptions) => [nameof(RequiresTargetColorOrFont)],
        nameof(HasColorOptions) => [nameof(RequiresTargetColor)],
        nameof(HasFontSizeOptions) => [nameof(RequiresTargetFontPercent)],
        nameof(HasEffectOptionsChanges) => [nameof(CanApplyEffectOptions)],
        _ => []
    };
}
