/*
 * Backs the animation inspector panel. It holds the list of animation entries for the current
 * element, the selected entry, and the form fields for adding or editing an effect: effect,
 * trigger, timing, easing, per-effect options, restart mode and target sequence. Commands are
 * assigned from outside. Most setters raise only their own change, so owners call the Notify*
 * methods to refresh derived flags after they change the entries, the selection, the effect or the
 * sequence. BuildSequenceOptions turns the selected preset's sequence descriptors into dropdown
 * items. Those items compare by value, so rebuilding an identical list leaves the bound instance
 * in place.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Media;
using Material.Icons;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels.Animation;

/// <summary>
/// 애니메이션 Inspector 뷰모델. 로컬 효과 목록과 다중 집계 선택 상태를 보유한다.
/// </summary>
public sealed class AnimationInspectorViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The collection reports item changes by itself, but HasEntries and ShowNoEntriesHint depend
    /// on its count and update only through NotifyEntriesChanged.
    /// </summary>
    public ObservableCollection<AnimationEntryItemViewModel> Entries { get; } = [];

    public bool HasEntries => Entries.Count > 0;

    public bool ShowNoEntriesHint => !HasEntries;

    private AnimationEntryItemViewModel? _selectedEntry;

    public AnimationEntryItemViewModel? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            // The check is by reference, so assigning an equal but different item instance still
            // counts as a change. The setter raises SelectedEntry and HasSelectedEntry first, then
            // HasSelection and SelectionTitle through NotifySelectionChanged.
            if (ReferenceEquals(_selectedEntry, value)) return;
            _selectedEntry = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSelectedEntry));
            NotifySelectionChanged();
        }
    }

    public bool HasSelectedEntry => SelectedEntry is not null;

    public bool HasSelection => SelectedEntry is not null;

    /// <summary>
    /// The "none" text is looked up on every read, whereas the option labels below are resolved
    /// once when the view model is constructed.
    /// </summary>
    public string SelectionTitle => SelectedEntry?.DisplayLabel ?? LocalizationManager.Get("Animation.Selection.None");

    /// <summary>Family 목록. (label, (Type, Category)) 슬롯으로 노출한다.</summary>
    public IReadOnlyList<IAnimationPreset> EffectOptions => AnimationPresetRegistry.All;

    private IAnimationPreset? _selectedEffect;

    public IAnimationPreset? SelectedEffect
    {
        get => _selectedEffect;
        set
        {
            // Only SelectedEffect is raised here. HasInteractiveSequence and SequenceOptions
            // follow the new effect only once NotifyEffectChanged is called.
            if (ReferenceEquals(_selectedEffect, value)) return;
            _selectedEffect = value;
            OnPropertyChanged();
        }
    }

    public bool HasTimingOptions => SelectedEffect is not null;

    /// <summary>트리거 옵션.</summary>
    public IReadOnlyList<AnimationTriggerOption> TriggerOptions { get; } =
    [
        new(AnimationTriggerType.WithPrevious, Resolve("Animation.Trigger.WithPrevious")),
        new(AnimationTriggerType.AfterPrevious, Resolve("Animation.Trigger.AfterPrevious")),
        new(AnimationTriggerType.OnClick, Resolve("Animation.Trigger.OnClick")),
    ];

    private AnimationTriggerOption _selectedTrigger;

    public AnimationTriggerOption SelectedTrigger
    {
        get => _selectedTrigger;
        set
        {
            // The option records have value equality, but this check is by reference, so only the
            // same list instance counts as unchanged.
            if (ReferenceEquals(_selectedTrigger, value)) return;
            _selectedTrigger = value;
            OnPropertyChanged();
        }
    }

    private double _delaySeconds;

    /// <summary>체인 시작. clamp [-10, 10].</summary>
    public double DelaySeconds
    {
        get => _delaySeconds;
        set
        {
            // The incoming value is clamped before the comparison, so a value that clamps to the
            // stored one raises nothing.
            var clamped = AnimationClamps.ClampDelay(value);
            if (_delaySeconds == clamped) return;
            _delaySeconds = clamped;
            OnPropertyChanged();
        }
    }

    private double _durationSeconds;

    /// <summary>지속. clamp [0.05, 600].</summary>
    public double DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            var clamped = AnimationClamps.ClampDuration(value);
            if (_durationSeconds == clamped) return;
            _durationSeconds = clamped;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The labels are resolved by Resolve when the instance is created, so they keep the language
    /// that was active at that point.
    /// </summary>
    public IReadOnlyList<EasingOption> EasingOptions { get; } =
    [
        new(EasingType.Linear, Resolve("Animation.Easing.Linear")),
        new(EasingType.EaseIn, Resolve("Animation.Easing.EaseIn")),
        new(EasingType.EaseOut, Resolve("Animation.Easing.EaseOut")),
        new(EasingType.EaseInOut, Resolve("Animation.Easing.EaseInOut")),
    ];

    private EasingOption _selectedEasing;

    public EasingOption SelectedEasing
    {
        get => _selectedEasing;
        set
        {
            if (ReferenceEquals(_selectedEasing, value)) return;
            _selectedEasing = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// With no effect selected, the registry is queried with AnimationType.None and the Entry
    /// category instead of a null preset.
    /// </summary>
    public bool HasEffectOptions => AnimationPresetRegistry.Resolve(SelectedEffect?.Type ?? AnimationType.None, SelectedEffect?.Category ?? AnimationCategory.Entry).HasOptions;

    /// <summary>
    /// The match is made by the text of the type slug with ordinal comparison. With no effect
    /// selected the left operand is null.
    /// </summary>
    public bool HasColorOptions => string.Equals(SelectedEffect?.Type.ToSlug(), AnimationType.TextColorChange.ToSlug(), StringComparison.Ordinal);

    public Color TargetColor { get; set; } = Colors.White;

    /// <summary>
    /// Both the FontSize and the Zoom effects show the percentage field, which is
    /// TargetFontPercent, starting at 100.
    /// </summary>
    public bool HasFontSizeOptions => string.Equals(SelectedEffect?.Type.ToSlug(), AnimationType.FontSize.ToSlug(), StringComparison.Ordinal) || string.Equals(SelectedEffect?.Type.ToSlug(), AnimationType.Zoom.ToSlug(), StringComparison.Ordinal);

    public decimal? TargetFontPercent { get; set; } = 100m;

    public bool HasEffectOptionsChanges => HasColorOptions || HasFontSizeOptions;

    private string _repeatCountText = "2";

    public string RepeatCountText
    {
        get => _repeatCountText;
        set
        {
            // SetProperty has already raised RepeatCountText; the error properties are raised only
            // when the text actually changed.
            if (SetProperty(ref _repeatCountText, value))
            {
                RaisePropertyChanged(nameof(RepeatCountError));
                RaisePropertyChanged(nameof(HasRepeatCountError));
            }
        }
    }

    public string RepeatCountError { get; set; } = string.Empty;

    public bool HasRepeatCountError => !string.IsNullOrWhiteSpace(RepeatCountError);

    public bool AutoReverse { get; set; }

    public bool RestoreAfterEffect { get; set; } = true;

    /// <summary>
    /// The list order is the order shown in the dropdown, with WhenOffscreen first.
    /// </summary>
    public IReadOnlyList<AnimationRestartOption> RestartOptions { get; } =
    [
        new(AnimationRestartMode.WhenOffscreen, Resolve("Animation.Restart.WhenOffscreen")),
        new(AnimationRestartMode.Always, Resolve("Animation.Restart.Always")),
        new(AnimationRestartMode.Never, Resolve("Animation.Restart.Never")),
    ];

    private AnimationRestartOption _selectedRestart;

    public AnimationRestartOption SelectedRestart
    {
        get => _selectedRestart;
        set
        {
            if (ReferenceEquals(_selectedRestart, value)) return;
            _selectedRestart = value;
            OnPropertyChanged();
        }
    }

    /// <summary>인터랙티브 시퀀스를 쓰는 TextPopTrigger 효과만 해당된다.</summary>
    public bool HasInteractiveSequence =>
        string.Equals(SelectedEffect?.Type.ToSlug(), AnimationType.TextPopTrigger.ToSlug(), StringComparison.Ordinal);

    /// <summary>효과 종류(<see cref="SelectedEffect"/>) 변경으로 시퀀스 목록 자체가 바뀔 때만 발행한다.
    /// 값 변경은 <see cref="NotifySequenceOptions"/> 경로를 탄다.</summary>
    public IReadOnlyList<AnimationSequenceOption> SequenceOptions { get; private set; } = [];

    private AnimationSequenceOption? _selectedSequence;

    /// <summary>신규 효과를 넣을 강조 시퀀스. <c>null</c>이면 새 효과가 만든 시퀀스에 들어간다.</summary>
    public AnimationSequenceOption? SelectedSequence
    {
        get => _selectedSequence;
        set
        {
            if (ReferenceEquals(_selectedSequence, value)) return;
            _selectedSequence = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Until the owner assigns real commands, each command property holds CommandPlaceholder.Empty
    /// instead of null, so bindings always receive an ICommand.
    /// </summary>
    public ICommand PickTriggerCommand { get; set; } = CommandPlaceholder.Empty;
    /// <summary>대상 선택 모드 취소. Esc 또는 버튼으로 호출.</summary>
    public ICommand CancelPickTriggerCommand { get; set; } = CommandPlaceholder.Empty;

    public bool IsPickingTriggerTarget { get; set; }

    public ICommand MoveEarlierCommand { get; set; } = CommandPlaceholder.Empty;
    public ICommand MoveLaterCommand { get; set; } = CommandPlaceholder.Empty;
    /// <summary>같은 Family/Category 묶음에 동일 Delay/Duration/Easing 적용.</summary>
    public ICommand SynchronizeCommand { get; set; } = CommandPlaceholder.Empty;
    public ICommand RemoveCommand { get; set; } = CommandPlaceholder.Empty;
    public ICommand ClearCommand { get; set; } = CommandPlaceholder.Empty;
    public ICommand PreviewCommand { get; set; } = CommandPlaceholder.Empty;

    /// <summary>
    /// 목록 패널 상단 "+ 애니메이션 추가" 진입점이 사용하는 후보 갱신 hook.
    /// Inspector 진입 시(<see cref="CallaVia.Studio.ViewModels.Inspector.InspectorViewModel.Show"/>) 호출된다.
    /// </summary>
    public void RefreshEffectCandidates()
    {
        // 효과 후보는 이미 AnimationPresetRegistry.All 를 통해 '라이브' 상태를 유지한다.
    }

    /// <summary>
    /// Call this after changing Entries so that the count-based flags and the selection texts are
    /// read again.
    /// </summary>
    public void NotifyEntriesChanged()
    {
        OnPropertyChanged(nameof(Entries));
        OnPropertyChanged(nameof(HasEntries));
        OnPropertyChanged(nameof(ShowNoEntriesHint));
        OnPropertyChanged(nameof(SelectionTitle));
        OnPropertyChanged(nameof(HasSelection));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => RaisePropertyChanged(propertyName);
    private void RaisePropertyChanged(string? propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Uses the default equality comparer, so for the string fields this is an ordinal value
    /// comparison. It returns true only when the field was replaced and the change was raised.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        RaisePropertyChanged(propertyName);
        return true;
    }

    public void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectionTitle));
    }

    /// <summary>
    /// SequenceEqual uses AnimationSequenceOption.Equals, so a rebuilt list with the same indexes
    /// and labels is discarded. The bound list instance then stays the same and the dropdown is not
    /// reset.
    /// </summary>
    public void NotifyEffectChanged()
    {
        OnPropertyChanged(nameof(HasInteractiveSequence));
        var options = BuildSequenceOptions(SelectedEffect);
        if (!options.SequenceEqual(SequenceOptions))
        {
            SequenceOptions = options;
            OnPropertyChanged(nameof(SequenceOptions));
        }
    }

    /// <summary>
    /// 인터랙티브 시퀀스가 없으면 "새 시퀀스" 하나, 있으면 각각 하나 + "새 시퀀스".
    /// 시퀀스 번호는 축 안의 <see cref="AnimationSequenceDescriptor.SequenceIndex"/>(0부터) 기준이다.
    /// </summary>
    private static IReadOnlyList<AnimationSequenceOption> BuildSequenceOptions(IAnimationPreset? preset)
    {
        // A null preset or a preset without sequences gives an empty array. Indexes are sorted but
        // not deduplicated, so a repeated index produces two options.
        var indexes = (preset?.Sequences ?? [])
            .OrderBy(static descriptor => descriptor.SequenceIndex)
            .Select(static descriptor => descriptor.SequenceIndex)
            .ToArray();
        // The "create next" item also uses index 0. Equality compares the index and the label, so
        // it is told apart from sequence 0 only by its label.
        var createNext = new AnimationSequenceOption(0, Resolve("Animation.Effect.SequenceCreateNext"));
        if (indexes.Length == 0) return [createNext];
        var options = new AnimationSequenceOption[indexes.Length + 1];
        for (var i = 0; i < indexes.Length; i++)
        {
            // Indexes are 0-based but shown 1-based. For example, descriptors with indexes 2 and 0
            // sort to [0, 2] and give labels formatted with 1 and 3, followed by the create-next
            // item, three options in all.
            var number = indexes[i] + 1;
            options[i] = new AnimationSequenceOption(indexes[i], string.Format(Resolve("Animation.Effect.SequenceOption"), number));
        }
        options[indexes.Length] = createNext;
        return options;
    }

    private static string Resolve(string key) => LocalizationManager.Get(key);

    /// <summary>값 속성(목표 색/% 제외)만 알리고 옵션 목록은 유지한다 — 드롭다운이 닫히지 않는다.</summary>
    public void NotifySequenceOptions()
    {
        OnPropertyChanged(nameof(SelectedSequence));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectionTitle));
    }
}

/// <summary>
/// Records give value equality and an init-only label, which is resolved when the owning list is
/// built.
/// </summary>
public sealed record AnimationTriggerOption(AnimationTriggerType Type, string Label);

/// <summary>
/// TypeOrFallback returns Type unchanged.
/// </summary>
public sealed record EasingOption(EasingType Type, string LocalizedName)
{
    public EasingType TypeOrFallback => Type;
}

public sealed record AnimationRestartOption(AnimationRestartMode Mode, string Label);

/// <summary>
/// A row in the entry list. Its ids are init-only, and the other fields are set directly by whoever
/// builds the row. Its PropertyChanged event is declared but never raised in this class, so the
/// view picks up values as they are when it binds.
/// </summary>
public sealed class AnimationEntryItemViewModel : INotifyPropertyChanged
{
    public Guid ElementId { get; init; }

    public Guid EntryId { get; init; }

    public string ElementName { get; set; } = string.Empty;

    public AnimationType EffectType { get; set; }

    public string NodeVariant { get; set; } = string.Empty;

    public AnimationCategory Category { get; init; }

    public bool IsEntryKind => Category == AnimationCategory.Entry;

    public bool IsEmphasisKind => Category == AnimationCategory.Emphasis;

    public bool IsExitKind => Category == AnimationCategory.Exit;

    public double StartTimeSeconds { get; set; }

    public double DurationSeconds { get; set; }

    public string DisplayLabel { get; set; } = string.Empty;

    public string DisplaySubLabel { get; set; } = string.Empty;

    public string TriggerLabel { get; set; } = string.Empty;

    public MaterialIconKind Icon { get; set; }

    /// <summary>친절한 진단 (요소 삭제/이동/Clamp).</summary>
    public string? DiagnosticMessage { get; set; }

    public bool HasDiagnostic => !string.IsNullOrWhiteSpace(DiagnosticMessage);

    /// <summary>학습 목표 타임라인 축 안의 시퀀스 번호(1부터). 일반 효과는 0.</summary>
    public int SequenceNumber { get; set; }

    /// <summary>
    /// SequenceNumber is 1-based here, unlike the 0-based SequenceIndex of the options. Zero or a
    /// negative value means a regular, non-interactive effect.
    /// </summary>
    public bool IsInteractive => SequenceNumber > 0;

    /// <summary>
    /// Uses invariant culture so the badge is plain digits. For example, SequenceNumber 3 gives
    /// "3", and 0 gives an empty string.
    /// </summary>
    public string AdvanceBadge => IsInteractive ? SequenceNumber.ToString(CultureInfo.InvariantCulture) : string.Empty;

    public bool IsSelected { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// A class with manual value equality rather than a record, so that the label can be set after
/// construction while equality still covers the index and the label.
/// </summary>
public sealed class AnimationSequenceOption : IEquatable<AnimationSequenceOption>
{
    public int SequenceIndex { get; }
    public string Label { get; set; }

    public AnimationSequenceOption(int sequenceIndex, string label)
    {
        SequenceIndex = sequenceIndex;
        Label = label;
    }

    /// <summary>
    /// The label is compared ordinally, so the same index with labels from different languages is
    /// not equal.
    /// </summary>
    public bool Equals(AnimationSequenceOption? other) => other is not null && SequenceIndex == other.SequenceIndex && string.Equals(Label, other.Label, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is AnimationSequenceOption other && Equals(other);

    /// <summary>
    /// Hashes the same two fields that Equals compares, so equal options give equal hashes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(SequenceIndex, Label);
}
