/*
 * Animation inspector: it follows the elements selected in SelectionManager, shows as Entries the
 * current scene's animation entries that belong to those elements, and edits the selected entry
 * through the document's undoable animation operations. Binding a project subscribes to scene
 * navigation, and attaching a scene subscribes to store collection changes, schedule invalidation
 * and element changes. Each of these, and each selection change, ends in RebuildEntries or
 * NotifyEditor. NotifyEditor re-raises every editor property under _notifyingEditor, so values the
 * controls echo back are ignored. Every change runs inside a BeginBatch of _ops, mostly through
 * Edit, and is usually followed by RecomputeDurations. SelectedEntry and the shared
 * AnimationEntrySelection are kept in step in both directions.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.ViewModels.Layers;
using CallaVia.Studio.ViewModels.Managers;
using CallaVia.Studio.ViewModels.Project;
namespace CallaVia.Studio.ViewModels.Animation;

/// <summary>
/// Объединяет <see cref="SelectionManager"/>, <c>AnimationStore</c> и <see cref="IAnimationEntryService"/>
/// без наследования от UI-типов.
/// </summary>
public sealed partial class AnimationInspectorViewModel : INotifyPropertyChanged, IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
    /// <summary>
    /// Exit presets default to 400 ms and all other kinds to 600 ms.
    /// </summary>
    internal static TimeSpan DefaultDuration(AnimationPresetKind kind)
        => kind == AnimationPresetKind.Exit ? TimeSpan.FromMilliseconds(400) : TimeSpan.FromMilliseconds(600);

    private readonly ProjectViewModel _project;
    private readonly SelectionManager _selection;
    private readonly IAnimationEntryService _entryService;
    private readonly AnimationPlaybackController _playback;
    private readonly AnimationEntrySelection _entrySelection;
    private readonly INotificationService? _notifications;
    private readonly AnimationSourceNameSubscriptions _sourceNames;
    private readonly Command _removeCommand;
    private readonly Command _moveEarlierCommand;
    private readonly Command _moveLaterCommand;
    private readonly Command _previewCommand;
    private readonly Command _synchronizeCommand;
    private readonly Command _clearCommand;
    /// <summary>
    /// Diagnostics already logged. Each one is logged once for as long as it stays in the schedule.
    /// </summary>
    private readonly HashSet<AnimationScheduleDiagnostic> _reportedDiagnostics = [];

    /// <summary>
    /// Null after DetachDocument or Dispose; RequireOps throws then.
    /// </summary>
    private IUndoableSceneAnimationOperations? _ops;
    private Domain.Project.Project? _activeProject;
    private Scene? _scene;
    private bool _notifyingEditor;
    /// <summary>
    /// The element type and kind that _effectOptions was built for. The list is rebuilt only when
    /// this pair changes.
    /// </summary>
    private (ElementType ElementType, AnimationPresetKind Kind)? _effectOptionsScope;
    private IReadOnlyList<IAnimationPreset> _effectOptions = [];
    private IAnimationPreset? _selectedEffect;
    /// <summary>
    /// Raw repeat count text not yet committed; null when there is no pending draft.
    /// </summary>
    private string? _repeatCountDraft;
    private string _repeatCountError = string.Empty;
    private IReadOnlyList<SceneElement> _selected = [];
    /// <summary>
    /// Guards RebuildEntries against re-entry. It also stops the SelectedEntry setter from
    /// committing a draft or clearing _lostSelectionId during a rebuild.
    /// </summary>
    private bool _rebuilding;
    private bool _disposed;
    /// <summary>
    /// Id of a previously selected entry that vanished from the rows. If a later rebuild shows a
    /// row with that Id, the selection returns to it.
    /// </summary>
    private string? _lostSelectionId;
    private AnimationEntryItemViewModel? _selectedEntry;

    public ObservableCollection<AnimationEntryItemViewModel> Entries { get; } = [];

    /// <summary>
    /// The commands and the source name subscriptions are created before BindProject because
    /// attaching a scene immediately runs OnScheduleInvalidated, which refreshes source names and
    /// raises every command.
    /// </summary>
    public AnimationInspectorViewModel(ProjectViewModel project, SelectionManager selection, IAnimationEntryService entryService, AnimationPlaybackController playback, AnimationEntrySelection entrySelection, INotificationService? notifications = null)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _selection = selection ?? throw new ArgumentNullException(nameof(selection));
        _entryService = entryService ?? throw new ArgumentNullException(nameof(entryService));
        _playback = playback ?? throw new ArgumentNullException(nameof(playback));
        _entrySelection = entrySelection ?? throw new ArgumentNullException(nameof(entrySelection));
        _notifications = notifications;
        _ops = _project.AnimationOps;
        // Runs when watched source element names change, and updates row names and the editor.
        _sourceNames = new(() =>
        {
            RefreshElementNames();
            NotifyEditor();
        });
        EasingOptions = EasingOptionsCatalog.Build(type => ApplyEasing(type));
        _removeCommand = new(parameter => Remove(parameter as AnimationEntryItemViewModel ?? SelectedEntry), parameter => (parameter as AnimationEntryItemViewModel ?? SelectedEntry) is not null);
        _moveEarlierCommand = new(() => Move(-1), () => CanMove(-1));
        _moveLaterCommand = new(() => Move(1), () => CanMove(1));
        _previewCommand = new(Preview, () => HasEntries);
        _synchronizeCommand = new(Synchronize, CanSynchronize);
        _clearCommand = new(ClearSelection, () => HasEntries);

        BindProject(_project.Project);

        _selection.PropertyChanged += OnSelectionChanged;
        _entrySelection.PropertyChanged += OnEntrySelectionChanged;
        UpdateSelection();
    }

    public bool HasEntries => Entries.Count > 0;

    public bool HasSelection => _selected.Count > 0;

    public bool ShowNoEntriesHint => HasSelection && !HasEntries;

    /// <summary>
    /// With three selected elements the group label uses the "few" plural form.
    /// </summary>
    public string SelectionTitle => _selected.Count switch
    {
        0 => Localization.LocalizationManager.Instance.Get("AnimationNoSelection"),
        1 => NameOf(_selected[0]),
        _ => string.Format(CultureInfo.CurrentCulture, Localization.LocalizationManager.Instance.Get("AnimationSelectionGroup"), _selected.Count, PluralElements(_selected.Count))
    };

    /// <summary>
    /// Offers only presets that apply to every selected element; the list is empty when nothing is
    /// selected.
    /// </summary>
    public IReadOnlyList<IAnimationPreset> PresetsFor(AnimationPresetKind kind)
        => [.. AnimationPresetCatalog.VisualPresets.Where(preset => preset.Kind == kind && _selected.Count > 0 && _selected.All(e => preset.AppliesTo(e.Type)))];

    public AnimationEntryItemViewModel? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            if (ReferenceEquals(_selectedEntry, value)) return;
            var document = _scene;
            var previous = _selectedEntry;
            // Any pick in progress ends, and the draft of the outgoing entry is committed before
            // the switch, because CommitRepeatCount writes to the entry that is still selected.
            CancelTriggerTargetPick();
            if (!_rebuilding) CommitRepeatCount();
            // Committing can rebuild the rows, change the selection or move to another scene. In
            // that case this assignment is dropped. After disposal only null can be assigned.
            if (!ReferenceEquals(document, _scene) || !ReferenceEquals(_selectedEntry, previous) || value is not null && _disposed) return;
            ResetRepeatDraft();
            if (!_rebuilding)
                _lostSelectionId = null;
            if (_selectedEntry is not null) _selectedEntry.IsSelected = false;
            _selectedEntry = value;
            if (_selectedEntry is not null) _selectedEntry.IsSelected = true;
            // Publishes the choice to the shared selection. OnEntrySelectionChanged then sees the
            // same reference and does nothing.
            _entrySelection.SelectedEntry = value?.Entry;
            Notify(nameof(SelectedEntry));
            NotifyEditor();
        }
    }

    public bool HasSelectedEntry => SelectedEntry is not null;

    public bool HasTimingOptions => SelectedEntry?.Entry.PlaybackMode == AnimationPlaybackMode.PropertySequence;

    public IReadOnlyList<IAnimationPreset> EffectOptions => _effectOptions;

    /// <summary>
    /// Requires the entry to still be in the store, its element to be unlocked and in the scene,
    /// the preset to apply to the element type, and the catalog to agree on the preset kind.
    /// Same-kind changes and sequence entries are always allowed.
    /// </summary>
    public bool CanChangeEffect(IAnimationPreset preset)
    {
        if (_disposed || _scene is not { } scene) return false;
        var item = SelectedEntry;
        if (item is null || IndexInStore(scene, item.Entry) < 0 || item.Element.IsLocked || !scene.Elements.Contains(item.Element) || !preset.AppliesTo(item.Element.Type)) return false;
        var entry = item.Entry;
        if (AnimationPresetCatalog.FindById(preset.Id)?.Kind != preset.Kind) return false;
        if (preset.Kind == entry.Kind || entry.IsSequence) return true;
        // Смена фазы не допускается, пока на запись ссылаются другие записи сцены.
        return entry.TriggerRefOrder is null && !scene.AnimationStore.Entries.Any(candidate => candidate.ReferenceEntryId == entry.Id || candidate.PlaybackMode != AnimationPlaybackMode.Effect && candidate.TriggerRefOrder == entry.Order);
    }

    public bool ChangeEffect(IAnimationPreset preset)
    {
        if (!CanChangeEffect(preset) || SelectedEntry is not { } item || _scene is not { } scene || item.Entry.PresetId == preset.Id) return false;
        var old = item.Entry;
        if (old.Kind == preset.Kind)
        {
            Edit(item, nameof(Localization.ILocalizationService.AnimationEditEffect), entry =>
            {
                entry.PresetId = preset.Id;
                // Switching a sequence entry to "none.in" or "none.out" zeroes its duration.
                // Returning true, with the preset changed, makes Edit rematerialize the entry.
                if (entry.IsSequence && preset.Id is "none.in" or "none.out") entry.Duration = TimeSpan.Zero;
                return true;
            });
        }
        else
        {
            // При смене фазы запись заменяется новой и материализуется заново.
            var replacement = new AnimationEntry(old.ElementId, preset.Id, preset.Kind, old.IsSequence && preset.Id is "none.in" or "none.out" ? TimeSpan.Zero : old.Duration, old.Delay, old.Trigger, old.TriggerRefOrder, old.Id, old.EasingOverride, old.PlaybackMode)
            {
                ReferenceEntryId = old.ReferenceEntryId,
                Interaction = old.Interaction,
                Timing = old.Timing,
                AnchorBounds = old.AnchorBounds,
                // Новая запись сохраняет принадлежность к папке.
                FolderId = old.FolderId,
                FolderName = old.FolderName,
            };
            // Playback stops before the store is changed structurally.
            _playback.Stop();
            using (RequireOps().BeginBatch(scene, Localization.LocalizationManager.Instance.Get("AnimationEditEffect")))
            {
                try
                {
                    scene.AnimationStore.ReplaceEntry(old, replacement);
                    _entryService.RematerializeEntry(scene, replacement);
                }
                catch
                {
                    // If rematerializing fails, the old entry is put back before the exception
                    // propagates, and the batch still closes.
                    if (scene.AnimationStore.Entries.Contains(replacement))
                        scene.AnimationStore.ReplaceEntry(replacement, old);
                    throw;
                }
            }
            // The replacement's row is found by Id after the store change has rebuilt the rows.
            SelectedEntry = Entries.FirstOrDefault(row => row.Entry.Id == replacement.Id);
        }
        _playback.RecomputeDurations();
        Preview();
        return true;
    }

    public IAnimationPreset? SelectedEffect
    {
        get => _selectedEffect;
        set
        {
            // Picking a preset in the view calls ChangeEffect. The getter's value is set only by
            // NotifyEditor.
            if (!_notifyingEditor && value is not null && SelectedEntry is { } item && value.Id != item.Entry.PresetId) ChangeEffect(value);
        }
    }

    public IReadOnlyList<AnimationTriggerOption> TriggerOptions
    {
        get
        {
            AnimationTriggerOption Option(AnimationTrigger trigger)
                => new(trigger, null, trigger == AnimationTrigger.Interaction && HasInteractiveSequence
                    ? Localization.LocalizationManager.Instance.Get("AnimationStartBranch")
                    : AnimationTriggerOption.Describe(trigger, null));

            var options = new List<AnimationTriggerOption>
            {
                Option(AnimationTrigger.WithPrevious),
                Option(AnimationTrigger.AfterPrevious),
                Option(AnimationTrigger.Interaction),
            };
            // AfterReference is offered only to entries outside an interactive sequence, which
            // matches the check in the SelectedTrigger setter.
            if (SelectedEntry?.Entry.Interaction is null)
                options.Insert(0, Option(AnimationTrigger.AfterReference));

            var selected = SelectedEntry?.Entry;
            // An index trigger gets an extra option carrying the current reference order, so it
            // can be shown and reselected.
            if (selected?.Trigger is AnimationTrigger.AfterIndex or AnimationTrigger.WithIndex)
                options.Add(new(selected.Trigger, ReferenceOrder(selected), AnimationTriggerOption.Describe(selected.Trigger, ReferenceOrder(selected))));
            return options;
        }
    }

    public AnimationTriggerOption? SelectedTrigger
    {
        get
        {
            var item = SelectedEntry;
            if (item is null) return null;
            // An option without a reference order matches on the trigger alone.
            return TriggerOptions.FirstOrDefault(o =>
                o.Trigger == item.Entry.Trigger && (o.ReferenceOrder.HasValue
                    ? o.ReferenceOrder == ReferenceOrder(item.Entry)
                    : true));
        }
        set
        {
            if (_notifyingEditor || value is null || SelectedEntry is not { } item) return;
            if (item.Entry.Interaction is not null && value.Trigger == AnimationTrigger.AfterReference) return;
            if (value.Trigger == item.Entry.Trigger && value.ReferenceOrder == ReferenceOrder(item.Entry)) return;
            Edit(item, nameof(Localization.ILocalizationService.AnimationEditStart), entry =>
            {
                entry.Trigger = value.Trigger;
                // Effect-mode entries store the reference as an entry Id resolved from the order;
                // other modes store the order itself. Returning false skips the timing update, so
                // durations are recomputed below.
                if (entry.PlaybackMode == AnimationPlaybackMode.Effect)
                    entry.ReferenceEntryId = value.ReferenceOrder is { } order ? _scene?.AnimationStore.GetEntryByOrder(order)?.Id : null;
                else
                    entry.TriggerRefOrder = value.ReferenceOrder;
                return false;
            });
            _playback.RecomputeDurations();
        }
    }

    private int? ReferenceOrder(AnimationEntry entry)
    {
        // The inverse of the setter: Effect-mode entries map their referenced Id back to that
        // entry's current Order.
        if (entry.PlaybackMode != AnimationPlaybackMode.Effect)
            return entry.TriggerRefOrder;
        var scene = _scene;
        return scene is null ? null : scene.AnimationStore.Entries.FirstOrDefault(candidate => candidate.Id == entry.ReferenceEntryId)?.Order;
    }

    public double DelaySeconds
    {
        get => SelectedEntry?.Entry.Delay.TotalSeconds ?? 0;
        set
        {
            if (_notifyingEditor || SelectedEntry is not { } item || !double.IsFinite(value)) return;
            // Non-finite input is ignored and the rest is clamped to 0..MaxTiming, so -2 becomes
            // 0.
            var delay = TimeSpan.FromSeconds(Math.Clamp(value, 0, AnimationEntry.MaxTiming.TotalSeconds));
            if (delay == item.Entry.Delay) return;
            Edit(item, nameof(Localization.ILocalizationService.AnimationEditDelay), entry =>
            {
                entry.Delay = delay;
                return true;
            });
            _playback.RecomputeDurations();
        }
    }

    public double DurationSeconds
    {
        get => SelectedEntry?.Entry.Duration.TotalSeconds ?? 0;
        set
        {
            if (_notifyingEditor || SelectedEntry is not { } item || !double.IsFinite(value)) return;
            var duration = TimeSpan.FromSeconds(Math.Clamp(value, 0, AnimationEntry.MaxTiming.TotalSeconds));
            if (duration == item.Entry.Duration) return;
            Edit(item, nameof(Localization.ILocalizationService.AnimationEditDuration), entry =>
            {
                entry.Duration = duration;
                return true;
            });
            _playback.RecomputeDurations();
        }
    }

    public string RepeatCountText
    {
        // Shows the pending draft if there is one, otherwise the stored count, which is 1 when
        // nothing is selected.
        get => _repeatCountDraft ?? (SelectedEntry?.Entry.Timing.RepeatCount ?? 1).ToString(CultureInfo.CurrentCulture);
        set
        {
            if (_notifyingEditor || !HasTimingOptions || value == RepeatCountText) return;
            // The setter only stores the draft and clears the error. The value reaches the entry
            // in CommitRepeatCount.
            _repeatCountDraft = value ?? string.Empty;
            RepeatCountError = string.Empty;
            Notify(nameof(RepeatCountText));
        }
    }

    public string RepeatCountError
    {
        get => _repeatCountError;
        private set
        {
            if (_repeatCountError == value) return;
            _repeatCountError = value;
            Notify(nameof(RepeatCountError));
            Notify(nameof(HasRepeatCountError));
        }
    }

    public bool HasRepeatCountError => RepeatCountError.Length > 0;

    public void CommitRepeatCount()
    {
        if (_repeatCountDraft is null || _notifyingEditor || !HasTimingOptions || SelectedEntry is not { } item || _scene is not { } scene || IndexInStore(scene, item.Entry) < 0) return;
        // Parsing uses the current culture, so "2,5" is read as 2.5 in a culture with a decimal
        // comma. Zero, negative, non-finite or unreadable input sets an error and keeps the draft.
        if (!double.TryParse(_repeatCountDraft, NumberStyles.Float, CultureInfo.CurrentCulture, out var repeatCount) || !double.IsFinite(repeatCount) || repeatCount <= 0)
        {
            RepeatCountError = Localization.LocalizationManager.Instance.Get("AnimationRepeatInvalid");
            return;
        }
        // The draft is cleared before the edit because the refresh after the edit reads
        // RepeatCountText.
        ResetRepeatDraft();
        UpdateTiming(item, new AnimationTimingOptions(repeatCount, item.Entry.Timing.AutoReverse, item.Entry.Timing.Fill));
        Notify(nameof(RepeatCountText));
    }

    private void ResetRepeatDraft()
    {
        _repeatCountDraft = null;
        RepeatCountError = string.Empty;
    }

    public bool AutoReverse
    {
        get => SelectedEntry?.Entry.Timing.AutoReverse ?? false;
        set
        {
            if (_notifyingEditor || !HasTimingOptions || SelectedEntry is not { } item) return;
            UpdateTiming(item, new(item.Entry.Timing.RepeatCount, value, item.Entry.Timing.Fill));
        }
    }

    public bool RestoreAfterEffect
    {
        // Restore is true only for AnimationFillMode.Restore; the setter writes Restore or Hold.
        get => SelectedEntry?.Entry.Timing.Fill == AnimationFillMode.Restore;
        set
        {
            if (_notifyingEditor || !HasTimingOptions || SelectedEntry is not { } item) return;
            UpdateTiming(item, new(item.Entry.Timing.RepeatCount, item.Entry.Timing.AutoReverse, value ? AnimationFillMode.Restore : AnimationFillMode.Hold));
        }
    }

    private void UpdateTiming(AnimationEntryItemViewModel item, AnimationTimingOptions timing)
    {
        if (item.Entry.Timing == timing) return;
        Edit(item, nameof(Localization.ILocalizationService.AnimationEditTimingHistory), entry =>
        {
            entry.Timing = timing;
            return false;
        });
        _playback.RecomputeDurations();
    }

    public IReadOnlyList<EasingOption> EasingOptions { get; }

    public EasingOption? SelectedEasing
    {
        get
        {
            var item = SelectedEntry;
            if (item is null) return null;
            // A null EasingOverride matches an option whose Type is null, if the list has one.
            return EasingOptions.FirstOrDefault(o => o.Type == item.Entry.EasingOverride);
        }
        set
        {
            if (value is not null)
                ApplyEasing(value.Type);
        }
    }

    public ICommand RemoveCommand => _removeCommand;
    public ICommand MoveEarlierCommand => _moveEarlierCommand;
    public ICommand MoveLaterCommand => _moveLaterCommand;
    public ICommand PreviewCommand => _previewCommand;
    public ICommand SynchronizeCommand => _synchronizeCommand;
    public ICommand ClearCommand => _clearCommand;

    public IReadOnlyList<AnimationEntry> AddAnimation(IAnimationPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        if (_scene is not { } scene) return [];
        // Кнопки не забирают фокус у поля числа повторов,
        // поэтому активный драфт должен закрепиться до любого изменения записей.
        CommitRepeatCount();
        // Only elements the preset applies to get an entry; with none, nothing is created.
        var elements = _selected.Where(element => preset.AppliesTo(element.Type)).ToArray();
        if (elements.Length == 0) return [];
        var source = SelectedEntry?.Entry.Interaction;
        // Checks whether the selected entry's sequence, or the main timeline when there is no
        // sequence, already has an Entry-phase animation.
        var sequenceExists = scene.AnimationStore.Entries.Any(e => e.EffectiveKind == AnimationPresetKind.Entry && e.Interaction?.SequenceId == source?.SequenceId);
        var created = new List<AnimationEntry>(elements.Length);
        _playback.Stop();
        using (RequireOps().BeginBatch(scene, Localization.LocalizationManager.Instance.Get("AnimationAddHistory")))
        {
            for (var index = 0; index < elements.Length; index++)
            {
                // The first new entry starts AfterPrevious if that sequence already has an
                // Entry-phase animation, otherwise on Interaction. The rest start WithPrevious, so
                // they run together.
                var trigger = index > 0 ? AnimationTrigger.WithPrevious
                    : sequenceExists ? AnimationTrigger.AfterPrevious
                    : AnimationTrigger.Interaction;
                var entry = new AnimationEntry(elements[index].Id, preset.Id, preset.Kind,
                    preset.Id is "none.in" or "none.out" ? TimeSpan.Zero : DefaultDuration(preset.Kind),
                    TimeSpan.Zero, trigger, null,
                    playbackMode: AnimationPlaybackMode.Effect)
                {
                    Interaction = source,
                };
                created.Add(_entryService.AddEntry(scene, entry));
            }
        }
        _playback.RecomputeDurations();
        // The first created entry is selected and previewed.
        SelectedEntry = Entries.FirstOrDefault(item => ReferenceEquals(item.Entry, created[0]));
        Preview();
        return created;
    }

    public void Remove(AnimationEntryItemViewModel? item)
    {
        if (item is null || _scene is null) return;
        var index = Entries.IndexOf(item);
        _playback.Stop();
        using (RequireOps().BeginBatch(_scene, Localization.LocalizationManager.Instance.Get("AnimationRemoveHistory")))
            _entryService.RemoveEntry(_scene, item.Entry);
        _playback.RecomputeDurations();
        // Selects the row now at the removed index, clamped to the list; removing the last of
        // three rows (index 2) selects index 1.
        if (Entries.Count > 0) SelectedEntry = Entries[Math.Clamp(index, 0, Entries.Count - 1)];
    }

    private bool CanMove(int direction)
    {
        if (SelectedEntry is not { } item || _scene is not { } scene) return false;
        var index = IndexInStore(scene, item.Entry);
        // MoveTarget skips entries of other sequences, so moving steps to the next entry in the
        // same sequence.
        var target = MoveTarget(scene, index, direction);
        return index >= 0 && target >= 0 && target < scene.AnimationStore.Entries.Count;
    }

    private void Move(int direction)
    {
        if (!CanMove(direction) || SelectedEntry is not { } item || _scene is not { } scene) return;
        var index = IndexInStore(scene, item.Entry);
        using (RequireOps().BeginBatch(scene, Localization.LocalizationManager.Instance.Get("AnimationReorderHistory")))
            _entryService.MoveEntry(scene, index, MoveTarget(scene, index, direction));
        _playback.RecomputeDurations();
        RebuildEntries();
    }

    public bool ReorderEntry(AnimationEntry entry, AnimationEntry target, bool after)
    {
        if (_scene is not { } scene || ReferenceEquals(entry, target) || entry.Interaction?.SequenceId != target.Interaction?.SequenceId) return false;
        var index = IndexInStore(scene, entry);
        var targetIndex = IndexInStore(scene, target);
        if (index < 0 || targetIndex < 0) return false;
        // Converts target and side into a final index. With the entry at 1 and "after" a target at
        // 4, the request is 5; removing the entry first shifts the later items down, which gives
        // 4.
        var requestedIndex = targetIndex + (after ? 1 : 0);
        if (index < requestedIndex) requestedIndex--;
        if (requestedIndex == index) return false;

        _playback.Stop();
        using (RequireOps().BeginBatch(scene, Localization.LocalizationManager.Instance.Get("AnimationReorderHistory")))
            _entryService.MoveEntry(scene, index, requestedIndex);
        _playback.RecomputeDurations();
        RebuildEntries();
        SelectedEntry = Entries.FirstOrDefault(item => item.Entry.Id == entry.Id);
        return true;
    }

    /// <summary>
    /// Compares by reference, since a replaced entry can carry the same Id as its predecessor.
    /// </summary>
    private static int IndexInStore(Scene scene, AnimationEntry entry)
    {
        var entries = scene.AnimationStore.Entries;
        for (var i = 0; i < entries.Count; i++) if (ReferenceEquals(entries[i], entry)) return i;
        return -1;
    }

    private static int MoveTarget(Scene scene, int index, int direction)
    {
        var entries = scene.AnimationStore.Entries;
        if (index < 0) return -1;
        var source = entries[index].Interaction?.SequenceId;
        for (var i = index + direction; i >= 0 && i < entries.Count; i += direction)
            if (entries[i].Interaction?.SequenceId == source)
                return i;
        return -1;
    }

    private void Preview()
    {
        // A sequence entry is previewed by triggering its source element, any other entry by
        // playing its phase, and the whole cycle when no entry is selected.
        if (SelectedEntry?.Entry.Interaction?.SourceElementId is { } sourceId)
        {
            _playback.Stop();
            _playback.TryTriggerElement(sourceId);
        }
        else if (SelectedEntry is { } item) PlayPhase(item.Entry.EffectiveKind);
        else _playback.PlayCycle();
    }

    private void PlayPhase(AnimationPresetKind kind)
    {
        switch (kind)
        {
            case AnimationPresetKind.Entry:
                _playback.PlayEntry();
                break;
            case AnimationPresetKind.Emphasis:
                _playback.PlayEmphasis();
                break;
            case AnimationPresetKind.Exit:
                _playback.PlayExit();
                break;
        }
    }

    private bool CanSynchronize()
    {
        // Needs at least two selected elements whose entries share a phase and a sequence.
        if (_selected.Count < 2 || _scene is not { } scene) return false;
        var ids = _selected.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        return scene.AnimationStore.Entries.Where(e => ids.Contains(e.ElementId))
            .GroupBy(e => (e.EffectiveKind, SequenceId: e.Interaction?.SequenceId))
            .Any(g => g.Select(e => e.ElementId).Distinct(StringComparer.Ordinal).Count() > 1);
    }

    private void Synchronize()
    {
        if (_scene is not { } scene) return;
        if (!RequireOps().SynchronizeSelectedAnimations(scene, [.. _selected.Select(e => e.Id)])) return;
        _playback.RecomputeDurations();
        RaiseCommands();
    }

    private void ClearSelection()
    {
        if (_scene is not { } scene || _selected.Count == 0) return;
        var ids = _selected.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        _playback.Stop();
        using (RequireOps().BeginBatch(scene, Localization.LocalizationManager.Instance.Get("AnimationClearHistory")))
        {
            var entries = scene.AnimationStore.Entries;
            // Walks backwards so that each removal does not shift entries not yet visited.
            for (var index = entries.Count - 1; index >= 0; index--)
                if (ids.Contains(entries[index].ElementId))
                    _entryService.RemoveEntry(scene, entries[index]);
        }
        _playback.RecomputeDurations();
    }

    private void ApplyEasing(EasingType? type)
    {
        if (SelectedEntry is not { } item || item.Entry.EasingOverride == type) return;
        Edit(item, nameof(Localization.ILocalizationService.AnimationEditEasing), entry =>
        {
            entry.EasingOverride = type;
            return true;
        });
    }

    /// <summary>Правка записи одной исторической операцией, обратимой целиком.</summary>
    private void Edit(AnimationEntryItemViewModel item, string historyKey, Func<AnimationEntry, bool> mutate)
    {
        if (_scene is not { } scene || IndexInStore(scene, item.Entry) < 0) return;
        using (RequireOps().BeginBatch(scene, Localization.LocalizationManager.Instance.Get(historyKey)))
        {
            // The old values are kept so that a timing update rejected with ArithmeticException
            // can be rolled back inside the same batch.
            var oldDuration = item.Entry.Duration;
            var oldDelay = item.Entry.Delay;
            var oldEasing = item.Entry.EasingOverride;
            var oldPresetId = item.Entry.PresetId;
            if (mutate(item.Entry))
            {
                if (item.Entry.PresetId == oldPresetId)
                {
                    try
                    {
                        _entryService.UpdateEntryTiming(scene, item.Entry, oldDuration, oldEasing != item.Entry.EasingOverride);
                    }
                    catch (ArithmeticException exception)
                    {
                        // Отклонённая правка тайминга откатывается к прежним значениям.
                        Engine.Diagnostics.DiagnosticsLogger.Warn("AnimationInspector", $"Timing edit rejected: {exception}");
                        // Only duration, delay and easing are restored, since this branch runs
                        // only when the preset did not change.
                        item.Entry.Duration = oldDuration;
                        item.Entry.Delay = oldDelay;
                        item.Entry.EasingOverride = oldEasing;
                        _notifications?.ShowError(Localization.LocalizationManager.Instance.Get("AnimationTimingEditErrorTitle"), Localization.LocalizationManager.Instance.Get("AnimationTimingEditErrorMessage"));
                    }
                }
                else _entryService.RematerializeEntry(scene, item.Entry);
            }
        }
        // The editor refresh runs after the batch has closed.
        NotifyEditor();
    }

    private IUndoableSceneAnimationOperations RequireOps()
        => _ops ?? throw new InvalidOperationException("Инспектор анимации не подключён к истории документа.");

    public void AttachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The draft is committed against the old document before the history is swapped.
        CommitRepeatCount();
        ResetRepeatDraft();
        var ops = _ops;
        // The new history is set before binding so the scene attach already uses it. If binding
        // fails, the previous history is restored.
        _ops = document.UndoServices.AnimationOps;
        try { BindProject(document.Project); }
        catch { _ops = ops; throw; }
        UpdateSelection();
    }

    public void DetachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Only the currently bound document can be detached.
        if (!ReferenceEquals(_activeProject, document.Project)) throw new InvalidOperationException("Нельзя отсоединить документ, который не привязан к инспектору анимации.");
        UnbindProject();
        _ops = null;
    }

    private void BindProject(Domain.Project.Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Rebinding the same project does nothing.
        if (ReferenceEquals(_activeProject, project)) return;
        UnbindProject();
        _activeProject = project;
        _activeProject.SceneNavigated += OnSceneNavigated;
        AttachScene();
    }

    private void UnbindProject()
    {
        if (_activeProject is null) return;
        _activeProject.SceneNavigated -= OnSceneNavigated;
        DetachScene();
        _activeProject = null;
        // With _scene already null, this rebuild empties the rows.
        RebuildEntries();
    }

    private void OnSceneNavigated(object? sender, SceneNavigationEvent e)
    {
        DetachScene();
        AttachScene();
        UpdateSelection();
    }

    private void AttachScene()
    {
        // Only the current scene is observed; scene navigation detaches and attaches again.
        _scene = _activeProject?.CurrentScene;
        if (_scene is null) return;
        _scene.AnimationStore.Entries.CollectionChanged += OnEntriesChanged;
        _scene.AnimationStore.ScheduleInvalidated += OnScheduleInvalidated;
        _scene.ElementsChanged += OnSceneElementsChanged;
        // Runs once right away to sync source names, diagnostics, row order and the editor with
        // the new scene.
        OnScheduleInvalidated();
    }

    private void DetachScene()
    {
        // The draft is committed while _scene is still set, because CommitRepeatCount requires a
        // scene.
        CancelTriggerTargetPick();
        CommitRepeatCount();
        ResetRepeatDraft();
        var scene = _scene;
        _scene = null;
        _sourceNames.Refresh(null);
        _lostSelectionId = null;
        if (scene is null) return;
        scene.AnimationStore.Entries.CollectionChanged -= OnEntriesChanged;
        scene.AnimationStore.ScheduleInvalidated -= OnScheduleInvalidated;
        scene.ElementsChanged -= OnSceneElementsChanged;
        _reportedDiagnostics.Clear();
    }

    private void OnScheduleInvalidated()
    {
        if (_scene is not { } scene) return;
        _sourceNames.Refresh(scene);
        // Диагностики расписания — не пользовательские ошибки, но не должны исчезать без следа.
        var diagnostics = scene.AnimationStore.Schedule.Diagnostics;
        foreach (var diagnostic in diagnostics)
            if (_reportedDiagnostics.Add(diagnostic))
                Engine.Diagnostics.DiagnosticsLogger.Warn("Animations", $"{diagnostic.Code}: entry={diagnostic.EntryId}");
        _reportedDiagnostics.IntersectWith(diagnostics);
        foreach (var item in Entries) item.RefreshOrder();
        // A pick ends if its entry has left the store.
        if (_pickEntry is not null && IndexInStore(scene, _pickEntry) < 0) CancelTriggerTargetPick();
        NotifyEditor();
    }

    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e) => RebuildEntries();

    private void OnSceneElementsChanged(object? sender, SceneElementChangedEventArgs e)
    {
        // Adding, removing, rebuilding or restoring elements changes per-type ordinals, so names
        // are recomputed. Other changes only refresh row order.
        if (e.ChangeType is SceneElementChangeType.Added or SceneElementChangeType.Removed or SceneElementChangeType.Rebuilt or SceneElementChangeType.Restored)
        {
            // Порядковые номера в именах элементов зависят от состава сцены.
            RefreshElementNames();
        }
        else
        {
            foreach (var item in Entries) item.RefreshOrder();
        }
        NotifyEditor();
    }

    private void OnSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SelectionManager.SelectedElements)) UpdateSelection();
    }

    private void OnEntrySelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        var entry = _entrySelection.SelectedEntry;
        // A null shared selection is ignored, and the inspector keeps its own selection.
        if (entry is null || ReferenceEquals(SelectedEntry?.Entry, entry)) return;
        var item = Entries.FirstOrDefault(i => ReferenceEquals(i.Entry, entry));
        if (item is not null) SelectedEntry = item;
    }

    private void UpdateSelection()
    {
        CommitRepeatCount();
        var sceneElements = _scene?.Elements;
        // Only selected elements that belong to the current scene count.
        _selected = sceneElements is null ? [] : (_selection.SelectedElements ?? []).Where(element => sceneElements.Contains(element)).ToArray();
        Notify(nameof(HasSelection));
        Notify(nameof(SelectionTitle));
        RebuildEntries();
    }

    private void RebuildEntries()
    {
        // Re-entrant calls, such as one from the SelectedEntry setter, return at once.
        if (_rebuilding) return;
        _rebuilding = true;
        try
        {
            var previousId = SelectedEntry?.Entry;
            // Row view models are reused by entry reference. New rows are created for new entries
            // and leftovers are disposed.
            var existing = new Dictionary<AnimationEntry, AnimationEntryItemViewModel>(ReferenceEqualityComparer.Instance);
            foreach (var item in Entries) existing[item.Entry] = item;
            var selectedIds = _selected.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
            var selectedById = _selected.ToDictionary(e => e.Id, StringComparer.Ordinal);
            var rows = new List<AnimationEntryItemViewModel>();
            if (_scene is { } scene)
            {
                // Строки идут в порядке записей сцены, а не в порядке выбора элементов.
                var typeOrdinals = ElementDisplayNames.TypeOrdinals(scene.Elements);
                foreach (var entry in scene.AnimationStore.Entries)
                {
                    if (!selectedIds.Contains(entry.ElementId)) continue;
                    if (existing.Remove(entry, out var reusableItem))
                        rows.Add(reusableItem);
                    else
                    {
                        var element = selectedById[entry.ElementId];
                        rows.Add(new AnimationEntryItemViewModel(entry, element, ElementDisplayNames.Resolve(element, typeOrdinals.GetValueOrDefault(element, 1)), OnItemChanged, scene.AnimationStore)
                        { TriggerSourceNames = _sourceNames.Names });
                    }
                }
            }
            foreach (var removed in existing.Values) removed.Dispose();
            // Clearing and refilling raises a change for each row.
            Entries.Clear();
            foreach (var row in rows)
            {
                row.RefreshOrder();
                Entries.Add(row);
            }
            AnimationEntryItemViewModel? selected = null;
            // Selection priority: a remembered lost Id, then the shared selection by reference,
            // then the previous entry by reference, then the previous entry by Id.
            if (_lostSelectionId is { } lostId)
            {
                if (rows.FirstOrDefault(i => i.Entry.Id == lostId) is { } restored)
                {
                    selected = restored;
                    _lostSelectionId = null;
                }
            }
            // Запись сцены может быть заменена новым объектом с тем же Id.
            var sharedEntry = _entrySelection.SelectedEntry;
            selected ??= (sharedEntry is null ? null : rows.FirstOrDefault(i => ReferenceEquals(i.Entry, sharedEntry)))
                ?? (previousId is null ? null : rows.FirstOrDefault(i => ReferenceEquals(i.Entry, previousId)));
            if (selected is null && previousId is not null)
            {
                selected = rows.FirstOrDefault(i => i.Entry.Id == previousId.Id);
                // If nothing matches, the previous Id is remembered, so a later rebuild, for
                // example after an undo, can restore it.
                if (selected is null && _lostSelectionId is null) _lostSelectionId = previousId.Id;
            }
            // Without a match the first row is selected, or none when there are no rows.
            if (!ReferenceEquals(SelectedEntry, selected) || selected is null)
                SelectedEntry = selected ?? rows.FirstOrDefault();
            Notify(nameof(HasEntries));
            Notify(nameof(ShowNoEntriesHint));
            NotifyEditor();
        }
        finally
        {
            _rebuilding = false;
        }
    }

    private void RefreshElementNames()
    {
        if (_scene is not { } scene) return;
        var typeOrdinals = ElementDisplayNames.TypeOrdinals(scene.Elements);
        foreach (var item in Entries)
        {
            item.ElementName = ElementDisplayNames.Resolve(item.Element, typeOrdinals.GetValueOrDefault(item.Element, 1));
            item.RefreshOrder();
        }
        Notify(nameof(SelectionTitle));
    }

    private void OnItemChanged(AnimationEntryItemViewModel item)
    {
        if (ReferenceEquals(item, SelectedEntry)) NotifyEditor();
    }

    private void NotifyEditor()
    {
        // The previous flag value is restored afterwards, so a nested refresh does not clear the
        // guard of an outer one.
        var suspended = _notifyingEditor;
        _notifyingEditor = true;
        try
        {
            Notify(nameof(HasSelectedEntry));
            Notify(nameof(HasTimingOptions));
            NotifyInteractionEditor();
            var scopedEffect = SelectedEntry is { } scopedItem ? (scopedItem.Element.Type, scopedItem.Entry.Kind) : ((ElementType ElementType, AnimationPresetKind Kind)?)null;
            // The preset list is rebuilt only when the element type or kind changes. The selected
            // effect is cleared and announced first so a combo box does not hold a preset missing
            // from the new list.
            if (scopedEffect != _effectOptionsScope)
            {
                _selectedEffect = null;
                Notify(nameof(SelectedEffect));
                _effectOptionsScope = scopedEffect;
                _effectOptions = scopedEffect is { } scope
                    ? [.. AnimationPresetCatalog.VisualPresets.Where(p => p.Kind == scope.Kind && p.AppliesTo(scope.ElementType))]
                    : [];
            }
            Notify(nameof(EffectOptions));
            _selectedEffect = SelectedEntry is { } selectedItem ? AnimationPresetCatalog.FindById(selectedItem.Entry.PresetId) : null;
            Notify(nameof(SelectedEffect));
            NotifyEffectOptions();
            Notify(nameof(TriggerOptions));
            Notify(nameof(SelectedTrigger));
            Notify(nameof(DelaySeconds));
            Notify(nameof(DurationSeconds));
            Notify(nameof(RepeatCountText));
            Notify(nameof(AutoReverse));
            Notify(nameof(RestoreAfterEffect));
            Notify(nameof(SelectedEasing));
            RaiseCommands();
        }
        finally
        {
            _notifyingEditor = suspended;
        }
    }

    private void RaiseCommands()
    {
        _removeCommand.RaiseCanExecuteChanged();
        _moveEarlierCommand.RaiseCanExecuteChanged();
        _moveLaterCommand.RaiseCanExecuteChanged();
        _previewCommand.RaiseCanExecuteChanged();
        _synchronizeCommand.RaiseCanExecuteChanged();
        _clearCommand.RaiseCanExecuteChanged();
    }

    private string NameOf(SceneElement element)
    {
        var ordinal = _scene is { } scene ? ElementDisplayNames.TypeOrdinals(scene.Elements).GetValueOrDefault(element, 1) : 1;
        return ElementDisplayNames.Resolve(element, ordinal);
    }

    /// <summary>
    /// Chooses one of three plural forms: 1 and 21 take the singular form; 2 to 4 and 22 to 24 take
    /// the "few" form; 5 to 20, 25 and 111 take the "many" form.
    /// </summary>
    private static string PluralElements(int count) => Localization.LocalizationManager.Instance.Get(
        (count % 10 == 1 && count % 100 != 11) ? "AnimationElementSingular"
        : count % 10 is >= 2 and <= 4 && count % 100 is < 10 or >= 20 ? "AnimationElementFew"
        : "AnimationElementMany");

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Every name is raised, followed by its aliases from AliasesOf.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        foreach (var alias in AliasesOf(name))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(alias));
    }

    public void Dispose()
    {
        // Must run on the UI thread; VerifyAccess throws otherwise.
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        if (_disposed) return;
        _disposed = true;
        // The draft is discarded rather than committed, so the CommitRepeatCount call during
        // unbinding writes nothing.
        ResetRepeatDraft();
        _selection.PropertyChanged -= OnSelectionChanged;
        _entrySelection.PropertyChanged -= OnEntrySelectionChanged;
        UnbindProject();
        _sourceNames.Dispose();
        foreach (var item in Entries) item.Dispose();
        Entries.Clear();
        _ops = null;
    }

    public async ValueTask DisposeAsync()
    {
        // From another thread, disposal is sent to the UI thread and awaited.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) { Dispose(); return; }
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(Dispose);
    }
}
