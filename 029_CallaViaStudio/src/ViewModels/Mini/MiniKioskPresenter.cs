/*
 * Mirrors a take controller's lifecycle phase and a scenario session's state into bindable
 * properties and commands for a kiosk recording screen. Each command calls the controller, then
 * ApplyCommandResult adopts the returned state, recomputes the clocks and raises change
 * notifications. Refresh does the same by polling the controller, the session and the
 * configuration-support delegate, and it detects changes by reference. UpdateClocks keeps local
 * TimeProvider timestamps to show the countdown digit, elapsed recording time and remaining time,
 * and it calls Stop itself once the configured recording limit is reached. Teleprompter scrolling
 * is computed here from elapsed frame time and pushed to the scenario session, which may reject a
 * position.
 */
using System.Globalization;
using System.Windows.Input;

using CallaVia.Studio.Commands;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Domain.Mini.Takes;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Takes;

namespace CallaVia.Studio.ViewModels.Mini;

/// <summary>
/// Exposes the kiosk recording-command surface with display-only elapsed time.
/// </summary>
internal sealed class MiniKioskPresenter : BaseViewModel
{
   /// <summary>
   /// At a speed multiplier of 1, the teleprompter moves 40 units for each second of elapsed time.
   /// </summary>
   private const double BaseScrollPixelsPerSecond = 40d;
   /// <summary>
   /// Caps a single AdvanceTeleprompter step, so a 2-second gap between frames moves the text as if
   /// only 250 ms had passed, which is 10 units at speed 1.
   /// </summary>
   private static readonly TimeSpan MaximumScrollFrame = TimeSpan.FromMilliseconds(250d);

   private readonly IMiniTakeController _takeController;
   private readonly IMiniScenarioSession _scenarioSession;
   private readonly AppSettings _settings;
   private readonly Func<int> _publishedTakeCount;
   private readonly Func<double> _teleprompterScrollSpeed;
   private readonly Func<Task> _openScenario;
   private readonly Action _openTakes;
   private readonly TimeProvider _timeProvider;
   /// <summary>
   /// Optional; when set, a positive value from it replaces the locally computed countdown digit.
   /// </summary>
   private readonly Func<int>? _countdownRemaining;
   /// <summary>
   /// Polled in the constructor and on every Refresh; a change in its result toggles CanStart and
   /// CanStartOver.
   /// </summary>
   private readonly Func<bool> _recordingConfigurationSupported;
   private MiniTakeLifecycleState _takeState;
   private ScenarioSessionState _scenarioState;
   /// <summary>
   /// TimeProvider timestamps; null means no clock is running for that phase.
   /// </summary>
   private long? _countdownStartedTimestamp;
   private int _countdownDurationSeconds;
   private long? _recordingStartedTimestamp;
   /// <summary>
   /// Countdown length carried into the next countdown, so UpdateClocks restarts the countdown
   /// clock with the length chosen by Start or StartOver rather than rereading the setting.
   /// </summary>
   private int? _pendingRestartCountdownSeconds;
   /// <summary>
   /// Take id the clocks were last started for; a different id on the current state forces the
   /// clocks to restart.
   /// </summary>
   private MiniTakeId _clockTakeId;
   private bool _isRecordingConfigurationSupported;
   /// <summary>
   /// Guards the automatic limit stop so that Stop is requested only once per recording.
   /// </summary>
   private bool _recordingLimitStopRequested;
   private string _countdownText = string.Empty;
   private string _recordingDurationText = "00:00:00";
   private string _takeCountText = "0";
   private bool _isTeleprompterDisplayReady = true;

