/*
 * Manages interactive sequences: groups of entries that share an Interaction SequenceId and start
 * when a source element is triggered. SequenceOptions lists the main timeline, a "new trigger"
 * option that starts a pick, and one numbered option for each existing sequence. Picking a trigger
 * source takes two steps. BeginTriggerTargetPick records the entry and the scene;
 * TryPickTriggerTarget then receives the clicked element and either retargets the whole existing
 * sequence or creates a new sequence for the entry. _pickVersion changes on every start and every
 * cancel, so code that runs callbacks can tell whether a pick was started or ended underneath it.
 */
using System.Globalization;
using System.Windows.Input;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
namespace CallaVia.Studio.ViewModels.Animation;
/// <summary>Интерактивная последовательность и пошаговый выбор элемента-источника.</summary>
public sealed partial class AnimationInspectorViewModel
{
    private AnimationEntry? _pickEntry;
    private Scene? _pickScene;
    private bool _pickCreatesSequence;
    /// <summary>
    /// Incremented by each start and each actual cancel of a pick. The pick methods compare it
    /// before and after calls that can re-enter this view model.
    /// </summary>
    private long _pickVersion;
    private Command? _pickTriggerCommand;
    private Command? _cancelPickTriggerCommand;
    /// <summary>
    /// Replaced only when its contents change, so bindings keep the same list instance across
    /// refreshes.
    /// </summary>
    private IReadOnlyList<AnimationSequenceOption> _sequenceOptions = [];

    public bool IsPickingTriggerTarget => _pickEntry is not null;
    internal long TriggerPickVersion => _pickVersion;
    public bool HasInteractiveSequence => SelectedEntry?.Entry.Interaction is not null;
    public ICommand PickTriggerCommand => _pickTriggerCommand ??= new(() => BeginTriggerTargetPick(), null);
    public ICommand CancelPickTriggerCommand => _cancelPickTriggerCommand ??= new(CancelTriggerTargetPick, null);
    public IReadOnlyList<AnimationSequenceOption> SequenceOptions => _sequenceOptions;

    private bool RefreshSequenceOptions()
    {
        var language = Localization.LocalizationManager.Instance;
        // There are two fixed options first: the main timeline (null Id) and the pick option (null
        // Id with PickSource set).
        var options = new List<AnimationSequenceOption> { new(null, language.Get("AnimationSequenceMain"), false), new(null, language.Get("AnimationSequenceNewTrigger"), true) };
        if (_scene is { } scene)
        {
            var ordinal = 0;
            // Entries are grouped by SequenceId with ordinal comparison, and groups are numbered
            // from 1 in the order their first entry appears in the store. Each label names the
            // source element of the group's first entry, or shows an "unavailable" text when that
            // name is not known.
            foreach (var group in scene.AnimationStore.Entries.Where(e => e.Interaction is not null).GroupBy(e => e.Interaction!.SequenceId, StringComparer.Ordinal))
            {
                var source = group.First().Interaction!.SourceElementId;
                var name = source is not null ? _sourceNames.Names.GetValueOrDefault(source) : null;
                options.Add(new(group.Key, string.Format(CultureInfo.CurrentCulture, language.Get("AnimationSequenceTriggerLabel"), ++ordinal, name ?? language.Get("AnimationTriggerSourceUnavailable")), false));
            }
        }
        // Returns true only when the list actually differs, so callers raise SequenceOptions only
        // then.
        if (_sequenceOptions.SequenceEqual(options)) return false;
        _sequenceOptions = options;
        return true;
    }

    public AnimationSequenceOption? SelectedSequence
    {
        // The pick option is excluded, so an entry with no sequence (null Id) matches the main
        // timeline option and not the "new trigger" option.
        get => SequenceOptions.FirstOrDefault(o => !o.PickSource && o.Id == SelectedEntry?.Entry.Interaction?.SequenceId);
        set
        {
            if (_notifyingEditor || value is null || !HasTimingOptions || SelectedEntry is not { } item) return;
            // Choosing the pick option starts a pick that creates a new sequence instead of
            // editing the entry directly.
            if (value.PickSource) { BeginTriggerTargetPick(true); return; }
            if (value.Id == item.Entry.Interaction?.SequenceId) return;
            // Joining an existing sequence reuses the Interaction object of an entry already in
            // it. If no entry carries that Id any more, the choice is ignored.
            var interaction = value.Id is null ? null : _scene?.AnimationStore.Entries.FirstOrDefault(e => e.Interaction?.SequenceId == value.Id)?.Interaction;
            if (value.Id is not null && interaction is null) return;
            CancelTriggerTargetPick();
            // AssignSequence also switches the trigger to Interaction. Returning false skips the
            // timing update in Edit.
            Edit(item, nameof(Localization.ILocalizationService.AnimationEditTriggerSource), entry => { AssignSequence(entry, interaction); return false; });
        }
    }

    public IReadOnlyList<AnimationRestartOption> RestartOptions => [
        new(AnimationRestartMode.WhenNotActive, Localization.LocalizationManager.Instance.Get("AnimationRestartWhenNotActive")),
        new(AnimationRestartMode.Always, Localization.LocalizationManager.Instance.Get("AnimationRestartAlways")),
        new(AnimationRestartMode.Never, Localization.LocalizationManager.Instance.Get("AnimationRestartNever"))
    ];

    public AnimationRestartOption? SelectedRestart
    {
        get => SelectedEntry?.Entry.Interaction is { } options ? RestartOptions.First(o => o.Mode == options.Restart) : null;
        set
        {
            if (_notifyingEditor || value is null || !Enum.IsDefined(value.Mode) || SelectedEntry?.Entry.Interaction is not { } options || options.Restart == value.Mode) return;
            // The new restart mode is written to every entry of the sequence in one batch.
            ReplaceInteractionGroup(new(options.SequenceId, options.SourceElementId, value.Mode));
        }
    }

