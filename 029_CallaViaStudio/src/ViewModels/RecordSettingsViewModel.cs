/*
 * Backs the recording settings screen: it holds the user's editable choices, rebuilds an immutable
 * RecorderConfiguration whenever one changes, and copies that configuration into AppSettings,
 * whose disk save is debounced through a 50 ms timer and a request flag. Canvas width, height and
 * HDR10 policy follow a separate path once ConfigureCanvasResolutionApply has installed an apply
 * callback. From then on, edits become a versioned draft that a second 50 ms timer hands to the
 * callback, and only the commit action the callback invokes writes the new canvas into the
 * configuration. The timers, draft fields and in-flight flags are meant for the UI thread, which
 * most canvas paths verify. DisposeAsync first quiesces canvas apply, then awaits and flushes
 * pending saves, and only then detaches from settings, path and culture events.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using Avalonia.Threading;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Recording;
using CallaVia.Studio.Services.Settings;
using CallaVia.Studio.Core.Media;
using RuntimeInformation = System.Runtime.InteropServices.RuntimeInformation;
using Path = System.IO.Path;
using OSPlatform = System.Runtime.InteropServices.OSPlatform;

namespace CallaVia.Studio.ViewModels
{
    /// <summary>
    /// Two canvas states coexist here. The draft (selectedWidth, selectedHeight, the HDR fields and
    /// _selectedResolutionPreset) is what bindings edit. The committed canvas lives inside
    /// recorderConfiguration, with _effectiveResolutionPreset as its matching preset.
    /// RestoreEffectiveCanvasResolution copies the committed side back over the draft.
    /// </summary>
    public class RecordSettingsViewModel : BaseViewModel, IAsyncDisposable
    {
        /// <summary>
        /// Incremented once per successful commit inside the apply callback's commit action, so a
        /// caller can compare two readings to tell whether any canvas commit happened in between.
        /// </summary>
        private long _canvasConfigurationRevision;
        private readonly AppSettings _appSettings;
        private readonly RecordingPathSettingsService _outputPath;
        private bool _disposed;
        /// <summary>
        /// Set as soon as release is requested, before _disposed. It keeps the save timer from
        /// restarting and makes output-path writes throw while the final flush is still running.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Shared by every release request, so repeated DisposeAsync calls await the same work.
        /// </summary>
        private Task _disposeTask;
        private int selectedWidth;
        private int selectedHeight;
        private int frameRate;
        private int videoBitrate;
        private int audioBitrate;
        private int videoQuality;
        private bool hardwareAcceleration;
        private RecorderConfiguration recorderConfiguration;
        private RecordingContainerFormat containerFormat;
        private RecordingRateControl rateControl;
        private HardwareEncoderChoice selectedEncoder = HardwareEncoderChoice.CpuSoftware;
        private VideoCodec selectedCodec;
        private RecordingAudioCodec selectedAudioCodec;
        private readonly DispatcherTimer _saveDebounceTimer;
        /// <summary>
        /// Nonzero while a settings save is wanted. It is swapped with Interlocked so the save loop
        /// can clear it and then see whether another request arrived during an await.
        /// </summary>
        private int _saveRequested;
        /// <summary>
        /// Injected canvas apply: it receives width, height, the HDR policy (null for SDR) and a
        /// commit action to invoke on the UI thread. While this is null, canvas edits go straight
        /// into the configuration instead of through drafts.
        /// </summary>
        private Func<int, int, Hdr10OutputSettings, Action, Task> _applyCanvasResolution;
        private bool _isHdr10Enabled;
        private HdrStaticMetadata? _hdrMetadata;
        private DispatcherTimer _canvasResolutionDebounceTimer;
        /// <summary>
        /// True from the start of ApplyCanvasResolutionDraftAsync until its finally block; draft
        /// edits made meanwhile only bump the request version.
        /// </summary>
        private bool _canvasResolutionApplyInFlight;
        /// <summary>
        /// Once true it is never cleared in this class: no further apply starts,
        /// ConfigureCanvasResolutionApply throws, and draft edits are reverted to the committed
        /// canvas.
        /// </summary>
        private bool _canvasResolutionApplyClosed;
        /// <summary>
        /// Non-null only while ExecuteCanvasResolutionDraftAsync runs; its task is what quiescence
        /// waits on if shutdown arrives mid-apply.
        /// </summary>
        private TaskCompletionSource _canvasResolutionApplyCompletion;
        /// <summary>
        /// The first quiescence or failure task, reused so later quiesce calls return the same
        /// task.
        /// </summary>
        private Task _canvasResolutionQuiescence;
        private bool _isApplyingCanvasResolution;
        /// <summary>
        /// Bumped by each draft edit. An apply remembers the version it started with; when it
        /// finishes, a different current version means the user edited during the apply and the
        /// draft must be scheduled again.
        /// </summary>
        private long _canvasResolutionRequestVersion;
        private bool saveSeparateAudioTrack;
        private Task _saveTask = Task.CompletedTask;
        private string encodingPreset = string.Empty;
        private RecordingQualityPreset qualityPreset = RecordingQualityPreset.Normal;
        private int audioTrackCount = 1;
        /// <summary>
        /// True only during construction, so setter-driven rebuilds there do not write back to
        /// AppSettings. The HDR luminance setters also accept writes before an apply callback
        /// exists only while this is true.
        /// </summary>
        private bool _isInitializing = true;
        private string _lastPersistenceError = string.Empty;
        private float _hdrSdrWhiteNits = 300f;
        private float _hdrNominalPeakNits = 1000f;
        private string _lastCanvasResolutionError = string.Empty;
        /// <summary>
        /// Preset describing the committed canvas; restores put it back into the selection so the
        /// preset picker matches the restored width and height.
        /// </summary>
        private VideoResolutionPreset _effectiveResolutionPreset =
            VideoSettingsPresetCatalog.Resolutions[0];
        private VideoResolutionPreset _selectedResolutionPreset =
            VideoSettingsPresetCatalog.Resolutions[0];
        private VideoFrameRatePreset _selectedFrameRatePreset =
            VideoSettingsPresetCatalog.FrameRates[0];
        public ObservableCollection<VideoResolutionPreset> ResolutionPresets { get; } =
            new(VideoSettingsPresetCatalog.Resolutions);
        public ObservableCollection<VideoFrameRatePreset> FrameRatePresets { get; } =
            new(VideoSettingsPresetCatalog.FrameRates);

        public ObservableCollection<string> EncodingPresets { get; }

        internal long CanvasConfigurationRevision => _canvasConfigurationRevision;

        /// <summary>
        /// Applies an externally requested geometry and reports the outcome as a
        /// CanvasResolutionApplyResult rather than throwing for rejected requests. isCurrent is the
        /// caller's authority check and is asked again just before commit.
        /// </summary>
        internal async Task<CanvasResolutionApplyResult> ApplyCanvasResolutionAsync(
            int width,
            int height,
            Func<bool> isCurrent,
            CancellationToken cancellationToken)
        {
            // Must run on the UI thread because it reads and writes the same draft fields as the
            // bindings.
            Dispatcher.UIThread.VerifyAccess();
            ArgumentNullException.ThrowIfNull(isCurrent);
            // A request that is already cancelled or no longer authorized is reported as cancelled
            // without touching the draft.
            if (cancellationToken.IsCancellationRequested || !isCurrent())
            {
                return new CanvasResolutionApplyResult(
                    Committed: false,
                    EnteredNative: false,
                    new OperationCanceledException("Canvas control authority has expired."));
            }
            // Only one apply may run at a time, and none while a user draft waits on the debounce
            // timer, so an external request never overwrites a pending edit.
            if (_canvasResolutionApplyClosed || _applyCanvasResolution == null ||
                _canvasResolutionApplyInFlight || _canvasResolutionApplyCompletion != null ||
                IsApplyingCanvasResolution)
            {
                return new CanvasResolutionApplyResult(
                    Committed: false,
                    EnteredNative: false,
                    new InvalidOperationException(
                        "Canvas apply is unavailable or another canvas draft is pending."));
            }

            // Any size that NV12 normalization would change is refused rather than silently
            // adjusted, so the committed size is exactly the requested one.
            if (width < 2 ||
                height < 2 ||
                OutputResolutionPlan.NormalizeNv12Dimensions(width, height)
                != (width, height))
            {
                return new CanvasResolutionApplyResult(
                    Committed: false,
                    EnteredNative: false,
                    new ArgumentOutOfRangeException(
                        nameof(width),
                        "Canvas dimensions must be positive even values."));
            }

            try
            {
                // The external request carries the committed HDR policy, so any unapplied width,
                // height or HDR edit in the draft must be settled first. An ArgumentException from
                // building the draft HDR policy is returned as the error.
                if (!DraftMatchesCommittedCanvas())
                {
                    return new CanvasResolutionApplyResult(
                        Committed: false,
                        EnteredNative: false,
                        new InvalidOperationException(
                            "A canvas or HDR draft must be resolved before applying geometry."));
                }
            }
            catch (ArgumentException exception)
            {
                return new CanvasResolutionApplyResult(
                    Committed: false,
                    EnteredNative: false,
                    exception);
            }

            // If this is already the committed size, it is reported as committed without calling
            // the native apply, and stale error text is cleared.
            if (recorderConfiguration.Width == width &&
                recorderConfiguration.Height == height)
            {
                LastCanvasResolutionError = string.Empty;
                return new CanvasResolutionApplyResult(
                    Committed: true,
                    EnteredNative: false,
                    Error: null);
            }

            // The draft takes the next request version so ApplyCanvasResolutionDraftAsync can
            // install it as current, with a preset built for the exact dimensions.
            var requested = new CanvasResolutionDraft(
                width,
                height,
                _canvasResolutionRequestVersion + 1,
                new VideoResolutionPreset(width, height),
                recorderConfiguration.Hdr10Output);
            return await ExecuteCanvasResolutionDraftAsync(
                isCurrent,
                cancellationToken,
                requested);
        }

        /// <summary>
        /// Keeps execution state available until the authorized commit
        /// finishes, independent of the caller's response wait token.
        /// </summary>
        private async Task<CanvasResolutionApplyResult> ExecuteCanvasResolutionDraftAsync(
            Func<bool> isCurrent,
            CancellationToken token,
            CanvasResolutionDraft draft = null)
        {
            // RunContinuationsAsynchronously keeps code awaiting quiescence from running inline
            // inside this method's finally block.
            var completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Published before the apply starts so QuiesceCanvasResolutionApplyAsync waits for
            // this run instead of restoring the draft underneath it.
            _canvasResolutionApplyCompletion = completion;
            Exception failure = null;
            try
            {
                return await ApplyCanvasResolutionDraftAsync(
                    isCurrent,
                    token,
                    draft);
            }
            catch (Exception exception)
            {
                // ApplyCanvasResolutionDraftAsync turns apply failures into a result, so an
                // exception here came from its own bookkeeping. Canvas apply is then closed for
                // good, and quiescence reports the same failure.
                failure = exception;
                _canvasResolutionApplyClosed = true;
                _canvasResolutionQuiescence ??= completion.Task;
                throw;
            }
            finally
            {
                // Cleared before completing, so a quiesce continuation sees no pending apply.
                _canvasResolutionApplyCompletion = null;
                if (failure == null)
                {
                    completion.TrySetResult();
                }
                else
                {
                    completion.TrySetException(failure);
                    // Reading Exception marks the faulted task as observed, so a fault that nobody
                    // awaits does not surface later as an unobserved task exception.
                    _ = completion.Task.Exception;
                }
            }
        }

        /// <summary>
        /// Named presets are complete canvas selections.  Only the custom entry
        /// exposes the user's independently editable width and height.
        /// </summary>
        public VideoResolutionPreset SelectedResolutionPreset
        {
            get => _selectedResolutionPreset;
            set
            {
                // Null, and re-selecting the current preset, are both ignored.
                if (value == null || value == _selectedResolutionPreset)
                {
                    return;
                }

                bool widthChanged = false;
                bool heightChanged = false;
                // Named presets overwrite both dimensions, with 1920x1080 standing in for
                // non-positive values. The custom entry leaves the current width and height
                // untouched.
                if (!value.IsCustom)
                {
                    (int normalizedWidth, int normalizedHeight) =
                        OutputResolutionPlan.NormalizeNv12Dimensions(
                            value.Width.Value > 0 ? value.Width.Value : 1920,
                            value.Height.Value > 0 ? value.Height.Value : 1080);
                    // The backing fields are written directly and only changed dimensions are
                    // notified, so one draft change is raised instead of one per dimension.
                    widthChanged = selectedWidth != normalizedWidth;
                    heightChanged = selectedHeight != normalizedHeight;
                    selectedWidth = normalizedWidth;
                    selectedHeight = normalizedHeight;
                }

                _selectedResolutionPreset = value;
                OnPropertyChanged(nameof(SelectedResolutionPreset));
                OnPropertyChanged(nameof(IsCustomResolutionPreset));
                if (widthChanged) OnPropertyChanged(nameof(SelectedWidth));
                if (heightChanged) OnPropertyChanged(nameof(SelectedHeight));

                // A size change becomes a draft. If the size is unchanged and already committed,
                // only the preset label is accepted as effective, so a later restore keeps it.
                // Example: picking a named 1920x1080 entry while a committed custom 1920x1080 is
                // shown.
                if (widthChanged || heightChanged)
                {
                    OnCanvasResolutionDraftChanged();
                }
                else if (_applyCanvasResolution != null &&
                         selectedWidth == recorderConfiguration.Width &&
                         selectedHeight == recorderConfiguration.Height)
                {
                    // A selection-only change reaches this synchronized property.
                    // Ordinary preset writes are not visible durable settings.
                    _effectiveResolutionPreset = value;
                }
            }
        }

        /// <summary>
        /// XAML width and height editors are enabled only for this entry.
        /// </summary>
        public bool IsCustomResolutionPreset => _selectedResolutionPreset.IsCustom;

        /// <summary>
        /// Swaps width and height through the custom preset when the current shape does not match;
        /// a square canvas counts as both orientations and is left alone. Example: 1920x1080 with
        /// portrait true selects the custom entry and ends at 1080x1920.
        /// </summary>
        public void SetPortraitOrientation(bool portrait)
        {
            if (portrait ? selectedHeight >= selectedWidth
                         : selectedWidth >= selectedHeight)
            {
                return;
            }

            // Switching to custom first keeps a named preset from overwriting the swapped
            // dimensions.
            VideoResolutionPreset customPreset = ResolutionPresets[0];
            if (!customPreset.IsCustom)
            {
                throw new InvalidOperationException(
                    "The first recording resolution preset must be custom.");
            }

            SelectedResolutionPreset = customPreset;
            int previousWidth = selectedWidth;
            // Each setter raises a draft change and restarts the debounce timer. Both run
            // synchronously, so once apply is configured only the final 1080x1920 draft is
            // applied.
            SelectedWidth = selectedHeight;
            SelectedHeight = previousWidth;
        }

        public VideoFrameRatePreset SelectedFrameRatePreset
        {
            get => _selectedFrameRatePreset;
            set
            {
                // SetProperty returning false means the same preset was chosen, so nothing else is
                // notified.
                if (value == null ||
                    !SetProperty(ref _selectedFrameRatePreset, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(IsCustomFrameRatePreset));
                if (!value.IsCustom)
                {
                    // Named frame-rate presets push their rate through FrameRate, which rebuilds
                    // and saves the configuration; the custom entry keeps the current rate for
                    // manual editing.
                    FrameRate = value.FramesPerSecond!.Value;
                }
            }
        }

        public bool IsCustomFrameRatePreset => _selectedFrameRatePreset.IsCustom;

        public int SelectedWidth
        {
            get => selectedWidth;
            set
            {
                // Zero or negative reverts to the default.
                int normalized = value > 0
                    ? OutputResolutionPlan.NormalizeNv12Dimensions(value, 2).Width
                    : 1920;
                if (SetProperty(ref selectedWidth, normalized))
                {
                    OnCanvasResolutionDraftChanged();
                }
            }
        }

        public int SelectedHeight
        {
            get => selectedHeight;
            set
            {
                int normalized = value > 0
                    ? OutputResolutionPlan.NormalizeNv12Dimensions(2, value).Height
                    : 1080;
                if (SetProperty(ref selectedHeight, normalized))
                {
                    OnCanvasResolutionDraftChanged();
                }
            }
        }

        public bool IsHdr10Enabled
        {
            get => _isHdr10Enabled;
            set
            {
                // Turning HDR on needs an apply callback and a supported encoder route; turning it
                // off needs only the callback. A refused write sets an error and re-raises
                // PropertyChanged so the toggle returns to the stored value.
                if (value == _isHdr10Enabled)
                {
                    return;
                }
                if (_applyCanvasResolution == null || (value && !IsHdr10RouteSupported))
                {
                    LastCanvasResolutionError =
                        LocalizationManager.Instance.Get("RecordSettings_Hdr10Unavailable");
                    OnPropertyChanged(nameof(IsHdr10Enabled));
                    return;
                }
                // The HDR flag is part of the canvas draft, so it goes through the same debounced
                // apply as width and height.
                _isHdr10Enabled = value;
                NotifyHdrDraftChanged();
                OnCanvasResolutionDraftChanged();
            }
        }

        public float HdrSdrWhiteNits
        {
            get => _hdrSdrWhiteNits;
            set
            {
                // Before an apply callback exists these writes are dropped, except while the
                // constructor runs. A change only alters the draft when HDR is on, because the
                // disabled policy is null whatever the luminance.
                if (_applyCanvasResolution == null && !_isInitializing)
                {
                    return;
                }
                if (SetProperty(ref _hdrSdrWhiteNits, value) && _isHdr10Enabled)
                {
                    OnCanvasResolutionDraftChanged();
                }
            }
        }

        public float HdrNominalPeakNits
        {
            get => _hdrNominalPeakNits;
            set
            {
                if (_applyCanvasResolution == null && !_isInitializing)
                {
                    return;
                }
                if (SetProperty(ref _hdrNominalPeakNits, value) && _isHdr10Enabled)
                {
                    OnCanvasResolutionDraftChanged();
                }
            }
        }

        /// <summary>
        /// HDR10 output is offered only for H.265 with one of three routes: Nvidia on Windows,
        /// CudaNvenc on Linux, or Nvidia on Linux when CALLAVIA_LINUX_CUDA_OUTPUT is exactly "1".
        /// The variable is read on every evaluation.
        /// </summary>
        private bool IsHdr10RouteSupported
        {
            get
            {
                return selectedCodec == VideoCodec.H265 &&
                    ((OperatingSystem.IsWindows() &&
                        selectedEncoder == HardwareEncoderChoice.Nvidia) ||
                    (OperatingSystem.IsLinux() &&
                        (selectedEncoder == HardwareEncoderChoice.CudaNvenc ||
                            (selectedEncoder == HardwareEncoderChoice.Nvidia &&
                                string.Equals(
                                    Environment.GetEnvironmentVariable(
                                        "CALLAVIA_LINUX_CUDA_OUTPUT"),
                                    "1",
                                    StringComparison.Ordinal)))));
            }
        }

        /// <summary>
        /// Stays true while HDR is enabled even on an unsupported route, so the user can still
        /// switch it off.
        /// </summary>
        public bool CanConfigureHdr10 => _applyCanvasResolution != null && (_isHdr10Enabled || IsHdr10RouteSupported);
        /// <summary>
        /// Encoder and codec stay locked while either the draft or the committed configuration
        /// carries HDR, so a pending disable does not unlock them until it is committed.
        /// </summary>
        public bool IsHdr10EncoderLocked => _isHdr10Enabled || recorderConfiguration?.Hdr10Output != null;
        public string Hdr10AvailabilityMessage => LocalizationManager.Instance.Get(
            IsHdr10RouteSupported
                ? "RecordSettings_Hdr10Description"
                : "RecordSettings_Hdr10Unavailable");
        /// <summary>
        /// Raises every property whose value depends on the HDR draft, the encoder, the codec or
        /// the apply callback.
        /// </summary>
        private void NotifyHdrDraftChanged()
        {
            OnPropertyChanged(nameof(IsHdr10Enabled));
            OnPropertyChanged(nameof(CanConfigureHdr10));
            OnPropertyChanged(nameof(Hdr10AvailabilityMessage));
            OnPropertyChanged(nameof(IsHdr10EncoderLocked));
        }

        /// <summary>
        /// Builds the HDR policy the draft describes, or null for SDR. Callers treat an
        /// ArgumentException from here as an invalid luminance draft.
        /// </summary>
        private Hdr10OutputSettings CreateDraftHdrPolicy() => _isHdr10Enabled
            ? Hdr10OutputSettings.Create(
                _hdrSdrWhiteNits,
                _hdrNominalPeakNits,
                _hdrMetadata)
            : null;
        /// <summary>
        /// True when the draft would commit nothing new: same width, height and HDR policy as the
        /// configuration, with two null policies counting as equal.
        /// </summary>
        private bool DraftMatchesCommittedCanvas()
        {
            var policy = CreateDraftHdrPolicy();
            return selectedWidth == recorderConfiguration.Width &&
                selectedHeight == recorderConfiguration.Height &&
                policy == recorderConfiguration.Hdr10Output;
        }

        public RecorderConfiguration RecorderConfiguration
        {
            get => recorderConfiguration;
            private set => SetProperty(ref recorderConfiguration, value);
        }

        public string LastPersistenceError
        {
            get => _lastPersistenceError;
            private set
            {
                if (SetProperty(ref _lastPersistenceError, value))
                {
                    OnPropertyChanged(nameof(HasPersistenceError));
                }
            }
        }

        public bool HasPersistenceError => !string.IsNullOrEmpty(_lastPersistenceError);

        public bool IsApplyingCanvasResolution
        {
            get => _isApplyingCanvasResolution;
            private set => SetProperty(ref _isApplyingCanvasResolution, value);
        }

        public string LastCanvasResolutionError
        {
            get => _lastCanvasResolutionError;
            private set
            {
                if (SetProperty(ref _lastCanvasResolutionError, value))
                {
                    OnPropertyChanged(nameof(HasCanvasResolutionError));
                }
            }
        }

        public bool HasCanvasResolutionError => !string.IsNullOrEmpty(_lastCanvasResolutionError);

        /// <summary>
        /// Reports only when the HDR draft is on, since the message concerns HDR. Windows gets an
        /// initialization-failure text; other systems get the unavailable text.
        /// </summary>
        internal void ReportCanvasInitializationFailure()
        {
            if (!_isHdr10Enabled)
            {
                return;
            }

            LastCanvasResolutionError = LocalizationManager.Instance.Get(
                OperatingSystem.IsWindows()
                    ? "RecordSettings_Hdr10InitializationFailed"
                    : "RecordSettings_Hdr10Unavailable");
        }

        /// <summary>
        /// Installs the canvas apply callback once, on the UI thread, and from then on canvas edits
        /// become drafts. The current selection becomes the effective preset, and the debounce
        /// timer runs at Background priority every 50 ms.
        /// </summary>
        internal void ConfigureCanvasResolutionApply(
            Func<int, int, Hdr10OutputSettings, Action, Task> apply)
        {
            Dispatcher.UIThread.VerifyAccess();
            if (_canvasResolutionApplyClosed)
            {
                throw new InvalidOperationException(
                    "Canvas resolution apply is closed for application shutdown.");
            }
            if (_applyCanvasResolution != null)
            {
                throw new InvalidOperationException(
                    "Canvas resolution apply is already configured.");
            }

            _applyCanvasResolution = apply ?? throw new ArgumentNullException(nameof(apply));
            _effectiveResolutionPreset = _selectedResolutionPreset;
            _canvasResolutionDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _canvasResolutionDebounceTimer.Tick += OnCanvasResolutionDebounceTick;
            // CanConfigureHdr10 depends on the callback, so the HDR bindings are refreshed.
            NotifyHdrDraftChanged();
        }

        /// <summary>
        /// Closes canvas apply for shutdown and returns a task that completes once no apply is
        /// running; repeated calls return the first task. If an apply is running, its completion
        /// task is returned and that apply's finally block restores the draft. Otherwise the draft
        /// is restored here at once.
        /// </summary>
        internal Task QuiesceCanvasResolutionApplyAsync()
        {
            Dispatcher.UIThread.VerifyAccess();
            if (_canvasResolutionQuiescence != null)
            {
                return _canvasResolutionQuiescence;
            }

            _canvasResolutionApplyClosed = true;
            _canvasResolutionDebounceTimer?.Stop();
            TaskCompletionSource pending = _canvasResolutionApplyCompletion;
            if (pending != null)
            {
                return _canvasResolutionQuiescence = pending.Task;
            }

            var completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _canvasResolutionQuiescence = completion.Task;
            try
            {
                // A throw from the restore is carried in the returned task rather than thrown to
                // the caller.
                RestoreEffectiveCanvasResolution();
                IsApplyingCanvasResolution = false;
                completion.TrySetResult();
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
            return completion.Task;
        }

        /// <summary>
        /// Central reaction to any width, height, preset or HDR draft edit; the branch depends on
        /// whether apply is closed, not yet configured, or configured.
        /// </summary>
        private void OnCanvasResolutionDraftChanged()
        {
            // After shutdown starts, edits are reverted to the committed canvas at once, unless an
            // apply is still running, in which case its finally block performs the restore.
            if (_canvasResolutionApplyClosed)
            {
                Dispatcher.UIThread.VerifyAccess();
                if (!_canvasResolutionApplyInFlight)
                {
                    RestoreEffectiveCanvasResolution();
                }
                return;
            }

            // Without a callback the draft is the configuration, so it is rebuilt and saved
            // immediately.
            if (_applyCanvasResolution == null)
            {
                UpdateRecorderConfiguration();
                return;
            }

            Dispatcher.UIThread.VerifyAccess();
            // Each edit gets a new version and restarts the timer. During an apply only the
            // version moves, and the apply's finally block reschedules when it sees the mismatch.
            _canvasResolutionRequestVersion++;
            LastCanvasResolutionError = string.Empty;
            _canvasResolutionDebounceTimer.Stop();
            if (_canvasResolutionApplyInFlight)
            {
                return;
            }
            ScheduleCanvasDraft();
        }

        /// <summary>
        /// Either settles a draft that equals the committed canvas, or marks applying and starts
        /// the debounce timer.
        /// </summary>
        private void ScheduleCanvasDraft()
        {
            if (_canvasResolutionApplyClosed)
            {
                return;
            }

            try
            {
                // A draft edited back to the committed canvas needs no apply; the current preset
                // becomes effective. Example: 1920x1080 edited to 1280x720 and back to 1920x1080
                // before the tick.
                if (DraftMatchesCommittedCanvas())
                {
                    _effectiveResolutionPreset = _selectedResolutionPreset;
                    IsApplyingCanvasResolution = false;
                    return;
                }
            }
            catch (ArgumentException)
            {
                // An invalid luminance pair blocks scheduling; the draft stays as typed, with an
                // error, until the user corrects it.
                LastCanvasResolutionError =
                    LocalizationManager.Instance.Get("RecordSettings_Hdr10InvalidLuminance");
                IsApplyingCanvasResolution = false;
                return;
            }

            IsApplyingCanvasResolution = true;
            _canvasResolutionDebounceTimer.Start();
        }

        /// <summary>
        /// One-shot debounce handler that applies the current draft with no authority check and no
        /// cancellation token, so only shutdown can stop it. Exceptions are logged because an async
        /// void handler has no caller to observe them.
        /// </summary>
        private async void OnCanvasResolutionDebounceTick(object sender, EventArgs eventArgs)
        {
            _canvasResolutionDebounceTimer.Stop();
            // A false IsApplyingCanvasResolution means a later edit already settled the draft, so
            // the stale tick does nothing.
            if (_canvasResolutionApplyClosed ||
                _canvasResolutionApplyInFlight ||
                !IsApplyingCanvasResolution)
            {
                return;
            }

            try
            {
                await ExecuteCanvasResolutionDraftAsync(null, CancellationToken.None);
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(nameof(RecordSettingsViewModel), exception);
            }
        }

        /// <summary>
        /// Runs one apply, either for the debounced draft (requested is null and values come from
        /// the selection) or for an external request (values come from requested and are installed
        /// into the selection). Every failure is turned into LastCanvasResolutionError and the
        /// returned result. The finally block then chooses between restoring, rescheduling or
        /// settling.
        /// </summary>
        private async Task<CanvasResolutionApplyResult> ApplyCanvasResolutionDraftAsync(
            Func<bool> isCurrent,
            CancellationToken cancellationToken,
            CanvasResolutionDraft requested = null)
        {
            _canvasResolutionApplyInFlight = true;
            long version = requested?.Version ?? _canvasResolutionRequestVersion;
            int width = requested?.Width ?? selectedWidth;
            int height = requested?.Height ?? selectedHeight;
            VideoResolutionPreset preset = requested?.Preset ?? _selectedResolutionPreset;
            bool acceptingCommit = true;
            bool committed = false;
            bool enteredNative = false;
            Exception applyError = null;
            try
            {
                // An external request replaces whatever draft was shown, takes over the request
                // version, and updates every bound selection property.
                if (requested is not null)
                {
                    _canvasResolutionDebounceTimer.Stop();
                    _canvasResolutionRequestVersion = version;
                    selectedWidth = width;
                    selectedHeight = height;
                    _selectedResolutionPreset = preset;
                    IsApplyingCanvasResolution = true;
                    OnPropertyChanged(nameof(SelectedWidth));
                    OnPropertyChanged(nameof(SelectedHeight));
                    OnPropertyChanged(nameof(SelectedResolutionPreset));
                    OnPropertyChanged(nameof(IsCustomResolutionPreset));
                }

                LastCanvasResolutionError = string.Empty;
                cancellationToken.ThrowIfCancellationRequested();
                // isCurrent is null for debounced user drafts, which skips the authority check.
                if (isCurrent != null && !isCurrent())
                {
                    throw new OperationCanceledException("Canvas control authority has expired.");
                }

                // Debounced drafts use the live HDR draft; an external request keeps the HDR
                // policy that was committed when it was created.
                Hdr10OutputSettings hdr10Output = requested is null
                    ? CreateDraftHdrPolicy()
                    : requested.Hdr10Output;
                // HDR is refused before native code is entered if the encoder route cannot carry
                // it.
                if (hdr10Output != null && !IsHdr10RouteSupported)
                {
                    throw new NotSupportedException(
                        LocalizationManager.Instance.Get("RecordSettings_Hdr10Unavailable"));
                }

                // Set before the await so the result reports that native code was entered even if
                // the callback throws.
                enteredNative = true;
                // The callback must invoke the commit action once, on the UI thread, while it
                // runs. A second call, a late call, a cancelled token or expired authority each
                // throw inside the callback instead of committing.
                await _applyCanvasResolution(width, height, hdr10Output, () =>
                {
                    Dispatcher.UIThread.VerifyAccess();
                    if (!acceptingCommit || committed)
                    {
                        throw new InvalidOperationException(
                            "Canvas resolution commit is no longer available.");
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    if (isCurrent != null && !isCurrent())
                    {
                        throw new OperationCanceledException(
                            "Canvas control authority has expired.");
                    }

                    // Closed before the update, so a reentrant call from the update cannot commit
                    // twice.
                    acceptingCommit = false;
                    var previous = recorderConfiguration;
                    try
                    {
                        // The committed tuple makes the configuration use these exact values
                        // rather than the draft; the rebuild also writes and saves settings.
                        UpdateRecorderConfiguration((width, height, hdr10Output));
                    }
                    catch
                    {
                        // On failure the previous configuration is restored both in memory and in
                        // the AppSettings canvas so the two agree, then the error goes back to the
                        // callback.
                        recorderConfiguration = previous;
                        _appSettings.SetRecordingCanvas(
                            previous.Width,
                            previous.Height,
                            previous.Hdr10Output);
                        OnPropertyChanged(nameof(RecorderConfiguration));
                        throw;
                    }

                    // If the user edited the draft during the apply, the selection no longer
                    // matches what was committed, so the preset captured at the start is recorded
                    // as effective instead.
                    _effectiveResolutionPreset =
                        selectedWidth == width && selectedHeight == height
                            ? _selectedResolutionPreset
                            : preset;
                    committed = true;
                    _canvasConfigurationRevision++;
                });

                // A callback that returns without calling commit counts as a failure.
                if (!committed)
                {
                    throw new InvalidOperationException(
                        "Canvas resolution apply completed without committing the new canvas.");
                }
            }
            catch (Exception exception)
            {
                applyError = exception;
                LastCanvasResolutionError = string.IsNullOrWhiteSpace(exception.Message)
                    ? exception.GetType().Name
                    : exception.Message;
                DiagnosticsLogger.Error(
                    nameof(RecordSettingsViewModel),
                    $"Canvas resolution apply failed: {exception}");
                // The draft is reverted only if it is still the one this apply started with; a
                // newer edit is left for rescheduling.
                if (!committed && version == _canvasResolutionRequestVersion)
                {
                    RestoreEffectiveCanvasResolution();
                }
            }
            finally
            {
                acceptingCommit = false;
                _canvasResolutionApplyInFlight = false;
                // If apply was closed meanwhile, the draft returns to the committed canvas. If a
                // newer version exists, that edit is scheduled and may settle at once if it equals
                // the new canvas. Otherwise the current draft is settled as effective.
                if (_canvasResolutionApplyClosed)
                {
                    RestoreEffectiveCanvasResolution();
                    IsApplyingCanvasResolution = false;
                }
                else if (version != _canvasResolutionRequestVersion)
                {
                    ScheduleCanvasDraft();
                }
                else
                {
                    _effectiveResolutionPreset = _selectedResolutionPreset;
                    IsApplyingCanvasResolution = false;
                }
            }

            return new CanvasResolutionApplyResult(committed, enteredNative, applyError);
        }

        /// <summary>
        /// Writes the committed canvas back into the draft fields directly, bypassing setters that
        /// would raise a new draft. Change flags are taken before the writes so only properties
        /// that really changed are notified; the HDR fields are restored and notified every time.
        /// </summary>
        private void RestoreEffectiveCanvasResolution()
        {
            bool widthChanged = selectedWidth != recorderConfiguration.Width;
            bool heightChanged = selectedHeight != recorderConfiguration.Height;
            bool presetChanged = _selectedResolutionPreset != _effectiveResolutionPreset;
            selectedWidth = recorderConfiguration.Width;
            selectedHeight = recorderConfiguration.Height;
            _selectedResolutionPreset = _effectiveResolutionPreset;
            RestoreHdrDraft(recorderConfiguration.Hdr10Output);
            if (presetChanged)
            {
                OnPropertyChanged(nameof(SelectedResolutionPreset));
                OnPropertyChanged(nameof(IsCustomResolutionPreset));
            }
            if (widthChanged) OnPropertyChanged(nameof(SelectedWidth));
            if (heightChanged) OnPropertyChanged(nameof(SelectedHeight));
        }

        private void RestoreHdrDraft(Hdr10OutputSettings hdr10Output)
        {
            // A null policy means SDR and resets luminance to 300 and 1000 nits with no metadata.
            // Otherwise the metadata is kept so later draft policies carry it forward.
            _isHdr10Enabled = hdr10Output != null;
            _hdrSdrWhiteNits = hdr10Output?.SdrWhiteNits ?? 300f;
            _hdrNominalPeakNits = hdr10Output?.NominalPeakNits ?? 1000f;
            _hdrMetadata = hdr10Output?.Metadata;
            NotifyHdrDraftChanged();
            OnPropertyChanged(nameof(HdrSdrWhiteNits));
            OnPropertyChanged(nameof(HdrNominalPeakNits));
        }

        public int FrameRate
        {
            get => frameRate;
            set
            {
                // Like the other encoder properties that follow, a real change rebuilds the
                // configuration, which after construction also writes AppSettings and schedules a
                // save.
                if (SetProperty(ref frameRate, value))
                {
                    UpdateRecorderConfiguration();
                }
            }
        }

        public int VideoBitrate
        {
            get => videoBitrate;
            set
            {
                if (SetProperty(ref videoBitrate, value))
                {
                    UpdateRecorderConfiguration();
                }
            }
        }

        public int AudioBitrate
        {
            get => audioBitrate;
            set
            {
                if (SetProperty(ref audioBitrate, value))
                {
                    UpdateRecorderConfiguration();
                }
            }
        }

        public string EncodingPreset
        {
            get => encodingPreset;
            set
            {
                if (SetProperty(ref encodingPreset, value))
                {
                    UpdateRecorderConfiguration();
                }
            }
        }

        public int VideoQuality
        {
            get => videoQuality;
            set
            {
                if (SetProperty(ref videoQuality, value))
                {
                    UpdateRecorderConfiguration();
                }
            }
        }

        public bool HardwareAcceleration
        {
            get => hardwareAcceleration;
            set
            {
                if (SetProperty(ref hardwareAcceleration, value))
                {
                    UpdateRecorderConfiguration();
                }
            }
        }
        /// <summary>
        /// Reads the path service's effective directory. Writing passes the same flag as
        /// ApplyOutputPathTemplate, and throws once release has begun.
        /// </summary>
        public string OutputDirectory
        {
            get => _outputPath.EffectiveDirectory;
            set
            {
                ObjectDisposedException.ThrowIf(_disposed || _closing, this);
                if (OutputDirectory == value) return;
                _outputPath.SetDraft(value, true);
            }
        }
        /// <summary>
        /// Raised by the path service. For durable changes only the configuration is rebuilt; other
        /// changes are also written to AppSettings and saved.
        /// </summary>
        private void OnOutputPathChanged(bool durable)
        {
            OnPropertyChanged(nameof(OutputDirectory));
            UpdateRecorderConfiguration(savePreferences: !durable);
        }
        internal string ResolveOutputDirectory(
            string template,
            RecordedTakeOrigin origin = null,
            bool groupBySession = true)
            => _outputPath.Resolve(template, origin, groupBySession);
        internal RecordedTakeOrigin CaptureTakeOrigin()
            => _outputPath.CaptureTakeOrigin();
        internal string GetOutputDirectorySearchRoot()
            => _outputPath.GetSearchRoot();
        internal void ApplyOutputPathTemplate(string template)
        {
            ObjectDisposedException.ThrowIf(_disposed || _closing, this);
            _outputPath.SetDraft(template, true);
        }
        internal bool IsOutputPathTemplate => _appSettings.RecordingOutputDirectoryIsTemplate;
        /// <summary>
        /// Same as the OutputDirectory setter, but with the opposite draft flag.
        /// </summary>
        internal void UseLiteralOutputDirectory(string directory)
        {
            ObjectDisposedException.ThrowIf(_disposed || _closing, this);
            _outputPath.SetDraft(directory, false);
        }
        /// <summary>
        /// A blank graph directory falls back to the current output directory, resolved without
        /// per-session grouping; any other value is returned unchanged.
        /// </summary>
        internal string ResolveGraphOutputDirectory(
            string directory,
            RecordedTakeOrigin origin)
            => string.IsNullOrWhiteSpace(directory)
                ? ResolveOutputDirectory(
                    OutputDirectory,
                    origin,
                    groupBySession: false)
                : directory;

        public bool SaveSeparateAudioTrack
        {
            get => saveSeparateAudioTrack;
            set
            {
                if (SetProperty(ref saveSeparateAudioTrack, value))
                {
                    UpdateRecorderConfiguration();
                }
            }
        }

        public ObservableCollection<OutputScaleFilter> AvailableScaleFilters { get; } = new()
        {
            OutputScaleFilter.Default,
            OutputScaleFilter.FastBilinear,
            OutputScaleFilter.Bicubic,
            OutputScaleFilter.Lanczos
        };

        private OutputScaleFilter scaleFilter = OutputScaleFilter.FastBilinear;

        public OutputScaleFilter ScaleFilter
        {
            get => scaleFilter;
            set
            {
                // Undefined values, such as a cast integer, are rejected rather than stored.
                if (!Enum.IsDefined(value))
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(value), value, "Unknown output scale filter.");
                }
                if (SetProperty(ref scaleFilter, value))
                {
                    UpdateRecorderConfiguration();
                }
            }
        }

        public ObservableCollection<RecordingContainerFormat> AvailableContainerFormats { get; } = new()
        {
            RecordingContainerFormat.Mp4,
            RecordingContainerFormat.Mkv,
            RecordingContainerFormat.Mov,
            RecordingContainerFormat.MpegTs,
        };

        /// <summary>
        /// Display labels are fixed literals that are not looked up through LocalizationManager;
        /// unknown values fall back to the enum name.
        /// </summary>
        public static string FormatDisplayName(RecordingContainerFormat f) => f switch
        {
            RecordingContainerFormat.Mp4 => "MP4 — универсальный",
            RecordingContainerFormat.Mkv => "MKV — crash-safe",
            RecordingContainerFormat.Mov => "MOV — macOS",
            RecordingContainerFormat.MpegTs => "MPEG-TS — streaming",
            _ => f.ToString(),
        };

        public ObservableCollection<RecordingQualityPreset> AvailableQualityPresets { get; } = new()
        {
            RecordingQualityPreset.Maximum,
            RecordingQualityPreset.High,
            RecordingQualityPreset.Normal,
            RecordingQualityPreset.Compact,
            RecordingQualityPreset.Custom,
        };

        /// <summary>
        /// Each label states the frame rate and CRF of its preset; unknown values fall back to the
        /// enum name.
        /// </summary>
        public static string PresetDisplayName(RecordingQualityPreset p) => p switch
        {
            RecordingQualityPreset.Maximum => "Максимальное (60 FPS, CRF 16)",
            RecordingQualityPreset.High => "Высокое (60 FPS, CRF 18)",
            RecordingQualityPreset.Normal => "Баланс (30 FPS, CRF 23)",
            RecordingQualityPreset.Compact => "Компактное (30 FPS, CRF 28)",
            RecordingQualityPreset.Custom => "Ручные настройки",
            _ => p.ToString(),
        };

        /// <summary>
        /// RecordingRateControl.ConstantQuality is removed and re-added by
        /// RefreshRateControlAvailability depending on the encoder.
        /// </summary>
        public ObservableCollection<RecordingRateControl> AvailableRateControls { get; } = new()
        {
            RecordingRateControl.ConstantBitrate,
            RecordingRateControl.ConstantQuality,
        };

        /// <summary>
        /// On Linux the constructor inserts CudaNvenc before the last entry.
        /// </summary>
        public ObservableCollection<HardwareEncoderChoice> AvailableEncoders { get; } = new()
        {
            HardwareEncoderChoice.CpuSoftware,
            HardwareEncoderChoice.Nvidia,
            HardwareEncoderChoice.Amd,
            HardwareEncoderChoice.Intel,
            HardwareEncoderChoice.Apple,
        };

        /// <summary>
        /// Each option's IsEnabled is set by RefreshCodecAvailability for the current container.
        /// </summary>
        public ObservableCollection<CodecOptionViewModel> AvailableCodecs { get; } = new()
        {
            new CodecOptionViewModel(VideoCodec.H264, "H.264 — совместимость"),
            new CodecOptionViewModel(VideoCodec.H265, "HEVC (H.265) — компактнее"),
            new CodecOptionViewModel(VideoCodec.Av1,  "AV1 — новейший"),
        };

        public ObservableCollection<AudioCodecOptionViewModel> AvailableAudioCodecs { get; } = new()
        {
            new AudioCodecOptionViewModel(RecordingAudioCodec.Aac,    "AAC — совместимость"),
            new AudioCodecOptionViewModel(RecordingAudioCodec.Opus,   "Opus — низкая задержка"),
            new AudioCodecOptionViewModel(RecordingAudioCodec.Flac,   "FLAC — без потерь"),
            new AudioCodecOptionViewModel(RecordingAudioCodec.Alac,   "ALAC — без потерь"),
            new AudioCodecOptionViewModel(RecordingAudioCodec.PcmS16, "PCM 16-bit — без сжатия"),
            new AudioCodecOptionViewModel(RecordingAudioCodec.PcmS24, "PCM 24-bit — без сжатия"),
            new AudioCodecOptionViewModel(RecordingAudioCodec.PcmF32, "PCM float32 — без сжатия"),
        };

        private readonly ObservableCollection<AudioTrackMetadataItem> _audioTrackMetadataItems = new();
        public ObservableCollection<AudioTrackMetadataItem> AudioTrackMetadataItems => _audioTrackMetadataItems;

        // Storage for per-track names/languages (the list backing
        // AudioTrackMetadataItems).
        private string[] audioTrackNames = new string[6];
        /// <summary>
        /// Both arrays have six slots, the same upper bound AudioTrackCount clamps to. Slots beyond
        /// the active count keep their text, so lowering and raising the count brings names back.
        /// </summary>
        private string[] audioTrackLanguages = new string[6];

        public RecordingContainerFormat ContainerFormat
        {
            get => containerFormat;
            set
            {
                // The container can rule out the selected video or audio codec, so availability is
                // refreshed, possibly moving the selection, before the configuration is rebuilt.
                if (SetProperty(ref containerFormat, value))
                {
                    RefreshCodecAvailability();
                    RefreshAudioCodecAvailability();
                    UpdateRecorderConfiguration();
                }
            }
        }

        public RecordingQualityPreset QualityPreset
        {
            get => qualityPreset;
            set
            {
                if (!SetProperty(ref qualityPreset, value))
                {
                    return;
                }

                // Named presets overwrite frame rate, quality, encoding preset and audio bitrate.
                // Custom clears the encoding preset and leaves the rest for manual editing. Either
                // way a single configuration rebuild follows.
                if (value != RecordingQualityPreset.Custom)
                {
                    ApplyQualityPresetValues(value);
                }
                else
                {
                    encodingPreset = string.Empty;
                    OnPropertyChanged(nameof(EncodingPreset));
                }
                OnPropertyChanged(nameof(IsCustomQuality));
                UpdateRecorderConfiguration();
            }
        }

        public bool IsCustomQuality => qualityPreset == RecordingQualityPreset.Custom;

        public RecordingRateControl RateControl
        {
            get => rateControl;
            set
            {
                // Apple encoders get no constant-quality mode here, so that choice is coerced.
                // Example: ConstantQuality with Apple selected stores ConstantBitrate.
                if (selectedEncoder == HardwareEncoderChoice.Apple &&
                    value == RecordingRateControl.ConstantQuality)
                {
                    value = RecordingRateControl.ConstantBitrate;
                }
                if (SetProperty(ref rateControl, value))
                {
                    OnPropertyChanged(nameof(IsConstantBitrate));
                    OnPropertyChanged(nameof(IsConstantQuality));
                    UpdateRecorderConfiguration();
                }
            }
        }

        public bool IsConstantBitrate => rateControl == RecordingRateControl.ConstantBitrate;

        public bool IsConstantQuality => rateControl == RecordingRateControl.ConstantQuality;

        public HardwareEncoderChoice SelectedEncoder
        {
            get => selectedEncoder;
            set
            {
                // While HDR is in the draft or committed, encoder changes are refused with an
                // error, and the binding is refreshed back to the current encoder.
                if (IsHdr10EncoderLocked && value != selectedEncoder)
                {
                    LastCanvasResolutionError =
                        LocalizationManager.Instance.Get("RecordSettings_Hdr10Unavailable");
                    OnPropertyChanged(nameof(SelectedEncoder));
                    return;
                }
                if (SetProperty(ref selectedEncoder, value))
                {
                    // Rate control is corrected first, so the rebuilt configuration never pairs
                    // Apple with ConstantQuality.
                    RefreshRateControlAvailability();
                    UpdateRecorderConfiguration();
                    NotifyHdrDraftChanged();
                }
            }
        }

        public VideoCodec SelectedCodec
        {
            get => selectedCodec;
            set
            {
                // While HDR is locked in, only H.265 is accepted.
                if (IsHdr10EncoderLocked && value != VideoCodec.H265)
                {
                    LastCanvasResolutionError =
                        LocalizationManager.Instance.Get("RecordSettings_Hdr10Unavailable");
                    OnPropertyChanged(nameof(SelectedCodec));
                    return;
                }
                if (SetProperty(ref selectedCodec, value))
                {
                    UpdateRecorderConfiguration();
                    NotifyHdrDraftChanged();
                }
            }
        }

        /// <summary>
        /// Enables each codec option the container accepts. If the current codec is not accepted,
        /// the first enabled option in list order (H.264, HEVC, AV1) is selected through
        /// SelectedCodec. If none is enabled, the selection is left as is.
        /// </summary>
        private void RefreshCodecAvailability()
        {
            foreach (var option in AvailableCodecs)
            {
                option.IsEnabled = HardwareEncoderChoiceMap.IsCodecSupportedInContainer(
                    option.Codec, containerFormat);
            }

            if (HardwareEncoderChoiceMap.IsCodecSupportedInContainer(selectedCodec, containerFormat))
            {
                return;
            }

            foreach (var option in AvailableCodecs)
            {
                if (option.IsEnabled)
                {
                    SelectedCodec = option.Codec;
                    return;
                }
            }
        }

        public RecordingAudioCodec SelectedAudioCodec
        {
            get => selectedAudioCodec;
            set
            {
                // Undefined values and codecs the current container rejects both throw, so
                // bindings may offer only enabled options.
                if (!Enum.IsDefined(value))
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(value), value, "Unknown recording audio codec.");
                }
                if (!RecordingAudioCodecMap.IsSupportedInContainer(value, containerFormat))
                {
                    throw new InvalidOperationException(
                        $"Recording audio codec {value} is not supported by " +
                        $"container {containerFormat}.");
                }
                if (SetProperty(ref selectedAudioCodec, value))
                {
                    // AudioBitrate visibility depends on the codec, so it is re-raised with every
                    // codec change.
                    OnPropertyChanged(nameof(IsAudioBitrateVisible));
                    UpdateRecorderConfiguration();
                }
            }
        }

        public bool IsAudioBitrateVisible => RecordingAudioCodecMap.UsesBitrate(selectedAudioCodec);

        /// <summary>
        /// Same pattern as RefreshCodecAvailability, starting from AAC at the top of the list,
        /// except that a container accepting no audio codec at all throws.
        /// </summary>
        private void RefreshAudioCodecAvailability()
        {
            foreach (var option in AvailableAudioCodecs)
            {
                option.IsEnabled = RecordingAudioCodecMap.IsSupportedInContainer(
                    option.Codec, containerFormat);
            }

            if (RecordingAudioCodecMap.IsSupportedInContainer(selectedAudioCodec, containerFormat))
            {
                return;
            }

            foreach (var option in AvailableAudioCodecs)
            {
                if (option.IsEnabled)
                {
                    SelectedAudioCodec = option.Codec;
                    return;
                }
            }

            throw new InvalidOperationException(
                $"No recording audio codec is supported in container '{containerFormat}'.");
        }

        public int AudioTrackCount
        {
            get => audioTrackCount;
            set
            {
                // Clamped to 1 through 6, the size of the name and language arrays: 0 becomes 1
                // and 9 becomes 6.
                if (SetProperty(ref audioTrackCount, Math.Clamp(value, 1, 6)))
                {
                    RefreshAudioTrackMetadataItems();
                    UpdateRecorderConfiguration();
                }
            }
        }

        /// <summary>
        /// Adds items at the end, each with its index, and removes from the end, so existing items
        /// and their edits survive a count change.
        /// </summary>
        private void RefreshAudioTrackMetadataItems()
        {
            while (_audioTrackMetadataItems.Count < audioTrackCount)
            {
                _audioTrackMetadataItems.Add(
                    new AudioTrackMetadataItem(_audioTrackMetadataItems.Count, this));
            }
            while (_audioTrackMetadataItems.Count > audioTrackCount)
            {
                _audioTrackMetadataItems.RemoveAt(_audioTrackMetadataItems.Count - 1);
            }
        }

        public string GetTrackName(int trackIndex)
        {
            // Out-of-range indexes read as empty rather than throwing, as do slots never written.
            if (trackIndex < 0 || trackIndex >= audioTrackNames.Length) return string.Empty;
            return audioTrackNames[trackIndex] ?? string.Empty;
        }

        public void SetTrackName(int trackIndex, string name)
        {
            // Out-of-range indexes are ignored, null is stored as empty, and an unchanged value
            // skips the rebuild.
            if (trackIndex < 0 || trackIndex >= audioTrackNames.Length) return;
            if (audioTrackNames[trackIndex] == name) return;
            audioTrackNames[trackIndex] = name ?? string.Empty;
            UpdateRecorderConfiguration();
        }

        public string GetTrackLanguage(int trackIndex)
        {
            if (trackIndex < 0 || trackIndex >= audioTrackLanguages.Length) return string.Empty;
            return audioTrackLanguages[trackIndex] ?? string.Empty;
        }

        public void SetTrackLanguage(int trackIndex, string lang)
        {
            if (trackIndex < 0 || trackIndex >= audioTrackLanguages.Length) return;
            if (audioTrackLanguages[trackIndex] == lang) return;
            audioTrackLanguages[trackIndex] = lang ?? string.Empty;
            UpdateRecorderConfiguration();
        }

        /// <summary>
        /// Takes the preset values from a fresh RecorderSettings and writes the backing fields
        /// directly, so the values do not each trigger their own rebuild and save. The
        /// QualityPreset setter performs one rebuild afterwards. Video bitrate is not part of the
        /// preset.
        /// </summary>
        private void ApplyQualityPresetValues(RecordingQualityPreset preset)
        {
            var settings = new RecorderSettings();
            settings.ApplyQualityPreset(preset);
            frameRate = settings.FrameRate;
            videoQuality = settings.VideoQuality;
            encodingPreset = settings.EncodingPreset;
            audioBitrate = settings.AudioBitrate;
            OnPropertyChanged(nameof(FrameRate));
            OnPropertyChanged(nameof(VideoQuality));
            OnPropertyChanged(nameof(EncodingPreset));
            OnPropertyChanged(nameof(AudioBitrate));
        }

        /// <summary>
        /// Loads saved settings in a fixed order. Setter assignments run while _isInitializing is
        /// true, so they rebuild without saving. Selection enums are then written to fields
        /// directly, availability is refreshed, and event subscriptions come last.
        /// </summary>
        public RecordSettingsViewModel(AppSettings appSettings,
            RecordingPathSettingsService outputPath)
        {
            _appSettings =
                appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            _outputPath =
                outputPath ?? throw new ArgumentNullException(nameof(outputPath));
            if (OperatingSystem.IsLinux())
            {
                // Inserted before the last entry, so on Linux the list ends with CudaNvenc and
                // then Apple.
                AvailableEncoders.Insert(
                    AvailableEncoders.Count - 1, HardwareEncoderChoice.CudaNvenc);
            }

            _appSettings.PropertyChanged += OnAppSettingsPropertyChanged;
            // Runs at default priority, unlike the Background canvas timer.
            _saveDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _saveDebounceTimer.Tick += OnSaveDebounceTick;
            // The HDR draft is restored before the width and height setters run, so the first
            // configuration already carries the saved HDR policy.
            RestoreHdrDraft(_appSettings.RecordingHdr10Output);
            EncodingPresets = new ObservableCollection<string>
                { "ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow" };


            // No apply callback exists yet, so these setters feed the configuration directly;
            // non-positive values become 1920 or 1080.
            SelectedWidth = _appSettings.RecordingWidth;
            SelectedHeight = _appSettings.RecordingHeight;
            FrameRate = _appSettings.RecordingFrameRate;
            VideoQuality = _appSettings.RecordingVideoQuality;
            EncodingPreset = _appSettings.RecordingEncodingPreset;
            VideoBitrate = _appSettings.RecordingVideoBitrate;
            AudioBitrate = _appSettings.RecordingAudioBitrate;
            // Hardware acceleration always starts off, regardless of saved settings.
            HardwareAcceleration = false;
            SaveSeparateAudioTrack = _appSettings.RecordingSaveSeparateAudioTrack;

            // New preset/encoder/codec/rate-control fields — restore from
            // AppSettings with sensible defaults (MP4 / Normal preset /
            // Software encoder / H.264 / ConstantBitrate). Without this restore
            // the user's choices silently revert to fresh defaults on every
            // restart and the CPU codec is reinstated even after picking GPU.
            if (Enum.TryParse<RecordingContainerFormat>(_appSettings.RecordingContainerFormat, out var cf))
            {
                containerFormat = cf;
            }
            // A saved Custom preset clears the encoding preset restored above, matching what the
            // QualityPreset setter does.
            if (Enum.TryParse<RecordingQualityPreset>(_appSettings.RecordingQualityPreset, out var qp))
            {
                qualityPreset = qp;
                if (qualityPreset == RecordingQualityPreset.Custom)
                {
                    encodingPreset = string.Empty;
                }
            }
            if (Enum.TryParse<HardwareEncoderChoice>(_appSettings.RecordingHardwareEncoder, out var he))
            {
                selectedEncoder = he;
            }
            if (Enum.TryParse<VideoCodec>(_appSettings.RecordingVideoCodec, out var vc))
            {
                selectedCodec = vc;
            }
            // Enum.TryParse also accepts numeric text, so the audio codec must also be a defined
            // value. The rate control gets the same check later, in
            // RefreshRateControlAvailability.
            if (Enum.TryParse<RecordingAudioCodec>(
                _appSettings.RecordingAudioCodec, out var ac) &&
                Enum.IsDefined(ac))
            {
                selectedAudioCodec = ac;
            }
            // Assigned through the property so it validates and raises
            // PropertyChanged for the selection.
            if (Enum.TryParse<OutputScaleFilter>(
                    _appSettings.RecordingScaleFilter, out var sf) &&
                Enum.IsDefined(sf))
            {
                ScaleFilter = sf;
            }
            if (Enum.TryParse<RecordingRateControl>(_appSettings.RecordingRateControl, out var rm))
            {
                rateControl = rm;
            }


            audioTrackCount = _appSettings.RecordingAudioTrackCount;
            // Saved arrays are copied into the fixed six-slot arrays, and longer saved arrays are
            // truncated.
            NormalizeIntoLocal(_appSettings.RecordingAudioTrackNames, audioTrackNames);
            NormalizeIntoLocal(_appSettings.RecordingAudioTrackLanguages, audioTrackLanguages);
            RefreshAudioTrackMetadataItems();
            // These may move the codec selections to ones the container supports and may force
            // ConstantBitrate for Apple.
            RefreshCodecAvailability();
            RefreshAudioCodecAvailability();
            RefreshRateControlAvailability();

            // Built once with every restored value; the setters above built partial configurations
            // along the way.
            UpdateRecorderConfiguration();
            // If the audio codec now differs from the saved text, for example an unparsable name
            // or one the container rejected, the corrected name is written back and a save is
            // scheduled.
            bool normalizedAudioCodec = false;
            string audioCodecName = selectedAudioCodec.ToString();
            if (!string.Equals(
                    _appSettings.RecordingAudioCodec,
                    audioCodecName,
                    StringComparison.Ordinal))
            {
                _appSettings.RecordingAudioCodec = audioCodecName;
                normalizedAudioCodec = true;
            }
            _isInitializing = false;
            if (normalizedAudioCodec) ScheduleRecordingSettingsSave();
            // Subscriptions come last, so no handler runs against a half-built instance.
            LocalizationManager.Instance.CultureChanged += OnCultureChanged;
            _outputPath.Changed += OnOutputPathChanged;
        }
        /// <summary>
        /// Clears and re-adds each item collection so item templates render in the new language,
        /// then re-raises the selected values so bound selectors pick their items again.
        /// </summary>
        private void OnCultureChanged()
        {
            RefreshLocalizedCollection(AvailableContainerFormats);
            RefreshLocalizedCollection(AvailableQualityPresets);
            RefreshLocalizedCollection(AvailableEncoders);
            RefreshLocalizedCollection(AvailableScaleFilters);
            RefreshLocalizedCollection(ResolutionPresets);
            RefreshLocalizedCollection(FrameRatePresets);
            OnPropertyChanged(nameof(ContainerFormat));
            OnPropertyChanged(nameof(QualityPreset));
            OnPropertyChanged(nameof(SelectedEncoder));
            OnPropertyChanged(nameof(ScaleFilter));
            OnPropertyChanged(nameof(SelectedResolutionPreset));
            OnPropertyChanged(nameof(SelectedFrameRatePreset));
            OnPropertyChanged(nameof(Hdr10AvailabilityMessage));
        }

        private static void RefreshLocalizedCollection<T>(ObservableCollection<T> collection)
        {
            // Snapshot first, because Clear empties the collection that is being refilled.
            var items = new System.Collections.Generic.List<T>(collection);
            collection.Clear();
            foreach (var item in items) collection.Add(item);
        }

        private void OnAppSettingsPropertyChanged(
            object sender,
            PropertyChangedEventArgs eventArgs)
        {
            // Forwards AppSettings changes for the kiosk and takes-menu values this view model
            // exposes.
            if (eventArgs.PropertyName == nameof(AppSettings.KioskRecordingDelaySeconds))
            {
                OnPropertyChanged(nameof(RecordingDelaySeconds));
            }
            if (eventArgs.PropertyName == nameof(AppSettings.KioskRecordingLimitMinutes))
            {
                OnPropertyChanged(nameof(KioskRecordingLimitMinutes));
                OnPropertyChanged(nameof(IsKioskRecordingUnlimited));
            }
            else if (eventArgs.PropertyName ==
                nameof(AppSettings.OpenTakesMenuAfterRecording))
            {
                OnPropertyChanged(nameof(OpenTakesMenuAfterRecording));
            }
        }

        public int RecordingDelaySeconds
        {
            get => _appSettings.KioskRecordingDelaySeconds;
            set
            {
                // Writes straight to AppSettings and schedules a save without checking whether the
                // value changed.
                _appSettings.KioskRecordingDelaySeconds = value;
                ScheduleRecordingSettingsSave();
            }
        }

        public int KioskRecordingLimitMinutes
        {
            get => _appSettings.KioskRecordingLimitMinutes;
            set
            {
                // The stored value is compared after the write, so a write that leaves it
                // unchanged schedules no save.
                int previous = _appSettings.KioskRecordingLimitMinutes;
                _appSettings.KioskRecordingLimitMinutes = value;
                if (previous != _appSettings.KioskRecordingLimitMinutes)
                {
                    ScheduleRecordingSettingsSave();
                }
            }
        }

        /// <summary>
        /// A limit of 0 minutes means unlimited.
        /// </summary>
        public bool IsKioskRecordingUnlimited => KioskRecordingLimitMinutes == 0;

        public bool OpenTakesMenuAfterRecording
        {
            get => _appSettings.OpenTakesMenuAfterRecording;
            set
            {
                if (_appSettings.OpenTakesMenuAfterRecording == value) return;
                _appSettings.OpenTakesMenuAfterRecording = value;
                ScheduleRecordingSettingsSave();
            }
        }

        /// <summary>
        /// Recomputes the immutable recorder configuration for the Start button.
        /// Each setting change calls this so any subsequent recording uses the
        /// freshly-selected parameters without restarting the app.
        /// </summary>
        private void UpdateRecorderConfiguration(
            (int Width, int Height, Hdr10OutputSettings Hdr10Output)? committedCanvas = null,
            bool savePreferences = true)
        {
            (int width, int height, Hdr10OutputSettings hdr10Output) = committedCanvas ??
                (_applyCanvasResolution == null
                    ? (selectedWidth, selectedHeight, CreateDraftHdrPolicy())
                    : (recorderConfiguration.Width,
                        recorderConfiguration.Height,
                        recorderConfiguration.Hdr10Output));
            // Presentation settings belong to PlayerSettings and can retain an
            // unsupported saved value, so they are intentionally absent here.
            var cfg = new RecorderConfiguration(
                width: width,
                height: height,
                frameRate: frameRate,
                videoBitrate: videoBitrate,
                audioBitrate: audioBitrate,
                hevcPreset: encodingPreset,
                hevcCrf: videoQuality,
                hardwareAcceleration: hardwareAcceleration,
                outputDirectory: OutputDirectory,
                saveSeparateAudioTrack: SaveSeparateAudioTrack,
                captureAudioFormat: "wav",
                captureAudioBitrateKbps: 192,
                containerFormat: containerFormat,
                qualityPreset: qualityPreset,
                audioTrackCount: audioTrackCount,
                audioTrackNames: audioTrackNames,
                audioTrackLanguages: audioTrackLanguages,
                hardwareEncoder: selectedEncoder,
                videoCodec: selectedCodec,
                rateControl: rateControl,
                scaleFilter: ScaleFilter,
                audioCodec: selectedAudioCodec,
                hdr10Output: hdr10Output);

            // The canvas comes from the commit tuple when one is given, from the draft before an
            // apply callback exists, and otherwise from the current configuration, so draft edits
            // reach the configuration only through a commit. IsHdr10EncoderLocked reads the
            // committed HDR policy, so it is re-raised with every new configuration.
            RecorderConfiguration = cfg;
            OnPropertyChanged(nameof(IsHdr10EncoderLocked));

            // AppSettings is not written during construction, after disposal, or for durable
            // output-path changes.
            if (!_isInitializing && !_disposed && savePreferences)
            {
                SaveRecordingSettings();
            }
        }


        /// <summary>
        /// Copies the configuration into AppSettings in memory, then schedules the disk save;
        /// canvas values come from the configuration, not the draft.
        /// </summary>
        private void SaveRecordingSettings()
        {
            // Only the primitive/enum/array bits are persisted.
            _appSettings.SetRecordingCanvas(
                RecorderConfiguration.Width,
                RecorderConfiguration.Height,
                RecorderConfiguration.Hdr10Output);
            _appSettings.RecordingFrameRate = frameRate;
            _appSettings.RecordingVideoQuality = videoQuality;
            _appSettings.RecordingEncodingPreset = encodingPreset;
            _appSettings.RecordingVideoBitrate = videoBitrate;
            _appSettings.RecordingRateControl = rateControl.ToString();
            _appSettings.RecordingAudioBitrate = audioBitrate;
            _appSettings.RecordingContainerFormat = containerFormat.ToString();
            _appSettings.RecordingQualityPreset = qualityPreset.ToString();
            _appSettings.RecordingHardwareEncoder = selectedEncoder.ToString();
            _appSettings.RecordingVideoCodec = selectedCodec.ToString();
            _appSettings.RecordingAudioCodec = selectedAudioCodec.ToString();
            _appSettings.RecordingScaleFilter = ScaleFilter.ToString();
            _appSettings.RecordingAudioTrackCount = audioTrackCount;
            // Clones keep later SetTrackName and SetTrackLanguage edits from changing the stored
            // arrays in place.
            _appSettings.RecordingAudioTrackNames = (string[])audioTrackNames.Clone();
            _appSettings.RecordingAudioTrackLanguages = (string[])audioTrackLanguages.Clone();
            _appSettings.RecordingSaveSeparateAudioTrack = SaveSeparateAudioTrack;
            ScheduleRecordingSettingsSave();
        }

        /// <summary>
        /// Replaces an undefined rate control, or ConstantQuality under Apple, with ConstantBitrate
        /// and raises the related properties. It then adds or removes ConstantQuality from the
        /// options; when re-added, it goes at the end.
        /// </summary>
        private void RefreshRateControlAvailability()
        {
            bool supportsConstantQuality = selectedEncoder != HardwareEncoderChoice.Apple;
            if (!Enum.IsDefined(rateControl) ||
                (!supportsConstantQuality && rateControl == RecordingRateControl.ConstantQuality))
            {
                rateControl = RecordingRateControl.ConstantBitrate;
                OnPropertyChanged(nameof(RateControl));
                OnPropertyChanged(nameof(IsConstantBitrate));
                OnPropertyChanged(nameof(IsConstantQuality));
            }
            if (supportsConstantQuality)
            {
                if (!AvailableRateControls.Contains(RecordingRateControl.ConstantQuality))
                    AvailableRateControls.Add(RecordingRateControl.ConstantQuality);
            }
            else
            {
                AvailableRateControls.Remove(RecordingRateControl.ConstantQuality);
            }
        }

        /// <summary>
        /// Accepts a settings mutation for durable persistence.
        /// </summary>
        private void ScheduleRecordingSettingsSave()
        {
            // Sets the request flag and restarts the 50 ms timer, so a burst of edits produces one
            // save. While closing, the flag is still set but the timer stays off, and the release
            // path flushes it.
            if (_disposed)
            {
                return;
            }

            Interlocked.Exchange(ref _saveRequested, 1);
            _saveDebounceTimer.Stop();
            if (!_closing)
            {
                _saveDebounceTimer.Start();
            }
        }

        private void OnSaveDebounceTick(object sender, EventArgs e)
        {
            _saveDebounceTimer.Stop();
            // A save already running is not doubled: its loop sees the request flag and saves
            // again.
            if (_disposed || _closing || !_saveTask.IsCompleted) return;
            _saveTask = SavePendingSettingsAsync();
        }

        private async Task SavePendingSettingsAsync()
        {
            try
            {
                // Clears the flag before each save, so a request arriving during the await causes
                // one more pass. Example: two edits during one save lead to exactly one extra
                // save.
                while (!_disposed && Interlocked.Exchange(ref _saveRequested, 0) != 0)
                {
                    AppSettingsSaveResult save =
                        await _appSettings.SaveAsync();
                    // A failed result becomes the diagnostic code plus the failure message;
                    // success clears the error.
                    LastPersistenceError = save.Succeeded
                        ? string.Empty
                        : save.DiagnosticCode + ": " + save.Failure?.Message;
                }
            }
            catch (Exception exception)
            {
                LastPersistenceError = "settings_save_unhandled: " +
                    exception.Message;
                DiagnosticsLogger.Error(
                    nameof(RecordSettingsViewModel),
                    $"Debounced settings save failed: {exception}");
            }
            finally
            {
                // A request still set here, such as one that arrived during a save that then
                // threw, makes the timer retry later unless release has begun.
                if (!_disposed && !_closing && Volatile.Read(ref _saveRequested) != 0)
                {
                    _saveDebounceTimer.Start();
                }
            }
        }

        /// <summary>
        /// Starts release once, on the UI thread, and later calls get the same task. Closing is set
        /// immediately so no new save timer starts.
        /// </summary>
        private Task RequestReleaseAsync()
        {
            Dispatcher.UIThread.VerifyAccess();
            if (_disposeTask != null)
            {
                return _disposeTask;
            }

            var completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _disposeTask = completion.Task;
            _closing = true;
            _saveDebounceTimer.Stop();
            // Not awaited here; failures reach callers through the completion task.
            _ = QuiesceAndReleaseAsync(completion);
            return _disposeTask;
        }

        /// <summary>
        /// Waits for canvas apply to stop, then for any running save, then runs one final save for
        /// anything still requested, keeping the first error. Only after that is the instance
        /// marked disposed and every handler detached.
        /// </summary>
        private async Task QuiesceAndReleaseAsync(
            TaskCompletionSource completion)
        {
            Exception failure = null;
            try
            {
                await QuiesceCanvasResolutionApplyAsync();
            }
            catch (Exception exception)
            {
                failure = exception;
            }

            try
            {
                await _saveTask;
                // Runs while _disposed is still false, because the save loop stops once it is set.
                await SavePendingSettingsAsync();
            }
            catch (Exception exception)
            {
                failure ??= exception;
            }
            finally
            {
                _disposed = true;
                _canvasResolutionApplyClosed = true;
                _canvasResolutionDebounceTimer?.Stop();
                if (_canvasResolutionDebounceTimer != null)
                {
                    _canvasResolutionDebounceTimer.Tick -=
                        OnCanvasResolutionDebounceTick;
                }
                _saveDebounceTimer.Stop();
                _saveDebounceTimer.Tick -= OnSaveDebounceTick;
                _appSettings.PropertyChanged -= OnAppSettingsPropertyChanged;
                _outputPath.Changed -= OnOutputPathChanged;
                LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
            }

            if (failure == null)
            {
                completion.TrySetResult();
            }
            else
            {
                completion.TrySetException(failure);
            }
        }

        /// <inheritdoc />
        public async ValueTask DisposeAsync()
        {
            // Release must start on the UI thread; from another thread the call is marshalled
            // there and awaits the release task it returns.
            if (Dispatcher.UIThread.CheckAccess())
            {
                await RequestReleaseAsync();
            }
            else
            {
                // The Func<Task> overload completes when the release itself has completed.
                await Dispatcher.UIThread.InvokeAsync(RequestReleaseAsync);
            }
        }

        // ------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------

        /// <summary>Copies src semantics with one element per destination slot; rest stay null.</summary>
        private static void NormalizeIntoLocal(string[] src, string[] dst)
        {
            // Example: a saved array of eight names keeps the first six, and a null source leaves
            // all six slots null.
            Array.Clear(dst, 0, dst.Length);
            if (src == null) return;
            int n = Math.Min(src.Length, dst.Length);
            Array.Copy(src, dst, n);
        }

        /// <summary>
        /// Immutable snapshot of an external apply request; Version becomes the current request
        /// version when the apply starts.
        /// </summary>
        private sealed record CanvasResolutionDraft(
            int Width,
            int Height,
            long Version,
            VideoResolutionPreset Preset,
            Hdr10OutputSettings Hdr10Output);

        /// <summary>
        /// Factory: returns sensible defaults per platform.
        /// </summary>
        public static RecorderConfiguration GetPlatformOptimizedSettings()
        {
            // Static defaults chosen by operating system, independent of AppSettings. Windows
            // enables hardware acceleration with a video bitrate of 8000 and CRF 21, while macOS
            // uses 6000 and CRF 23.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new RecorderConfiguration(
                    width: 1920,
                    height: 1080,
                    frameRate: 30,
                    videoBitrate: 8000,
                    audioBitrate: 192,
                    hevcPreset: "fast",
                    hevcCrf: 21,
                    hardwareAcceleration: true,
                    outputDirectory: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "CallaVia"),
                    saveSeparateAudioTrack: false,
                    captureAudioFormat: "wav",
                    captureAudioBitrateKbps: 192,
                    containerFormat: RecordingContainerFormat.Mp4,
                    qualityPreset: RecordingQualityPreset.Normal,
                    audioTrackCount: 1,
                    audioTrackNames: null,
                    audioTrackLanguages: null);
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return new RecorderConfiguration(
                    width: 1920,
                    height: 1080,
                    frameRate: 30,
                    videoBitrate: 6000,
                    audioBitrate: 128,
                    hevcPreset: "medium",
                    hevcCrf: 23,
                    hardwareAcceleration: false,
                    outputDirectory: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "CallaVia"),
                    saveSeparateAudioTrack: false,
                    captureAudioFormat: "wav",
                    captureAudioBitrateKbps: 192,
                    containerFormat: RecordingContainerFormat.Mp4,
                    qualityPreset: RecordingQualityPreset.Normal,
                    audioTrackCount: 1,
                    audioTrackNames: null,
                    audioTrackLanguages: null);
            }
            // Every system other than Windows and macOS, Linux included, gets these values: video
            // bitrate 5000, the veryfast preset and CRF 25.
            return new RecorderConfiguration(
                width: 1920,
                height: 1080,
                frameRate: 30,
                videoBitrate: 5000,
                audioBitrate: 128,
                hevcPreset: "veryfast",
                hevcCrf: 25,
                hardwareAcceleration: false,
                outputDirectory: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "CallaVia"),
                saveSeparateAudioTrack: false,
                captureAudioFormat: "wav",
                captureAudioBitrateKbps: 192,
                containerFormat: RecordingContainerFormat.Mp4,
                qualityPreset: RecordingQualityPreset.Normal,
                audioTrackCount: 1,
                audioTrackNames: null,
                audioTrackLanguages: null);
        }

    }
}
