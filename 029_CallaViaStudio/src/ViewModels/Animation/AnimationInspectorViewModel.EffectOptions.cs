/*
 * Edits the last key frame of an emphasis effect: the target color for color emphasis presets, and
 * the target font scale, shown as a percent, for font size presets. NotifyEffectOptions runs
 * inside each editor refresh. It captures the selected entry and the last frame of its color
 * timeline or its "Properties.FontScale" timeline, then seeds the TargetColor and
 * TargetFontPercent drafts from those frames. The setters only store drafts. ApplyEffectOptions
 * writes them into the captured last frame through Edit, and only while the captured entry is
 * still the selected one.
 */
using Avalonia.Media;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;

namespace CallaVia.Studio.ViewModels.Animation;
/// <summary>Параметры эффектов акцента: целевой цвет и размер шрифта.</summary>
public sealed partial class AnimationInspectorViewModel
{
    /// <summary>
    /// The entry whose frames were captured. ApplyEffectOptions refuses to write once the selection
    /// points at a different entry object.
    /// </summary>
    private AnimationEntry? _effectOptionsEntry;
    /// <summary>
    /// The last frame of the color timeline at capture time. When it is null, the color options are
    /// hidden.
    /// </summary>
    private KeyFrame<ColorRgba>? _effectColorFrame;
    private KeyFrame<float>? _effectScaleFrame;
    private Avalonia.Media.Color _targetColor;
    private decimal? _targetFontPercent;

    public bool HasColorOptions => SelectedEffect is ColorEmphasisPreset && _effectColorFrame is not null;
    public bool HasFontSizeOptions => SelectedEffect is FontSizeEmphasisPreset && _effectScaleFrame is not null;
    public bool HasEffectOptions => HasColorOptions || HasFontSizeOptions;

    /// <summary>
    /// True only when a draft differs from its captured frame. The percent must lie in 1..10000,
    /// which is a scale of 0.01..100; for example, 150 becomes 1.5f and is compared with the frame
    /// value.
    /// </summary>
    public bool HasEffectOptionsChanges
        => HasColorOptions && _effectColorFrame is { } color && ToDomain(_targetColor) != color.Value
        || HasFontSizeOptions && _effectScaleFrame is { } font && _targetFontPercent is >= 1m and <= 10000m && (float)(_targetFontPercent.Value / 100m) != font.Value;

    public Avalonia.Media.Color TargetColor
    {
        get => _targetColor;
        set
        {
            // While NotifyEditor pushes values to bound controls, the values the view echoes back
            // are ignored, so the drafts are not overwritten by their own refresh.
            if (_notifyingEditor || value == _targetColor) return;
            _targetColor = value;
            Notify(nameof(TargetColor));
            Notify(nameof(HasEffectOptionsChanges));
        }
    }

    public decimal? TargetFontPercent
    {
        get => _targetFontPercent;
        set
        {
            if (_notifyingEditor || value == _targetFontPercent) return;
            _targetFontPercent = value;
            Notify(nameof(TargetFontPercent));
            Notify(nameof(HasEffectOptionsChanges));
        }
    }

    public void ApplyEffectOptions()
    {
        // The write is skipped if nothing changed, if no entry is selected, or if the selected
        // entry is not the one whose frames were captured.
        if (_notifyingEditor || !HasEffectOptionsChanges || SelectedEntry is not { } item || !ReferenceEquals(_effectOptionsEntry, item.Entry)) return;
        // The drafts are copied to locals because invalidating the schedule inside the edit
        // refreshes the editor, and that refresh can reseed the drafts.
        var color = ToDomain(_targetColor);
        var percent = _targetFontPercent;
        var effect = SelectedEffect;
        // Правка ключевых кадров выполняется внутри обратимой истории правки записи.
        Edit(item, nameof(Localization.ILocalizationService.AnimationEditEffect), entry =>
        {
            if (effect is ColorEmphasisPreset colorPreset && entry.GetTimeline<ColorRgba>(colorPreset.PropertyPath) is { IsEmpty: false } timeline)
            {
                // Only the last key frame is replaced, at index Count - 1. Earlier frames keep
                // their values.
                timeline.Replace(timeline.Count - 1, timeline.KeyFrames[^1].WithValue(color));
            }
            else if (effect is FontSizeEmphasisPreset && percent is >= 1m and <= 10000m && entry.GetTimeline<float>("Properties.FontScale") is { IsEmpty: false } font)
                font.Replace(font.Count - 1, font.KeyFrames[^1].WithValue((float)(percent.Value / 100m)));
            // The schedule is rebuilt from the edited frames. Returning false tells Edit to skip
            // both the timing update and rematerialization.
            _scene!.AnimationStore.InvalidateSchedule();
            return false;
        });
    }

    private void NotifyEffectOptions()
    {
        var entry = SelectedEntry?.Entry;
        var timeline = SelectedEffect is ColorEmphasisPreset color ? entry?.GetTimeline<ColorRgba>(color.PropertyPath) : null;
        var scale = SelectedEffect is FontSizeEmphasisPreset ? entry?.GetTimeline<float>("Properties.FontScale") : null;
        var colorFrame = timeline is { IsEmpty: false } ? timeline.KeyFrames[^1] : null;
        var scaleFrame = scale is { IsEmpty: false } ? scale.KeyFrames[^1] : null;
        // The drafts are reseeded only when the entry or either captured frame object changes, so
        // an unapplied draft survives unrelated refreshes.
        if (!ReferenceEquals(_effectOptionsEntry, entry) || !ReferenceEquals(_effectColorFrame, colorFrame) || !ReferenceEquals(_effectScaleFrame, scaleFrame))
        {
            _effectOptionsEntry = entry;
            _effectColorFrame = colorFrame;
            _effectScaleFrame = scaleFrame;
            var value = colorFrame?.Value ?? default;
            _targetColor = Avalonia.Media.Color.FromArgb(value.A, value.R, value.G, value.B);
            // A scale outside 0.01..100 leaves the percent empty; a scale of 1.25f gives 125.
            _targetFontPercent = scaleFrame is { Value: >= 0.01f and <= 100f } ? (decimal)scaleFrame.Value * 100 : null;
            Notify(nameof(TargetColor));
            Notify(nameof(TargetFontPercent));
        }
        Notify(nameof(HasColorOptions));
        Notify(nameof(HasFontSizeOptions));
        Notify(nameof(HasEffectOptions));
        Notify(nameof(HasEffectOptionsChanges));
    }

    /// <summary>
    /// Reorders the channels from the ARGB order of Avalonia into the R, G, B, A order that the
    /// domain color constructor takes.
    /// </summary>
    private static ColorRgba ToDomain(Avalonia.Media.Color color) => new(color.R, color.G, color.B, color.A);
}