   /// <summary>
   /// Initializes a presenter backed by the one take controller and current scenario.
   /// </summary>
   internal MiniKioskPresenter(
      IMiniTakeController takeController,
      IMiniScenarioSession scenarioSession,
      AppSettings settings,
      Func<int> publishedTakeCount,
      Func<double> teleprompterScrollSpeed,
      Func<Task> openScenario,
      Action openTakes,
      TimeProvider? timeProvider = null,
      Func<bool>? recordingConfigurationSupported = null,
      Func<int>? countdownRemaining = null)
   {
      _takeController = takeController ?? throw new ArgumentNullException(nameof(takeController));
      _scenarioSession = scenarioSession ?? throw new ArgumentNullException(nameof(scenarioSession));
      _settings = settings ?? throw new ArgumentNullException(nameof(settings));
      _publishedTakeCount = publishedTakeCount ?? throw new ArgumentNullException(nameof(publishedTakeCount));
      _teleprompterScrollSpeed = teleprompterScrollSpeed ?? throw new ArgumentNullException(nameof(teleprompterScrollSpeed));
      _openScenario = openScenario ?? throw new ArgumentNullException(nameof(openScenario));
      _openTakes = openTakes ?? throw new ArgumentNullException(nameof(openTakes));
      _timeProvider = timeProvider ?? TimeProvider.System;
      _countdownRemaining = countdownRemaining;
      _recordingConfigurationSupported = recordingConfigurationSupported ?? (() => true);
      // Sampled once here and cached; after that, only Refresh re-polls it.
      _isRecordingConfigurationSupported = _recordingConfigurationSupported();
      _takeState = _takeController.State;
      _scenarioState = _scenarioSession.State;

      // Command predicates read cached state, so RaiseCommandState must follow each state change
      // for bound controls to update.
      OpenScenarioCommand = new AsyncCommand(OpenScenarioAsync, () => IsIdle);
      OpenTakesCommand = new Command(OpenTakes, () => true);
      StartCommand = new Command(Start, () => CanStart);
      CancelCountdownCommand = new Command(CancelCountdown, () => IsCountdown);
      StartOverCommand = new Command(StartOver, () => CanStartOver);
      StopCommand = new Command(Stop, () => IsRecording);
      UpdatePublishedTakeCount();
      // Passing a null previous phase means a take already in Recording at construction gets a
      // fresh recording clock.
      UpdateClocks(null);
   }

   internal bool IsIdle => _takeState.Phase == MiniTakePhase.Idle;
   internal bool IsCountdown => _takeState.Phase == MiniTakePhase.Countdown;
   internal bool IsRecording => _takeState.Phase == MiniTakePhase.Recording;

   /// <summary>
   /// Transitional phases; in them no command predicate is true except the one for OpenTakes.
   /// </summary>
   internal bool IsBusy => _takeState.Phase is MiniTakePhase.Starting
      or MiniTakePhase.StoppingAfterUnrecordedCancellation
      or MiniTakePhase.StoppingForCompletedTake;

   internal bool IsFaulted => _takeState.Phase == MiniTakePhase.Faulted;
   internal bool CanStart => IsIdle && _isRecordingConfigurationSupported;
   /// <summary>
   /// Start over is offered from Recording or Faulted, but not during Countdown.
   /// </summary>
   internal bool CanStartOver => (IsRecording || IsFaulted) && _isRecordingConfigurationSupported;
   internal bool IsRecordingConfigurationUnsupported => !_isRecordingConfigurationSupported;

   internal bool HasScenario => _scenarioState.Snapshot is not null;
   internal bool HasScenarioText => !string.IsNullOrWhiteSpace(ScenarioText);
   internal string ScenarioName => _scenarioState.Snapshot?.Document.Name ?? string.Empty;
   internal string ScenarioText => _scenarioState.Snapshot?.Document.Text ?? string.Empty;
   internal double TeleprompterOffset => _scenarioState.Position.Offset;

   internal string CountdownText => _countdownText;
   internal string RecordingDurationText => _recordingDurationText;

   internal string RecordingRemainingText
   {
      get
      {
         // A limit of zero means no limit, and the remaining-time field is blank.
         if (_settings.KioskRecordingLimitMinutes == 0)
         {
            return string.Empty;
         }

         if (IsRecording && _recordingStartedTimestamp is not null)
         {
            var elapsed = _timeProvider.GetElapsedTime(_recordingStartedTimestamp.Value);
            // Example: a 10-minute limit with 3:20 elapsed gives 00:06:40; once the elapsed time
            // passes the limit, the value is clamped to zero.
            var remaining = TimeSpan.FromMinutes(_settings.KioskRecordingLimitMinutes) - elapsed;
            if (remaining < TimeSpan.Zero)
            {
               remaining = TimeSpan.Zero;
            }

            // Hours come from TotalHours, so they are not wrapped into days.
            return string.Create(
               CultureInfo.InvariantCulture,
               $"{(int)remaining.TotalHours:00}:{remaining.Minutes:00}:{remaining.Seconds:00}");
         }

         // Outside recording, the full limit is shown; for example, 90 minutes reads 01:30:00.
         return TimeSpan.FromMinutes(_settings.KioskRecordingLimitMinutes)
            .ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
      }
   }
   internal string TakeCountText => _takeCountText;
   internal bool IsTeleprompterDisplayReady => _isTeleprompterDisplayReady;
   internal MiniTakeFailureCode? FailureCode => _takeState.FailureCode;