    public void BeginTriggerTargetPick(bool createSequence = false)
    {
        if (_disposed || !HasTimingOptions || SelectedEntry is not { } item || _scene is not { } scene) return;
        // CommitRepeatCount can raise notifications that re-enter and start or cancel a pick. A
        // changed version means this request is abandoned.
        var version = _pickVersion;
        CommitRepeatCount();
        if (_pickVersion != version) return;
        // If a pick is active, the cancel below bumps the version exactly once, so the expected
        // value is version + 1. For example, version 4 with an active pick expects 5, and with no
        // pick it expects 4. Any other value, or a changed scene or selection, aborts.
        var retry = _pickEntry is null ? version : version + 1;
        CancelTriggerTargetPick();
        if (_disposed || _pickVersion != retry || !ReferenceEquals(scene, _scene) || !ReferenceEquals(item, SelectedEntry)) return;
        _pickEntry = item.Entry;
        _pickScene = scene;
        // An entry that is not yet in a sequence always gets a new one.
        _pickCreatesSequence = createSequence || item.Entry.Interaction is null;
        _pickVersion++;
        Notify(nameof(IsPickingTriggerTarget));
    }
    public void CancelTriggerTargetPick()
    {
        if (_pickEntry is null) return;
        _pickEntry = null;
        _pickScene = null;
        _pickVersion++;
        Notify(nameof(IsPickingTriggerTarget));
        Notify(nameof(SelectedSequence));
    }

    /// <summary>
    /// Lets the scene view route element clicks here only while a pick is active for that same
    /// scene.
    /// </summary>
    internal bool IsPickingTriggerTargetFor(Scene scene) => IsPickingTriggerTarget && ReferenceEquals(scene, _pickScene);

    public bool TryPickTriggerTarget(SceneElement source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Preconditions: the picked entry is still selected and still in the store, and the source
        // is in the scene with a non-blank Id that no other element shares.
        if (_disposed || _pickEntry is not { } entry || _scene is not { } scene || !ReferenceEquals(scene, _pickScene) || !ReferenceEquals(entry, SelectedEntry?.Entry)
            || IndexInStore(scene, entry) < 0 || !scene.Elements.Contains(source) || string.IsNullOrWhiteSpace(source.Id)
            || scene.Elements.Count(element => element.Id == source.Id) != 1) return false;
        var create = _pickCreatesSequence;
        var ops = _ops;
        // A pick is known to be active here, so the cancel raises the version by exactly one. Any
        // other value after the cancel means re-entrant code changed the state.
        var retry = _pickVersion + 1;
        CancelTriggerTargetPick();
        if (_disposed || ops is null || !ReferenceEquals(ops, _ops) || !ReferenceEquals(scene, _scene)
            || !ReferenceEquals(entry, SelectedEntry?.Entry) || _pickVersion != retry || !scene.Elements.Contains(source)) return false;
        // Retargeting changes the source for every entry of the sequence. Picking the current
        // source changes nothing but still counts as success.
        if (!create)
        {
            var existing = entry.Interaction;
            if (existing is not null)
            {
                if (existing.SourceElementId != source.Id)
                    ReplaceInteractionGroup(new(existing.SequenceId, source.Id, existing.Restart));
                return true;
            }
        }
        using (ops.BeginBatch(scene, Localization.LocalizationManager.Instance.Get(nameof(Localization.ILocalizationService.AnimationEditTriggerSource))))
        {
            // A new sequence gets a 32-digit hexadecimal GUID as its Id and restart mode
            // WhenNotActive. Only this entry joins it.
            AssignSequence(entry, new(Guid.NewGuid().ToString("N"), source.Id, AnimationRestartMode.WhenNotActive));
        }
        NotifyEditor();
        return true;
    }

    private static void AssignSequence(AnimationEntry entry, AnimationInteractionOptions? interaction)
    {
        // The reference entry Id and the reference order are cleared, so the entry no longer
        // starts relative to another entry.
        entry.Interaction = interaction;
        entry.Trigger = AnimationTrigger.Interaction;
        entry.ReferenceEntryId = null;
        entry.TriggerRefOrder = null;
    }
    /// <summary>Замена параметров взаимодействия всех записей последовательности одной операцией документа.</summary>
    private void ReplaceInteractionGroup(AnimationInteractionOptions interaction)
    {
        if (_scene is not { } scene) return;
        // RequireOps throws when the inspector is not attached to a document history.
        using (RequireOps().BeginBatch(scene, Localization.LocalizationManager.Instance.Get(nameof(Localization.ILocalizationService.AnimationEditTriggerSource))))
        {
            // After this loop every entry of the sequence holds the same options object.
            foreach (var peer in scene.AnimationStore.Entries)
                if (peer.Interaction?.SequenceId == interaction.SequenceId)
                    peer.Interaction = interaction;
        }
        NotifyEditor();
    }

    /// <summary>
    /// Called from NotifyEditor. The sequence list is rebuilt on every refresh because sequences
    /// and source names can change at any time.
    /// </summary>
    private void NotifyInteractionEditor()
    {
        Notify(nameof(HasInteractiveSequence));
        if (RefreshSequenceOptions())
            Notify(nameof(SequenceOptions));
        Notify(nameof(SelectedSequence));
        Notify(nameof(RestartOptions));
        Notify(nameof(SelectedRestart));
    }
}
