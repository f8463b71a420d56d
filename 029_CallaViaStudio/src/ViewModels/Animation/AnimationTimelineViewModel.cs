/*
 * Builds a flat list of timeline rows (folders, elements, animation entries and property tracks)
 * from the current scene's animation store. It routes timeline edits through undoable operation
 * services: clip timing, key add, remove, move, paste and easing, folder moves and layer reorders.
 * The view model binds to a project, from the constructor or AttachDocument, and follows scene
 * navigation. It listens to entry, schedule and element events and either rebuilds every row or,
 * when a structure signature is unchanged, only refreshes keys and labels. A separate authoring
 * playhead is seeked through the playback controller and feeds auto-key scopes, which snapshot
 * elements, restore them after an edit and write the edit as keys in one batch. Key selection is
 * stored as entry id, path, time and ordinal addresses, so it outlives row rebuilds.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Input;
using Avalonia.Threading;
using CallaVia.Studio.Controls.Animation.Timeline;
using CallaVia.Studio.Services;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Snapshots;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.ViewModels.Layers;
using CallaVia.Studio.ViewModels.Managers;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.ViewModels.Animation;

/// <summary>Presentation-state timeline over the current scene's animation store.</summary>
public sealed partial class AnimationTimelineViewModel : INotifyPropertyChanged, IDisposable, IAsyncDisposable,
    IActiveDocumentConsumer, IAnimationTimelineEditor, IAnimationKeyFrameSelectionEditor
{
    /// <summary>
    /// Cache of AddInterpolatedKeyFrame closed over each runtime value type, so the reflection
    /// lookup runs once per type. It is static and therefore shared by every instance; the
    /// concurrent dictionary keeps GetOrAdd usable from any thread.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, MethodInfo> AddInterpolatedKeyFrameMethods = new();
    /// <summary>
    /// Elements and folders count as expanded unless their id is stored in these sets, while
    /// entries count as collapsed unless stored in the expanded set. All three sets are folded into
    /// the structure signature, so toggling one changes the signature.
    /// </summary>
    private readonly HashSet<string> _collapsedElements = new(StringComparer.Ordinal);
    private readonly HashSet<string> _expandedEntries = new(StringComparer.Ordinal);
    private readonly HashSet<string> _collapsedFolders = new(StringComparer.Ordinal);
    /// <summary>
    /// Entries whose PropertyChanged is hooked for folder id and name changes. The set makes Add
    /// return false for an entry already hooked, which keeps each entry subscribed at most once.
    /// </summary>
    private readonly HashSet<AnimationEntry> _folderSubscriptions = [];
    /// <summary>
    /// Signature of the rows currently built. RebuildRows compares against it to skip non-forced
    /// rebuilds, and ApplyScheduleChange compares against it to choose between a rebuild and a
    /// refresh.
    /// </summary>
    private string _structureSignature = string.Empty;
    /// <summary>
    /// Scene, entry and elapsed schedule time recorded by the last successful seek of the authoring
    /// cursor. An auto-key scope is valid only when the scene and entry still match the current
    /// scene and selected entry, and it uses the elapsed value to find the shared global time.
    /// </summary>
    private CallaVia.Studio.Domain.Project.Scene? _authoringScene;
    private AnimationEntry? _authoringEntry;
    private TimeSpan _authoringElapsed;
    private readonly ProjectViewModel _project;
    private readonly SelectionManager _selection;
    private readonly IAnimationEntryService _entryService;
    private readonly AnimationEntrySelection _entrySelection;
    private readonly AnimationPlaybackController _playback;
    private readonly INotificationService? _notifications;
    private readonly AnimationSourceNameSubscriptions _sourceNames;
    private CallaVia.Studio.Domain.Project.Project? _activeProject;
    private IUndoableSceneAnimationOperations? _animationOps;
    private IUndoableSceneOperations? _layerOps;
    /// <summary>
    /// Undo manager for key edits; it is null after DetachDocument or Dispose, and AuthoringHistory
    /// then falls back to the project's own manager.
    /// </summary>
    private IUndoRedoManager? _keyFrameHistory;
    /// <summary>
    /// 0 or 1, switched with Interlocked so that off-thread schedule invalidations queue at most
    /// one UI post at a time.
    /// </summary>
    private int _schedulePending;
    /// <summary>
    /// Set while a background layer-order rebuild is queued, so a burst of ZIndex changes produces
    /// one rebuild.
    /// </summary>
    private bool _layerOrderPending;
    private bool _disposed;
    internal IUndoRedoManager AuthoringHistory => _keyFrameHistory ?? _project.UndoRedoManager;

    /// <summary>Authoring-only playhead; it is never owned by the analytical transport.</summary>
    public TimeSpan AuthoringTime { get; private set; }

    /// <summary>
    /// Seeks playback to the selected entry at the given elapsed time and records the result as the
    /// authoring cursor. It returns false with nothing changed when no entry is selected, there is
    /// no scene, or the seek fails.
    /// </summary>
    public bool SetAuthoringTime(TimeSpan time)
    {
        var target = _entrySelection.SelectedEntry;
        var scene = Scene;
        if (target is null || scene is null) return false;
        var authoringTime = time;
        // Worked case: the schedule maps 1 s to a source time of 0 s but maps 1 s minus one tick
        // to 1 s minus one tick. The source jumps at this frame, so the seek uses the earlier tick
        // while AuthoringTime still reports the requested 1 s.
        if (time > TimeSpan.Zero && scene.AnimationStore.Schedule.TryGetSourceTime(target, time, out var selectedSource) &&
            selectedSource != time &&
            scene.AnimationStore.Schedule.TryGetSourceTime(target, time - TimeSpan.FromTicks(1), out var earlierSource) &&
            Math.Abs((earlierSource - time).Ticks) <= 1)
        {
            // A one-tick source discontinuity is inclusive at its target frame; read the incoming state.
            authoringTime -= TimeSpan.FromTicks(1);
        }
        // The seek comes before any field is written, so a failed seek leaves the previous cursor
        // intact and raises no notification.
        if (!_playback.TrySeekEntry(target, authoringTime)) return false;
        AuthoringTime = time;
        _authoringScene = scene;
        _authoringEntry = target;
        // Stores the possibly one-tick-earlier value, which is the position actually seeked,
        // rather than the displayed time.
        _authoringElapsed = authoringTime;
        Notify(nameof(AuthoringTime));
        return true;
    }

    /// <summary>
    /// Clears the cursor whenever the selected entry changes. With auto-key on and playback stopped
    /// it re-seeks to zero, which records the new scene and entry so that a following auto-key
    /// scope can be valid.
    /// </summary>
    private void ResetAuthoringCursor()
    {
        AuthoringTime = TimeSpan.Zero;
        _authoringScene = null;
        _authoringEntry = null;
        _authoringElapsed = TimeSpan.Zero;
        Notify(nameof(AuthoringTime));
        if (AutoKeyEnabled && !_playback.IsPlaying) SetAuthoringTime(TimeSpan.Zero);
    }

    /// <summary>Moves the authoring cursor in effective-time absolute coordinates.</summary>
    public bool SetAuthoringGlobalTime(TimeSpan time)
    {
        // The time argument is on the schedule's absolute axis. It is turned into elapsed time
        // inside the selected entry's clip, clamped at zero. Example: a clip starting at 2 s given
        // 3.5 s gives 1.5 s elapsed, and given 1 s gives zero.
        var scene = Scene;
        if (scene is null || _entrySelection.SelectedEntry is not { } target ||
            !AnimationTimelineGeometry.TryGetClip(scene.AnimationStore.Schedule, target, out var clip)) return false;
        var elapsed = time <= clip.Start ? TimeSpan.Zero : time - clip.Start;
        if (!scene.AnimationStore.Schedule.TryGetSourceTime(target, elapsed, out var sourceTime) || !_playback.TrySeekEntry(target, elapsed)) return false;
        // AuthoringTime holds the source time the schedule maps the elapsed time to, not the
        // absolute time that was passed in.
        AuthoringTime = sourceTime;
        _authoringScene = scene;
        _authoringEntry = target;
        _authoringElapsed = elapsed;
        Notify(nameof(AuthoringTime));
        return true;
    }

    /// <summary>
    /// Backing field for AutoKeyEnabled; it is only changed through the property setter, which
    /// compares before notifying.
    /// </summary>
    private bool _autoKeyEnabled;
    /// <summary>When enabled, each local authoring edit materializes its explicit properties atomically.</summary>
    public bool AutoKeyEnabled
    {
        get => _autoKeyEnabled;
        set
        {
            if (_autoKeyEnabled == value) return;
            _autoKeyEnabled = value;
            // Turning auto-key on re-seeks at the current authoring time, refreshing the recorded
            // scene and entry that AutoKeyScope checks. While playback runs the seek is skipped,
            // and scopes started then are invalid anyway.
            if (value && !_playback.IsPlaying) SetAuthoringTime(AuthoringTime);
            Notify();
            Notify(nameof(IsAutoKeyEnabled));
        }
    }

    /// <summary>
    /// Returns null when auto-key is off, so callers make a plain edit. Otherwise the caller edits
    /// the elements and then disposes the returned scope, which turns the edit into keys. Duplicate
    /// elements are removed first.
    /// </summary>
    internal ISceneOperationScope? BeginAutoKeyOperation(
        CallaVia.Studio.Domain.Project.Scene? scene,
        IEnumerable<SceneElement> elements,
        string? propertyPath = null) =>
        AutoKeyEnabled ? new AutoKeyScope(this, scene!, elements.Distinct().ToArray(), propertyPath) : null;

    /// <summary>
    /// Wraps one element edit made while auto-key is on. The constructor snapshots the elements and
    /// records, for each animatable property, the value and the existing key value at the cursor.
    /// Dispose reads the edited values, restores the elements and upserts the differences as keys
    /// in one animation batch. If another history command starts while the scope is open, the edit
    /// is rolled back.
    /// </summary>
    private sealed class AutoKeyScope : ISceneOperationScope
    {
        private readonly AnimationTimelineViewModel _owner;
        private readonly CallaVia.Studio.Domain.Project.Scene _scene;
        private readonly SceneElement[] _elements;
        private readonly ElementSnapshot[] _snapshots;
        private readonly string? _propertyPath;
        private readonly IDisposable _suppression;
        private readonly IHistoryRecorder _recorder;
        private readonly IUndoRedoManager _history;
        private readonly IUndoableSceneAnimationOperations? _ops;
        private readonly TimeSpan _time;
        private readonly AnimationEntry? _selected;
        private readonly bool _valid;
        /// <summary>
        /// One row per element and property: the entry that receives the key, the local time inside
        /// it, the value before the edit, the track's value at that time, the base value used for
        /// evaluation, and the track, which is null when none exists yet.
        /// </summary>
        private readonly List<(SceneElement Element, AnimationEntry Entry, TimeSpan Local, AnimatablePropertyDescriptor Property, object Value, object Existing, object Base, AnimationKeyFrameTrack? Track)> _values = [];
        private readonly List<Action> _propertyRestores = [];
        private bool _closed;
        private bool _cancelled;
        private bool _restored;

        public AutoKeyScope(
            AnimationTimelineViewModel owner,
            CallaVia.Studio.Domain.Project.Scene scene,
            SceneElement[] elements,
            string? propertyPath)
        {
            _owner = owner;
            _scene = scene;
            _elements = elements;
            _ops = owner._animationOps;
            _selected = owner._entrySelection.SelectedEntry;
            _time = owner.AuthoringTime;
            _recorder = owner._project.HistoryRecorder;
            _propertyPath = propertyPath;
            _history = owner._project.UndoRedoManager;
            // Pending recordings are flushed before suppression starts, so earlier edits are not
            // merged into this scope. The suppression handle is released only in Dispose or in the
            // catch below.
            _recorder.Flush();
            _suppression = _recorder.Suppress();
            // Kept local so that the catch can dispose exactly the snapshots captured before a
            // failure.
            var snapshots = new List<ElementSnapshot>();
            _snapshots = [];
            try
            {
                foreach (var element in elements) snapshots.Add(ElementSnapshot.Capture(element));
                _snapshots = snapshots.ToArray();
                if (propertyPath is not null)
                    foreach (var element in elements) _propertyRestores.Add(CapturePropertyRestore(element, propertyPath));
                // The scope is valid only for the scene being shown, with playback stopped,
                // animation operations present and a cursor seeked on this same scene and selected
                // property-animation entry. It also needs at least one element, all of them
                // unlocked and still in the scene.
                _valid = ReferenceEquals(owner.Scene, scene) && !owner._playback.IsPlaying && _ops is not null &&
                    ReferenceEquals(owner._authoringScene, scene) && ReferenceEquals(owner._authoringEntry, _selected) &&
                    _selected is { IsPropertyAnimation: true } && elements.Length > 0 &&
                    elements.All(element => !element.IsLocked && scene.Elements.Contains(element)) &&
                    scene.AnimationStore.Entries.Contains(_selected!);
                // Subscribed before the validity checks return, so an invalid scope is still
                // rolled back by a foreign command and still restores and warns in Dispose.
                _history.CommandStarting += OnCommandStarting;
                if (!_valid) return;
                if (!AnimationTimelineGeometry.TryGetClip(scene.AnimationStore.Schedule, _selected!, out var clip))
                {
                    _valid = false;
                    return;
                }
                // Absolute schedule time of the cursor. Each other element's entry is mapped back
                // from this shared time so that every key lands on the same moment.
                var global = clip.Start + owner._authoringElapsed;
                var selectedIds = owner._selectedKeys.Select(key => key.EntryId).ToHashSet(StringComparer.Ordinal);
                foreach (var element in elements)
                {
                    // Entries of this element that share the selected entry's playback mode,
                    // effective kind and interaction sequence.
                    var candidates = scene.AnimationStore.Entries.Where(entry => entry.ElementId == element.Id &&
                        entry.PlaybackMode == _selected!.PlaybackMode && entry.EffectiveKind == _selected.EffectiveKind &&
                        entry.Interaction?.SequenceId == _selected.Interaction?.SequenceId).ToArray();
                    var selectedCandidates = candidates.Where(entry => selectedIds.Contains(entry.Id)).ToArray();
                    // The selected entry's own element uses that entry. Another element uses the
                    // single candidate that has selected keys, or else its only candidate. Any
                    // ambiguity invalidates the whole scope. Example: an element with two
                    // candidates, one of which holds a selected key, receives the key in that one.
                    var target = element.Id == _selected!.ElementId ? _selected
                        : selectedCandidates.Length == 1 ? selectedCandidates[0]
                        : candidates.Length == 1 ? candidates[0] : null;
                    if (target is null || !AnimationTimelineGeometry.TryGetClip(scene.AnimationStore.Schedule, target, out var targetClip))
                    {
                        _valid = false;
                        return;
                    }
                    // Elapsed time inside the target clip, clamped at zero when the cursor lies
                    // before the clip starts.
                    var elapsed = global <= targetClip.Start ? TimeSpan.Zero : global - targetClip.Start;
                    if (!scene.AnimationStore.Schedule.TryGetSourceTime(target, elapsed, out var local))
                    {
                        _valid = false;
                        return;
                    }
                    // The selected entry keeps the exact AuthoringTime rather than the remapped
                    // source time, which matches what the cursor displays.
                    if (ReferenceEquals(target, _selected)) local = _time;
                    foreach (var property in AnimatableProperties.EnumerateForType(element.Type))
                    {
                        if (propertyPath is not null && property.Path != propertyPath) continue;
                        // When no single property is named, color and fill are skipped, so they
                        // are keyed only when an edit names them explicitly.
                        if (propertyPath is null && property.Path is "Properties.Color" or "Properties.Fill") continue;
                        var value = AuthoringValue(element, property);
                        if (value is null) continue;
                        var track = AnimationKeyFrameTrack.Open(target, property.Path, property.ValueType, false);
                        // Rotation is keyed as an offset, so its base is zero. Bounds components
                        // take their base from the entry's anchor bounds when it has them, and
                        // every other property uses its current value.
                        object baseValue = property.Path == "RotationOffset" ? 0d : value;
                        if (target.AnchorBounds is { } anchor)
                            baseValue = property.Path switch
                            {
                                "Bounds.X" => anchor.X,
                                "Bounds.Y" => anchor.Y,
                                "Bounds.Width" => anchor.Width,
                                "Bounds.Height" => anchor.Height,
                                _ => baseValue,
                            };
                        // Value the track already has at this time, or the base value when the
                        // property has no track yet.
                        var existing = track?.Evaluate(local, baseValue) ?? baseValue;
                        _values.Add((element, target, local, property, value, existing, baseValue, track));
                    }
                }
            }
            catch
            {
                // Cleanup on failure undoes everything done so far (event subscription, snapshots
                // and suppression), so a throwing capture does not leave the recorder suppressed.
                _history.CommandStarting -= OnCommandStarting;
                try
                {
                    foreach (var snapshot in snapshots) snapshot.Dispose();
                }
                finally { _suppression.Dispose(); }
                throw;
            }
        }

        /// <summary>
        /// Dispose after Cancel still restores the elements, but it writes no keys and shows no
        /// warning.
        /// </summary>
        public void Cancel() => _cancelled = true;

        /// <summary>
        /// Another history command starting while the scope is open means the edit must not become
        /// keys: the elements are restored and the scope closes at once.
        /// </summary>
        private void OnCommandStarting(object? sender, CommandExecutedEventArgs args)
        {
            if (_closed) return;
            Rollback();
            Dispose();
        }

        /// <summary>
        /// Restores at most once and marks the scope cancelled, so the later Dispose neither
        /// restores again nor warns.
        /// </summary>
        public void Rollback()
        {
            if (_closed || _restored) return;
            Restore();
            _cancelled = true;
        }

        /// <summary>
        /// With a named property only that property (plus text runs and paragraphs, where captured)
        /// is put back. Otherwise each element gets its snapshot's authoring pose. Either way the
        /// element returns to its pre-edit state, and the edit survives only as keys.
        /// </summary>
        private void Restore()
        {
            if (_propertyPath is not null)
                foreach (var restore in _propertyRestores) restore();
            else
                for (var i = 0; i < _elements.Length; i++) _snapshots[i].RestoreAuthoringPose(_elements[i]);
            _restored = true;
            _scene.NotifyElementsModified(_elements, SceneElementChangeType.Modified);
        }

        public void Dispose()
        {
            if (_closed) return;
            _closed = true;
            _history.CommandStarting -= OnCommandStarting;
            try
            {
                // Everything checked at construction is checked again, because the scene,
                // selection, operations or tracks may have changed during the edit. A track that
                // existed must still be current, and a property that had no track must still have
                // none.
                var complete = _valid && !_cancelled && !_owner._disposed && _owner.Scene == _scene &&
                    _owner._animationOps == _ops && _owner._entrySelection.SelectedEntry == _selected &&
                    !_owner._playback.IsPlaying && _scene.AnimationStore.Entries.Contains(_selected!) &&
                    _elements.All(element => !element.IsLocked && _scene.Elements.Contains(element)) &&
                    _values.All(item => _scene.AnimationStore.Entries.Contains(item.Entry) && (item.Track?.IsCurrent ?? !item.Entry.KeyFrames.Any(track => track.Key == item.Property.Path)));
                var captures = new List<(AnimationEntry Entry, TimeSpan Time, AnimatablePropertyDescriptor Property, object Value, object Base)>();
                if (complete)
                    foreach (var item in _values)
                    {
                        // The value is read again after the edit; properties the edit did not
                        // change are skipped.
                        var value = AuthoringValue(item.Element, item.Property);
                        if (value is null || Equals(value, item.Value)) continue;
                        // Rotation and bounds add the edit's delta to the existing key value.
                        // Example: Bounds.X was 100 before the edit and is 130 after, while the
                        // track gives 40 at this time, so the key stores 70.
                        if (item.Property.Path == "RotationOffset")
                            value = (double)item.Existing + (double)value - (double)item.Value;
                        else if (item.Property.Path.StartsWith("Bounds.", StringComparison.Ordinal) && value is double v)
                            value = (double)item.Existing + v - (double)item.Value;
                        // One non-finite or out-of-range value cancels every capture; no partial
                        // set of keys is written.
                        if (!ValidKeyValue(item.Property.Path, value))
                        {
                            complete = false;
                            break;
                        }
                        captures.Add((item.Entry, item.Local, item.Property, value, item.Base));
                    }
                // Restoration happens before any key is written, both on success and on failure,
                // so the keys and not the direct edit decide the element's state.
                if (!_restored) Restore();
                if (!complete)
                {
                    if (!_cancelled) _owner._notifications?.ShowWarning(LocalizationManager.Instance.Get("AnimationAutoKey"), LocalizationManager.Instance.Get("AnimationAutoKeyTargetRequired"));
                    return;
                }
                if (captures.Count == 0) return;
                // A full export of the entries is taken before the batch, so a throwing upsert can
                // put the store back before the exception moves on; the batch itself forms one
                // undo step.
                var rollback = AnimationSerialization.ExportEntries(_scene.AnimationStore, null);
                using (_ops!.BeginBatch(_scene, LocalizationManager.Instance.Get("AnimationAutoKey")))
                {
                    try
                    {
                        foreach (var capture in captures)
                            AnimationKeyFrameTrack.Open(capture.Entry, capture.Property.Path, capture.Property.ValueType, true).Upsert(capture.Time, capture.Value, capture.Base);
                        _scene.AnimationStore.InvalidateSchedule();
                    }
                    catch
                    {
                        AnimationSerialization.ReplaceEntries(_scene.AnimationStore, rollback);
                        throw;
                    }
                }
                // Durations are recomputed after the batch closes, because new keys can lengthen
                // an entry.
                _owner._playback.RecomputeDurations();
            }
            finally
            {
                // Snapshots are disposed and the recorder's shadows refreshed for the restored
                // elements before the suppression ends, even when writing keys threw.
                try
                {
                    foreach (var snapshot in _snapshots) snapshot.Dispose();
                    _recorder.RefreshShadows(_elements);
                }
                finally { _suppression.Dispose(); }
            }
        }
    }

    /// <summary>
    /// Reads the current value for an animatable property. Color and fill are assembled from R, G,
    /// B and A byte properties found by reflection, and a missing component reads as 0. Rotation is
    /// read as a double, and bounds components are read directly.
    /// </summary>
    private static object? AuthoringValue(SceneElement element, AnimatablePropertyDescriptor descriptor)
    {
        if (descriptor.Path is "Properties.Color" or "Properties.Fill")
        {
            var prefix = descriptor.Path == "Properties.Fill" ? "Fill" : "Color";
            byte Component(string suffix) => ((element.Properties.GetType().GetProperty(prefix + suffix)?.GetValue(element.Properties)) is byte value) ? value : (byte)0;
            return new ColorRgba(Component("R"), Component("G"), Component("B"), Component("A"));
        }
        if (descriptor.Path == "RotationOffset") return (double)element.Rotation;
        if (descriptor.Path.StartsWith("Bounds.", StringComparison.Ordinal)) return descriptor.Path switch
        {
            "Bounds.X" => element.Bounds.X,
            "Bounds.Y" => element.Bounds.Y,
            "Bounds.Width" => element.Bounds.Width,
            "Bounds.Height" => element.Bounds.Height,
            _ => null,
        };
        // Other paths are walked by reflection one dotted segment at a time, and any missing
        // segment or null yields null. Example: Properties.FontScale reads
        // element.Properties.FontScale.
        object? value = element;
        foreach (var step in descriptor.Path.Split('.')) value = value?.GetType().GetProperty(step)?.GetValue(value);
        if (value is null) return null;
        // Values of another type are converted with the invariant culture when they implement
        // IConvertible; anything else yields null, which makes the caller skip the property.
        return value.GetType() == descriptor.ValueType ? value
            : value is IConvertible ? Convert.ChangeType(value, descriptor.ValueType, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Builds an undo action for one named property. For text elements, any other Properties path
    /// also captures runs and paragraphs and restores all of them inside one text batch, so the
    /// text returns to the captured state together with the property.
    /// </summary>
    private static Action CapturePropertyRestore(SceneElement element, string path)
    {
        var restore = CapturePropertyValueRestore(element, path);
        // Non-text elements, the Text path itself (whose restorer already covers runs) and paths
        // outside Properties need nothing more than the plain restorer.
        if (element.Properties is not TextProperties text || path == "Properties.Text" || !path.StartsWith("Properties.", StringComparison.Ordinal)) return restore;
        var runs = text.Runs?.ToArray();
        var paragraphs = text.Paragraphs?.ToArray();
        return () =>
        {
            using (text.BeginBatch())
            {
                restore();
                text.SetRuns(runs);
                text.SetParagraphs(paragraphs);
            }
        };
    }

    /// <summary>
    /// Captures a property's current value now and returns an action that writes it back later.
    /// Missing or read-only properties throw at once, which the AutoKeyScope constructor catches to
    /// undo its setup.
    /// </summary>
    private static Action CapturePropertyValueRestore(SceneElement element, string path)
    {
        // Text is captured together with its runs and paragraphs, since all three are written back
        // together.
        if (path == "Properties.Text" && element.Properties is TextProperties text)
        {
            var value = text.Text;
            var runs = text.Runs?.ToArray();
            var paragraphs = text.Paragraphs?.ToArray();
            return () =>
            {
                text.Text = value;
                text.SetRuns(runs);
                text.SetParagraphs(paragraphs);
            };
        }
        if (path == "RotationOffset")
        {
            var value = element.Rotation;
            return () => element.Rotation = value;
        }
        if (path is "Properties.Color" or "Properties.Fill")
        {
            var prefix = path == "Properties.Fill" ? "Fill" : "Color";
            // All four components are read now and the array is materialized with ToArray, so the
            // restore writes these values rather than reading them again later.
            var components = new[] { "R", "G", "B", "A" }.Select(suffix =>
            {
                var property = element.Properties.GetType().GetProperty(prefix + suffix) ?? throw new InvalidOperationException($"Missing authoring property: {path}");
                return (property, property.GetValue(element.Properties));
            }).ToArray();
            return () => { foreach (var item in components) item.property.SetValue(element.Properties, item.Item2); };
        }
        object target = element;
        var names = path.Split('.');
        // Every segment except the last is walked to reach the object that owns the final
        // property; that object is captured, so the restore writes to the same instance even if
        // the path would resolve differently later.
        foreach (var name in names.Take(names.Length - 1)) target = target.GetType().GetProperty(name)?.GetValue(target)
            ?? throw new InvalidOperationException($"Missing authoring property: {path}");
        var propertyInfo = target.GetType().GetProperty(names[^1]) ?? throw new InvalidOperationException($"Missing authoring property: {path}");
        if (!propertyInfo.CanWrite) throw new InvalidOperationException($"Read-only authoring property: {path}");
        var original = propertyInfo.GetValue(target);
        return () => propertyInfo.SetValue(target, original);
    }

    /// <summary>
    /// Static, so copied keys are shared by every timeline instance and can be pasted into another
    /// document's timeline.
    /// </summary>
    private static IReadOnlyList<ClipboardKey>? _keyClipboard;

    public bool HasKeyFrameClipboard => _keyClipboard is { Count: > 0 };

    /// <summary>
    /// The recording frame rate from settings, never below 1.
    /// </summary>
    public int FrameRate => Math.Max(1, _project.AppSettings.RecordingFrameRate);

    /// <summary>
    /// Copies the selected keys to the shared clipboard and removes them too when cut is true. Each
    /// key records its entry as an index among the copied entries in store order, together with
    /// path, value type, the frame object and its absolute schedule time. It returns false, leaving
    /// the clipboard unchanged, when nothing is selected or a clip cannot be resolved.
    /// </summary>
    public bool CopyKeyFrames(bool cut = false)
    {
        var tracks = CaptureSelectedTracks();
        if (Scene is not { } scene || tracks.Count == 0) return false;
        var selectedEntries = tracks.Select(item => item.Track.Entry.Id).ToHashSet(StringComparer.Ordinal);
        var entries = scene.AnimationStore.Entries.Where(entry => selectedEntries.Contains(entry.Id)).Select(entry => entry.Id).ToArray();
        var content = new List<ClipboardKey>();
        foreach (var (row, track, indices) in tracks)
        {
            if (!AnimationTimelineGeometry.TryGetClip(scene.AnimationStore.Schedule, track.Entry, out var clip)) return false;
            foreach (var index in indices)
                content.Add(new(Array.IndexOf(entries, track.Entry.Id), track.Path, track.ValueType, track.Frame(index), clip.Start + track.Time(index)));
        }
        // Offsets are made relative to the earliest key. Example: keys at absolute 2 s and 3.5 s
        // are stored as 0 and 1.5 s.
        var first = content.Min(item => item.Offset);
        _keyClipboard = [.. content.Select(item => item with { Offset = item.Offset - first })];
        return !cut || TryRemoveSelectedKeyFrame();
    }

    /// <summary>
    /// Pastes onto the target row's entry and the entries that follow it in store order within the
    /// same interaction sequence. Clipboard entry index i maps to the i-th of those entries. All
    /// keys are validated and planned first, so any failure returns false before anything is
    /// changed.
    /// </summary>
    public bool PasteKeyFrames(AnimationTimelineRow target, TimeSpan time)
    {
        if (_keyClipboard is not { Count: > 0 } content ||
            Scene is not { } scene || target.Entry is not { } start ||
            _animationOps is not { } ops || !scene.AnimationStore.Entries.Contains(start) ||
            time < TimeSpan.Zero || time > AnimationEntry.MaxTiming) return false;
        var entries = scene.AnimationStore.Entries.SkipWhile(entry => !ReferenceEquals(entry, start))
            .Where(entry => entry.Interaction?.SequenceId == start.Interaction?.SequenceId).ToArray();
        // Example: a clipboard spanning entry indices 0 and 1 needs at least two entries from the
        // target onward.
        var required = content.Max(item => item.Entry) + 1;
        if (entries.Length < required || !AnimationTimelineGeometry.TryGetClip(scene.AnimationStore.Schedule, start, out var startClip)) return false;
        var planned = new List<(AnimationEntry Entry, string Path, Type Type, object Frame, TimeSpan Local)>();
        foreach (var key in content)
        {
            var entry = entries[key.Entry];
            if (scene.Elements.FirstOrDefault(element => element.Id == entry.ElementId) is not { } element || element.IsLocked ||
                !AnimationTimelineGeometry.TryGetClip(scene.AnimationStore.Schedule, entry, out var selectedClip)) return false;
            if (AnimatableProperties.Find(element.Type, key.Path)?.ValueType != key.Type) return false;
            // Frames from curve-handled keys whose in or out handle is unused are refused on
            // entries that are not property animations.
            if (!entry.IsPropertyAnimation && key.Frame.GetType().GetProperty("BezierHandles")?.GetValue(key.Frame) is BezierHandles handles && (!handles.UseIn || !handles.UseOut)) return false;
            // Converts the paste position into the destination entry's local time. Example: target
            // clip starting at 1 s, paste at 0.5 s, key offset 0.25 s and a destination clip
            // starting at 1.5 s give a local time of 0.25 s.
            var local = startClip.Start + time + key.Offset - selectedClip.Start;
            if (local < TimeSpan.Zero || local > AnimationEntry.MaxTiming ||
                entry.KeyFrames.FirstOrDefault(pair => pair.Key == key.Path).Value is { } track && track.GetType().GenericTypeArguments[0] != key.Type) return false;
            planned.Add((entry, key.Path, key.Type, key.Frame, local));
        }
        // One batch gives one undo step. An export taken inside it lets a throwing paste put the
        // entries back before the exception moves on.
        using (ops.BeginBatch(scene, LocalizationManager.Instance.Get("TimelineKeyFramePaste")))
        {
            var undo = AnimationSerialization.ExportEntries(scene.AnimationStore, null);
            try
            {
                // Keys are grouped per entry, path and type so that each track is opened and
                // pasted once with all its keys.
                foreach (var group in planned.GroupBy(item => (item.Entry, item.Path, item.Type)))
                    AnimationKeyFrameTrack.Open(group.Key.Entry, group.Key.Path, group.Key.Type, true).Paste(group.Select(item => (item.Frame, item.Local)).ToArray());
            }
            catch
            {
                AnimationSerialization.ReplaceEntries(scene.AnimationStore, undo);
                throw;
            }
        }
        scene.AnimationStore.InvalidateSchedule();
        _playback.RecomputeDurations();
        return true;
    }

    public ObservableCollection<AnimationTimelineRow> Rows { get; } = new();
    public bool HasRows => Rows.Count > 0;

    private CallaVia.Studio.Domain.Project.Scene? _currentScene;

    /// <summary>Currently shown scene — the same object the transport drives. Null before a project opens.</summary>
    public CallaVia.Studio.Domain.Project.Scene? Scene
    {
        get => _currentScene;
        private set
        {
            if (ReferenceEquals(_currentScene, value)) return;
            _currentScene = value;
            Notify();
        }
    }

    /// <summary>
    /// Selection stored as value addresses rather than rows, so it survives rows being disposed and
    /// rebuilt.
    /// </summary>
    private readonly HashSet<KeyAddress> _selectedKeys = new();

    public AnimationPlaybackController Playback => _playback;

    public ICommand CommitBarDragCommand { get; }

    public ICommand RemoveSelectedCommand { get; }

    /// <summary>
    /// Takes its initial undo services from the project, builds rows for the project's current
    /// scene, and starts listening to element and entry selection; Dispose removes both
    /// subscriptions.
    /// </summary>
    public AnimationTimelineViewModel(
        ProjectViewModel project,
        SelectionManager selection,
        IAnimationEntryService entryService,
        AnimationEntrySelection entrySelection,
        AnimationPlaybackController playback,
        INotificationService? notifications = null)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _selection = selection ?? throw new ArgumentNullException(nameof(selection));
        _entryService = entryService ?? throw new ArgumentNullException(nameof(entryService));
        _entrySelection = entrySelection ?? throw new ArgumentNullException(nameof(entrySelection));
        _playback = playback ?? throw new ArgumentNullException(nameof(playback));
        _notifications = notifications;
        _animationOps = _project.AnimationOps;
        _layerOps = _project.UndoableOps;
        _keyFrameHistory = _project.UndoRedoManager;
        // When trigger source names change, each row's trigger label is refreshed.
        _sourceNames = new(() =>
        {
            foreach (var row in Rows) row.RefreshTriggerLabel();
        });
        CommitBarDragCommand = new CallaVia.Studio.Commands.Command<AnimationClipDragCommit>(
            commit => { if (commit is not null) CommitClipDrag(commit); });
        RemoveSelectedCommand = new CallaVia.Studio.Commands.Command(RemoveSelected);
        BindProject(_project.Project);
        _selection.PropertyChanged += OnSelectionChanged;
        _entrySelection.PropertyChanged += OnEntrySelectionChanged;
    }

    /// <summary>Raised after rows are rebuilt from the scene.</summary>
    public event EventHandler? ScheduleChanged;

    /// <summary>
    /// Swaps in the document's undo services and binds its project. If binding throws, the previous
    /// services are put back. Binding the project already bound still replaces the services,
    /// because BindProject returns early only after they are set.
    /// </summary>
    public void AttachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var previousAnimationOperations = _animationOps;
        var previousLayerOps = _layerOps;
        var previousHistory = _keyFrameHistory;
        _animationOps = document.UndoServices.AnimationOps;
        _layerOps = document.UndoServices.UndoableOps;
        _keyFrameHistory = document.UndoServices.Manager;
        try { BindProject(document.Project); }
        catch
        {
            _animationOps = previousAnimationOperations;
            _layerOps = previousLayerOps;
            _keyFrameHistory = previousHistory;
            throw;
        }
    }

    /// <summary>
    /// Only the document whose project is bound may be detached, otherwise it throws. Afterwards
    /// edits needing animation or layer operations return early, and AuthoringHistory falls back to
    /// the project's manager.
    /// </summary>
    public void DetachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (_activeProject != document.Project) throw new InvalidOperationException("Нельзя отсоединить документ, который не привязан к таймлайну анимаций.");
        UnbindProject();
        _animationOps = null;
        _layerOps = null;
        _keyFrameHistory = null;
    }

    /// <summary>
    /// Binding the already-bound project does nothing; otherwise the old project and scene are
    /// released before the new one is hooked.
    /// </summary>
    private void BindProject(CallaVia.Studio.Domain.Project.Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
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
        // With the scene already cleared, the forced rebuild empties Rows.
        RebuildRows(force: true);
    }

    /// <summary>
    /// Key addresses refer to entries of the scene being left, so the key selection is cleared
    /// between detaching the old scene and attaching the new one.
    /// </summary>
    private void OnSceneNavigated(object? sender, SceneNavigationEvent e)
    {
        DetachScene();
        ClearKeyFrameSelection();
        AttachScene();
    }

    /// <summary>
    /// Hooks the current scene's entry collection, schedule and element events and rebuilds rows
    /// unconditionally; a null scene produces no rows.
    /// </summary>
    private void AttachScene()
    {
        var scene = _activeProject?.CurrentScene;
        Scene = scene;
        _sourceNames.Refresh(scene);
        if (scene is not null)
        {
            scene.AnimationStore.Entries.CollectionChanged += OnEntriesChanged;
            scene.AnimationStore.ScheduleInvalidated += OnScheduleInvalidated;
            scene.ElementsChanged += OnSceneElementsChanged;
        }
        RebuildRows(force: true);
    }

    /// <summary>
    /// Scene is cleared first, so the handlers are removed from the scene that was current. Folder
    /// subscriptions are dropped only when there was a previous scene.
    /// </summary>
    private void DetachScene()
    {
        var previous = Scene;
        Scene = null;
        _sourceNames.Refresh(null);
        if (previous is null) return;
        foreach (var entry in _folderSubscriptions) entry.PropertyChanged -= OnFolderChanged;
        _folderSubscriptions.Clear();
        previous.AnimationStore.Entries.CollectionChanged -= OnEntriesChanged;
        previous.AnimationStore.ScheduleInvalidated -= OnScheduleInvalidated;
        previous.ElementsChanged -= OnSceneElementsChanged;
    }

    /// <summary>
    /// Entry additions and removals take the non-forced path; the signature decides whether a
    /// rebuild is needed.
    /// </summary>
    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e) => RebuildRows(force: false);

    private void OnSceneElementsChanged(object? sender, SceneElementChangedEventArgs e)
    {
        // Visibility/lock change which element rows exist — the cheap existence-only path would leave a row whose
        // color bars, keys and playhead keep playing for an element the canvas/Objects list already hides.
        if (e.ChangeType is SceneElementChangeType.LayerZChanged or SceneElementChangeType.VisibilityChanged
            or SceneElementChangeType.LockChanged)
            RebuildRows(force: true);
        // Every element change, including value-only edits, refreshes the trigger labels.
        foreach (var row in Rows) row.RefreshTriggerLabel();
    }

    /// <summary>
    /// Runs at once on the UI thread. From other threads the work is posted, and the flag lets only
    /// one post wait at a time.
    /// </summary>
    private void OnScheduleInvalidated()
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyScheduleChange();
            return;
        }
        if (Interlocked.CompareExchange(ref _schedulePending, 1, 0) != 0) return;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before applying, so an invalidation arriving during the apply
            // queues a fresh post instead of being lost.
            Interlocked.Exchange(ref _schedulePending, 0);
            if (!_disposed) ApplyScheduleChange();
        });
    }

    /// <summary>
    /// Rebuilds when the structure changed. Otherwise only property rows reread their keys and
    /// entry rows their trigger labels, avoiding a full rebuild for timing or value edits.
    /// </summary>
    private void ApplyScheduleChange()
    {
        _sourceNames.Refresh(Scene);
        if (StructureSignature() != _structureSignature)
        {
            RebuildRows(force: true);
            return;
        }
        foreach (var row in Rows)
        {
            if (row.IsPropertyRow) row.RefreshKeyFrames();
            else if (row.IsEntryRow) row.RefreshTriggerLabel();
        }
        ScheduleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Cheap structure identity used to ignore value-only churn: same rows = no rebuild.</summary>
    private string StructureSignature()
    {
        var scene = Scene;
        if (scene is null) return string.Empty;
        var builder = new StringBuilder();
        foreach (var entry in scene.AnimationStore.Entries)
        {
            builder.Append(entry.Id).Append(':').Append(entry.ElementId).Append(':');
            builder.Append(entry.FolderId).Append(':').Append(entry.FolderName).Append(':');
            foreach (var pair in entry.KeyFrames) builder.Append(pair.Key).Append(',');
            builder.Append(';');
        }
        builder.Append('|').Append(string.Join(",", _collapsedElements.Order(StringComparer.Ordinal)));
        builder.Append('|').Append(string.Join(",", _expandedEntries.Order(StringComparer.Ordinal)));
        builder.Append('|').Append(string.Join(",", _collapsedFolders.Order(StringComparer.Ordinal)));
        return builder.ToString();
    }

    /// <summary>
    /// A non-forced call returns early when the signature is unchanged and rows already exist. Old
    /// rows are unhooked and disposed before new ones are created.
    /// </summary>
    private void RebuildRows(bool force)
    {
        var signature = StructureSignature();
        if (!force && signature == _structureSignature && Rows.Count > 0) return;
        _structureSignature = signature;
        foreach (var row in Rows) { row.PropertyChanged -= OnLayerRowChanged; row.Dispose(); }
        Rows.Clear();
        var scene = Scene;
        if (scene is not null)
        {
            var items = scene.Elements;
            var byId = new Dictionary<string, SceneElement>(StringComparer.Ordinal);
            // Only the first element with a given id is kept; entries whose element is not in the
            // scene get no rows.
            foreach (var element in items) byId.TryAdd(element.Id, element);
            var ordinals = ElementDisplayNames.TypeOrdinals(items);
            // Entries no longer in the store are unhooked, and new ones hooked, before rows are
            // built.
            foreach (var stale in _folderSubscriptions.Where(entry => !scene.AnimationStore.Entries.Contains(entry)).ToArray())
            {
                stale.PropertyChanged -= OnFolderChanged;
                _folderSubscriptions.Remove(stale);
            }
            foreach (var entry in scene.AnimationStore.Entries)
                if (_folderSubscriptions.Add(entry)) entry.PropertyChanged += OnFolderChanged;
            // Entries are grouped by folder id, with an empty key for no folder; groups appear in
            // the order their first entry appears. Only named folders get a header row and a
            // 16-unit indent.
            foreach (var folder in scene.AnimationStore.Entries.Where(entry => byId.ContainsKey(entry.ElementId))
                .GroupBy(entry => entry.FolderId ?? string.Empty))
            {
                var named = folder.Key.Length > 0;
                var nesting = named ? 16d : 0d;
                if (named)
                {
                    // The header takes its name from the first entry in the folder, or a localized
                    // default when that entry has no name.
                    var group = AnimationTimelineRow.ForFolder(scene, folder.Key, folder.First().FolderName
                        ?? LocalizationManager.Instance.Get("AnimationFolderName"), folder.Count());
                    group.IsExpanded = !_collapsedFolders.Contains(folder.Key);
                    Rows.Add(group);
                    // A collapsed folder shows only its header row.
                    if (!group.IsExpanded) continue;
                }
                var byElement = folder.GroupBy(entry => entry.ElementId).ToDictionary(group => group.Key, group => group.ToArray());
                // ElementLayerOrder, not the model order: the displayed stack is the source of truth.
                foreach (var element in ElementLayerOrder.TopToBottom(items))
                {
                    if (!byElement.TryGetValue(element.Id, out var elementEntries)) continue;
                    // Elements missing from the ordinal map use 1 in their display name.
                    var ordinal = ordinals.GetValueOrDefault(element, 1);
                    var elementRow = AnimationTimelineRow.ForElement(element, scene, () => ElementDisplayNames.Resolve(element, ordinal), elementEntries.Length);
                    elementRow.NestingOffset = nesting;
                    elementRow.FolderId = named ? folder.Key : null;
                    elementRow.CanExpand = true;
                    elementRow.IsExpanded = !_collapsedElements.Contains(element.Id);
                    elementRow.PropertyChanged += OnLayerRowChanged;
                    Rows.Add(elementRow);
                    if (!elementRow.IsExpanded) continue;
                    foreach (var entry in elementEntries)
                    {
                        var entryRow = AnimationTimelineRow.ForEntry(element, scene, entry);
                        entryRow.NestingOffset = nesting;
                        entryRow.TriggerSourceNames = _sourceNames.Names;
                        var tracks = entry.KeyFrames.ToArray();
                        // An entry row can expand only when it has tracks, and starts collapsed
                        // unless its id was expanded earlier.
                        entryRow.CanExpand = tracks.Length > 0;
                        entryRow.IsExpanded = entryRow.CanExpand && _expandedEntries.Contains(entry.Id);
                        Rows.Add(entryRow);
                        if (!entryRow.IsExpanded) continue;
                        foreach (var track in tracks)
                        {
                            // Each track's value is a generic type whose first type argument is
                            // the property's value type.
                            var type = track.Value.GetType().GetGenericArguments()[0];
                            var propertyRow = AnimationTimelineRow.ForProperty(element, scene, entry, track.Key, type);
                            propertyRow.NestingOffset = nesting;
                            Rows.Add(propertyRow);
                        }
                    }
                }
            }
        }
        // Selection flags are reapplied to the new rows, HasRows is notified, and ScheduleChanged
        // tells listeners to redraw.
        ApplySelection();
        Notify(nameof(HasRows));
        ScheduleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Rebuilds once, in the background, after a burst of layer reorders.</summary>
    private void OnLayerRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AnimationTimelineRow.ZIndex) || _layerOrderPending) return;
        _layerOrderPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            _layerOrderPending = false;
            if (!_disposed) RebuildRows(force: true);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Folder id or name changes reuse the layer-order path to queue one deferred rebuild.
    /// </summary>
    private void OnFolderChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AnimationEntry.FolderId) or nameof(AnimationEntry.FolderName))
            OnLayerRowChanged(sender, new PropertyChangedEventArgs(nameof(AnimationTimelineRow.ZIndex)));
    }

    /// <summary>Re-parents one entry, or demotes it to the uncategorized fallback when <paramref name="id"/> is null.</summary>
    public void MoveToFolder(AnimationEntry entry, string? id, string? name)
    {
        var scene = Scene;
        if (scene is null || _animationOps is null || !scene.AnimationStore.Entries.Contains(entry)) return;
        if (id is not null && (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name))) return;
        using (_animationOps.BeginBatch(scene, LocalizationManager.Instance.Get("AnimationFolderMove")))
        {
            entry.FolderId = id;
            entry.FolderName = id is null ? null : name!.Trim();
        }
        RebuildRows(force: true);
    }

    /// <summary>
    /// Every entry carrying the folder id gets the trimmed name in one undo step; a blank name is
    /// ignored.
    /// </summary>
    public void RenameFolder(string id, string name)
    {
        var scene = Scene;
        if (scene is null || _animationOps is null || string.IsNullOrWhiteSpace(name)) return;
        using (_animationOps.BeginBatch(scene, LocalizationManager.Instance.Get("LayersRename")))
        {
            foreach (var entry in scene.AnimationStore.Entries.Where(entry => entry.FolderId == id))
                entry.FolderName = name.Trim();
        }
        RebuildRows(force: true);
    }

    /// <summary>
    /// Clears the folder id and name on each entry of the folder in one undo step.
    /// </summary>
    public void UngroupFolder(string id)
    {
        var scene = Scene;
        if (scene is null || _animationOps is null) return;
        using (_animationOps.BeginBatch(scene, LocalizationManager.Instance.Get("Ungroup")))
        {
            foreach (var entry in scene.AnimationStore.Entries.Where(entry => entry.FolderId == id))
            {
                entry.FolderId = null;
                entry.FolderName = null;
            }
        }
        RebuildRows(force: true);
    }

    /// <summary>Panel drag entry point, kept beside the other history-recorded layer reorders.</summary>
    public bool ReorderElement(AnimationTimelineRow source, AnimationTimelineRow target, bool after) =>
        !_disposed && _layerOps is not null && Scene is { } scene && source.IsElementRow && target.IsElementRow &&
        ReferenceEquals(source.Scene, scene) && ReferenceEquals(target.Scene, scene) &&
        source.Element is { } moved && target.Element is { } anchor && ReorderLayer(moved, anchor, after);

    /// <summary>
    /// MoveRelative returns null when no new order results, and then nothing is recorded. Otherwise
    /// the new order goes through the layer operations as one undoable change.
    /// </summary>
    private bool ReorderLayer(SceneElement source, SceneElement target, bool after)
    {
        if (_layerOps is null || Scene is not { } scene) return false;
        var order = ElementLayerOrder.MoveRelative(scene.Elements, source, target, after);
        if (order is null) return false;
        _layerOps.SetElementsLayerOrder(scene, order);
        return true;
    }

    /// <summary>Neighbouring distinct element stepping one layer (or to the stack edge) for the keyboard nudge.</summary>
    internal SceneElement? LayerMoveTarget(AnimationTimelineRow source, int direction, bool edge)
    {
        // Only +1 and -1 are accepted. Index order is top to bottom, so +1 moves toward the bottom
        // of the stack.
        if (ReferenceEquals(source.Scene, Scene) is false || !source.IsElementRow || source.Element is null || direction is not (1 or -1)) return null;
        var top = ElementLayerOrder.TopToBottom(Scene!.Elements).ToArray();
        var index = Array.IndexOf(top, source.Element);
        if (index < 0) return null;
        SceneElement? target = null;
        // A grouped layer steps past its own group-mates; landing among them would just shuffle the group in place.
        for (var i = index + direction; i >= 0 && i < top.Length; i += direction)
            if (source.Element.GroupId is null || source.Element.GroupId != top[i].GroupId)
            {
                target = top[i];
                if (!edge) break;
            }
        return target;
    }

    internal bool MoveElement(AnimationTimelineRow source, int direction, bool edge)
    {
        if (source.Element is not { } moved || LayerMoveTarget(source, direction, edge) is not { } target) return false;
        // Moving down places the element after the target, moving up before it.
        return ReorderLayer(moved, target, after: direction > 0);
    }

    /// <summary>
    /// Toggles the matching collapse or expand set and rebuilds; rows that cannot expand, or of
    /// other kinds, are ignored.
    /// </summary>
    public void ToggleExpanded(AnimationTimelineRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!row.CanExpand) return;
        switch (row.Kind)
        {
            case AnimationTimelineRowKind.Folder when row.FolderId is { } id:
                if (!_collapsedFolders.Remove(id)) _collapsedFolders.Add(id);
                break;
            case AnimationTimelineRowKind.Element when row.Element is { } element:
                if (!_collapsedElements.Remove(element.Id)) _collapsedElements.Add(element.Id);
                break;
            case AnimationTimelineRowKind.Entry when row.Entry is { } entry:
                if (!_expandedEntries.Remove(entry.Id)) _expandedEntries.Add(entry.Id);
                break;
            default:
                return;
        }
        RebuildRows(force: true);
    }

    /// <summary>
    /// Row clicks replace the key selection. An element row sets the selected entry to null, since
    /// only entry-bearing rows carry one.
    /// </summary>
    public void SelectRow(AnimationTimelineRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Element is null) return;
        ClearKeyFrameSelection();
        _entrySelection.SelectedEntry = row.Entry;
        _selection.SelectedElements = new[] { row.Element };
        ApplySelection();
    }

    private void OnSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes of SelectedElements re-mark rows.
        if (e.PropertyName == nameof(SelectionManager.SelectedElements)) ApplySelection();
    }

    /// <summary>
    /// Each change of the selected entry resets the authoring cursor, so the cursor always belongs
    /// to the entry now selected.
    /// </summary>
    private void OnEntrySelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        ResetAuthoringCursor();
        ApplySelection();
    }

    /// <summary>
    /// Only element and entry rows can be marked selected; folder and property rows are always
    /// cleared.
    /// </summary>
    private void ApplySelection()
    {
        var elements = _selection.SelectedElements?.ToHashSet() ?? [];
        var entry = _entrySelection.SelectedEntry;
        foreach (var row in Rows)
            row.IsSelected = row.Kind switch
            {
                AnimationTimelineRowKind.Element => row.Element is not null && elements.Contains(row.Element),
                AnimationTimelineRowKind.Entry => entry is not null && ReferenceEquals(row.Entry, entry),
                _ => false,
            };
    }

    /// <summary>Undoable. Invalid ranges are rejected by the model; rows always rebuild from the store.</summary>
    public void CommitClipDrag(AnimationClipDragCommit commit)
    {
        ArgumentNullException.ThrowIfNull(commit);
        if (Scene is not { } scene || _animationOps is null || !ReferenceEquals(scene, commit.Scene)) return;
        if (!scene.AnimationStore.Entries.Contains(commit.Entry)) return;
        if (commit.OriginalDelay == commit.FinalDelay && commit.OriginalDuration == commit.FinalDuration) return;

        // The entry is put back to its original timing before the batch opens, so the batch
        // records one change from original to final.
        commit.Entry.Delay = commit.OriginalDelay;
        commit.Entry.Duration = commit.OriginalDuration;
        using (_animationOps.BeginBatch(
            scene,
            LocalizationManager.Instance.Get("AnimationEditTimingHistory")))
        {
            commit.Entry.Delay = commit.FinalDelay;
            commit.Entry.Duration = commit.FinalDuration;
            // When the service rejects the timing with an arithmetic error, the original timing is
            // put back inside the batch and an error is shown.
            try { _entryService.UpdateEntryTiming(scene, commit.Entry, commit.OriginalDuration); }
            catch (ArithmeticException exception)
            {
                Engine.Diagnostics.DiagnosticsLogger.Warn("AnimationTimeline", $"Timing edit rejected: {exception}");
                commit.Entry.Delay = commit.OriginalDelay;
                commit.Entry.Duration = commit.OriginalDuration;
                _notifications?.ShowError(
                    LocalizationManager.Instance.Get("AnimationTimingEditErrorTitle"),
                    LocalizationManager.Instance.Get("AnimationTimingEditErrorMessage"));
            }
        }
        _playback.RecomputeDurations();
    }

    /// <summary>
    /// Returns null for anything but a property row with an unlocked element, an index within range
    /// and an entry still in the store. A key outside the current selection replaces the selection
    /// first, so the drag moves that key.
    /// </summary>
    public IAnimationKeyFrameDrag? BeginKeyFrameDrag(AnimationTimelineRow row, int keyFrameIndex)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!row.IsPropertyRow || row.Entry is not { } entry || row.PropertyPath is null || row.ValueType is null ||
            Scene is not { } scene || _animationOps is null || row.Element is not { IsLocked: false } ||
            keyFrameIndex < 0 || keyFrameIndex >= row.KeyFrames.Count ||
            !scene.AnimationStore.Entries.Contains(entry)) return null;
        if (!IsKeyFrameSelected(row, keyFrameIndex)) SelectKeyFrame(row, keyFrameIndex);
        return BeginGroupKeyFrameDrag(row, keyFrameIndex);
    }

    /// <summary>
    /// Playback stops before removal. Removal runs in its own undo step, and the selected entry is
    /// cleared when it was the one removed.
    /// </summary>
    public void RemoveEntry(AnimationTimelineRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Entry is not { } entry || Scene is not { } scene || _animationOps is not { } ops || !scene.AnimationStore.Entries.Contains(entry)) return;
        _playback.Stop();
        using (ops.BeginBatch(scene, LocalizationManager.Instance.Get("AnimationRemoveHistory"))) _entryService.RemoveEntry(scene, entry);
        _playback.RecomputeDurations();
        if (ReferenceEquals(_entrySelection.SelectedEntry, entry)) _entrySelection.SelectedEntry = null;
    }

    /// <summary>
    /// Only an entry row currently in Rows can be removed, so an entry hidden under a collapsed
    /// element or folder is left alone.
    /// </summary>
    private void RemoveSelected()
    {
        var row = Rows.FirstOrDefault(r => r.IsEntryRow && ReferenceEquals(r.Entry, _entrySelection.SelectedEntry));
        if (row is not null) RemoveEntry(row);
    }

    /// <summary>
    /// Primary key: the anchor for range selection and the key whose time drives the authoring
    /// cursor; stored by entry id, path, time and ordinal.
    /// </summary>
    private string? _selectedKeyFrameEntryId;
    private string? _selectedKeyFramePath;
    private TimeSpan _selectedKeyFrameTime;
    private int _selectedKeyFrameOrdinal;
    /// <summary>
    /// Searches the visible rows for the primary key's track. It returns null when that track is
    /// hidden or no key matches the stored time and ordinal.
    /// </summary>
    public AnimationTimelineRow? SelectedKeyFrameRow
    {
        get
        {
            if (_selectedKeyFrameEntryId is null || _selectedKeyFramePath is null) return null;
            foreach (var row in Rows) if (row.IsPropertyRow && row.Entry?.Id == _selectedKeyFrameEntryId && string.Equals(row.PropertyPath, _selectedKeyFramePath, StringComparison.Ordinal))
                    return IndexOfSelectedKeyFrame(row) >= 0 ? row : null;
            return null;
        }
    }

    public int SelectedKeyFrameIndex
    {
        get
        {
            var row = SelectedKeyFrameRow;
            return row is null ? -1 : IndexOfSelectedKeyFrame(row);
        }
    }

    /// <summary>Frames may share a display time; the ordinal tells them apart.</summary>
    private int IndexOfSelectedKeyFrame(AnimationTimelineRow row)
    {
        var ordinal = 0;
        for (var i = 0; i < row.KeyFrames.Count; i++) if (row.KeyFrames[i].KeyTime == _selectedKeyFrameTime)
            {
                if (ordinal++ == _selectedKeyFrameOrdinal) return i;
            }
        return -1;
    }

    /// <summary>
    /// Returns the first key at the given time, or -1.
    /// </summary>
    private static int IndexOfKeyFrame(IReadOnlyList<TimelineKeyFrameSnapshot> frames, TimeSpan keyTime)
    {
        for (var i = 0; i < frames.Count; i++) if (frames[i].KeyTime == keyTime) return i;
        return -1;
    }

    public void SelectKeyFrame(AnimationTimelineRow row, int keyFrameIndex)
        => SelectKeyFrame(row, keyFrameIndex, KeyFrameSelectionMode.Replace);

    /// <summary>
    /// Records the key as primary and moves the authoring cursor to its time unless playback runs.
    /// The ordinal counts earlier keys with the same time. Invalid rows or indexes clear the whole
    /// key selection.
    /// </summary>
    private void SetPrimaryKeyFrame(AnimationTimelineRow row, int keyFrameIndex)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.IsPropertyRow && row.Entry is { } entry && row.PropertyPath is { } path && keyFrameIndex >= 0 && keyFrameIndex < row.KeyFrames.Count)
        {
            _selectedKeyFrameEntryId = entry.Id;
            _selectedKeyFramePath = path;
            _selectedKeyFrameTime = row.KeyFrames[keyFrameIndex].KeyTime;
            if (!_playback.IsPlaying) SetAuthoringTime(_selectedKeyFrameTime);
            _selectedKeyFrameOrdinal = 0;
            for (var i = 0; i < keyFrameIndex; i++) if (row.KeyFrames[i].KeyTime == _selectedKeyFrameTime) _selectedKeyFrameOrdinal++;
            Notify(nameof(SelectedKeyFrameRow));
            Notify(nameof(SelectedKeyFrameIndex));
        }
        else ClearKeyFrameSelection();
    }

    /// <summary>
    /// A key is selected when its address, recomputed from the row, is in the set.
    /// </summary>
    public bool IsKeyFrameSelected(AnimationTimelineRow row, int keyFrameIndex) =>
        _selectedKeys.Count > 0 && KeyAddressFor(row, keyFrameIndex) is { } key && _selectedKeys.Contains(key);

    /// <summary>
    /// The count is notified each time; row and index notifications are raised only when a primary
    /// was set.
    /// </summary>
    private void ClearKeyFrameSelection()
    {
        _selectedKeys.Clear();
        Notify(nameof(SelectedKeyFrameCount));
        if (_selectedKeyFrameEntryId is null) return;
        _selectedKeyFrameEntryId = null;
        _selectedKeyFramePath = null;
        _selectedKeyFrameTime = TimeSpan.Zero;
        Notify(nameof(SelectedKeyFrameRow));
        Notify(nameof(SelectedKeyFrameIndex));
    }

    /// <summary>
    /// Finds the live key at the given time. When the time is the primary key's time on the
    /// primary's track, the primary's ordinal picks among same-time keys instead of taking the
    /// first.
    /// </summary>
    private bool TryGetKeyFrameTarget(AnimationTimelineRow row, TimeSpan keyTime, out int index, out IReadOnlyList<TimelineKeyFrameSnapshot> frames, out CallaVia.Studio.Domain.Project.Scene scene, out AnimationEntry entry, out string path, out Type valueType, out IUndoableSceneAnimationOperations ops)
    {
        index = -1;
        frames = [];
        if (!TryGetTrackTarget(row, out scene, out entry, out path, out valueType, out ops)) return false;
        frames = row.ReadLiveKeyFrames();
        index = IndexOfKeyFrame(frames, keyTime);
        if (row.Entry?.Id == _selectedKeyFrameEntryId && row.PropertyPath == _selectedKeyFramePath && keyTime == _selectedKeyFrameTime)
        {
            var ordinal = 0;
            for (var i = 0; i < frames.Count; i++) if (frames[i].KeyTime == keyTime && ordinal++ == _selectedKeyFrameOrdinal) { index = i; break; }
        }
        return index >= 0;
    }

    /// <summary>
    /// Succeeds only for a property row whose entry is still in the current scene's store while
    /// animation operations are present.
    /// </summary>
    private bool TryGetTrackTarget(AnimationTimelineRow row, out CallaVia.Studio.Domain.Project.Scene scene, out AnimationEntry entry, out string path, out Type valueType, out IUndoableSceneAnimationOperations ops)
    {
        scene = null!;
        entry = null!;
        path = null!;
        valueType = null!;
        ops = null!;
        if (!row.IsPropertyRow || row.Entry is not { } e || row.PropertyPath is not { } p || row.ValueType is not { } v || Scene is not { } s || _animationOps is not { } o || !s.AnimationStore.Entries.Contains(e)) return false;
        scene = s;
        entry = e;
        path = p;
        valueType = v;
        ops = o;
        return true;
    }

    /// <summary>Removes one key, or the whole track when it is the last one; whole-entry deletion remains <see cref="RemoveEntry"/>.</summary>
    public bool RemoveKeyFrame(AnimationTimelineRow row, TimeSpan keyTime)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!TryGetKeyFrameTarget(row, keyTime, out var index, out var frames, out var scene, out _, out var path, out var valueType, out var ops)) return false;
        _playback.Stop();
        if (frames.Count <= 1) ops.RemoveTimeline(scene, row.Entry!, path, valueType);
        else ops.RemoveKeyFrame(scene, row.Entry!, path, index, valueType);
        ClearKeyFrameSelection();
        _playback.RecomputeDurations();
        return true;
    }

    /// <summary>
    /// Removes every selected key as one undo step; tracks left empty are then removed and the
    /// selection cleared.
    /// </summary>
    public bool TryRemoveSelectedKeyFrame() => EditSelectedKeys((track, indices) => track.Remove(indices),
        "TimelineKeyFrameDelete", clearSelection: true);

    /// <summary>
    /// Returns false for the first key, for targets that cannot be found, and when the key's
    /// built-in easing is already the requested one.
    /// </summary>
    public bool SetKeyFrameEasing(AnimationTimelineRow row, TimeSpan keyTime, EasingType easing)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!TryGetKeyFrameTarget(row, keyTime, out var index, out var frames, out var scene, out _, out var path, out var valueType, out var ops)) return false;
        if (index == 0) return false;
        if (frames[index].Easing is BuiltInEasing { Type: var currentType } && currentType == easing) return false;
        ops.ChangeKeyFrameEasing(scene, row.Entry!, path, index, BuiltInEasing.For(easing), valueType);
        return true;
    }

    /// <summary>Materializes the currently evaluated (or last) value at an authored property row.</summary>
    public bool AddKeyFrame(AnimationTimelineRow row, TimeSpan keyTime)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!TryGetTrackTarget(row, out var scene, out var entry, out var path, out var valueType, out var ops)) return false;
        var index = (int)AddInterpolatedKeyFrameMethods.GetOrAdd(valueType, type => typeof(AnimationTimelineViewModel)
            .GetMethod(nameof(AddInterpolatedKeyFrame), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(type))
            .Invoke(null, [ops, scene, entry, path, keyTime])!;
        if (index < 0) return false;
        _playback.RecomputeDurations();
        row.RefreshKeyFrames();
        SelectKeyFrame(row, index);
        return true;
    }

    /// <summary>
    /// Adds a key at <paramref name="keyTime"/> holding the value the track has there now, with the
    /// easing of the key before it; -1 when the track has no keys to interpolate between.
    /// </summary>
    private static int AddInterpolatedKeyFrame<T>(IUndoableSceneAnimationOperations ops, CallaVia.Studio.Domain.Project.Scene scene, AnimationEntry entry, string path, TimeSpan keyTime)
    {
        // Returns -1 when the track is missing or empty.
        if (entry.GetTimeline<T>(path) is not { IsEmpty: false } timeline) return -1;
        var frames = timeline.KeyFrames;
        // The last key at or before the time gives both the easing and the fallback value. Before
        // the first key, the first key is used. Example: keys at 1 s and 3 s with a time of 2 s
        // use the 1 s key; a time of 0.5 s uses the first key.
        var previous = frames.LastOrDefault(frame => frame.KeyTime <= keyTime) ?? frames[0];
        var value = timeline.Evaluate(keyTime, previous.Value);
        return ops.AddKeyFrame(scene, entry, path, new KeyFrame<T>(keyTime, value, previous.Easing));
    }

    /// <summary>
    /// Entry is an index into the copied entries, not an id, so a paste can map keys onto different
    /// entries.
    /// </summary>
    private sealed record ClipboardKey(int Entry, string Path, Type Type, object Frame, TimeSpan Offset);

    public int SelectedKeyFrameCount => SelectedKeys().Count;

    /// <summary>Live (row, index) pairs; selection only becomes data once an edit targets it.</summary>
    private List<(AnimationTimelineRow Row, int Index)> SelectedKeys()
    {
        var result = new List<(AnimationTimelineRow, int)>();
        foreach (var row in Rows)
            for (var i = 0; i < row.KeyFrames.Count; i++)
                if (IsKeyFrameSelected(row, i)) result.Add((row, i));
        return result;
    }

    public void SelectKeyFrame(AnimationTimelineRow row, int index, KeyFrameSelectionMode mode)
    {
        // A row without an element, or an index that yields no address, clears the key selection.
        if (row.Element is null || KeyAddressFor(row, index) is not { } key)
        {
            ClearKeyFrameSelection();
            return;
        }
        _entrySelection.SelectedEntry = row.Entry;
        _selection.SelectedElements = new[] { row.Element };
        ApplySelection();
        // Range adds every key between the primary and the clicked index when both are on the same
        // track. Example: primary at index 2 and a click at 5 add indices 2 to 5. Without a
        // same-track primary, Range only adds the clicked key.
        if (mode == KeyFrameSelectionMode.Range && SelectedKeyFrameRow is { } anchor &&
            anchor.Entry?.Id == row.Entry?.Id && anchor.PropertyPath == row.PropertyPath)
        {
            var first = Math.Min(SelectedKeyFrameIndex, index);
            var last = Math.Max(SelectedKeyFrameIndex, index);
            for (var i = first; i <= last; i++) if (KeyAddressFor(row, i) is { } ranged) _selectedKeys.Add(ranged);
        }
        else if (mode == KeyFrameSelectionMode.Toggle && !_selectedKeys.Add(key)) _selectedKeys.Remove(key);
        else
        {
            if (mode == KeyFrameSelectionMode.Replace) _selectedKeys.Clear();
            _selectedKeys.Add(key);
        }
        // The clicked key becomes primary in every mode, including a Toggle that just deselected
        // it.
        SetPrimaryKeyFrame(row, index);
        Notify(nameof(SelectedKeyFrameCount));
        ScheduleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Keys whose row is not shown are dropped. The last remaining key's entry becomes the selected
    /// entry and that key becomes the primary. Without addToSelection, the existing key selection
    /// is cleared first.
    /// </summary>
    public void SelectKeyFrames(IEnumerable<(AnimationTimelineRow Row, int Index)> keys, bool addToSelection)
    {
        var candidates = keys.Where(item => Rows.Contains(item.Row) && KeyAddressFor(item.Row, item.Index) is not null).ToArray();
        if (candidates.Length > 0)
        {
            _entrySelection.SelectedEntry = candidates[^1].Row.Entry;
            _selection.SelectedElements = candidates.Select(item => item.Row.Element).OfType<SceneElement>().Distinct().ToArray();
            ApplySelection();
        }
        if (!addToSelection) ClearKeyFrameSelection();
        foreach (var item in candidates) if (KeyAddressFor(item.Row, item.Index) is { } key) _selectedKeys.Add(key);
        if (candidates.Length > 0) SetPrimaryKeyFrame(candidates[^1].Row, candidates[^1].Index);
        Notify(nameof(SelectedKeyFrameCount));
        ScheduleChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Selected keys grouped per track; any unavailable track cancels the whole capture.</summary>
    private List<(AnimationTimelineRow Row, AnimationKeyFrameTrack Track, int[] Indices)> CaptureSelectedTracks()
    {
        var result = new List<(AnimationTimelineRow, AnimationKeyFrameTrack, int[])>();
        if (Scene is not { } scene) return result;
        foreach (var group in SelectedKeys().GroupBy(item => (item.Row.Entry.Id, item.Row.PropertyPath)))
        {
            var selected = group.First().Row;
            if (selected.Element is not { } element || element.IsLocked || !scene.AnimationStore.Entries.Contains(selected.Entry)) return [];
            var track = AnimationKeyFrameTrack.Open(selected.Entry, selected.PropertyPath!, selected.ValueType!, false);
            if (track is null) return [];
            result.Add((selected, track, group.Select(item => item.Index).ToArray()));
        }
        return result;
    }

    /// <summary>
    /// Returns null when there is no history, no scene or no track. The session stays current only
    /// while this instance is alive and still shows the same scene with the same history manager.
    /// </summary>
    private AnimationKeyFrameEditSession? BeginKeysEdit(IReadOnlyList<AnimationKeyFrameTrack> tracks, string key)
    {
        if (_keyFrameHistory is not { } history || Scene is not { } scene || tracks.Count == 0) return null;
        return new AnimationKeyFrameEditSession(scene, history, tracks, () => !_disposed && ReferenceEquals(Scene, scene) &&
            ReferenceEquals(_keyFrameHistory, history), LocalizationManager.Instance.Get(key));
    }

    /// <summary>
    /// Applies one edit to every captured track inside a single session. A throw cancels the
    /// session and is passed on. Tracks left with no keys are removed after the session closes,
    /// then the schedule and durations refresh.
    /// </summary>
    private bool EditSelectedKeys(Action<AnimationKeyFrameTrack, int[]> edit, string historyKey, bool clearSelection = false)
    {
        var tracks = CaptureSelectedTracks();
        using var session = BeginKeysEdit(tracks.Select(item => item.Track).ToArray(), historyKey);
        if (session is null) return false;
        try { foreach (var item in tracks) edit(item.Track, item.Indices); }
        catch { session.Cancel(); throw; }
        session.Dispose();
        foreach (var item in tracks) if (item.Track.Count == 0) item.Track.Entry.RemoveTimeline(item.Track.Path);
        Scene!.AnimationStore.InvalidateSchedule();
        if (clearSelection) ClearKeyFrameSelection();
        _playback.RecomputeDurations();
        return true;
    }

    /// <summary>Same-track atomic edit for one or many selected keys; curved keys of non-property animations block it.</summary>
    public bool SetSelectedKeyFrameEasing(EasingType easing)
    {
        if (CaptureSelectedTracks().Any(item => !item.Track.Entry.IsPropertyAnimation && item.Indices
            .Any(index => index > 0 && (item.Track.Handles(index) is not null || item.Track.Handles(index - 1) is not null)))) return false;
        return EditSelectedKeys((track, indices) => track.SetEasing(indices, BuiltInEasing.For(easing)), "TimelineKeyFrameEasing");
    }

    /// <summary>Drag every selected key by the primary's delta, revalidating the whole transaction each move.</summary>
    private IAnimationKeyFrameDrag? BeginGroupKeyFrameDrag(AnimationTimelineRow primary, int index)
    {
        var tracks = CaptureSelectedTracks();
        var session = BeginKeysEdit(tracks.Select(item => item.Track).ToArray(), "AnimationEditTimingHistory");
        return session is null ? null : new GroupKeyDrag(this, tracks, session, primary, index);
    }

    /// <summary>
    /// Moves all selected keys by the primary key's time change inside one edit session. The
    /// session is committed on Dispose and reverted on Cancel, or whenever it stops being current.
    /// </summary>
    private sealed class GroupKeyDrag(
        AnimationTimelineViewModel owner,
        List<(AnimationTimelineRow Row, AnimationKeyFrameTrack Track, int[] Indices)> tracks,
        AnimationKeyFrameEditSession session,
        AnimationTimelineRow primary,
        int index) : IAnimationKeyFrameDrag
    {
        private readonly AnimationTimelineViewModel _owner = owner;
        private readonly List<(AnimationTimelineRow Row, AnimationKeyFrameTrack Track, int[] Indices)> _tracks = tracks;
        private readonly AnimationKeyFrameEditSession _session = session;
        private readonly AnimationTimelineRow _primary = primary;
        private readonly int _primaryIndex = index;
        private readonly TimeSpan _start = primary.KeyFrames[index].KeyTime;
        /// <summary>
        /// Earliest and latest selected times bound the shift, so no key moves below zero or past
        /// MaxTiming.
        /// </summary>
        private readonly TimeSpan _minimum = tracks.SelectMany(item => item.Indices.Select(item.Track.Time)).Min();
        private readonly TimeSpan _maximum = tracks.SelectMany(item => item.Indices.Select(item.Track.Time)).Max();
        /// <summary>
        /// Copy of the selection at drag start, restored by Cancel.
        /// </summary>
        private readonly HashSet<KeyAddress> _selection = new(owner._selectedKeys);
        private int _index = index;
        private bool _closed;

        public int Move(TimeSpan time)
        {
            if (_closed) return _index;
            if (!_session.IsCurrent) { Cancel(); return _index; }
            // The shift is measured from the primary's start time and clamped. Example: keys at 1
            // s and 4 s with the primary dragged from 1 s to -0.5 s clamp the shift to -1 s.
            var shift = TimeSpan.FromTicks(Math.Clamp((time - _start).Ticks, -_minimum.Ticks,
                AnimationEntry.MaxTiming.Ticks - _maximum.Ticks));
            // Moving renumbers the keys, so the selection is rebuilt from the moved indices.
            _owner._selectedKeys.Clear();
            foreach (var item in _tracks)
            {
                var moved = item.Track.Move(item.Indices, shift);
                item.Row.RefreshKeyFrames();
                foreach (var key in moved.Select(i => KeyAddressFor(item.Row, i))) if (key is not null) _owner._selectedKeys.Add(key.Value);
                // The primary's new index is read from the position of its original index within
                // this track's moved indices.
                if (ReferenceEquals(item.Row, _primary)) _index = moved[Array.IndexOf(item.Indices, _primaryIndex)];
            }
            _owner.SetPrimaryKeyFrame(_primary, _index);
            // The schedule is invalidated on each move, so rows and playback follow the drag live.
            _owner.Scene!.AnimationStore.InvalidateSchedule();
            return _index;
        }

        /// <summary>
        /// Reverts the session and refreshes the rows. The selection and primary are restored only
        /// when the primary row is still shown in the current scene.
        /// </summary>
        public void Cancel()
        {
            if (_closed) return;
            _closed = true;
            _session.Cancel();
            foreach (var item in _tracks) item.Row.RefreshKeyFrames();
            if (ReferenceEquals(_owner.Scene, _primary.Scene) && _owner.Rows.Contains(_primary))
            {
                _owner._selectedKeys.Clear();
                _owner._selectedKeys.UnionWith(_selection);
                _owner.SetPrimaryKeyFrame(_primary, _primaryIndex);
            }
        }

        /// <summary>
        /// A stale session is cancelled instead of committed. Durations are recomputed only after a
        /// commit.
        /// </summary>
        public void Dispose()
        {
            if (_closed) return;
            if (!_session.IsCurrent) { Cancel(); return; }
            _closed = true;
            _session.Dispose();
            _owner._playback.RecomputeDurations();
        }
    }

    /// <summary>
    /// Drags one key within a single typed timeline. The frames at construction are kept, so Cancel
    /// can replace them all and then release the scope.
    /// </summary>
    private sealed class KeyFrameDrag<T>(AnimationTimelineViewModel owner, CallaVia.Studio.Domain.Project.Scene scene,
        AnimationEntry entry, string path, int index, AnimationTimeline<T> timeline,
        IUndoableSceneAnimationOperations ops, IDisposable scope) : IAnimationKeyFrameDrag
    {
        private readonly AnimationTimelineViewModel _owner = owner;
        private readonly CallaVia.Studio.Domain.Project.Scene _scene = scene;
        private readonly AnimationEntry _entry = entry;
        private readonly string _path = path;
        private readonly AnimationTimeline<T> _timeline = timeline;
        private readonly System.Collections.Immutable.ImmutableArray<KeyFrame<T>> _originalFrames = timeline.KeyFrames;
        private readonly IUndoableSceneAnimationOperations _ops = ops;
        private readonly IDisposable _scope = scope;
        private int _index = index;
        private bool _disposed;

        public int Move(TimeSpan keyTime)
        {
            if (_disposed) return _index;
            if (!IsCurrent) { Cancel(); return _index; }
            // Negative times are clamped to zero; Move on the timeline returns the key's new index
            // after reordering.
            if (keyTime < TimeSpan.Zero) keyTime = TimeSpan.Zero;
            _index = _timeline.Move(_index, keyTime);
            _scene.AnimationStore.InvalidateSchedule();
            return _index;
        }

        public void Dispose()
        {
            if (_disposed) return;
            if (!IsCurrent) { Cancel(); return; }
            _disposed = true;
            _scope.Dispose();
            _scene.AnimationStore.InvalidateSchedule();
            _owner._playback.RecomputeDurations();
        }

        /// <summary>
        /// Current only while the owner is alive, shows the same scene with the same operations,
        /// the entry is still in the store and the path still resolves to the same timeline object.
        /// </summary>
        private bool IsCurrent => !_owner._disposed && ReferenceEquals(_owner.Scene, _scene) &&
            ReferenceEquals(_owner._animationOps, _ops) && _scene.AnimationStore.Entries.Contains(_entry) &&
            ReferenceEquals(_entry.GetTimeline<T>(_path), _timeline);

        public void Cancel()
        {
            if (_disposed) return;
            _disposed = true;
            try { _timeline.ReplaceAll(_originalFrames); }
            finally { _scope.Dispose(); }
            _scene.AnimationStore.InvalidateSchedule();
            // The schedule is invalidated even when the drag is stale, but durations are
            // recomputed only when it is current.
            if (IsCurrent) _owner._playback.RecomputeDurations();
        }
    }

    /// <summary>
    /// Ordinal counts earlier keys with the same time, so several keys at one time each get their
    /// own address.
    /// </summary>
    private readonly record struct KeyAddress(string EntryId, string Path, TimeSpan Time, int Ordinal);

    /// <summary>
    /// Returns null for locked elements, rows without entry, path or type, and entries missing from
    /// the current store.
    /// </summary>
    internal AnimationKeyFrameTrack? KeyDetailsTrack(AnimationTimelineRow row) =>
        row.Element is { IsLocked: false } && row.Entry is { } entry && row.PropertyPath is { } path && row.ValueType is { } type &&
        (Scene?.AnimationStore.Entries.Contains(entry) ?? false)
            ? AnimationKeyFrameTrack.Open(entry, path, type, false)
            : null;

    /// <summary>
    /// Rejects the edit when the track is stale, the element is locked or missing, the index is out
    /// of range, or the key's frame object differs from the one the caller read. It also rejects
    /// values of the wrong type or invalid values, and curve changes on entries that are not
    /// property animations.
    /// </summary>
    internal bool ApplyKeyDetails(AnimationKeyFrameTrack track, int index, object originalFrame, object value, bool changeCurve,
        BezierHandles? previousHandles, BezierHandles? handles)
    {
        var scene = Scene;
        if (scene is null || !scene.AnimationStore.Entries.Contains(track.Entry) || !track.IsCurrent ||
            !scene.Elements.Any(element => element.Id == track.Entry.ElementId && !element.IsLocked) ||
            index < 0 || index >= track.Count || track.Frame(index) != originalFrame ||
            value.GetType() != track.ValueType || !ValidKeyValue(track.Path, value)) return false;
        if (changeCurve && !track.Entry.IsPropertyAnimation) return false;
        // The track is reopened to read fresh values; an edit that changes neither value nor curve
        // succeeds without creating an undo step.
        track = AnimationKeyFrameTrack.Open(track.Entry, track.Path, track.ValueType, false)!;
        var valueChanged = !Equals(track.Value(index), value);
        var curveChanged = changeCurve &&
            (track.Handles(index) != handles || index > 0 && track.Handles(index - 1) != previousHandles);
        if (!valueChanged && !curveChanged) return true;
        using var session = BeginKeysEdit([track], "TimelineKeyFrameEdit");
        if (session is null) return false;
        try
        {
            if (valueChanged) track.ReplaceValue(index, value);
            if (curveChanged)
            {
                // A curve change also sets the previous key's handles, which together with the
                // key's own handles describe the segment leading into it.
                if (index > 0) track.SetHandles(index - 1, previousHandles);
                track.SetHandles(index, handles);
            }
        }
        catch { session.Cancel(); throw; }
        session.Dispose();
        scene.AnimationStore.InvalidateSchedule();
        _playback.RecomputeDurations();
        return true;
    }

    /// <summary>
    /// Rejects non-finite numbers, vectors and rectangles. Properties.FontScale must be a float
    /// from 0.01 to 100, so 0.005 is refused.
    /// </summary>
    private static bool ValidKeyValue(string path, object? value)
    {
        if (value is double number && !double.IsFinite(number) || value is float single && !float.IsFinite(single)) return false;
        if (value is Vector2D vector && (!double.IsFinite(vector.X) || !double.IsFinite(vector.Y))) return false;
        if (value is Rect2D rect && new[] { rect.X, rect.Y, rect.Width, rect.Height }.Any(item => !double.IsFinite(item))) return false;
        return path != "Properties.FontScale" || value is float scale && scale is >= .01f and <= 100;
    }

    /// <summary>
    /// Example: key times [0, 1, 1] at index 2 give time 1 with ordinal 1. Invalid rows or indexes
    /// yield null.
    /// </summary>
    private static KeyAddress? KeyAddressFor(AnimationTimelineRow row, int index)
    {
        if (!row.IsPropertyRow || row.Entry is not { } entry || row.PropertyPath is null || index < 0 || index >= row.KeyFrames.Count) return null;
        var time = row.KeyFrames[index].KeyTime;
        var ordinal = 0;
        for (var i = 0; i < index; i++) if (row.KeyFrames[i].KeyTime == time) ordinal++;
        return new(entry.Id, row.PropertyPath, time, ordinal);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when none is passed.
    /// </summary>
    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Must run on the UI thread and is idempotent. It unhooks the selection events and the
    /// project, disposes the rows and drops the undo services.
    /// </summary>
    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_disposed) return;
        _disposed = true;
        _selection.PropertyChanged -= OnSelectionChanged;
        _entrySelection.PropertyChanged -= OnEntrySelectionChanged;
        UnbindProject();
        _sourceNames.Dispose();
        foreach (var row in Rows) { row.PropertyChanged -= OnLayerRowChanged; row.Dispose(); }
        Rows.Clear();
        _animationOps = null;
        _layerOps = null;
        _keyFrameHistory = null;
    }

    /// <summary>
    /// Marshals Dispose onto the UI thread when called from elsewhere.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!Dispatcher.UIThread.CheckAccess()) await Dispatcher.UIThread.InvokeAsync(Dispose);
        else Dispose();
    }
}
