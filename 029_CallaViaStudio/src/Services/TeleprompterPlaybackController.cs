/*
 * Drives teleprompter scrolling on the UI thread against a fixed-size reference text layout, so a
 * source position names the same text point on every monitor. Registered viewers start a per-frame
 * clock that interpolates the motion state and writes the resulting offset back into the view
 * model's ScrollPosition. Every publication also pushes text, source position and motion to the
 * shared projection overlay. Seeks, resets, scroll deltas and view-model property changes each
 * rebuild the anchor offset and motion state, and an epoch counter drops frame callbacks from
 * clock sessions that were stopped or restarted.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Threading;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Localization;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Services;

/// <summary>Owns presentation-frame playback, reference scrolling, and projection publication for the teleprompter.</summary>
public sealed class TeleprompterPlaybackController : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Length of the eased animation started by a scroll delta: 300,000,000 ns, which is 300 ms.
    /// </summary>
    internal const long ManualScrollDurationNs = 300_000_000;

    private readonly ProjectionOverlayState _overlayState;
    private readonly Action<Action<TimeSpan>>? _requestFrameOverride;
    private readonly Func<long> _nowNs;

    /// <summary>
    /// Frame sources in registration order; only the first one drives animation frames, and the
    /// next one takes over when it is released.
    /// </summary>
    private readonly List<TopLevel> _frameSources = new();
    private TopLevel? _frameSource;
    private Action<TimeSpan>? _frameCallback;
    /// <summary>
    /// Incremented on every clock start, stop or frame-source change and on disposal; each frame
    /// callback captures the value current when it was created and is ignored once the two differ.
    /// </summary>
    private int _clockEpoch;
    private bool _clockRunning;
    private string _layoutText = string.Empty;
    private TeleprompterTextLayout? _referenceLayout;
    private int _viewerCount;
    /// <summary>
    /// Set while the controller writes ViewModel.ScrollPosition itself, so
    /// OnViewModelPropertyChanged skips the change it caused.
    /// </summary>
    private bool _updatingPosition;
    /// <summary>
    /// Reference-layout offset that the current motion state is measured from; synchronizing
    /// publishes and scroll deltas replace it.
    /// </summary>
    private double _anchorReferenceOffset;
    private TeleprompterScrollState _motion;
    private bool _disposed;
    /// <summary>
    /// Whether ViewModel.Text was empty at the last check, used to detect a switch between empty
    /// and real text.
    /// </summary>
    private bool _usingDemoText;

    public TeleprompterPlaybackController(GlobalTeleprompterViewModel viewModel)
        : this(viewModel, ProjectionOverlayState.Instance)
    {
    }

    internal TeleprompterPlaybackController(
        GlobalTeleprompterViewModel viewModel,
        ProjectionOverlayState overlayState,
        Action<Action<TimeSpan>>? requestFrame = null,
        Func<long>? nowNs = null)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _overlayState = overlayState ?? throw new ArgumentNullException(nameof(overlayState));
        _requestFrameOverride = requestFrame;
        _nowNs = nowNs ?? (() => MonotonicClock.NowNs);
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        ViewModel.ScrollResetRequested += OnResetRequested;
        ViewModel.ScrollDeltaRequested += OnScrollDeltaRequested;
        LocalizationManager.Instance.CultureChanged += OnCultureChanged;

        _usingDemoText = ViewModel.Text.Length == 0;
        // The overlay starts at position 0 because no reference layout exists until a viewer,
        // seek, delta or text change builds one; its text is empty while projection is disabled.
        _overlayState.SetTeleprompter(ViewModel.IsProjectionEnabled ? ViewModel.DisplayText : string.Empty, 0);
    }

    /// <summary>Gets the shared per-monitor ViewModel.</summary>
    public GlobalTeleprompterViewModel ViewModel { get; }

    /// <summary>Gets the playback position owned by the source reference layout.</summary>
    public double SourcePosition => _referenceLayout?.GetPosition(GetReferenceOffset(_nowNs())) ?? 0;

    /// <summary>Gets the current projection-motion contract.</summary>
    public TeleprompterScrollState ScrollState => _motion;

    /// <summary>Raised after the monitor-local or projection source position changes.</summary>
    public event Action? PositionChanged;

    /// <summary>Raised when the first viewer arrives or the last viewer leaves.</summary>
    public event Action? ViewerAvailabilityChanged;

    /// <summary>Gets a value indicating whether at least one viewer can receive frames.</summary>
    public bool HasViewers => !_disposed && _viewerCount > 0;

    internal bool IsClockRunning => _clockRunning;

    /// <summary>Registers a viewer that consumes presentation frames.</summary>
    public IDisposable RegisterViewer(TopLevel? frameSource = null)
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);

        EnsureReferenceLayout();
        _viewerCount++;
        if (frameSource is not null)
        {
            _frameSources.Add(frameSource);
        }

        // The first viewer resynchronizes from ViewModel.ScrollPosition and gets a nonzero motion
        // rate, which SetMotionRate keeps at 0 while there are no viewers; later viewers only
        // republish.
        PublishPosition(synchronize: _viewerCount == 1);
        UpdateClock();
        if (_viewerCount == 1)
        {
            ViewerAvailabilityChanged?.Invoke();
        }

        // Disposing the returned registration releases this viewer and its frame source at most
        // once.
        return new ViewerRegistration(this, frameSource);
    }

    /// <summary>Moves both the monitor preview and projection to a reference-width-stable source position.</summary>
    public void Seek(double sourcePosition)
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);

        EnsureReferenceLayout();
        var reference = _referenceLayout!;
        // Non-finite input maps to position 0; finite input is clamped to [0, EndPosition].
        var clamped = double.IsFinite(sourcePosition)
            ? Math.Clamp(sourcePosition, 0, reference.EndPosition)
            : 0;
        // The offset goes into the view model first because the synchronizing publish rebuilds
        // anchor and motion from ViewModel.ScrollPosition, replacing any running eased scroll.
        SetUiOffset(reference.GetOffset(clamped));
        PublishPosition(synchronize: true);
        UpdateClock();
    }

    private void OnResetRequested() => Seek(0);

    /// <summary>
    /// Starts a ManualScrollDurationNs eased scroll by delta reference-layout offset units,
    /// carrying part of the present velocity into the new animation.
    /// </summary>
    private void OnScrollDeltaRequested(double delta)
    {
        if (_disposed || !double.IsFinite(delta) || delta == 0)
        {
            return;
        }

        EnsureReferenceLayout();
        var reference = _referenceLayout!;
        var maxReferenceOffset = reference.GetOffset(reference.EndPosition);
        var now = _nowNs();
        var current = GetReferenceOffset(now);
        var currentVelocity = _motion.GetOffsetVelocity(
            _anchorReferenceOffset,
            maxReferenceOffset,
            now,
            _motion.SeekDurationNs <= 0 ? null : reference.GetOffset(_motion.SeekFromPosition));
        // While a seek is active, the delta is added to anchor + (end offset − anchor) × progress
        // rather than to the interpolated offset, and the sum is clamped to [0, end offset].
        var target = Math.Clamp(
            (_motion.IsSeeking(now) ? _anchorReferenceOffset + Math.Max(0, maxReferenceOffset - _anchorReferenceOffset) * _motion.GetProgress(now) : current) + delta,
            0,
            maxReferenceOffset);
        // A delta that clamps to no movement, for example at either end, becomes a plain seek to
        // the current position, which also replaces the motion.
        if (target == current)
        {
            Seek(reference.GetPosition(current));
            return;
        }

        _anchorReferenceOffset = target;
        // The target becomes the new anchor and the state animates from the current position to
        // it. The initial slope is velocity × 0.3 / distance, clamped to ±3: velocity 500 over
        // distance 100 gives 1.5, velocity 2000 gives 6 and is clamped to 3.
        _motion = new TeleprompterScrollState(reference.GetPosition(target), 0)
        {
            SeekFromPosition = reference.GetPosition(current),
            SeekStartedNs = now,
            SeekDurationNs = ManualScrollDurationNs,
            SeekInitialSlope = Math.Clamp(currentVelocity * 0.3 / (target - current), -3, 3)
        };
        SetMotionRate(now);
        // The view model stays at the starting offset; frames move it toward the target, and the
        // non-synchronizing publish keeps the new motion state.
        SetUiOffset(current);
        PublishPosition();
        UpdateClock();
    }

    internal void RefreshPlaybackPosition()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Does nothing without viewers, or when neither playback nor the clock is active.
        if (_disposed || _viewerCount == 0 || (!ViewModel.IsPlaying && !_clockRunning))
        {
            return;
        }

        EnsureReferenceLayout();
        var now = _nowNs();
        SetUiOffset(GetReferenceOffset(now));
        PositionChanged?.Invoke();

        // Once a seek's duration has elapsed, the seek duration is cleared and republished so the
        // overlay receives the settled state.
        if (_motion.SeekDurationNs > 0 && !_motion.IsSeeking(now))
        {
            _motion = _motion with { SeekDurationNs = 0 };
            PublishPosition();
        }

        // Playback stops once no seek is active and the text has no length, progress has reached
        // 1, or the source position has hit the end.
        if (!_motion.IsSeeking(now)
            && (_referenceLayout!.EndPosition == 0
                || _motion.GetProgress(now) >= 1
                || SourcePosition >= _referenceLayout.EndPosition))
        {
            ViewModel.IsPlaying = false;
        }

        // Stops the frame clock once there is neither playback nor an active seek.
        if (!ViewModel.IsPlaying && !_motion.IsSeeking(now))
        {
            UpdateClock();
        }
    }

    private void OnAnimationFrame(TimeSpan timestamp, int epoch)
    {
        // Callbacks from an earlier epoch or a stopped clock are dropped.
        if (_disposed || !_clockRunning || epoch != _clockEpoch)
        {
            return;
        }

        RefreshPlaybackPosition();
        // The refresh can stop the clock, so the next frame is requested only while this epoch is
        // still live.
        if (_clockRunning && epoch == _clockEpoch)
        {
            RequestNextFrame();
        }
    }

    private void RequestNextFrame()
    {
        // An injected frame request replaces the top-level's animation frame; with neither
        // available, no frame is requested.
        if (_requestFrameOverride is not null)
        {
            _requestFrameOverride(_frameCallback!);
            return;
        }

        _frameSource?.RequestAnimationFrame(_frameCallback!);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (_disposed || _updatingPosition)
        {
            return;
        }

        switch (eventArgs.PropertyName)
        {
            case nameof(GlobalTeleprompterViewModel.IsProjectionEnabled):
                PublishPosition();
                break;
            case nameof(GlobalTeleprompterViewModel.DisplayText):
            {
                var nowDemo = ViewModel.Text.Length == 0;
                // SourcePosition is read before the layout is rebuilt, so it refers to the old
                // text; it is kept across edits but reset to 0 on a switch between empty and
                // non-empty Text.
                var sourceDemo = nowDemo == _usingDemoText ? SourcePosition : 0;
                _usingDemoText = nowDemo;
                // The layout is rebuilt here only if one already exists or a viewer is registered.
                if (_referenceLayout is not null || _viewerCount > 0)
                {
                    EnsureReferenceLayout();
                    _updatingPosition = true;
                    try
                    {
                        // Clamped to the new text's end so a shorter text still gets a valid
                        // offset, and written under the guard so this handler does not re-enter.
                        ViewModel.ScrollPosition = _referenceLayout!.GetOffset(Math.Min(sourceDemo, _referenceLayout.EndPosition));
                    }
                    finally
                    {
                        _updatingPosition = false;
                    }
                }

                PublishPosition(synchronize: true);
                UpdateClock();
                break;
            }
            case nameof(GlobalTeleprompterViewModel.ScrollPosition):
                // An external scroll change is adopted as the new anchor with motion restarted
                // from it.
                PublishPosition(synchronize: true);
                UpdateClock();
                break;
            case nameof(GlobalTeleprompterViewModel.IsPlaying):
                UpdateMotionRate();
                UpdateClock();
                break;
            case nameof(GlobalTeleprompterViewModel.ScrollSpeed):
                // Speed changes only rescale the rate; whether the clock runs depends on IsPlaying
                // and seeking.
                UpdateMotionRate();
                break;
        }
    }

    private void EnsureReferenceLayout()
    {
        var text = ViewModel.DisplayText;
        // Rebuilds only when DisplayText differs from the text last laid out.
        if (_referenceLayout is not null && _layoutText == text)
        {
            return;
        }

        // Fixed font, size, width and line spacing make offsets independent of any monitor's real
        // size; the new layout exists before the old one is disposed.
        var layout = new TeleprompterTextLayout(
            text,
            "Arial",
            48f,
            960f,
            1.5f);
        _referenceLayout?.Dispose();
        _referenceLayout = layout;
        _layoutText = text;
    }

    private void OnCultureChanged()
    {
        if (!_disposed)
        {
            ViewModel.RefreshDisplayText();
        }
    }

    private void PublishPosition(bool synchronize = false)
    {
        if (_referenceLayout is not null)
        {
            // Clamps ViewModel.ScrollPosition to [0, end offset] (non-finite becomes 0), makes it
            // the anchor, and restarts motion there with a recomputed rate.
            if (synchronize)
            {
                var maximum = _referenceLayout.GetOffset(_referenceLayout.EndPosition);
                var offset = double.IsFinite(ViewModel.ScrollPosition)
                    ? Math.Clamp(ViewModel.ScrollPosition, 0, maximum)
                    : 0;
                SetUiOffset(offset);
                _anchorReferenceOffset = offset;
                _motion = new TeleprompterScrollState(_referenceLayout!.GetPosition(offset), 0);
                SetMotionRate(_nowNs());
            }

            // Playback that has already reached the end is switched off; that property change runs
            // through OnViewModelPropertyChanged to update rate and clock.
            if (ViewModel.IsPlaying
                && !_motion.IsSeeking(_nowNs())
                && (_motion.GetProgress(_nowNs()) >= 1 || SourcePosition >= _referenceLayout!.EndPosition))
            {
                ViewModel.IsPlaying = false;
            }
        }
        else
        {
            // Without a layout there is no motion to publish.
            _motion = default;
        }

        _overlayState.SetTeleprompter(
            ViewModel.IsProjectionEnabled ? ViewModel.DisplayText : string.Empty,
            SourcePosition,
            _motion);
        PositionChanged?.Invoke();
    }

    private double GetReferenceOffset(long now) =>
        _referenceLayout is null
            ? 0
            : _motion.GetOffset(
                _anchorReferenceOffset,
                _referenceLayout.GetOffset(_referenceLayout.EndPosition),
                now,
                _motion.SeekDurationNs <= 0 ? null : _referenceLayout.GetOffset(_motion.SeekFromPosition));

    private void SetUiOffset(double offset)
    {
        _updatingPosition = true;
        try
        {
            ViewModel.ScrollPosition = offset;
        }
        finally
        {
            _updatingPosition = false;
        }
    }

    private void SetMotionRate(long now)
    {
        var remaining = _referenceLayout is null ? 0 : _referenceLayout.GetOffset(_referenceLayout.EndPosition) - _anchorReferenceOffset;
        // Progress per second is 40 × ScrollSpeed over the offset left from anchor to end; speed
        // 1.5 with 2000 remaining gives 0.03 per second, so progress reaches 1 after about 33 s.
        // It is 0 when paused, without viewers or at the end.
        var rate = ViewModel.IsPlaying && _viewerCount > 0 && remaining > 0
            ? 40d * ViewModel.ScrollSpeed / remaining
            : 0;
        // The state is sampled at now before its rate is replaced; a zero rate also clears
        // TimestampNs.
        _motion = _motion.Sample(now) with { ProgressPerSecond = rate };
        if (rate == 0)
        {
            _motion = _motion with { TimestampNs = 0 };
        }
    }

    private void UpdateMotionRate()
    {
        // Uses one timestamp for the rate change and the offset, then republishes without
        // resynchronizing.
        var now = _nowNs();
        SetMotionRate(now);
        SetUiOffset(GetReferenceOffset(now));
        PublishPosition();
    }

    private void UpdateClock()
    {
        // The clock runs only with a viewer and either playback or an active seek.
        var shouldRun = !_disposed && _viewerCount > 0 && (ViewModel.IsPlaying || _motion.IsSeeking(_nowNs()));
        var frameSource = _frameSources.Count > 0 ? _frameSources[0] : null;
        // Nothing is restarted when the running state and frame source are both unchanged.
        if (shouldRun == _clockRunning && ReferenceEquals(frameSource, _frameSource))
        {
            return;
        }

        _clockRunning = shouldRun;
        _frameSource = frameSource;
        // Each start or stop takes a new epoch, which the callback closure captures.
        var epoch = ++_clockEpoch;
        if (shouldRun)
        {
            _frameCallback = timestamp => OnAnimationFrame(timestamp, epoch);
            RequestNextFrame();
        }
        else
        {
            _frameCallback = null;
        }
    }

    private void ReleaseViewer(TopLevel? frameSource)
    {
        // Releases from other threads are re-posted to the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ReleaseViewer(frameSource));
            return;
        }

        if (_disposed || _viewerCount == 0)
        {
            return;
        }

        _viewerCount--;
        if (frameSource is not null)
        {
            _frameSources.Remove(frameSource);
        }

        if (_viewerCount == 0)
        {
            // When the last viewer leaves, playback stops and the current interpolated offset is
            // frozen into the view model and resynchronized, so the state no longer depends on
            // time.
            ViewModel.IsPlaying = false;
            SetUiOffset(GetReferenceOffset(_nowNs()));
            PublishPosition(synchronize: true);
        }

        UpdateClock();
        // Availability is raised after the clock has been stopped.
        if (_viewerCount == 0)
        {
            ViewerAvailabilityChanged?.Invoke();
        }
    }

    public void Dispose()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _clockRunning = false;
        // Bumping the epoch turns any pending frame callbacks into no-ops.
        _clockEpoch++;
        _frameCallback = null;
        _frameSource = null;
        _frameSources.Clear();
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.ScrollResetRequested -= OnResetRequested;
        ViewModel.ScrollDeltaRequested -= OnScrollDeltaRequested;
        LocalizationManager.Instance.CultureChanged -= OnCultureChanged;

        // The handler is already unsubscribed, so this does not re-enter the controller.
        ViewModel.IsPlaying = false;

        _referenceLayout?.Dispose();
        _referenceLayout = null;
        _overlayState.SetTeleprompter(string.Empty, 0);
        PositionChanged = null;
        // Raised once more with HasViewers now false, after which all handlers are cleared.
        ViewerAvailabilityChanged?.Invoke();
        ViewerAvailabilityChanged = null;
    }

    public async ValueTask DisposeAsync()
    {
        // Dispose requires the UI thread, so calls from other threads are marshalled onto it.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Dispose();
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(Dispose);
    }

    private sealed class ViewerRegistration : IDisposable
    {
        private TeleprompterPlaybackController? _owner;
        private readonly TopLevel? _frameSource;

        public ViewerRegistration(TeleprompterPlaybackController owner, TopLevel? frameSource)
        {
            _owner = owner;
            _frameSource = frameSource;
        }

        public void Dispose()
        {
            // Clearing the owner atomically makes repeated or concurrent Dispose calls release the
            // viewer at most once.
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.ReleaseViewer(_frameSource);
        }
    }
}