   internal ICommand OpenScenarioCommand { get; }
   internal ICommand OpenTakesCommand { get; }
   internal ICommand StartCommand { get; }
   internal ICommand CancelCountdownCommand { get; }
   internal ICommand StartOverCommand { get; }
   internal ICommand StopCommand { get; }

   /// <summary>
   /// Updates state and elapsed time.
   /// </summary>
   internal void Refresh()
   {
      // Captured before the fields are overwritten, so UpdateClocks can tell a fresh entry into
      // Recording.
      var previousPhase = _takeState.Phase;
      var takeState = _takeController.State;
      var scenarioState = _scenarioSession.State;
      // Changes are detected by reference, so only a new state object triggers notifications.
      var takeChanged = !ReferenceEquals(takeState, _takeState);
      var scenarioChanged = !ReferenceEquals(scenarioState, _scenarioState);
      var recordingSupported = _recordingConfigurationSupported();
      var recordingConfigurationChanged = recordingSupported != _isRecordingConfigurationSupported;
      _takeState = takeState;
      _scenarioState = scenarioState;
      _isRecordingConfigurationSupported = recordingSupported;
      // Clocks update on every call, even when nothing changed, so polling Refresh also ticks the
      // displayed times.
      UpdateClocks(previousPhase);

      if (takeChanged)
      {
         RaiseTakeStateChanged();
         UpdatePublishedTakeCount();
      }
      else if (recordingConfigurationChanged)
      {
         OnPropertyChanged(nameof(CanStart));
         OnPropertyChanged(nameof(CanStartOver));
         OnPropertyChanged(nameof(IsRecordingConfigurationUnsupported));
         RaiseCommandState();
      }

      if (scenarioChanged)
      {
         RaiseScenarioStateChanged();
      }
   }

   /// <summary>
   /// Updates elapsed values.
   /// </summary>
   internal void RefreshClocks() => UpdateClocks(_takeState.Phase);

   /// <summary>
   /// Advances the scenario position according to the configured scroll speed.
   /// </summary>
   internal void AdvanceTeleprompter(TimeSpan elapsed)
   {
      // Nothing moves without visible text or for a zero or negative frame time.
      if (!HasScenarioText || elapsed <= TimeSpan.Zero)
      {
         return;
      }

      // Example: speed 1.5 and an elapsed time of 100 ms add 40 × 1.5 × 0.1 = 6 units to the
      // current offset.
      var boundedElapsed = elapsed > MaximumScrollFrame ? MaximumScrollFrame : elapsed;
      var offset = TeleprompterOffset + (
         BaseScrollPixelsPerSecond
         * _teleprompterScrollSpeed()
         * boundedElapsed.TotalSeconds);
      // Goes through ReportTeleprompterOffset, so the same validation and session acceptance
      // apply.
      ReportTeleprompterOffset(offset);
   }

   /// <summary>
   /// Resets the normal kiosk scenario position.
   /// </summary>
   internal void ResetTeleprompter()
   {
      if (!HasScenario)
      {
         return;
      }

      _scenarioSession.ResetScroll();
      // Re-read after the reset because the cached state no longer holds the current position.
      _scenarioState = _scenarioSession.State;
      OnPropertyChanged(nameof(TeleprompterOffset));
   }

   internal void ReportTeleprompterOffset(double offset)
   {
      // NaN, infinite and negative offsets are dropped without contacting the session.
      if (!HasScenario || !double.IsFinite(offset) || offset < 0d)
      {
         return;
      }

      // The offset is adopted only when the session reports no rejection; otherwise the cached
      // state and the displayed offset stay unchanged.
      if (_scenarioSession.ReportScrollPosition(new ScenarioTeleprompterPosition(offset))
         == ScenarioSessionRejectionReason.None)
      {
         _scenarioState = _scenarioSession.State;
         OnPropertyChanged(nameof(TeleprompterOffset));
      }
   }

   private async Task OpenScenarioAsync()
   {
      // Repeats the command predicate because Execute can be invoked without a CanExecute check.
      if (!IsIdle)
      {
         return;
      }

      // ConfigureAwait(true) resumes on the captured context, so Refresh and its notifications run
      // there.
      await _openScenario().ConfigureAwait(true);
      Refresh();
   }

