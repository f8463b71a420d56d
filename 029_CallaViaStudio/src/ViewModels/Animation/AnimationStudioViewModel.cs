/*
 * Exposes an animation playback controller to the UI. It forwards the controller's play commands
 * and adds next-step, previous-step and play/pause commands whose availability is read from the
 * controller. It also keeps a "current / total" seconds label. The active project starts as the
 * ProjectViewModel's project, AttachDocument can replace it and DetachDocument clears it; Project
 * throws while none is bound. The controller's Tick and PropertyChanged events drive label
 * updates, IsPlaying notifications and CanExecute refreshes until Dispose unhooks them.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels.Project;
using DomainProject = CallaVia.Studio.Domain.Project.Project;

namespace CallaVia.Studio.ViewModels.Animation;

public sealed class AnimationStudioViewModel : INotifyPropertyChanged, IDisposable, IActiveDocumentConsumer
{
    private readonly ProjectViewModel _project;
    private readonly AnimationPlaybackController _playback;
    private readonly Command _nextStepCommand;
    private readonly Command _previousStepCommand;
    private readonly Command _playPauseCommand;
    private DomainProject? _activeProject;
    private bool _disposed;

    /// <summary>
    /// Starts as "0.000 / 0.000", so the label is valid before the constructor computes it from the
    /// controller.
    /// </summary>
    private string _playbackTimeLabel = FormatTime(TimeSpan.Zero, TimeSpan.Zero);

    public AnimationStudioViewModel(ProjectViewModel project, AnimationPlaybackController playback)
    {
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _playback = playback ?? throw new ArgumentNullException(nameof(playback));
        // Enabled only while the controller reports pending click steps.
        _nextStepCommand = new Command(
            () => _playback.TryAdvanceStep(),
            () => _playback.HasPendingClickSteps);
        // Enabled only in the Entry or Exit phase.
        _previousStepCommand = new Command(
            () => _playback.TryStepBack(),
            () => _playback.Phase is AnimationPhase.Entry or AnimationPhase.Exit);
        // Enabled when stopped, or when playing and the controller allows pausing.
        _playPauseCommand = new Command(
            _playback.TogglePlayPause,
            () => !_playback.IsPlaying || _playback.CanPause);
        BindProject(_project.Project);
        UpdateTimeLabel();
        _playback.Tick += OnPlaybackTick;
        _playback.PropertyChanged += OnPlaybackPropertyChanged;
    }

    /// <summary>
    /// Throws after DetachDocument or Dispose, until a document is attached again.
    /// </summary>
    public DomainProject Project => _activeProject ?? throw new InvalidOperationException("Animation studio is not attached to a presentation document.");

    public ITimeSource PreviewClock => _playback.Clock;

    public AnimationPlaybackController Playback => _playback;

    public bool IsPlaying => _playback.IsPlaying;

    public string PlaybackTimeLabel
    {
        get => _playbackTimeLabel;
        private set
        {
            if (_playbackTimeLabel != value)
            {
                _playbackTimeLabel = value;
                Notify();
            }
        }
    }

    public ICommand PlayEntryCommand => _playback.PlayEntryCommand;

    public ICommand PlayExitCommand => _playback.PlayExitCommand;

    public ICommand PlayEmphasisCommand => _playback.PlayEmphasisCommand;

    public ICommand PlayCycleCommand => _playback.PlayCycleCommand;

    public ICommand StopCommand => _playback.StopCommand;

    public ICommand NextStepCommand => _nextStepCommand;

    public ICommand PreviousStepCommand => _previousStepCommand;

    public ICommand PlayPauseCommand => _playPauseCommand;

    public void AttachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Attaching after Dispose throws instead of rebinding.
        ObjectDisposedException.ThrowIf(_disposed, this);
        BindProject(document.Project);
    }

    public void DetachDocument(PresentationDocumentSession document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Only the currently bound project can be detached; any other throws. Clearing raises no
        // Project notification.
        if (!ReferenceEquals(_activeProject, document.Project))
        {
            throw new InvalidOperationException("Нельзя отсоединить документ, который не привязан к animation studio.");
        }

        _activeProject = null;
    }

    private void BindProject(DomainProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Rebinding the same project reference raises no notification.
        if (ReferenceEquals(_activeProject, project))
        {
            return;
        }

        _activeProject = project;
        Notify(nameof(Project));
    }

    private void OnPlaybackTick(object? sender, EventArgs e)
    {
        UpdateTimeLabel();
    }

    private void UpdateTimeLabel()
    {
        // Uses the current phase's duration as the total; Tick events keep the current-time part
        // moving.
        PlaybackTimeLabel = FormatTime(_playback.CurrentTime, _playback.PhaseDuration);
    }

    private static string FormatTime(TimeSpan current, TimeSpan total)
        => string.Create(CultureInfo.InvariantCulture, $"{current.TotalSeconds:F3} / {total.TotalSeconds:F3}");

    private void OnPlaybackPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A phase change is also reported as a possible IsPlaying change, so bindings re-read it.
        if (e.PropertyName is nameof(AnimationPlaybackController.Phase) or nameof(AnimationPlaybackController.IsPlaying))
        {
            Notify(nameof(IsPlaying));
        }

        // A phase or duration change can alter PhaseDuration, so the label is recomputed outside
        // the tick cycle.
        if (e.PropertyName is nameof(AnimationPlaybackController.Phase) or
            nameof(AnimationPlaybackController.EntryDuration) or nameof(AnimationPlaybackController.ExitDuration) or
            nameof(AnimationPlaybackController.EmphasisDuration))
        {
            UpdateTimeLabel();
        }

        // Every controller property change re-checks all three commands, because their predicates
        // read controller state.
        _nextStepCommand.RaiseCanExecuteChanged();
        _previousStepCommand.RaiseCanExecuteChanged();
        _playPauseCommand.RaiseCanExecuteChanged();
    }

    public void Dispose()
    {
        // Repeated calls do nothing. Unhooking stops the controller's events from reaching or
        // holding this instance.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _activeProject = null;
        _playback.Tick -= OnPlaybackTick;
        _playback.PropertyChanged -= OnPlaybackPropertyChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
