/*
 * Runs the animation playback of the active project's current scene, moving it through the Idle,
 * Entry, Hold, Emphasis and Exit phases. Click steps, seeks, interactive element triggers, slide
 * transitions and the Exit task all drive the same state. Every change goes through
 * PublishPlayback, which builds a new immutable AnimationPlaybackState with the next generation
 * number. It hands that state to the scene clock, the scene's animation store and the media-action
 * dispatcher, then raises property and playback events. A 16 ms render timer calls UpdatePlayback,
 * which reads the clock and makes phase changes: it parks at click boundaries, enters Hold, starts
 * Exit or stops after HoldTime in a cycle, and freezes after Exit or Emphasis. A one-shot timer
 * delays the Entry start after a slide transition, and PlayExitAsync reports the end of Exit
 * through a TaskCompletionSource that stopping, seeking, stepping back or starting another phase
 * cancels.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.ViewModels.Project;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

public sealed partial class AnimationPlaybackController : INotifyPropertyChanged, IDisposable, IActiveDocumentConsumer
{
    /// <summary>
    /// The view model whose Project is bound by the constructor; later documents replace that
    /// binding through AttachDocument.
    /// </summary>
    private readonly ProjectViewModel _project;
    /// <summary>
    /// Receives every published state and the current scene, and owns the media actions tied to
    /// sequence clicks; step presses first try to pause or resume one of its actions.
    /// </summary>
    private readonly SequenceMediaActionDispatcher _sequenceMediaActions;
    /// <summary>
    /// The project whose navigation and publication events are subscribed; null after
    /// UnbindProject, and compared by reference in DetachDocument and in the event handlers.
    /// </summary>
    private Project? _activeProject;
    /// <summary>
    /// The highest slide-publication generation whose deferred navigation has been replayed;
    /// completions at or below it are ignored, and it resets to 0 on unbind.
    /// </summary>
    private long _lastAppliedSlidePublication;
    /// <summary>
    /// Turns stopwatch time plus the last applied playback state into CurrentTime and interaction
    /// time; ReadPlayback also returns the state object that the times belong to.
    /// </summary>
    private readonly SceneAnimationClock _sceneClock;
    /// <summary>
    /// Ticks at 16 ms, about 60 times a second, to call UpdatePlayback; RefreshPlaybackTimer starts
    /// or stops it from IsPlaying and the cycle flags.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private bool _disposed;
    /// <summary>
    /// Incremented once per PublishPlayback; new interactive runs are stamped with
    /// _playbackGeneration + 1L, the number the publish that records them will assign.
    /// </summary>
    private long _playbackGeneration;
    /// <summary>
    /// The store that last received a published state, written after the clock and read with
    /// Volatile in BuildRenderContext; null once no scene is subscribed.
    /// </summary>
    private SceneAnimationStore? _playbackSceneStore;
    /// <summary>
    /// Starts in Idle at zero with no limit, not running, no released click and generation 0.
    /// </summary>
    private AnimationPlaybackState _playbackState =
        new(AnimationPhase.Idle, TimeSpan.Zero, null, false, 0, 0);

    private TimeSpan _entryDuration = TimeSpan.Zero;
    private TimeSpan _exitDuration = TimeSpan.Zero;
    private TimeSpan _emphasisDuration = TimeSpan.Zero;
    /// <summary>
    /// Wall-clock time a cycle waits in Hold before it starts Exit or stops; the default is 1000
    /// ms.
    /// </summary>
    private TimeSpan _holdTime = TimeSpan.FromMilliseconds(1000);
    /// <summary>
    /// Volatile so that readers on other threads see the latest phase; it is written only through
    /// the Phase setter inside PublishPlayback.
    /// </summary>
    private volatile AnimationPhase _phase;
    /// <summary>
    /// The task source of an awaited Exit. It is always taken with Interlocked.Exchange, so only
    /// one of completion, cancellation or failure resolves it.
    /// </summary>
    private TaskCompletionSource<bool>? _exitTcs;
    /// <summary>
    /// Registration on the caller's token; it is disposed whenever the exit task source is taken.
    /// </summary>
    private CancellationTokenRegistration _exitCtRegistration;
    /// <summary>
    /// Set by PlayCycle when an Exit exists; Hold then starts Exit once HoldTime has passed.
    /// </summary>
    private bool _cycleAutoExit;
    /// <summary>
    /// Set by PlayCycle when there is no Exit and the schedule has no sequence entries; Hold then
    /// calls Stop once HoldTime has passed.
    /// </summary>
    private bool _cycleHoldThenRevert;
    /// <summary>
    /// UTC time at which Hold began; Resume moves it forward by the paused span, so a pause does
    /// not count toward HoldTime.
    /// </summary>
    private DateTime _holdEnteredAtUtc;
    /// <summary>
    /// Set when a cycle is paused. While it is set, the Hold countdown is frozen and IsPlaying is
    /// false in Hold.
    /// </summary>
    private DateTime? _cyclePausedAtUtc;
    private bool _animationsEnabled = true;
    /// <summary>
    /// Set on Previous navigation in a scene without sequence entries; the next EnterHold then
    /// publishes Idle at the final Entry frame instead of Hold.
    /// </summary>
    private bool _revertHoldToNone;
    /// <summary>
    /// The one-shot timer that delays the Entry start after a slide transition. While it is
    /// non-null, Entry is published parked at zero and step presses only move
    /// _deferredClickOrdinal.
    /// </summary>
    private DispatcherTimer? _pendingEntryStartTimer;
    /// <summary>
    /// The click ordinal reached by step presses while the delayed start waits; the start timer,
    /// Resume and the step methods begin from it.
    /// </summary>
    private int _deferredClickOrdinal;
    /// <summary>
    /// The scene whose ScheduleInvalidated and ElementsChanged events are subscribed; all step,
    /// seek and trigger methods read their schedule from it.
    /// </summary>
    private Scene? _subscribedScheduleScene;
    /// <summary>
    /// Navigations that arrive while slides are being published, keyed by publication generation; a
    /// later navigation in the same generation overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<long, (Scene Scene, SceneNavigationEvent Event)> _pendingSlideNavigations = [];
    /// <summary>
    /// The stopwatch behind the scene clock; PublishPlayback calls Start on it before every
    /// publish.
    /// </summary>
    private readonly StopwatchTimeSource _wallClock = new();
    public AnimationPlaybackController(
        ProjectViewModel project,
        INotificationService? notifications = null)
    {
        // The project is required because the constructor binds it right away.
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _sequenceMediaActions = new SequenceMediaActionDispatcher(notifications);
        _sceneClock = new SceneAnimationClock(_wallClock);
        // Render priority keeps the ticks in step with drawing; 16 ms gives about 60 updates a
        // second.
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _timer.Tick += OnTimerTick;

        // Binding subscribes to the project's events and publishes the first state: Idle, or Entry
        // parked at click 0 when the current scene has sequence entries.
        BindProject(_project.Project);

        // The commands ignore their parameter and call the public methods below.
        PlayEntryCommand = new Command(_ => PlayEntry());
        PlayExitCommand = new Command(_ => PlayExit());
        PlayEmphasisCommand = new Command(_ => PlayEmphasis());
        PlayCycleCommand = new Command(_ => PlayCycle());
        StopCommand = new Command(_ => Stop());
    }

    public void AttachDocument(PresentationDocumentSession document)
    {
        // Binding to the same project again returns early inside BindProject, so attaching twice
        // does not reset playback.
        ArgumentNullException.ThrowIfNull(document);
        ObjectDisposedException.ThrowIf(_disposed, this);
        BindProject(document.Project);
    }

    public void DetachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Only the project that is bound now may be detached; any other document throws and leaves
        // playback untouched.
        if (!ReferenceEquals(_activeProject, document.Project))
        {
            throw new InvalidOperationException(
                "Нельзя отсоединить документ, который не привязан к animation playback.");
        }

        UnbindProject();
    }

    private void BindProject(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Rebinding the same project is a no-op, which keeps playback running.
        if (ReferenceEquals(_activeProject, project))
        {
            return;
        }

        // The old project's handlers are removed first, so a replaced project can no longer drive
        // this controller.
        UnbindProject();
        _activeProject = project;
        _activeProject.SceneNavigating += OnSceneNavigating;
        _activeProject.SceneNavigated += OnSceneNavigated;
        _activeProject.SlidesPublicationCompleted += OnSlidesPublicationCompleted;
        // Durations are recomputed before StopCore, because priming the sequence uses
        // _entryDuration as its limit when no click boundary exists.
        AttachToCurrentSceneSchedule();
        RecomputeDurations();
        StopCore(primeSequence: true);
    }

    private void UnbindProject()
    {
        if (_activeProject is null)
        {
            return;
        }

        _activeProject.SceneNavigating -= OnSceneNavigating;
        _activeProject.SceneNavigated -= OnSceneNavigated;
        _activeProject.SlidesPublicationCompleted -= OnSlidesPublicationCompleted;
        // Deferred navigations and the publication mark belong to the old project; clearing them
        // keeps its generation numbers from being matched against the next project.
        _pendingSlideNavigations.Clear();
        _lastAppliedSlidePublication = 0;
        if (_subscribedScheduleScene is not null)
        {
            _subscribedScheduleScene.AnimationStore.ScheduleInvalidated -= OnScheduleInvalidated;
            _subscribedScheduleScene.ElementsChanged -=
                OnPlaybackElementsChanged;
        }

        // The scene is cleared before Stop, so the final Idle state is not written into the old
        // scene's store and _playbackSceneStore becomes null.
        _subscribedScheduleScene = null;
        Stop();
        _activeProject = null;
        EntryDuration = TimeSpan.Zero;
        ExitDuration = TimeSpan.Zero;
        EmphasisDuration = TimeSpan.Zero;
    }

    public AnimationPhase Phase
    {
        get => _phase;
        private set
        {
            // Notifications and StateChanged are raised only on a real change; PublishPlayback
            // assigns Phase on every publish.
            if (_phase == value)
            {
                return;
            }
            _phase = value;
            Notify();
            Notify(nameof(IsPlaying));
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsPlaying
    {
        get
        {
            // Reads one snapshot so that all the tests below see the same state.
            var state = PlaybackState;
            // Playing means an interactive run is active, or the main timeline is running in
            // Entry, Emphasis or Exit, or a cycle is counting down its Hold without a pause. A
            // paused cycle in Hold or Entry parked at a click boundary both count as not playing.
            return state.IsInteractionRunning ||
                state.IsRunning && state.Phase is AnimationPhase.Entry or
                AnimationPhase.Emphasis or AnimationPhase.Exit ||
                state.Phase == AnimationPhase.Hold &&
                    _cyclePausedAtUtc is null &&
                    (_cycleAutoExit || _cycleHoldThenRevert);
        }
    }

    public TimeSpan CurrentTime => _sceneClock.CurrentTime;

    public AnimationPlaybackState PlaybackState =>
        Volatile.Read(ref _playbackState);

    public AnimationPlaybackState CapturePlaybackState()
    {
        // Builds a consistent render context, then overlays the live clock and interaction times
        // on the published state.
        var context = BuildRenderContext();
        var state = context.Schedule?.PlaybackState;
        // When a scene store is present, the state attached to its schedule is used; otherwise the
        // controller's own state is used.
        return state is null
            ? PlaybackState with
            {
                Position = context.Time,
                InteractionPosition = context.InteractionTime
            }
            : state with
            {
                Position = context.Time,
                InteractionPosition = context.InteractionTime
            };
    }

    public SceneItemRenderContext BuildRenderContext(
        SceneRenderAudience audience = SceneRenderAudience.Output)
    {
        AnimationPlaybackState state;
        SceneAnimationStore? store;
        (TimeSpan Time, TimeSpan InteractionTime, AnimationPlaybackState Snapshot) snapshot;
        // The state, the store and the clock snapshot are read together. The loop repeats until
        // the state is unchanged and the clock's snapshot was taken against that same state
        // object. PublishPlayback applies the clock before it writes the state, so a match means
        // the time and the phase belong to one publish.
        do
        {
            state = PlaybackState;
            store = Volatile.Read(ref _playbackSceneStore);
            snapshot = _sceneClock.ReadPlayback();
        }
        while (!ReferenceEquals(state, PlaybackState) ||
            !ReferenceEquals(state, snapshot.Snapshot));

        return new SceneItemRenderContext(
            snapshot.Time,
            store,
            state.Phase,
            audience,
            store?.Schedule.WithPlaybackState(state),
            snapshot.InteractionTime);
    }

    /// <summary>
    /// The three durations are recomputed from the current scene's store by RecomputeDurations;
    /// their setters are private and notify only on a change.
    /// </summary>
    public TimeSpan EntryDuration
    {
        get => _entryDuration;
        private set
        {
            if (_entryDuration == value)
            {
                return;
            }
            _entryDuration = value;
            Notify();
        }
    }

    public TimeSpan ExitDuration
    {
        get => _exitDuration;
        private set
        {
            if (_exitDuration == value)
            {
                return;
            }
            _exitDuration = value;
            Notify();
        }
    }

    public TimeSpan EmphasisDuration
    {
        get => _emphasisDuration;
        private set
        {
            if (_emphasisDuration == value) return;
            _emphasisDuration = value;
            Notify();
        }
    }

    public TimeSpan HoldTime
    {
        get => _holdTime;
        set
        {
            // A negative value is stored as zero, so a cycle leaves Hold on the first tick after
            // it is entered.
            value = value < TimeSpan.Zero ? TimeSpan.Zero : value;
            if (_holdTime == value)
            {
                return;
            }
            _holdTime = value;
            Notify();
        }
    }

    /// <summary>Read-only обёртка над таймлайном для рендеринга анимаций внутри активной сцены.</summary>
    public ITimeSource Clock => _sceneClock;

    /// <summary>Глобальный флаг запуска анимаций. При <c>false</c> воспроизведение
    /// останавливается.</summary>
    public bool AnimationsEnabled
    {
        get => _animationsEnabled;
        set
        {
            if (_animationsEnabled == value)
            {
                return;
            }
            _animationsEnabled = value;
            Notify();
            // Disabling stops playback at once; enabling again does not restart anything on its
            // own.
            if (!value)
            {
                Stop();
            }
        }
    }

    /// <summary>
    /// Tick follows each visible update, PlaybackChanged follows each publish, and
    /// PlaybackRestarted follows each phase that starts from zero.
    /// </summary>
    public event EventHandler? Tick;
    public event EventHandler? StateChanged;
    public event EventHandler? PlaybackRestarted;
    public event EventHandler? PlaybackChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public ICommand PlayEntryCommand { get; }
    public ICommand PlayExitCommand { get; }
    public ICommand PlayEmphasisCommand { get; }
    public ICommand PlayCycleCommand { get; }
    public ICommand StopCommand { get; }

    public bool TryTriggerElement(string elementId)
    {
        // Returns false when the controller is disposed or disabled, when no scene is subscribed,
        // or when the element has no interactive sequences.
        ArgumentException.ThrowIfNullOrWhiteSpace(elementId);
        if (_disposed || !_animationsEnabled ||
            _subscribedScheduleScene?.AnimationStore.Schedule is not { } schedule ||
            !schedule.InteractiveBySource.TryGetValue(
                elementId, out var matches))
        {
            return false;
        }

        // During a delayed Entry start or during Exit the trigger counts as handled but starts
        // nothing.
        if (_pendingEntryStartTimer is not null ||
            Phase == AnimationPhase.Exit)
        {
            return true;
        }

        var state = CapturePlaybackState();
        var runs = state.InteractiveRuns;
        // A run starts when the sequence has none. In Queue mode an existing run is kept. In
        // Restart mode it is replaced only once it has finished: with a 2 s duration and a start
        // at 1 s it is kept at 2.5 s and replaced at 3 s. Any other mode replaces it at once.
        foreach (var sequence in matches)
        {
            if (!runs.TryGetValue(sequence.Id, out var run) ||
                (sequence.Restart != AnimationRestartMode.Queue &&
                (sequence.Restart != AnimationRestartMode.Restart ||
                    state.InteractionPosition - run.StartedAt >= sequence.Duration)))
            {
                runs = runs.SetItem(
                    sequence.Id,
                    new AnimationInteractiveRun(
                        state.InteractionPosition,
                        _playbackGeneration + 1L));
            }
        }
        // When every matching run was kept, nothing is published, but the trigger still counts as
        // handled.
        if (ReferenceEquals(runs, state.InteractiveRuns))
        {
            return true;
        }
        state = state with
        {
            InteractiveRuns = runs,
            IsInteractionRunning = true
        };
        // The main timeline is republished unchanged; only the runs and the running flag change,
        // and media actions are not reset.
        PublishPlayback(
            state.Phase,
            state.Position,
            state.IsRunning,
            state.Limit,
            state.ReleasedClickOrdinal,
            state.SequencePosition,
            state.SequenceReleasedClickOrdinal,
            interactionState: state,
            resetInteractions: false,
            resetMediaActions: false);
        // The timer must run so that the interaction time advances and UpdatePlayback notices when
        // the runs end.
        _timer.Start();
        Tick?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool TryAdvanceStep()
    {
        // Steps only move the Entry timeline; Exit and Emphasis refuse them.
        if (!_animationsEnabled ||
            _subscribedScheduleScene is null ||
            Phase is AnimationPhase.Exit or AnimationPhase.Emphasis)
        {
            return false;
        }
        // A paused media action on the current click takes the press and resumes, without
        // releasing a new click.
        if (_sequenceMediaActions.ResumeCurrentAction(
            _subscribedScheduleScene, PlaybackState.ReleasedClickOrdinal))
        {
            Notify(nameof(HasPendingClickSteps));
            Tick?.Invoke(this, EventArgs.Empty);
            return true;
        }
        // From Idle a press starts Entry only if there is a step to take. Control then falls
        // through, so the same press also releases the first boundary after the start.
        if (Phase == AnimationPhase.Idle)
        {
            if (!HasPendingClickSteps)
            {
                return false;
            }
            PlayEntry();
        }
        var schedule = _subscribedScheduleScene.AnimationStore.Schedule;
        // While the delayed start waits, the deferred ordinal is the current click, because the
        // published state stays at 0.
        var currentBoundary = _pendingEntryStartTimer is null
            ? PlaybackState.ReleasedClickOrdinal
            : _deferredClickOrdinal;
        var boundary = schedule.GetNextClickBoundary(
            AnimationPhase.Entry, currentBoundary);
        if (boundary is null)
        {
            return false;
        }
        // During the delay the press only records the next ordinal; the start timer begins from
        // it.
        if (_pendingEntryStartTimer is not null)
        {
            _deferredClickOrdinal = boundary.Value.ClickOrdinal;
            Notify(nameof(HasPendingClickSteps));
            Notify(nameof(HasReleasedClickSteps));
            return true;
        }

        // The position never moves backward. With the clock at 1.2 s and the boundary at 1.0 s,
        // play continues from 1.2 s.
        var position = CurrentTime > boundary.Value.StartTime
            ? CurrentTime
            : boundary.Value.StartTime;
        _cyclePausedAtUtc = null;
        var nextBoundary = schedule.GetNextClickBoundary(
            AnimationPhase.Entry, boundary.Value.ClickOrdinal);
        // The new segment runs to the next boundary, or to the end of Entry after the last click,
        // and it runs only while the position is below that limit.
        var limit = nextBoundary?.StartTime ?? _entryDuration;
        PublishPlayback(
            AnimationPhase.Entry,
            position,
            position < limit,
            limit,
            boundary.Value.ClickOrdinal);
        RefreshPlaybackTimer();
        // When the last click is released and the end of Entry has already been reached, Hold is
        // entered now, because no tick would move it.
        if (nextBoundary is null && position >= _entryDuration)
        {
            EnterHold();
        }
        Tick?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// True while a step press still has something to do: a paused media action on the current
    /// click, or a later click boundary in the Entry phase.
    /// </summary>
    public bool HasPendingClickSteps =>
        !_disposed && _animationsEnabled &&
        _subscribedScheduleScene is { } scene &&
        Phase is not (AnimationPhase.Exit or AnimationPhase.Emphasis) &&
        (_sequenceMediaActions.HasPausedAction(scene, PlaybackState.ReleasedClickOrdinal) ||
            scene.AnimationStore.Schedule.GetNextClickBoundary(
                AnimationPhase.Entry,
                _pendingEntryStartTimer is null ? PlaybackState.ReleasedClickOrdinal : _deferredClickOrdinal) is not null);

    /// <summary>
    /// True once a click has been released, or recorded during the delayed start, while in Entry or
    /// Hold.
    /// </summary>
    public bool HasReleasedClickSteps =>
        !_disposed && _animationsEnabled &&
        (_deferredClickOrdinal > 0 ||
            PlaybackState.ReleasedClickOrdinal > 0) &&
        Phase is AnimationPhase.Entry or AnimationPhase.Hold;

    public bool TryRewindStep()
    {
        if (!HasReleasedClickSteps ||
            _subscribedScheduleScene is not { } scene)
        {
            return false;
        }
        // During the delayed start, rewinding only lowers the deferred ordinal.
        if (_pendingEntryStartTimer is not null && _deferredClickOrdinal > 0)
        {
            _deferredClickOrdinal--;
            Notify(nameof(HasPendingClickSteps));
            Notify(nameof(HasReleasedClickSteps));
            return true;
        }

        var releasedClickOrdinal = PlaybackState.ReleasedClickOrdinal;
        // A running media action on the current click is paused first, and that takes the press.
        if (_sequenceMediaActions.PauseCurrentAction(
            scene, releasedClickOrdinal))
        {
            Notify(nameof(HasPendingClickSteps));
            Tick?.Invoke(this, EventArgs.Empty);
            return true;
        }
        var schedule = scene.AnimationStore.Schedule;
        // Seeks to the start of the entry that parks at the current click and releases one click
        // fewer. With click 2 released and its parked entry at 3.5 s, this calls TrySeek(Entry,
        // 3.5 s, 1). It returns false when no entry parks there.
        foreach (var parked in schedule.Entry)
        {
            if (parked.ParksHere &&
                parked.ClickOrdinal == releasedClickOrdinal)
            {
                return TrySeek(
                    AnimationPhase.Entry,
                    parked.StartTime,
                    releasedClickOrdinal - 1);
            }
        }
        return false;
    }

    /// <summary>
    /// Idle and Hold report the Entry duration.
    /// </summary>
    public TimeSpan PhaseDuration => Phase switch
    {
        AnimationPhase.Exit => _exitDuration,
        AnimationPhase.Emphasis => _emphasisDuration,
        _ => _entryDuration
    };

    /// <summary>
    /// An awaited Exit cannot be paused, so its task still completes or is canceled.
    /// </summary>
    public bool CanPause => IsPlaying &&
        (Phase != AnimationPhase.Exit || Volatile.Read(ref _exitTcs) is null);

    /// <summary>Точный seek к позиции <paramref name="localTime"/> внутри записи анимации.
    /// Возвращает <c>false</c>, если идёт воспроизведение или запись не найдена
    /// в расписании текущей сцены.</summary>
    public bool TrySeekEntry(AnimationEntry entry, TimeSpan localTime)
    {
        // Refuses while playing or while an Exit is awaited, for a local time outside 0 to
        // MaxTiming, and for an entry that is not in the current scene's store.
        if (_disposed || IsPlaying || Volatile.Read(ref _exitTcs) is not null ||
            localTime < TimeSpan.Zero || localTime > AnimationEntry.MaxTiming ||
            _subscribedScheduleScene is not { } scene ||
            !scene.AnimationStore.Entries.Contains(entry))
        {
            return false;
        }

        var model = scene.AnimationStore.Schedule;
        EntrySchedule? matchedSchedule = null;
        AnimationPhase phase = AnimationPhase.Entry;
        // The seek freezes interactive playback.
        var state = CapturePlaybackState() with { IsInteractionRunning = false };
        var option = entry.Interaction;
        // An entry that belongs to an interactive sequence seeks only the interaction timeline;
        // the main timeline stays where it is.
        if (option is not null)
        {
            if (!model.InteractiveById.TryGetValue(
                option.SequenceId, out var sequence))
                return false;
            foreach (var schedule in sequence.Entries)
            {
                if (ReferenceEquals(schedule.Entry, entry))
                {
                    matchedSchedule = schedule;
                    break;
                }
            }

            if (matchedSchedule is not { } targetSchedule) return false;
            // The target is the entry's start plus its delay plus the local time. For example, 0.5
            // s + 0.2 s + 0.3 s gives an interaction position of 1.0 s.
            var target = targetSchedule.StartTime + entry.Delay + localTime;
            var runDelta = target - state.InteractionPosition;
            var runs = state.InteractiveRuns;
            // Every existing run is moved by the same delta, so each keeps its elapsed time. The
            // run of the matched sequence then starts at zero, so its elapsed time equals the
            // target.
            foreach (var run in state.InteractiveRuns)
                runs = runs.SetItem(run.Key, run.Value with {
                    StartedAt = run.Value.StartedAt + runDelta });
            state = state with {
                InteractionPosition = target,
                InteractiveRuns = runs.SetItem(
                    sequence.Id,
                    new AnimationInteractiveRun(TimeSpan.Zero,
                        _playbackGeneration + 1L))
            };
        }
        else
        {
            // Other entries are searched in Entry, then Emphasis, then Exit; the first match sets
            // the phase.
            foreach (var searchPhase in new[] { AnimationPhase.Entry,
                AnimationPhase.Emphasis, AnimationPhase.Exit })
            {
                foreach (var schedule in model.GetPhaseEntries(searchPhase))
                {
                    if (ReferenceEquals(schedule.Entry, entry))
                    {
                        matchedSchedule = schedule;
                        phase = searchPhase;
                        break;
                    }
                }

                if (matchedSchedule is not null) break;
            }

            if (matchedSchedule is not { } primaryMatch) return false;
        }

        // A seek ends any delayed start and any cycle.
        _pendingEntryStartTimer?.Stop();
        _pendingEntryStartTimer = null;
        _cycleAutoExit = false;
        _cycleHoldThenRevert = false;
        _cyclePausedAtUtc = null;

        // A main-timeline seek lands at the entry's absolute time in its phase; an interactive
        // seek keeps the current position, phase and click.
        var position = entry.Interaction is null
            ? matchedSchedule.Value.StartTime + entry.Delay + localTime
            : state.Position;
        var media = entry.Interaction is null;
        if (!media)
        {
            phase = state.Phase;
        }
        var clickOrdinal = media
            ? matchedSchedule.Value.ClickOrdinal
            : state.ReleasedClickOrdinal;
        var duration = phase switch
        {
            AnimationPhase.Exit => model.ExitDuration,
            AnimationPhase.Emphasis => model.EmphasisDuration,
            _ => model.EntryDuration
        };
        var nextBoundary = model.GetNextClickBoundary(phase, clickOrdinal);
        // The limit is the next click boundary if it lies past the position, else the phase
        // duration if that does, else the position itself; interactive seeks keep the current
        // limit. With the position at 2 s, the next boundary at 1.5 s and a duration of 3 s, the
        // limit is 3 s.
        var limit = media ? nextBoundary?.StartTime is { } boundary &&
                boundary > position ? boundary :
            duration > position ? duration : position : state.Limit;
        _revertHoldToNone = false;
        // Published as paused. The sequence position is updated only by a main-timeline seek into
        // Entry.
        PublishPlayback(
            phase,
            position,
            false,
            limit,
            clickOrdinal,
            media && phase == AnimationPhase.Entry
                ? position
                : state.SequencePosition,
            media && phase == AnimationPhase.Entry
                ? clickOrdinal
                : state.SequenceReleasedClickOrdinal,
            interactionState: state);
        Tick?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool TrySeek(
        AnimationPhase phase,
        TimeSpan position,
        int releasedClickOrdinal = 0)
    {
        // Only Entry, Emphasis and Exit can be sought, with a non-negative position and click
        // ordinal.
        if (_disposed || !_animationsEnabled ||
            _subscribedScheduleScene is not { } scene ||
            (phase is not AnimationPhase.Entry and not AnimationPhase.Emphasis
                and not AnimationPhase.Exit)
            || position < TimeSpan.Zero || releasedClickOrdinal < 0)
            return false;
        var model = scene.AnimationStore.Schedule;
        var duration = phase switch
        {
            AnimationPhase.Exit => model.ExitDuration,
            AnimationPhase.Emphasis => model.EmphasisDuration,
            _ => model.EntryDuration
        };
        // The highest click ordinal in the phase caps releasedClickOrdinal.
        var maxClick = 0;
        foreach (var entry in model.GetPhaseEntries(phase))
            maxClick = Math.Max(maxClick, entry.ClickOrdinal);
        var next = model.GetNextClickBoundary(phase, releasedClickOrdinal);
        var limit = next?.StartTime ?? duration;
        // The target must lie inside the released segment. If click 1 is released and the next
        // boundary starts at 2 s, a seek to 2.5 s fails.
        if (position > duration || position > limit ||
            releasedClickOrdinal > maxClick) return false;
        var state = CapturePlaybackState();
        // The remembered sequence position is the seek itself in Entry. Otherwise it is the
        // current position from Entry or Hold, or the previously remembered one, and it falls back
        // to the full Entry duration.
        var mediaPosition = phase == AnimationPhase.Entry ? position :
            state.Phase is AnimationPhase.Entry or AnimationPhase.Hold
                ? state.Position
                : state.SequencePosition ?? model.EntryDuration;
        // The highest Entry click is the fallback released click for Emphasis and Exit seeks.
        var mediaClick = 0;
        foreach (var entry in model.Entry)
            mediaClick = Math.Max(mediaClick, entry.ClickOrdinal);
        var mediaRelease = phase == AnimationPhase.Entry ? releasedClickOrdinal :
            state.Phase is AnimationPhase.Entry or AnimationPhase.Hold
                ? state.ReleasedClickOrdinal
                : state.SequenceReleasedClickOrdinal ?? mediaClick;
        // A seek cancels any awaited Exit, any delayed start and any cycle, and stops the timer,
        // so playback rests paused at the target.
        AbandonExitTcs(canceled: true);
        _pendingEntryStartTimer?.Stop();
        _pendingEntryStartTimer = null;
        _cycleAutoExit = false;
        _cycleHoldThenRevert = false;
        _cyclePausedAtUtc = null;
        _revertHoldToNone = false;
        _timer.Stop();
        // Interactive runs are cleared on every seek.
        PublishPlayback(
            phase, position, false, limit, releasedClickOrdinal,
            mediaPosition, mediaRelease, resetInteractions: true);
        Tick?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool Pause()
    {
        if (!CanPause)
        {
            return false;
        }
        // Interactive runs freeze together with the main timeline.
        var state = CapturePlaybackState() with { IsInteractionRunning = false };
        var position = state.Constrain(state.Position);
        if (_cycleAutoExit || _cycleHoldThenRevert)
        {
            // The pause time is kept from the first pause only, so pausing twice does not lose
            // paused time.
            _cyclePausedAtUtc ??= DateTime.UtcNow;
        }
        _timer.Stop();
        PublishPlayback(
            state.Phase,
            position,
            false,
            state.Limit,
            state.ReleasedClickOrdinal,
            state.SequencePosition,
            state.SequenceReleasedClickOrdinal,
            state);
        Tick?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void TogglePlayPause()
    {
        // The order matters: pause if playing, otherwise resume, otherwise release a pending click
        // in Entry, and only then restart Entry from zero.
        if (IsPlaying)
        {
            Pause();
            return;
        }
        if (Resume())
        {
            return;
        }
        if (Phase == AnimationPhase.Entry && HasPendingClickSteps &&
            TryAdvanceStep())
        {
            return;
        }
        PlayEntry();
    }

    public bool Resume()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsPlaying)
        {
            return true;
        }
        // Resume tries three cases in order and returns false when none applies, for example when
        // Entry is parked at a click boundary.
        var state = CapturePlaybackState();
        var position = state.Position;
        // A paused cycle moves its Hold start forward. Entering Hold at 0 s, pausing at 0.4 s and
        // resuming at 5.4 s moves the start to 5.0 s, so 0.4 s of HoldTime is already spent.
        if (_cyclePausedAtUtc is { } pausedAt)
        {
            _holdEnteredAtUtc += DateTime.UtcNow - pausedAt;
            _cyclePausedAtUtc = null;
            // The main timeline runs again only in an animated phase below its limit; interactive
            // runs restart only if one is still unfinished.
            var isAutomatic = state.Phase is AnimationPhase.Entry or
                AnimationPhase.Exit or AnimationPhase.Emphasis &&
                state.Limit is { } limit &&
                position < limit;
            PublishPlayback(
                state.Phase,
                position,
                isAutomatic,
                state.Limit,
                state.ReleasedClickOrdinal,
                state.SequencePosition,
                state.SequenceReleasedClickOrdinal,
                state with { IsInteractionRunning = HasActiveInteractiveRuns(state) },
                resetInteractions: false,
                resetMediaActions: false);
            Tick?.Invoke(this, EventArgs.Empty);
            return true;
        }
        // When only unfinished interactive runs are frozen, they are restarted. In Exit this
        // happens only while the position is below the limit.
        if (_animationsEnabled && !state.IsInteractionRunning &&
            HasActiveInteractiveRuns(state))
        {
            if (state.Phase != AnimationPhase.Exit ||
                state.Limit is { } interactionLimit && position < interactionLimit)
            {
                PublishPlayback(
                    state.Phase,
                    position,
                    state.Phase is AnimationPhase.Entry or
                    AnimationPhase.Exit or AnimationPhase.Emphasis &&
                        state.Limit is { } limit &&
                        position < limit,
                    state.Limit,
                    state.ReleasedClickOrdinal,
                    state.SequencePosition,
                    state.SequenceReleasedClickOrdinal,
                    state with { IsInteractionRunning = true });
                Tick?.Invoke(this, EventArgs.Empty);
                return true;
            }
        }
        // The main timeline resumes when it is below its limit.
        if (_animationsEnabled && state.Phase is AnimationPhase.Entry or
                AnimationPhase.Exit or AnimationPhase.Emphasis
            && state.Limit is { } limitPoint &&
            position < limitPoint)
        {
            // A waiting delayed start is cancelled and its deferred click is used. The limit is
            // then recomputed from that click, since the published limit belonged to click 0.
            var pendingTimer = _pendingEntryStartTimer;
            _pendingEntryStartTimer = null;
            pendingTimer?.Stop();
            var releasedOrdinal = pendingTimer is null
                ? state.ReleasedClickOrdinal
                : _deferredClickOrdinal;
            if (pendingTimer is not null)
            {
                limitPoint = _subscribedScheduleScene?.AnimationStore.Schedule
                    .GetNextClickBoundary(AnimationPhase.Entry, releasedOrdinal)
                    ?.StartTime ?? _entryDuration;
            }

            PublishPlayback(
                state.Phase,
                position,
                true,
                limitPoint,
                releasedOrdinal,
                state.SequencePosition,
                state.SequenceReleasedClickOrdinal);
            _timer.Start();
            Tick?.Invoke(this, EventArgs.Empty);
            return true;
        }
        return false;
    }

    public bool TryStepBack()
    {
        // Stepping back works only from Entry or Hold, and it cancels any Exit, delayed start and
        // cycle.
        if (!_animationsEnabled || _subscribedScheduleScene is not { } scene ||
            Phase is not (AnimationPhase.Entry or AnimationPhase.Hold))
        {
            return false;
        }

        AbandonExitTcs(canceled: true);
        var pendingTimer = _pendingEntryStartTimer;
        _pendingEntryStartTimer = null;
        pendingTimer?.Stop();
        _cycleAutoExit = false;
        _cycleHoldThenRevert = false;
        _revertHoldToNone = false;
        _timer.Stop();
        _cyclePausedAtUtc = null;

        var schedule = scene.AnimationStore.Schedule;
        var currentClick = pendingTimer is null
            ? PlaybackState.ReleasedClickOrdinal
            : _deferredClickOrdinal;
        // The boundary after currentClick - 1 must be the released click itself. With click 2
        // released and its boundary at 3 s, Entry is published paused at 3 s with click 1
        // released, so the next press plays click 2 again.
        if (currentClick > 0)
        {
            var previous = schedule.GetNextClickBoundary(
                AnimationPhase.Entry, currentClick - 1);
            if (previous is { } targetStep &&
                targetStep.ClickOrdinal == currentClick)
            {
                PublishPlayback(
                    AnimationPhase.Entry,
                    targetStep.StartTime,
                    false,
                    targetStep.StartTime,
                    currentClick - 1,
                    resetInteractions: true);
                Tick?.Invoke(this, EventArgs.Empty);
                return true;
            }
        }

        // Without such a boundary, playback returns to zero with no clicks released, limited by
        // the first boundary or the end of Entry.
        var start = schedule.GetNextClickBoundary(
            AnimationPhase.Entry, 0);
        var limit = start?.StartTime ?? _entryDuration;
        PublishPlayback(
            AnimationPhase.Entry,
            TimeSpan.Zero,
            false,
            limit,
            0,
            resetInteractions: true);
        Tick?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void PlayEntry()
    {
        // Starting Entry cancels any awaited Exit, delayed start and cycle; when animations are
        // disabled it becomes a stop.
        AbandonExitTcs(canceled: true);
        _pendingEntryStartTimer?.Stop();
        _pendingEntryStartTimer = null;
        _cycleAutoExit = false;
        _cycleHoldThenRevert = false;
        _revertHoldToNone = false;
        if (!_animationsEnabled)
        {
            Stop();
            return;
        }
        StartPhase(AnimationPhase.Entry);
    }

    /// <summary>Запустить эмфазис.</summary>
    public void PlayEmphasis()
    {
        AbandonExitTcs(canceled: true);
        _pendingEntryStartTimer?.Stop();
        _pendingEntryStartTimer = null;
        _cycleAutoExit = false;
        _cycleHoldThenRevert = false;
        _revertHoldToNone = false;
        // A missing Emphasis, with a duration of zero, also becomes a stop.
        if (!_animationsEnabled || _emphasisDuration <= TimeSpan.Zero)
        {
            Stop();
            return;
        }
        StartPhase(AnimationPhase.Emphasis);
    }

    public void PlayExit()
    {
        // Starts Exit without awaiting it; the continuation runs only if the task faults, and it
        // does nothing.
        _ = PlayExitAsync(CancellationToken.None).ContinueWith(
            static _ => { },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    public Task PlayExitAsync(CancellationToken ct)
    {
        // A previous awaited Exit is canceled first.
        AbandonExitTcs(canceled: true);
        _pendingEntryStartTimer?.Stop();
        _pendingEntryStartTimer = null;
        // Returns a completed task when there is no Exit or animations are disabled, and in that
        // case no phase starts.
        if (_exitDuration == TimeSpan.Zero || !_animationsEnabled)
        {
            return Task.CompletedTask;
        }

        // Continuations run asynchronously, so awaiting code does not run inside the timer tick or
        // the command that completes the task.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Interlocked.Exchange(ref _exitTcs, tcs);

        // The token's cancellation goes through AbandonExitTcs, the same path other commands use.
        if (ct.CanBeCanceled)
        {
            _exitCtRegistration = ct.Register(static state =>
            {
                var self = (AnimationPlaybackController)state!;
                self.AbandonExitTcs(canceled: true);
            }, this);
        }

        _cycleAutoExit = false;
        _cycleHoldThenRevert = false;
        _revertHoldToNone = false;

        // If starting the phase throws, the task source is removed, its registration disposed and
        // the exception stored in the task instead of being thrown.
        try
        {
            StartPhase(AnimationPhase.Exit);
        }
        catch (Exception ex)
        {
            var removedTcs = Interlocked.Exchange(ref _exitTcs, null);
            var registration = _exitCtRegistration;
            _exitCtRegistration = default;
            registration.Dispose();
            removedTcs?.TrySetException(ex);
            return tcs.Task;
        }

        // The task completes with true in EnterExitFrozen and is canceled by any AbandonExitTcs
        // call.
        return tcs.Task;
    }

    public void PlayCycle()
    {
        if (!_animationsEnabled)
        {
            Stop();
            return;
        }

        _pendingEntryStartTimer?.Stop();
        _pendingEntryStartTimer = null;
        AbandonExitTcs(canceled: true);
        _revertHoldToNone = false;
        _cycleHoldThenRevert = false;

        // With Entry content the cycle plays Entry. It auto-exits after HoldTime when an Exit
        // exists; otherwise it stops after HoldTime unless the schedule has sequence entries, in
        // which case it stays in Hold.
        if (_entryDuration > TimeSpan.Zero || _subscribedScheduleScene?.AnimationStore.Schedule.Entry.Length > 0)
        {
            _cycleAutoExit = _exitDuration > TimeSpan.Zero;
            _cycleHoldThenRevert = !_cycleAutoExit &&
                _subscribedScheduleScene?.AnimationStore.Schedule.HasSequenceEntries != true;
            StartPhase(AnimationPhase.Entry);
            return;
        }

        // Without Entry content the cycle plays only the Exit, if one exists.
        if (_exitDuration > TimeSpan.Zero)
        {
            _cycleAutoExit = false;
            StartPhase(AnimationPhase.Exit);
        }
    }

    public void Stop()
    {
        // A user stop never primes, so it always ends in Idle at zero.
        StopCore(primeSequence: false);
    }

    private void StopCore(bool primeSequence)
    {
        AbandonExitTcs(canceled: true);
        _pendingEntryStartTimer?.Stop();
        _pendingEntryStartTimer = null;
        _cycleAutoExit = false;
        _cycleHoldThenRevert = false;
        _cyclePausedAtUtc = null;
        _revertHoldToNone = false;
        _timer.Stop();
        // When priming is requested and the scene has sequence entries, playback parks at the
        // start of Entry instead of Idle, so the first click press can advance it.
        if (primeSequence && _animationsEnabled &&
            _subscribedScheduleScene?.AnimationStore.Schedule
                .HasSequenceEntries == true)
        {
            PrimeSequence();
            return;
        }
        PublishPlayback(
            AnimationPhase.Idle,
            TimeSpan.Zero,
            false,
            null,
            0,
            resetInteractions: true);
        Tick?.Invoke(this, EventArgs.Empty);
    }

    private void AttachToCurrentSceneSchedule()
    {
        // Subscriptions move to the project's current scene; the same scene is left as it is.
        var scene = _activeProject?.CurrentScene;
        if (ReferenceEquals(_subscribedScheduleScene, scene))
        {
            return;
        }
        if (_subscribedScheduleScene is not null)
        {
            _subscribedScheduleScene.AnimationStore.ScheduleInvalidated -= OnScheduleInvalidated;
            _subscribedScheduleScene.ElementsChanged -=
                OnPlaybackElementsChanged;
        }
        _subscribedScheduleScene = scene;
        if (_subscribedScheduleScene is not null)
        {
            _subscribedScheduleScene.AnimationStore.ScheduleInvalidated += OnScheduleInvalidated;
            _subscribedScheduleScene.ElementsChanged += OnPlaybackElementsChanged;
        }
    }

    private void OnPlaybackElementsChanged(
        object? sender, SceneElementChangedEventArgs args)
    {
        // Only structural or content changes re-apply media actions; other change kinds are
        // ignored.
        if (args.ChangeType is not (
            SceneElementChangeType.Added or
            SceneElementChangeType.Removed or
            SceneElementChangeType.Reordered or
            SceneElementChangeType.Updated))
        {
            return;
        }
        // Events from a scene that is no longer subscribed, or events after Dispose, are ignored.
        if (_disposed || !ReferenceEquals(sender, _subscribedScheduleScene))
        {
            return;
        }
        // Re-applies the media actions to the changed elements without restarting them.
        _sequenceMediaActions.Apply(
            _subscribedScheduleScene, PlaybackState, restart: false);
        Notify(nameof(HasPendingClickSteps));
    }

    private void OnScheduleInvalidated()
    {
        // After a schedule edit the durations are recomputed, and the clock's current times are
        // kept as the base state.
        RecomputeDurations();
        var snapshot = _sceneClock.ReadPlayback();
        var state = PlaybackState with
        {
            Position = snapshot.ClockTime,
            InteractionPosition = snapshot.InteractionTime
        };
        var runs = state.InteractiveRuns;
        var schedule = _subscribedScheduleScene?.AnimationStore.Schedule;
        // Runs of sequences that left the schedule are dropped, and interaction stays running only
        // if a remaining run is unfinished.
        foreach (var sequenceId in runs.Keys)
        {
            if (schedule?.InteractiveById.ContainsKey(sequenceId) != true)
                runs = runs.Remove(sequenceId);
        }
        state = state with
        {
            InteractiveRuns = runs
        };
        state = state with
        {
            IsInteractionRunning = state.IsInteractionRunning &&
                HasActiveInteractiveRuns(state)
        };
        // Idle with no runs is primed again, because the edit may have added or removed sequence
        // entries.
        if (Phase == AnimationPhase.Idle && runs.IsEmpty)
        {
            StopCore(primeSequence: true);
            return;
        }
        // In Entry the position is clamped to the new segment. If the segment shrinks from 4 s to
        // 2.5 s while the clock is at 3 s, playback is published at 2.5 s and not running.
        if (Phase == AnimationPhase.Entry)
        {
            var boundary = _subscribedScheduleScene?.AnimationStore.Schedule
                .GetNextClickBoundary(
                    AnimationPhase.Entry,
                    state.ReleasedClickOrdinal);
            var limit = boundary?.StartTime ?? _entryDuration;
            var position = CurrentTime > limit ? limit : CurrentTime;
            PublishPlayback(
                Phase,
                position,
                state.IsRunning && position < limit,
                limit,
                state.ReleasedClickOrdinal,
                interactionState: state);
        }
        else if (Phase is AnimationPhase.Hold or
            AnimationPhase.Exit or AnimationPhase.Emphasis)
        {
            // In Hold, Exit and Emphasis the position is clamped to the phase duration; Hold uses
            // the Entry duration.
            var phaseDuration = Phase switch
            {
                AnimationPhase.Exit => _exitDuration,
                AnimationPhase.Emphasis => _emphasisDuration,
                _ => _entryDuration
            };
            var position = CurrentTime > phaseDuration
                ? phaseDuration
                : CurrentTime;
            PublishPlayback(Phase, position,
                state.IsRunning && position < phaseDuration, phaseDuration,
                state.ReleasedClickOrdinal,
                state.SequencePosition, state.SequenceReleasedClickOrdinal,
                state,
                resetMediaActions: false);
        }
        else
        {
            // Idle with live runs is republished with the filtered runs.
            PublishPlayback(
                state.Phase,
                state.Position,
                state.IsRunning,
                state.Limit,
                state.ReleasedClickOrdinal,
                state.SequencePosition,
                state.SequenceReleasedClickOrdinal,
                state);
        }
        // An awaited Exit whose new duration has already passed is completed now.
        if (Phase == AnimationPhase.Exit &&
            Volatile.Read(ref _exitTcs) is not null &&
            CurrentTime >= _exitDuration)
        {
            EnterExitFrozen();
        }
    }

    public void RecomputeDurations()
    {
        // The current scene index is clamped: index 7 with 5 scenes uses scene 4. With no project
        // or no scenes, all durations are zero.
        if (_activeProject is { } project)
        {
            var scenes = project.Scenes;
            if (scenes.Count == 0)
            {
                EntryDuration = TimeSpan.Zero;
                ExitDuration = TimeSpan.Zero;
                EmphasisDuration = TimeSpan.Zero;
                return;
            }

            var index = Math.Clamp(project.CurrentSceneIndex, 0, scenes.Count - 1);
            var store = scenes[index].AnimationStore;
            EntryDuration = store.ComputeEntryDuration();
            ExitDuration = store.ComputeExitDuration();
            EmphasisDuration = store.ComputeEmphasisDuration();
        }
        else
        {
            EntryDuration = TimeSpan.Zero;
            ExitDuration = TimeSpan.Zero;
            EmphasisDuration = TimeSpan.Zero;
        }
    }

    private void StartPhase(AnimationPhase target)
    {
        // Starting a phase clears any cycle pause; the cycle flags are set by the callers.
        _cyclePausedAtUtc = null;
        // Emphasis and Exit remember where the Entry sequence stood, from the live clock when
        // leaving Entry or Hold, otherwise from the previous memory, so EnterEmphasisFinished can
        // return there.
        TimeSpan? mediaPosition = target is AnimationPhase.Exit or AnimationPhase.Emphasis
            ? Phase is AnimationPhase.Entry or AnimationPhase.Hold
                ? CurrentTime
                : PlaybackState.SequencePosition
            : null;
        int? mediaClick = target is AnimationPhase.Exit or AnimationPhase.Emphasis
            ? Phase is AnimationPhase.Entry or AnimationPhase.Hold
                ? PlaybackState.ReleasedClickOrdinal
                : PlaybackState.SequenceReleasedClickOrdinal
            : null;
        // Emphasis and Exit publish int.MaxValue as the released click; Entry starts from click 0.
        var restoredClick = target is AnimationPhase.Exit or AnimationPhase.Emphasis
            ? int.MaxValue
            : 0;
        var boundary = target == AnimationPhase.Entry
            ? _subscribedScheduleScene?.AnimationStore.Schedule.GetNextClickBoundary(
                target, restoredClick)
            : null;
        var duration = target switch
        {
            AnimationPhase.Exit => _exitDuration,
            AnimationPhase.Emphasis => _emphasisDuration,
            _ => _entryDuration
        };
        // Entry runs only to its first click boundary. If that boundary is at zero, the limit is
        // zero and Entry starts parked, waiting for a press.
        var limit = boundary?.StartTime ?? duration;
        // Exit freezes interactive runs at the current interaction time, Entry resets them, and
        // Emphasis leaves them as they are.
        AnimationPlaybackState? interactionState = target == AnimationPhase.Exit
            ? PlaybackState with
            {
                InteractionPosition = _sceneClock.ReadPlayback().InteractionTime,
                IsInteractionRunning = false
            }
            : null;
        PublishPlayback(
            target,
            TimeSpan.Zero,
            limit > TimeSpan.Zero,
            limit,
            restoredClick,
            mediaPosition,
            mediaClick,
            interactionState,
            resetInteractions: target == AnimationPhase.Entry,
            resetMediaActions: target == AnimationPhase.Entry);
        // The timer is started here even when nothing runs; UpdatePlayback stops it again through
        // RefreshPlaybackTimer.
        _timer.Start();
        Tick?.Invoke(this, EventArgs.Empty);
        PlaybackRestarted?.Invoke(this, EventArgs.Empty);
    }

    private void PublishPlayback(
        AnimationPhase phase,
        TimeSpan position,
        bool running,
        TimeSpan? limit,
        int releasedClickOrdinal,
        TimeSpan? sequencePosition = null,
        int? sequenceReleasedClickOrdinal = null,
        AnimationPlaybackState? interactionState = null,
        bool resetInteractions = false,
        bool resetMediaActions = false)
    {
        // The stopwatch is started before the snapshot, so the clock is counting when the new
        // state is applied.
        _wallClock.Start();
        var clockSnapshot = _sceneClock.ReadPlayback();
        // Without an explicit interaction state, the current state with the live interaction time
        // is the base, so running runs carry over.
        var state = interactionState ?? PlaybackState with
        {
            InteractionPosition = clockSnapshot.InteractionTime
        };
        // The generation is incremented here, so each published state carries a new number.
        var playbackState = new AnimationPlaybackState(
            phase,
            position,
            limit,
            running,
            releasedClickOrdinal,
            ++_playbackGeneration,
            sequencePosition,
            sequenceReleasedClickOrdinal)
        {
            InteractionPosition = resetInteractions
                ? TimeSpan.Zero : state.InteractionPosition,
            IsInteractionRunning = !resetInteractions &&
                state.IsInteractionRunning,
            InteractiveRuns = resetInteractions
                ? ImmutableDictionary<string, AnimationInteractiveRun>.Empty
                : state.InteractiveRuns
        };
        // The clock is applied first, then the store, then the store and state are written with
        // Volatile. BuildRenderContext depends on this order to pair the time with the phase.
        _sceneClock.ApplyPlaybackState(playbackState);
        _subscribedScheduleScene?.AnimationStore.SetPlaybackState(playbackState);
        Volatile.Write(ref _playbackSceneStore, _subscribedScheduleScene?.AnimationStore);
        Volatile.Write(ref _playbackState, playbackState);
        // resetMediaActions is true only when Entry starts, so media actions restart with the
        // sequence.
        _sequenceMediaActions.Apply(
            _subscribedScheduleScene,
            playbackState,
            resetMediaActions);
        // Phase notifies only on a change; the other notifications are raised on every publish.
        Phase = phase;
        Notify(nameof(IsPlaying));
        Notify(nameof(CanPause));
        Notify(nameof(HasPendingClickSteps));
        Notify(nameof(HasReleasedClickSteps));
        RefreshPlaybackTimer();
        PlaybackChanged?.Invoke(this, EventArgs.Empty);
    }

    private void FreezeOutgoingScene()
    {
        if (_subscribedScheduleScene is null)
        {
            return;
        }
        // The outgoing scene keeps a stopped copy of its current frame in its own store.
        var state = CapturePlaybackState();
        // A scene whose store already shows Exit while the controller is Idle, as EnterExitFrozen
        // leaves it, keeps its exited frame.
        if (state.Phase == AnimationPhase.Idle &&
            _subscribedScheduleScene.AnimationStore.Schedule.PlaybackState?.Phase ==
                AnimationPhase.Exit)
        {
            return;
        }
        _subscribedScheduleScene.AnimationStore.SetPlaybackState(
            state with { IsRunning = false, IsInteractionRunning = false });
    }

    private void OnSceneNavigating(object? sender, SceneNavigationEvent e)
    {
        FreezeOutgoingScene();
    }

    private void PrimeSequence()
    {
        // Priming applies only to scenes with sequence entries while animations are enabled.
        if (!_animationsEnabled || _subscribedScheduleScene?.AnimationStore.Schedule is not { } schedule ||
            !schedule.HasSequenceEntries)
        {
            return;
        }

        var firstBoundary = schedule.GetNextClickBoundary(AnimationPhase.Entry, 0);
        // Entry is parked at zero with no clicks released and interactions reset; the limit is the
        // first boundary or the end of Entry.
        PublishPlayback(
            AnimationPhase.Entry,
            TimeSpan.Zero,
            false,
            firstBoundary?.StartTime ?? _entryDuration,
            releasedClickOrdinal: 0,
            resetInteractions: true);
        Tick?.Invoke(this, EventArgs.Empty);
    }

    private void OnSceneNavigated(object? sender, SceneNavigationEvent e)
    {
        // Only the bound project's navigations are handled.
        if (!ReferenceEquals(sender, _activeProject) || _activeProject is null)
        {
            return;
        }
        // While slides are being published, the navigation is saved under the current publication
        // generation and replayed when that publication commits.
        if (_activeProject.IsPublishingSlides)
        {
            _pendingSlideNavigations[
                _activeProject.SlidePublicationGeneration] =
                (_activeProject.CurrentScene, e);
            return;
        }
        // A jump to a different scene object with the same metadata id keeps playback:
        // subscriptions move and the state is revalidated as if the schedule had changed.
        if (e.Kind == NavigationKind.Jump &&
            _subscribedScheduleScene is { } oldScene &&
            _activeProject?.CurrentScene is { } newScene &&
            !ReferenceEquals(oldScene, newScene) &&
            oldScene.Metadata.Id == newScene.Metadata.Id)
        {
            AttachToCurrentSceneSchedule();
            OnScheduleInvalidated();
            return;
        }

        // Any other navigation resets: it moves the subscriptions, recomputes the durations,
        // cancels the Exit and ends the cycle.
        AttachToCurrentSceneSchedule();
        RecomputeDurations();
        AbandonExitTcs(canceled: true);
        _cycleAutoExit = false;
        _cycleHoldThenRevert = false;

        // Next or Previous into a scene with Entry or interactive content plays Entry after the
        // transition; a jump or a scene without content stops, and a jump primes the sequence.
        if (e.Kind != NavigationKind.Jump && _animationsEnabled &&
            _subscribedScheduleScene?.AnimationStore.Schedule is { } schedule &&
            (!schedule.Entry.IsEmpty || schedule.InteractiveById.Count > 0))
        {
            // Going back into a scene without sequence entries ends Entry in Idle at the final
            // frame instead of Hold.
            _revertHoldToNone = e.Kind == NavigationKind.Previous &&
                _subscribedScheduleScene?.AnimationStore.Schedule
                    .HasSequenceEntries != true;
            var descriptor = _activeProject?.ResolveTransition(
                e.PreviousIndex, e.CurrentIndex, e.Kind);
            // A 400 ms transition starts Entry 400 ms after the navigation; zero or no transition
            // starts it at once.
            var delayMs = descriptor?.DurationMs ?? 0;
            var delay = delayMs > 0
                ? TimeSpan.FromMilliseconds(delayMs)
                : TimeSpan.Zero;
            StartEntryAfterDelay(delay);
        }
        else
        {
            StopCore(primeSequence: e.Kind == NavigationKind.Jump);
        }
    }

    private void OnSlidesPublicationCompleted(
        object? sender,
        SlidePublicationCompletedEvent outcome)
    {
        // The pending navigation is removed before any other check, so a rejected one does not
        // linger.
        if (!ReferenceEquals(sender, _activeProject) ||
            _activeProject is null ||
            !_pendingSlideNavigations.Remove(
                outcome.Generation, out var pending))
        {
            return;
        }
        // Replays only a committed publication newer than the last one applied, and only while its
        // scene is still current.
        if (!outcome.Committed ||
            outcome.Generation <= _lastAppliedSlidePublication ||
            !ReferenceEquals(
                pending.Scene, _activeProject.CurrentScene))
        {
            return;
        }
        _lastAppliedSlidePublication = outcome.Generation;
        OnSceneNavigated(sender, pending.Event);
    }

    private void StartEntryAfterDelay(TimeSpan delay)
    {
        // A newer request replaces any waiting start and resets the deferred clicks.
        var oldTimer = _pendingEntryStartTimer;
        _pendingEntryStartTimer = null;
        _deferredClickOrdinal = 0;
        oldTimer?.Stop();

        if (delay <= TimeSpan.Zero)
        {
            StartPhase(AnimationPhase.Entry);
            return;
        }

        var firstBoundary = _subscribedScheduleScene?.AnimationStore.Schedule
            .GetNextClickBoundary(AnimationPhase.Entry, 0);
        // During the transition Entry is published parked at zero, so the scene shows its start
        // frame and step presses have a state to work on.
        PublishPlayback(
            AnimationPhase.Entry,
            TimeSpan.Zero,
            false,
            firstBoundary?.StartTime ?? _entryDuration,
            releasedClickOrdinal: 0,
            resetInteractions: true);
        Tick?.Invoke(this, EventArgs.Empty);

        var startTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = delay
        };
        _pendingEntryStartTimer = startTimer;
        startTimer.Tick += (_, _) =>
        {
            startTimer.Stop();
            // A tick from a timer that has since been replaced or cleared is ignored.
            if (!ReferenceEquals(_pendingEntryStartTimer, startTimer))
            {
                return;
            }
            _pendingEntryStartTimer = null;
            // If a stop, seek or other phase changed the phase during the delay, Entry is not
            // started.
            if (_phase != AnimationPhase.Entry)
            {
                return;
            }
            // Entry starts from the clicks pressed during the delay. After two presses the
            // deferred ordinal is 2, and Entry runs to the boundary after click 2.
            var boundary = _subscribedScheduleScene?.AnimationStore
                .Schedule.GetNextClickBoundary(
                    AnimationPhase.Entry,
                    _deferredClickOrdinal);
            var limit = boundary?.StartTime ?? _entryDuration;
            PublishPlayback(
                AnimationPhase.Entry,
                TimeSpan.Zero,
                limit > TimeSpan.Zero,
                limit,
                _deferredClickOrdinal);
            _timer.Start();
            Tick?.Invoke(this, EventArgs.Empty);
            PlaybackRestarted?.Invoke(this, EventArgs.Empty);
            return;
        };
        startTimer.Start();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        UpdatePlayback();
    }

    internal void UpdatePlayback()
    {
        // The state paired with the clock time is preferred, so the time and the state come from
        // the same publish.
        var snapshot = _sceneClock.ReadPlayback();
        var state = snapshot.State ?? PlaybackState;
        var position = snapshot.ClockTime;
        // When every interactive run has ended, interaction is marked stopped, so IsPlaying can
        // become false.
        if (state.IsInteractionRunning &&
            !HasActiveInteractiveRuns(state, snapshot.InteractionTime))
        {
            state = state with
            {
                Position = position,
                InteractionPosition = snapshot.InteractionTime,
                IsInteractionRunning = false
            };
            PublishPlayback(
                state.Phase,
                state.Position,
                state.IsRunning,
                state.Limit,
                state.ReleasedClickOrdinal,
                state.SequencePosition,
                state.SequenceReleasedClickOrdinal,
                state);
        }
        // A paused main timeline below its phase end, or Entry with pending clicks, needs no phase
        // change on this tick.
        if (!state.IsRunning &&
            _phase != AnimationPhase.Hold)
        {
            if (position < PhaseDuration ||
                Phase == AnimationPhase.Entry && HasPendingClickSteps)
            {
                RefreshPlaybackTimer();
                Tick?.Invoke(this, EventArgs.Empty);
                return;
            }
        }

        switch (_phase)
        {
            case AnimationPhase.Entry:
            {
                // The timeline stops exactly at the next boundary. With a boundary at 2 s and the
                // clock at 2.03 s, Entry is published paused at 2 s with the released click
                // unchanged until a press.
                var nextBoundary = _subscribedScheduleScene
                    ?.AnimationStore.Schedule.GetNextClickBoundary(
                        AnimationPhase.Entry,
                        PlaybackState.ReleasedClickOrdinal);
                if (nextBoundary is { } boundary &&
                    position >= boundary.StartTime)
                {
                    PublishPlayback(
                        AnimationPhase.Entry,
                        boundary.StartTime,
                        false,
                        boundary.StartTime,
                        PlaybackState.ReleasedClickOrdinal);
                    RefreshPlaybackTimer();
                    Tick?.Invoke(this, EventArgs.Empty);
                    break;
                }
                // Past the end of Entry with no boundaries left, playback moves to Hold.
                if (position >= _entryDuration)
                {
                    EnterHold();
                    break;
                }
                Tick?.Invoke(this, EventArgs.Empty);
                break;
            }
            case AnimationPhase.Hold:
                // A paused cycle keeps Hold without counting down.
                if (_cyclePausedAtUtc is not null)
                {
                    RefreshPlaybackTimer();
                    Tick?.Invoke(this, EventArgs.Empty);
                    break;
                }
                if (_cycleAutoExit)
                {
                    // The hold time is measured in wall-clock UTC from _holdEnteredAtUtc, not on
                    // the scene clock.
                    if (DateTime.UtcNow - _holdEnteredAtUtc >= _holdTime)
                    {
                        _cycleAutoExit = false;
                        StartPhase(AnimationPhase.Exit);
                    }
                    else
                    {
                        Tick?.Invoke(this, EventArgs.Empty);
                    }
                    break;
                }
                if (_cycleHoldThenRevert)
                {
                    // A hold-then-revert cycle ends in a plain Stop, which leaves Idle at zero.
                    if (DateTime.UtcNow - _holdEnteredAtUtc >= _holdTime)
                    {
                        _cycleHoldThenRevert = false;
                        Stop();
                    }
                    else
                    {
                        Tick?.Invoke(this, EventArgs.Empty);
                    }
                    break;
                }
                // A plain Hold usually stops the timer here unless interactive runs are active.
                RefreshPlaybackTimer();
                Tick?.Invoke(this, EventArgs.Empty);
                break;
            case AnimationPhase.Exit:
                // Exit ends by freezing on its last frame and completing any awaited task.
                if (position >= _exitDuration)
                {
                    EnterExitFrozen();
                }
                else
                {
                    Tick?.Invoke(this, EventArgs.Empty);
                }
                break;
            case AnimationPhase.Emphasis:
                // Emphasis ends by returning to the remembered sequence point or to Idle.
                if (position >= _emphasisDuration)
                {
                    EnterEmphasisFinished();
                }
                else
                {
                    Tick?.Invoke(this, EventArgs.Empty);
                }
                break;
            case AnimationPhase.Idle:
                RefreshPlaybackTimer();
                Tick?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    private bool HasActiveInteractiveRuns(
        AnimationPlaybackState state,
        TimeSpan? interactionTime = null)
    {
        // Without a subscribed scene, no run counts as active.
        var schedule = _subscribedScheduleScene?.AnimationStore.Schedule;
        if (schedule is null)
        {
            return false;
        }
        foreach (var (sequenceId, run) in state.InteractiveRuns)
        {
            // A run is active while its sequence still exists and its elapsed time is below the
            // duration. Started at 1 s with a 2 s duration, it is active at 2.9 s and done at 3.0
            // s. interactionTime overrides the state's position when a fresh clock reading is
            // given.
            if (schedule.InteractiveById.TryGetValue(
                    sequenceId, out var sequence) &&
                (interactionTime ?? state.InteractionPosition) - run.StartedAt
                    < sequence.Duration)
            {
                return true;
            }
        }
        return false;
    }

    private void RefreshPlaybackTimer()
    {
        // The timer keeps running while playing, or while an unpaused cycle counts down in Hold,
        // and always stops after Dispose.
        if (!_disposed &&
            (IsPlaying ||
             _cyclePausedAtUtc is null &&
             (_cycleAutoExit || _cycleHoldThenRevert)))
        {
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }

    private void EnterHold()
    {
        // The hold start is recorded even for the Idle path, so the later code reads a current
        // value.
        _holdEnteredAtUtc = DateTime.UtcNow;
        if (_revertHoldToNone)
        {
            // Возврат назад мимо Hold: фаза Idle, viewer'у — постоянный
            // показ объекта в финальном состоянии Entry (как до нажатия Play).
            _revertHoldToNone = false;
            _timer.Stop();
            PublishPlayback(
                AnimationPhase.Idle,
                _entryDuration,
                false,
                _entryDuration,
                PlaybackState.ReleasedClickOrdinal);
            Tick?.Invoke(this, EventArgs.Empty);
            return;
        }
        // Hold rests on the final Entry frame, with the position and limit both equal to the Entry
        // duration, and keeps the released click.
        PublishPlayback(
            AnimationPhase.Hold,
            _entryDuration,
            false,
            _entryDuration,
            PlaybackState.ReleasedClickOrdinal);
        RefreshPlaybackTimer();
        Tick?.Invoke(this, EventArgs.Empty);
    }

    private void EnterExitFrozen()
    {
        _timer.Stop();
        var state = PlaybackState;
        // With sequence entries the controller stays in Exit on the last frame; otherwise it
        // becomes Idle at the Exit duration.
        var frozenPhase = _subscribedScheduleScene?
            .AnimationStore.Schedule.HasSequenceEntries == true
                ? AnimationPhase.Exit : AnimationPhase.Idle;
        PublishPlayback(
            frozenPhase,
            _exitDuration,
            false,
            _exitDuration,
            state.ReleasedClickOrdinal,
            state.SequencePosition,
            state.SequenceReleasedClickOrdinal);
        // The scene store is always told Exit, so the scene keeps drawing its exited frame even
        // when the controller reports Idle.
        _subscribedScheduleScene?.AnimationStore.SetPlaybackState(
            PlaybackState with { Phase = AnimationPhase.Exit });
        Tick?.Invoke(this, EventArgs.Empty);
        // The awaited task completes only after the frozen state has been published and Tick
        // raised.
        var tcs = Interlocked.Exchange(ref _exitTcs, null);
        var registration = _exitCtRegistration;
        _exitCtRegistration = default;
        registration.Dispose();
        tcs?.TrySetResult(true);
    }

    private void EnterEmphasisFinished()
    {
        _timer.Stop();
        var state = PlaybackState;
        // Emphasis in a sequence scene returns to Hold at the remembered sequence position and
        // click; otherwise playback goes to Idle at zero.
        if (_subscribedScheduleScene?.AnimationStore.Schedule
                .HasSequenceEntries == true && state.SequencePosition is { } media)
        {
            PublishPlayback(AnimationPhase.Hold, media, false, media,
                state.SequenceReleasedClickOrdinal ?? 0);
        }
        else
        {
            PublishPlayback(AnimationPhase.Idle, TimeSpan.Zero, false, null, 0);
        }
        Tick?.Invoke(this, EventArgs.Empty);
    }

    private void AbandonExitTcs(bool canceled)
    {
        // The registration is disposed even when no task is pending. Every call in this class
        // passes canceled: true, so awaiting code sees a cancellation.
        var tcs = Interlocked.Exchange(ref _exitTcs, null);
        var registration = _exitCtRegistration;
        _exitCtRegistration = default;
        registration.Dispose();
        if (tcs is null)
        {
            return;
        }
        if (canceled)
        {
            tcs.TrySetCanceled();
        }
        else
        {
            tcs.TrySetResult(false);
        }
    }

    private void Notify([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public void Dispose()
    {
        // Dispose can be called more than once; later calls do nothing.
        if (_disposed)
        {
            return;
        }
        // The disposed flag is set first, so event handlers and step queries that check it stop
        // working at once.
        _disposed = true;
        AbandonExitTcs(canceled: true);
        _pendingEntryStartTimer?.Stop();
        _pendingEntryStartTimer = null;
        _revertHoldToNone = false;
        _cycleAutoExit = false;
        _cycleHoldThenRevert = false;
        _timer.Stop();
        // The timer handler is detached so no tick reaches a disposed controller.
        _timer.Tick -= OnTimerTick;
        _sequenceMediaActions.Dispose();
        // Unbinding last removes the project and scene subscriptions and publishes a final Idle
        // state.
        UnbindProject();
    }
}