   private void OpenTakes()
   {
      _openTakes();
   }

   private void Start()
   {
      if (!CanStart)
      {
         return;
      }

      var countdownSeconds = _settings.KioskRecordingDelaySeconds;
      var result = _takeController.Start(countdownSeconds);
      if (result.IsAccepted)
      {
         // Stored so UpdateClocks uses this length when it restarts the countdown clock for the
         // new take.
         _pendingRestartCountdownSeconds = countdownSeconds;
         _countdownDurationSeconds = countdownSeconds;
         // The clock starts now only if the controller went straight to Countdown; UpdateClocks
         // still replaces it when the take id differs from _clockTakeId.
         _countdownStartedTimestamp = result.State.Phase == MiniTakePhase.Countdown
            ? _timeProvider.GetTimestamp()
            : null;
      }
      ApplyCommandResult(result);
   }

   private void CancelCountdown()
   {
      ApplyCommandResult(_takeController.CancelCountdown());
   }

   private void StartOver()
   {
      if (!CanStartOver)
      {
         return;
      }

      var countdownSeconds = _settings.KioskRecordingDelaySeconds;
      var result = _takeController.StartOver(countdownSeconds);
      if (result.IsAccepted)
      {
         // Prefers a restart countdown length reported on the controller state and falls back to
         // the setting.
         _pendingRestartCountdownSeconds = result.State.PendingRestartCountdownSeconds
            ?? countdownSeconds;
      }
      ApplyCommandResult(result);
   }

   private void Stop()
   {
      var result = _takeController.Stop();
      // The scroll is reset only for an accepted stop with text to show, so the next take starts
      // from the beginning.
      if (result.IsAccepted && HasScenarioText)
      {
         _scenarioSession.ResetScroll();
      }
      ApplyCommandResult(result);
   }

   private void ApplyCommandResult(MiniTakeCommandResult result)
   {
      ArgumentNullException.ThrowIfNull(result);
      // Same order as Refresh: remember the phase, adopt the new state, update the clocks, then
      // notify.
      var previousPhase = _takeState.Phase;
      _takeState = result.State;
      // Re-read because Stop may have just reset the scroll.
      _scenarioState = _scenarioSession.State;
      UpdateClocks(previousPhase);
      RaiseTakeStateChanged();
      RaiseScenarioStateChanged();
   }

   private void UpdateClocks(MiniTakePhase? previousPhase)
   {
      if (IsCountdown)
      {
         // The countdown clock restarts for a new take, or when no start time is held, such as a
         // countdown first seen through Refresh.
         if (_clockTakeId != _takeState.TakeId || _countdownStartedTimestamp is null)
         {
            _countdownDurationSeconds = _pendingRestartCountdownSeconds
               ?? _settings.KioskRecordingDelaySeconds;
            _countdownStartedTimestamp = _timeProvider.GetTimestamp();
            _clockTakeId = _takeState.TakeId;
         }

         var elapsed = _timeProvider.GetElapsedTime(_countdownStartedTimestamp.Value);
         // Rounded up. Example: a 3-second countdown with 0.4 s elapsed shows ceiling(2.6) = 3,
         // and after 3 s it stays at 0.
         var remaining = Math.Max(
            0,
            (int)Math.Ceiling(_countdownDurationSeconds - elapsed.TotalSeconds));
         if (_countdownRemaining is not null)
         {
            var authoritative = _countdownRemaining();
            // A zero or negative authoritative value shows the full duration instead of 0.
            remaining = authoritative > 0 ? authoritative : _countdownDurationSeconds;
         }
         SetCountdownText(remaining.ToString(CultureInfo.InvariantCulture));
      }
      else
      {
         // Leaving Countdown drops the start time, so the next countdown gets a fresh clock.
         _countdownStartedTimestamp = null;
         SetCountdownText(string.Empty);
      }

      if (IsRecording)
      {
         // The recording clock restarts for a new take, on entry into Recording from another
         // phase, or when no timestamp is held.
         if (_clockTakeId != _takeState.TakeId
            || previousPhase != MiniTakePhase.Recording
            || _recordingStartedTimestamp is null)
         {
            _recordingStartedTimestamp = _timeProvider.GetTimestamp();
            _clockTakeId = _takeState.TakeId;
            _recordingLimitStopRequested = false;
         }

         var recordingElapsed = _timeProvider.GetElapsedTime(_recordingStartedTimestamp.Value);
         SetTeleprompterDisplayReady(
            recordingElapsed.TotalSeconds >= _settings.KioskTeleprompterDelaySeconds);
         SetRecordingDurationText(string.Create(
            CultureInfo.InvariantCulture,
            $"{(int)recordingElapsed.TotalHours:00}:{recordingElapsed.Minutes:00}:{recordingElapsed.Seconds:00}"));
         // Raised on each tick because the remaining text is computed when it is read.
         OnPropertyChanged(nameof(RecordingRemainingText));

         // Automatic stopping is requested exactly once.
         if (_settings.KioskRecordingLimitMinutes > 0
            && !_recordingLimitStopRequested
            && recordingElapsed >= TimeSpan.FromMinutes(_settings.KioskRecordingLimitMinutes))
         {
            _recordingLimitStopRequested = true;
            // Stop goes through ApplyCommandResult, which re-enters UpdateClocks; the flag is set
            // first, so a re-entrant pass still in Recording does not request another stop.
            Stop();
         }
      }
      else if (_takeState.Phase is MiniTakePhase.Idle or MiniTakePhase.Countdown)
      {
         _recordingStartedTimestamp = null;
         _recordingLimitStopRequested = false;
         // Shown while idle and hidden during the countdown.
         SetTeleprompterDisplayReady(IsIdle);
         SetRecordingDurationText("00:00:00");
         OnPropertyChanged(nameof(RecordingRemainingText));
      }
      else
      {
         // Busy and faulted phases keep the last recording time text but hide the teleprompter.
         SetTeleprompterDisplayReady(false);
      }
   }

