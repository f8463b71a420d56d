using System.ComponentModel;
using System.Globalization;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels.Animation;

/// <summary>
/// One row of the animation inspector: an animation entry of a selected element, with the labels
/// the list shows. The row follows its entry's changes and reports them to the inspector.
/// </summary>
public sealed class AnimationEntryItemViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly Action<AnimationEntryItemViewModel> _changed;
    private readonly SceneAnimationStore _store;
    private string _elementName;
    private bool _isSelected;
    private bool _disposed;

    public AnimationEntryItemViewModel(
        AnimationEntry entry,
        SceneElement element,
        string elementName,
        Action<AnimationEntryItemViewModel> changed,
        SceneAnimationStore store)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        Element = element ?? throw new ArgumentNullException(nameof(element));
        _elementName = elementName ?? string.Empty;
        _changed = changed ?? throw new ArgumentNullException(nameof(changed));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        Entry.PropertyChanged += OnEntryPropertyChanged;
    }

    public AnimationEntry Entry { get; }

    public SceneElement Element { get; }

    /// <summary>Names of trigger source elements by id, for interactive entries.</summary>
    public IReadOnlyDictionary<string, string>? TriggerSourceNames { get; init; }

    public string ElementName
    {
        get => _elementName;
        set
        {
            if (_elementName == value) return;
            _elementName = value ?? string.Empty;
            Notify(nameof(ElementName));
            Notify(nameof(TargetLabel));
            Notify(nameof(DisplaySubLabel));
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            Notify(nameof(IsSelected));
        }
    }

    /// <summary>The effect's localized name.</summary>
    public string Name => AnimationPresetLabels.Name(Entry.PresetId);

    public string DisplayLabel => Name;

    public string DisplaySubLabel => ElementName;

    public string TargetLabel => ElementName;

    public bool IsEntry => Entry.EffectiveKind == AnimationPresetKind.Entry;

    public bool IsExit => Entry.EffectiveKind == AnimationPresetKind.Exit;

    public bool IsEmphasis => Entry.EffectiveKind == AnimationPresetKind.Emphasis;

    public bool IsEntryKind => IsEntry;

    public bool IsExitKind => IsExit;

    public bool IsEmphasisKind => IsEmphasis;

    public string KindLabel => LocalizationManager.Instance.Get(Entry.EffectiveKind switch
    {
        AnimationPresetKind.Exit => "AnimationKindExit",
        AnimationPresetKind.Emphasis => "AnimationKindEmphasis",
        _ => "AnimationKindEntry",
    });

    /// <summary>The entry's place in the slide's animation order, counted from one.</summary>
    public string OrderLabel => Entry.Order.ToString(CultureInfo.CurrentCulture);

    public double DelaySeconds => Entry.Delay.TotalSeconds;

    public double DurationSeconds => Entry.Duration.TotalSeconds;

    public string TimingLabel => string.Format(CultureInfo.CurrentCulture, "{0:0.##} s · {1:0.##} s", DelaySeconds, DurationSeconds);

    public string TriggerLabel => AnimationTriggerOption.Describe(Entry, _store, TriggerSourceNames);

    public bool IsClickTrigger => Entry.Trigger == AnimationTrigger.OnClick;

    /// <summary>An interactive entry whose source element is no longer on the slide.</summary>
    public bool IsTriggerTargetMissing => Entry.Interaction is { } interaction
        && (interaction.SourceElementId is not { } id || TriggerSourceNames is null || !TriggerSourceNames.ContainsKey(id));

    public string? TriggerWarningTooltip => IsTriggerTargetMissing
        ? LocalizationManager.Instance.Get("AnimationTriggerSourceUnavailable")
        : null;

    /// <summary>Re-reads the order after the store renumbers its entries.</summary>
    public void RefreshOrder()
    {
        Notify(nameof(OrderLabel));
        Notify(nameof(TriggerLabel));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Entry.PropertyChanged -= OnEntryPropertyChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every label reads the entry, so all of them are refreshed at once.
        Notify(null);
        _changed(this);
    }

    private void Notify(string? propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