   private void SetTeleprompterDisplayReady(bool value)
   {
      // The setters notify only on an actual change, so calls on every tick do not flood the
      // bindings.
      if (_isTeleprompterDisplayReady == value)
      {
         return;
      }

      _isTeleprompterDisplayReady = value;
      OnPropertyChanged(nameof(IsTeleprompterDisplayReady));
   }

   private void SetCountdownText(string value)
   {
      if (StringComparer.Ordinal.Equals(_countdownText, value))
      {
         return;
      }

      _countdownText = value;
      OnPropertyChanged(nameof(CountdownText));
   }

   private void SetRecordingDurationText(string value)
   {
      if (StringComparer.Ordinal.Equals(_recordingDurationText, value))
      {
         return;
      }

      _recordingDurationText = value;
      OnPropertyChanged(nameof(RecordingDurationText));
   }

   private void UpdatePublishedTakeCount()
   {
      // Re-read only at construction and when the take state changes.
      var value = _publishedTakeCount().ToString(CultureInfo.InvariantCulture);
      if (StringComparer.Ordinal.Equals(_takeCountText, value))
      {
         return;
      }

      _takeCountText = value;
      OnPropertyChanged(nameof(TakeCountText));
   }

   private void RaiseTakeStateChanged()
   {
      OnPropertyChanged(nameof(IsIdle));
      OnPropertyChanged(nameof(IsCountdown));
      OnPropertyChanged(nameof(IsRecording));
      OnPropertyChanged(nameof(IsBusy));
      OnPropertyChanged(nameof(IsFaulted));
      OnPropertyChanged(nameof(CanStart));
      OnPropertyChanged(nameof(CanStartOver));
      OnPropertyChanged(nameof(IsRecordingConfigurationUnsupported));
      OnPropertyChanged(nameof(FailureCode));
      RaiseCommandState();
   }

   private void RaiseScenarioStateChanged()
   {
      OnPropertyChanged(nameof(HasScenario));
      OnPropertyChanged(nameof(HasScenarioText));
      OnPropertyChanged(nameof(ScenarioName));
      OnPropertyChanged(nameof(ScenarioText));
      OnPropertyChanged(nameof(TeleprompterOffset));
   }

   /// <summary>
   /// OpenTakesCommand is not raised because its predicate is always true.
   /// </summary>
   private void RaiseCommandState()
   {
      (OpenScenarioCommand as AsyncCommand)?.RaiseCanExecuteChanged();
      (StartCommand as Command)?.RaiseCanExecuteChanged();
      (CancelCountdownCommand as Command)?.RaiseCanExecuteChanged();
      (StartOverCommand as Command)?.RaiseCanExecuteChanged();
      (StopCommand as Command)?.RaiseCanExecuteChanged();
   }
}
