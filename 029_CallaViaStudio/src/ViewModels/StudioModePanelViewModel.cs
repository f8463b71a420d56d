/*
 * Backs the Studio mode panel by mirroring slide navigation, the active ink tool, drawing colour
 * and thickness, teleprompter state and recording status from shared view models, and re-raising
 * their PropertyChanged events under its own property names. It owns a MiniKioskPresenter for
 * kiosk takes. It forwards the presenter's property names through a fixed mapping and copies its
 * numeric countdown into RecordingStatusViewModel, so one countdown drives both. Kiosk
 * teleprompter playback starts and stops on edges of the presenter's countdown and recording
 * states. A one-second toolbar countdown timer, optional system-resource monitoring and audio
 * level and channel indicators run alongside. The constructor attaches every handler, and Dispose
 * detaches them once and cancels any kiosk countdown in progress.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Takes;
using CallaVia.Studio.ViewModels.Mini;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.ViewModels
{
    /// <summary>
    /// Studio模式专用Panel的ViewModel
    /// </summary>
    public sealed class StudioModePanelViewModel : BaseViewModel, IDisposable
    {
        /// <summary>
        /// Source of tool state, teleprompter, camera settings and selection; its PropertyChanged
        /// is subscribed in the constructor and removed in Dispose.
        /// </summary>
        private readonly MainViewModel _mainViewModel;
        private readonly ProjectViewModel _presentationViewModel;
        private readonly DrawingSettings _drawingSettings;
        private readonly RecordingStatusViewModel _recordingStatus;
        /// <summary>
        /// Optional; when null, IsProgramAudioActive is always false and no availability observer
        /// is created.
        /// </summary>
        private readonly IAudioMixerService? _audioMixerService;
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Created in the constructor and owned here; several of its commands are exposed unchanged
        /// as this view model's kiosk commands.
        /// </summary>
        private readonly MiniKioskPresenter _miniKiosk;
        /// <summary>
        /// Exists only when a mixer was given; it reports channel availability changes to
        /// OnAudioAvailabilityChanged and is disposed in Dispose.
        /// </summary>
        private readonly AudioChannelAvailabilityObserver? _audioAvailabilityObserver;
        
        // 与DrawingSettings同步的属性
        private Color _selectedColor;
        /// <summary>
        /// A single brush instance whose Color is changed in place, so bindings keep the same
        /// object while both the SelectedColor setter and the DrawingSettings handler recolour it.
        /// </summary>
        private readonly SolidColorBrush _selectedColorBrush;
        /// <summary>
        /// Starts green and is recoloured by UpdateAudioLevelBrush whenever AudioLevel changes.
        /// </summary>
        private readonly SolidColorBrush _audioLevelBrush = new(Colors.Green);
        private double _selectedThickness;
        private double _audioLevel;
        /// <summary>
        /// The previous kiosk recording and countdown states, used for edge detection in
        /// SynchronizeTeleprompterWithRecording; both are seeded in the constructor from the
        /// presenter's actual starting state.
        /// </summary>
        private bool _wasKioskRecording;
        private bool _wasKioskCountdown;
        /// <summary>
        /// While false, AdvanceKioskTeleprompter ignores elapsed time, so the kiosk prompter text
        /// does not scroll.
        /// </summary>
        private bool _isKioskTeleprompterPlaying;
        /// <summary>
        /// Makes Dispose run its teardown at most once.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Null until StartSystemMonitoring and again after StopSystemMonitoring;
        /// OnSystemMetricsUpdated also compares against it to drop updates from a monitor that has
        /// since been replaced.
        /// </summary>
        private SystemMonitorService? _systemMonitor;
        private double _cpuUsage;
        private double _ramUsage;
        private double _gpuUsage;
        private bool _isSystemMonitoringEnabled;

        // 当前页码信息
        public int CurrentSlideNumber => _presentationViewModel.CurrentSlideNumber;
        public int TotalSlides => _presentationViewModel.TotalSlides;
        /// <summary>
        /// For example, slide 3 of 12 gives "3/12".
        /// </summary>
        public string NavigationText => $"{CurrentSlideNumber}/{TotalSlides}";
        /// <summary>
        /// False for zero or one slide.
        /// </summary>
        public bool HasMultipleSlides => TotalSlides > 1;

        // 当前工具状态
        public Domain.Draw.InkTool CurrentTool => _mainViewModel.CurrentTool;

        // 颜色属性
        public Color SelectedColor
        {
            get => _selectedColor;
            set
            {
                // Skipping equal values avoids a redundant notification and a write-back to
                // DrawingSettings.
                if (_selectedColor != value)
                {
                    _selectedColor = value;
                    // The shared brush is recoloured before notification, so SelectedColorBrush
                    // readers see the new colour at once.
                    _selectedColorBrush.Color = value;
                    OnPropertyChanged(nameof(SelectedColor));
                    
                    // 同步到DrawingSettings
                    _drawingSettings.ColorR = value.R;
                    _drawingSettings.ColorG = value.G;
                    _drawingSettings.ColorB = value.B;
                }
            }
        }
        public SolidColorBrush SelectedColorBrush => _selectedColorBrush;

        // 线宽属性
        public double SelectedThickness
        {
            get => _selectedThickness;
            set
            {
                // A change of 0.01 or less is ignored; with 2.0 stored, setting 2.005 leaves 2.0
                // and raises nothing.
                if (Math.Abs(_selectedThickness - value) > 0.01)
                {
                    _selectedThickness = value;
                    OnPropertyChanged(nameof(SelectedThickness));
                    
                    // 同步到DrawingSettings
                    _drawingSettings.Thickness = value;
                }
            }
        }

        public RecordingStatusViewModel RecordingStatus => _recordingStatus;
        /// <summary>
        /// True only while either the main or the kiosk recording is active, a mixer exists and at
        /// least one of its channels is available. It is re-raised on recording status changes,
        /// kiosk IsRecording changes and audio availability changes.
        /// </summary>
        public bool IsProgramAudioActive => (_recordingStatus.IsRecording || IsKioskRecording)
            && _audioMixerService is not null
            && HasActiveAudioChannel(_audioMixerService.Channels);
        
        public double AudioLevel
        {
            get => _audioLevel;
            set
            {
                // The brush is recoloured only when SetProperty reports that the stored level
                // changed.
                if (SetProperty(ref _audioLevel, value))
                {
                    UpdateAudioLevelBrush();
                }
            }
        }
        
        public SolidColorBrush AudioLevelBrush => _audioLevelBrush;
        public AppSettings Settings => _appSettings;

        public bool IsDrawingActive => CurrentTool == InkTool.Pen;
        public bool IsEraserActive => _mainViewModel.IsEraserToolActive;
        public bool IsShapeActive => _mainViewModel.IsShapeToolActive;
        public Domain.Draw.InkTool CurrentEraserTool => _mainViewModel.CurrentEraserTool;
        public bool EraserDeletesElements
        {
            get => _mainViewModel.EraserDeletesElements;
            set => _mainViewModel.EraserDeletesElements = value;
        }
        public bool IsVectorEraserActive => CurrentTool == InkTool.VectorEraser;
        public bool IsSelectionActive => CurrentTool == InkTool.Selection;
        public bool IsInteractActive => CurrentTool == InkTool.Interact;

        // 统一布局属性
        public StudioPanelPosition CalculatedToolbarPosition => _appSettings.StudioToolbarPosition;

        // 工具栏位于左右两侧时使用垂直布局
        public bool IsVerticalOrientation => CalculatedToolbarPosition == StudioPanelPosition.Left ||
                                           CalculatedToolbarPosition == StudioPanelPosition.Right;

        public bool IsKioskIdle => _miniKiosk.IsIdle;
        public bool IsKioskCountdown => _miniKiosk.IsCountdown;
        /// <summary>
        /// Includes the main recording status, so an ordinary recording also counts as a kiosk
        /// recording for the panel.
        /// </summary>
        public bool IsKioskRecording => _miniKiosk.IsRecording || _recordingStatus.IsRecording;
        public bool IsKioskBusy => _miniKiosk.IsBusy;
        public bool IsKioskFaulted => _miniKiosk.IsFaulted;
        /// <summary>
        /// A kiosk take cannot start while the main recording is running, even when the presenter
        /// alone would allow it.
        /// </summary>
        public bool CanStartKioskRecording => _miniKiosk.CanStart && !_recordingStatus.IsRecording;
        public bool CanStartKioskRecordingOver => _miniKiosk.CanStartOver;
        public bool IsKioskRecordingConfigurationUnsupported =>
            _miniKiosk.IsRecordingConfigurationUnsupported;
        public string KioskCountdownText => _miniKiosk.CountdownText;
        public string KioskRecordingDurationText => _miniKiosk.RecordingDurationText;
        public string KioskRecordingRemainingText => _miniKiosk.RecordingRemainingText;
        /// <summary>
        /// A limit of 0 minutes means no recording limit.
        /// </summary>
        public bool IsKioskRecordingUnlimited => Settings.KioskRecordingLimitMinutes == 0;
        public bool HasActiveKioskScenario => _miniKiosk.HasScenario;
        public bool HasActiveKioskScenarioText => _miniKiosk.HasScenarioText;
        public bool IsKioskTeleprompterDisplayReady => _miniKiosk.IsTeleprompterDisplayReady;
        public string ActiveKioskScenarioName => _miniKiosk.ScenarioName;
        public string KioskTeleprompterText => _miniKiosk.ScenarioText;
        public double KioskTeleprompterOffset => _miniKiosk.TeleprompterOffset;
        /// <summary>
        /// The prompter's horizontal padding on both sides and a fixed 24 above and below. It is
        /// re-raised when HorizontalPadding or HorizontalPaddingPercent changes.
        /// </summary>
        public Avalonia.Thickness KioskTeleprompterTextMargin =>
            new(Prompter.HorizontalPadding, 24, Prompter.HorizontalPadding, 24);
        public GlobalTeleprompterViewModel KioskTeleprompterAppearance => Prompter;
        public string KioskTakeCountText => _miniKiosk.TakeCountText;
        public CameraSettingsViewModel KioskCamera => _mainViewModel.CameraSettings;
        /// <summary>
        /// Evaluated on each read by searching the selection and the current scene; it is re-raised
        /// on slide changes and after chromakey preparation.
        /// </summary>
        public bool HasKioskCamera => ResolveKioskCameraElement() is not null;
        public double CpuUsage
        {
            get => _cpuUsage;
            set => SetProperty(ref _cpuUsage, value);
        }
        public double RamUsage
        {
            get => _ramUsage;
            set => SetProperty(ref _ramUsage, value);
        }
        public double GpuUsage
        {
            get => _gpuUsage;
            set => SetProperty(ref _gpuUsage, value);
        }
        public bool IsSystemMonitoringEnabled
        {
            get => _isSystemMonitoringEnabled;
            set => SetProperty(ref _isSystemMonitoringEnabled, value);
        }
        /// <summary>
        /// False whenever monitoring is not running.
        /// </summary>
        public bool IsGpuMonitoringAvailable => _systemMonitor?.IsGpuMonitoringAvailable ?? false;

        // 可用颜色预设
        public Color[] PresetColors { get; } = DrawingQuickSettingsCatalog.Colors
            .Select(preset => Color.Parse(preset.ColorHex))
            .ToArray();

        // 可用线宽预设
        public double[] PresetThicknesses { get; } = DrawingQuickSettingsCatalog.Thicknesses.ToArray();

        // 命令
        public ICommand NextSlideCommand { get; }
        public ICommand PreviousSlideCommand { get; }
        public ICommand SetToolCommand { get; }
        public ICommand SetColorCommand { get; }
        public ICommand SetThicknessCommand { get; }
        public ICommand UndoCommand { get; }
        public ICommand RedoCommand { get; }
        public ICommand ToggleRecordingCommand { get; }
        public ICommand ClearSlideCommand { get; }
        public ICommand ToggleTeleprompterCommand { get; }
        public ICommand TeleprompterSpeedUpCommand { get; }
        public ICommand TeleprompterSpeedDownCommand { get; }
        public ICommand OpenKioskScenarioCommand { get; }
        public ICommand OpenKioskTakesCommand { get; }
        public ICommand OpenKioskMaterialSearchCommand { get; }
        public ICommand PrepareKioskChromakeyCommand { get; }
        public ICommand SelectKioskBackgroundCommand { get; }
        public ICommand OpenPresenterSettingsCommand { get; }
        public ICommand HideTeleprompterCommand { get; }
        public ICommand ToggleKioskTeleprompterPlaybackCommand { get; }
        public ICommand RewindKioskTeleprompterCommand { get; }
        public ICommand StartKioskRecordingCommand { get; }
        public ICommand CancelKioskCountdownCommand { get; }
        public ICommand StartKioskRecordingOverCommand { get; }
        public ICommand StopKioskRecordingCommand { get; }
        public ICommand ExitKioskCommand { get; }
        /// <summary>
        /// Looked up through the main view model on every access; the constructor and Dispose
        /// subscribe and unsubscribe on the instance current at that moment.
        /// </summary>
        private GlobalTeleprompterViewModel Prompter => _mainViewModel.Teleprompter.GlobalTeleprompter;
        public bool IsTeleprompterPlaying => Prompter.IsPlaying;
        public bool HasTeleprompterViewer => _mainViewModel.Teleprompter.HasActiveViewer;
        public bool IsKioskTeleprompterPlaying
        {
            get => _isKioskTeleprompterPlaying;
            private set => SetProperty(ref _isKioskTeleprompterPlaying, value);
        }
        /// <summary>
        /// One decimal place and a multiplication sign, so a speed of 1.5 reads "1.5×" and 2 reads
        /// "2.0×".
        /// </summary>
        public string TeleprompterSpeedText => $"{Prompter.ScrollSpeed:0.0}×";

        // The toolbar's countdown: set a minute at a time with − and +, started and stopped by
        // the toggle; it stops by itself at zero.
        private static readonly TimeSpan TimerStep = TimeSpan.FromMinutes(1);
        /// <summary>
        /// A DispatcherTimer, so Tick runs on the UI thread once per second; its IsEnabled flag is
        /// the running state.
        /// </summary>
        private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Never negative, because every write goes through SetTimerRemaining, which clamps at
        /// zero.
        /// </summary>
        private TimeSpan _timerRemaining;
        public bool IsTimerRunning => _countdown.IsEnabled;
        public bool CanToggleTimer => _timerRemaining > TimeSpan.Zero;
        /// <summary>
        /// Minutes are total minutes, so they are not wrapped at an hour: 90 seconds reads "01:30"
        /// and 75 minutes reads "75:00".
        /// </summary>
        public string TimerText => $"{(int)_timerRemaining.TotalMinutes:00}:{_timerRemaining.Seconds:00}";
        public ICommand ToggleTimerCommand { get; }
        public ICommand DecreaseTimerCommand { get; }
        public ICommand IncreaseTimerCommand { get; }

        /// <summary>
        /// Checks the main, project, drawing, recording-status, settings, toggle-recording,
        /// presenter-settings and material-search arguments for null. The take controller, scenario
        /// session, take count and open delegates go straight to MiniKioskPresenter.
        /// </summary>
        public StudioModePanelViewModel(
            MainViewModel mainViewModel,
            ProjectViewModel presentationViewModel,
            DrawingSettings drawingSettings,
            RecordingStatusViewModel recordingStatus,
            AppSettings appSettings,
            ICommand toggleRecordingCommand,
            IMiniTakeController miniTakeController,
            IMiniScenarioSession miniScenarioSession,
            Func<int> publishedTakeCount,
            Func<System.Threading.Tasks.Task> openKioskScenario,
            Action openKioskTakes,
            Action openKioskMaterialSearch,
            Action openPresenterSettings,
            IAudioMixerService? audioMixerService = null,
            TimeProvider? timeProvider = null,
            Func<bool>? recordingConfigurationSupported = null)
        {
            _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
            _presentationViewModel = presentationViewModel ?? throw new ArgumentNullException(nameof(presentationViewModel));
            _drawingSettings = drawingSettings ?? throw new ArgumentNullException(nameof(drawingSettings));
            _recordingStatus = recordingStatus ?? throw new ArgumentNullException(nameof(recordingStatus));
            _audioMixerService = audioMixerService;
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            ToggleRecordingCommand = toggleRecordingCommand ?? throw new ArgumentNullException(nameof(toggleRecordingCommand));
            ArgumentNullException.ThrowIfNull(openPresenterSettings);
            ArgumentNullException.ThrowIfNull(openKioskMaterialSearch);

            // The scroll speed and countdown seconds are passed as lambdas, so the presenter reads
            // their current values each time instead of a snapshot.
            _miniKiosk = new MiniKioskPresenter(
                miniTakeController,
                miniScenarioSession,
                _appSettings,
                publishedTakeCount,
                () => Prompter.ScrollSpeed,
                openKioskScenario,
                openKioskTakes,
                timeProvider,
                recordingConfigurationSupported,
                () => _recordingStatus.CountdownSeconds);
            // Seeding the previous states right after subscribing means the first transition is
            // measured against the presenter's real starting state.
            _miniKiosk.PropertyChanged += OnMiniKioskPropertyChanged;
            _wasKioskRecording = _miniKiosk.IsRecording;
            _wasKioskCountdown = _miniKiosk.IsCountdown;

            // 初始化颜色
            _selectedColor = Color.FromRgb(_drawingSettings.ColorR, _drawingSettings.ColorG, _drawingSettings.ColorB);
            _selectedColorBrush = new SolidColorBrush(_selectedColor);
            
            // 初始化线宽
            _selectedThickness = _drawingSettings.Thickness;

            // 监听PresentationViewModel属性变化
            _presentationViewModel.PropertyChanged += OnPresentationPropertyChanged;
            _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
            
            // 监听DrawingSettings属性变化
            _drawingSettings.PropertyChanged += OnDrawingSettingsPropertyChanged;
            _recordingStatus.PropertyChanged += OnRecordingStatusPropertyChanged;
            _appSettings.PropertyChanged += OnAppSettingsPropertyChanged;
            // The observer calls back on channel availability changes only when a mixer exists.
            if (_audioMixerService is not null)
            {
                _audioAvailabilityObserver = new AudioChannelAvailabilityObserver(
                    _audioMixerService,
                    OnAudioAvailabilityChanged);
            }

            // 初始化命令（直接使用PresentationViewModel的命令）
            NextSlideCommand = _presentationViewModel.NextSlideCommand;
            PreviousSlideCommand = _presentationViewModel.PreviousSlideCommand;
            UndoCommand = _presentationViewModel.UndoCommand;
            RedoCommand = _presentationViewModel.RedoCommand;
            SetToolCommand = _mainViewModel.SetToolCommand;

            // 初始化颜色、线宽和清除命令
            SetColorCommand = new Command<Color>(color =>
            {
                SelectedColor = color;
                // 直接通过属性设置器更新，无需调用MainViewModel方法
            });
            SetThicknessCommand = new Command<double>(thickness =>
            {
                SelectedThickness = thickness;
                // 直接通过属性设置器更新，无需调用MainViewModel方法
            });
            ClearSlideCommand = new Command(_ => ClearAnnotations());
            ToggleTeleprompterCommand = new Command(_ => ToggleTeleprompter());
            // Steps of ±0.25 applied to the shared prompter speed; no range is enforced here.
            TeleprompterSpeedUpCommand = new Command(_ => ChangeTeleprompterSpeed(0.25));
            TeleprompterSpeedDownCommand = new Command(_ => ChangeTeleprompterSpeed(-0.25));
            OpenKioskScenarioCommand = _miniKiosk.OpenScenarioCommand;
            OpenKioskTakesCommand = _miniKiosk.OpenTakesCommand;
            OpenKioskMaterialSearchCommand = new Command(_ => openKioskMaterialSearch());
            PrepareKioskChromakeyCommand = new AsyncCommand(PrepareKioskChromakeyAsync);
            SelectKioskBackgroundCommand = new AsyncCommand<CameraBackgroundPresetViewModel>(SelectKioskBackgroundAsync);
            OpenPresenterSettingsCommand = new Command(_ => openPresenterSettings());
            HideTeleprompterCommand = new Command(_ => HideTeleprompter());
            ToggleKioskTeleprompterPlaybackCommand = new Command(_ => ToggleKioskTeleprompterPlayback());
            RewindKioskTeleprompterCommand = new Command(_ => RewindKioskTeleprompter());
            StartKioskRecordingCommand = _miniKiosk.StartCommand;
            CancelKioskCountdownCommand = _miniKiosk.CancelCountdownCommand;
            StartKioskRecordingOverCommand = _miniKiosk.StartOverCommand;
            // Routed through StopUnifiedKioskRecording so one button stops either kind of
            // recording.
            StopKioskRecordingCommand = new Command(StopUnifiedKioskRecording);
            ExitKioskCommand = new Command(_ => _mainViewModel.RequestStudioModeExit());
            // A running timer is always stopped. A stopped timer starts only when time remains, so
            // toggling at 00:00 just re-raises IsTimerRunning with the timer off.
            ToggleTimerCommand = new Command(_ => SetTimerRunning(!IsTimerRunning && CanToggleTimer));
            // Clamped at zero by SetTimerRemaining; decreasing from 00:30 gives 00:00 and stops a
            // running timer.
            DecreaseTimerCommand = new Command(_ => SetTimerRemaining(_timerRemaining - TimerStep));
            IncreaseTimerCommand = new Command(_ => SetTimerRemaining(_timerRemaining + TimerStep));
            // Each tick subtracts one interval (one second); reaching zero disables the timer
            // through SetTimerRemaining.
            _countdown.Tick += (_, _) => SetTimerRemaining(_timerRemaining - _countdown.Interval);
            Prompter.PropertyChanged += OnPrompterPropertyChanged;
            _mainViewModel.Teleprompter.PropertyChanged += OnPrompterViewerChanged;
        }

        private void SetTimerRemaining(TimeSpan remaining)
        {
            // Negative results from a decrease or a late tick become zero.
            _timerRemaining = remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            OnPropertyChanged(nameof(TimerText));
            OnPropertyChanged(nameof(CanToggleTimer));
            // Stops the timer and re-raises IsTimerRunning whenever nothing remains, even if it
            // was already stopped.
            if (!CanToggleTimer)
                SetTimerRunning(false);
        }

        private void SetTimerRunning(bool running)
        {
            _countdown.IsEnabled = running;
            OnPropertyChanged(nameof(IsTimerRunning));
        }

        private void OnPresentationPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // 当页码信息发生变化时，通知UI更新
            if (e.PropertyName == nameof(ProjectViewModel.CurrentSlideNumber) ||
                e.PropertyName == nameof(ProjectViewModel.TotalSlides))
            {
                OnPropertyChanged(nameof(CurrentSlideNumber));
                OnPropertyChanged(nameof(TotalSlides));
                OnPropertyChanged(nameof(NavigationText));
                OnPropertyChanged(nameof(HasMultipleSlides));
                // HasKioskCamera depends on the current scene, so a slide change can change it.
                OnPropertyChanged(nameof(HasKioskCamera));
            }
        }

        private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.EraserDeletesElements))
                OnPropertyChanged(nameof(EraserDeletesElements));

            if (e.PropertyName == nameof(MainViewModel.CurrentEraserTool))
                OnPropertyChanged(nameof(CurrentEraserTool));

            // IsEraserActive and IsShapeActive read separate main view model properties but are
            // refreshed only when CurrentTool changes.
            if (e.PropertyName == nameof(MainViewModel.CurrentTool))
            {
                // 当工具切换时，通知UI更新
                OnPropertyChanged(nameof(CurrentTool));
                OnPropertyChanged(nameof(IsDrawingActive));
                OnPropertyChanged(nameof(IsEraserActive));
                OnPropertyChanged(nameof(IsShapeActive));
                OnPropertyChanged(nameof(IsVectorEraserActive));
                OnPropertyChanged(nameof(IsSelectionActive));
                OnPropertyChanged(nameof(IsInteractActive));
            }
        }

        private void OnRecordingStatusPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The presenter reads the countdown seconds through its lambda, so its clocks are
            // refreshed when that value changes during a kiosk countdown. The value is itself
            // written by OnMiniKioskPropertyChanged.
            if (e.PropertyName == nameof(RecordingStatusViewModel.CountdownSeconds) &&
                _miniKiosk.IsCountdown)
            {
                _miniKiosk.RefreshClocks();
            }

            if (e.PropertyName == nameof(RecordingStatusViewModel.IsRecording))
            {
                OnPropertyChanged(nameof(IsProgramAudioActive));
                OnPropertyChanged(nameof(IsKioskRecording));
                // CanStartKioskRecording also depends on the main recording state.
                OnPropertyChanged(nameof(CanStartKioskRecording));
            }
        }

        /// <summary>
        /// A kiosk take is stopped first; otherwise the main recording is toggled only when it is
        /// running, so this command never starts a recording.
        /// </summary>
        private void StopUnifiedKioskRecording()
        {
            if (_miniKiosk.IsRecording)
            {
                _miniKiosk.StopCommand.Execute(null);
            }
            else if (_recordingStatus.IsRecording)
            {
                ToggleRecordingCommand.Execute(null);
            }
        }

        private void OnMiniKioskPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // An empty or null name is ignored, so a blanket change notification from the
            // presenter is not forwarded.
            if (string.IsNullOrEmpty(e.PropertyName))
            {
                return;
            }

            if (e.PropertyName == nameof(MiniKioskPresenter.CountdownText))
            {
                // Numeric countdown text is copied into the recording status, together with a
                // callback that cancels the kiosk countdown. Non-numeric text clears the seconds
                // and callback, but only when a callback is present, so a status without one is
                // left untouched.
                if (int.TryParse(_miniKiosk.CountdownText, out int countdownSeconds))
                {
                    _recordingStatus.CancelCountdown = () =>
                        _miniKiosk.CancelCountdownCommand.Execute(null);
                    _recordingStatus.CountdownSeconds = countdownSeconds;
                }
                else if (_recordingStatus.CancelCountdown is not null)
                {
                    _recordingStatus.CancelCountdown = null;
                    _recordingStatus.CountdownSeconds = 0;
                }
            }

            // Translates presenter property names into this view model's names; names not listed
            // raise nothing here.
            string? propertyName = e.PropertyName switch
            {
                nameof(MiniKioskPresenter.IsIdle) => nameof(IsKioskIdle),
                nameof(MiniKioskPresenter.IsCountdown) => nameof(IsKioskCountdown),
                nameof(MiniKioskPresenter.IsRecording) => nameof(IsKioskRecording),
                nameof(MiniKioskPresenter.IsBusy) => nameof(IsKioskBusy),
                nameof(MiniKioskPresenter.IsFaulted) => nameof(IsKioskFaulted),
                nameof(MiniKioskPresenter.CanStart) => nameof(CanStartKioskRecording),
                nameof(MiniKioskPresenter.CanStartOver) => nameof(CanStartKioskRecordingOver),
                nameof(MiniKioskPresenter.IsRecordingConfigurationUnsupported) =>
                    nameof(IsKioskRecordingConfigurationUnsupported),
                nameof(MiniKioskPresenter.HasScenario) => nameof(HasActiveKioskScenario),
                nameof(MiniKioskPresenter.HasScenarioText) => nameof(HasActiveKioskScenarioText),
                nameof(MiniKioskPresenter.IsTeleprompterDisplayReady) =>
                    nameof(IsKioskTeleprompterDisplayReady),
                nameof(MiniKioskPresenter.ScenarioName) => nameof(ActiveKioskScenarioName),
                nameof(MiniKioskPresenter.ScenarioText) => nameof(KioskTeleprompterText),
                nameof(MiniKioskPresenter.TeleprompterOffset) => nameof(KioskTeleprompterOffset),
                nameof(MiniKioskPresenter.CountdownText) => nameof(KioskCountdownText),
                nameof(MiniKioskPresenter.RecordingDurationText) => nameof(KioskRecordingDurationText),
                nameof(MiniKioskPresenter.RecordingRemainingText) => nameof(KioskRecordingRemainingText),
                nameof(MiniKioskPresenter.TakeCountText) => nameof(KioskTakeCountText),
                _ => null
            };
            if (propertyName is not null)
                OnPropertyChanged(propertyName);

            // IsRecording changes also affect the programme audio indicator. Both recording and
            // countdown changes drive the teleprompter edge logic.
            if (e.PropertyName == nameof(MiniKioskPresenter.IsRecording))
            {
                OnPropertyChanged(nameof(IsProgramAudioActive));
                SynchronizeTeleprompterWithRecording();
            }
            else if (e.PropertyName == nameof(MiniKioskPresenter.IsCountdown))
            {
                SynchronizeTeleprompterWithRecording();
            }
        }

        /// <summary>
        /// Entering a countdown stops and rewinds the kiosk prompter. Entering recording rewinds it
        /// again and plays it only if the scenario has text. Leaving recording stops it. For
        /// example, countdown then recording gives one rewind at each edge, and playback begins
        /// with the take.
        /// </summary>
        private void SynchronizeTeleprompterWithRecording()
        {
            bool isRecording = _miniKiosk.IsRecording;
            bool isCountdown = _miniKiosk.IsCountdown;
            if (isCountdown && !_wasKioskCountdown)
            {
                IsKioskTeleprompterPlaying = false;
                _miniKiosk.ResetTeleprompter();
            }
            if (isRecording && !_wasKioskRecording)
            {
                _miniKiosk.ResetTeleprompter();
                IsKioskTeleprompterPlaying = _miniKiosk.HasScenarioText;
            }
            else if (!isRecording && _wasKioskRecording)
            {
                IsKioskTeleprompterPlaying = false;
            }
            // Stored after both checks, so each transition is acted on once.
            _wasKioskRecording = isRecording;
            _wasKioskCountdown = isCountdown;
        }

        /// <summary>
        /// An empty or null name is treated as "everything changed" and refreshes both colour and
        /// thickness. A ColorHex change also rebuilds the colour from the RGB channels.
        /// </summary>
        private void OnDrawingSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // 当DrawingSettings发生变化时，同步到StudioModePanelViewModel
            if (string.IsNullOrEmpty(e.PropertyName) || 
                e.PropertyName == nameof(DrawingSettings.ColorR) || 
                e.PropertyName == nameof(DrawingSettings.ColorG) || 
                e.PropertyName == nameof(DrawingSettings.ColorB) || 
                e.PropertyName == nameof(DrawingSettings.ColorHex))
            {
                // 更新颜色
                _selectedColor = Color.FromRgb(_drawingSettings.ColorR, _drawingSettings.ColorG, _drawingSettings.ColorB);
                // The field and brush are set directly, bypassing the SelectedColor setter, so
                // nothing is written back to DrawingSettings.
                _selectedColorBrush.Color = _selectedColor;
                OnPropertyChanged(nameof(SelectedColor));
                OnPropertyChanged(nameof(SelectedColorBrush));
            }

            if (string.IsNullOrEmpty(e.PropertyName) || 
                e.PropertyName == nameof(DrawingSettings.Thickness))
            {
                // 更新线宽
                _selectedThickness = _drawingSettings.Thickness;
                OnPropertyChanged(nameof(SelectedThickness));
            }
        }

        private void OnAppSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // 监听工具栏位置
            if (e.PropertyName == nameof(AppSettings.StudioToolbarPosition))
            {
                OnPropertyChanged(nameof(CalculatedToolbarPosition));
                OnPropertyChanged(nameof(IsVerticalOrientation));
            }
            else if (e.PropertyName == nameof(AppSettings.KioskRecordingLimitMinutes))
            {
                // The remaining-time text depends on the limit, so both are refreshed together.
                OnPropertyChanged(nameof(IsKioskRecordingUnlimited));
                OnPropertyChanged(nameof(KioskRecordingRemainingText));
            }
        }

        private void OnAudioAvailabilityChanged()
        {
            OnPropertyChanged(nameof(IsProgramAudioActive));
        }

        /// <summary>
        /// Returns true at the first available channel and false for an empty list or when none is
        /// available.
        /// </summary>
        internal static bool HasActiveAudioChannel(
            System.Collections.Generic.IReadOnlyList<IAudioChannel> channels)
        {
            for (int index = 0; index < channels.Count; index++)
            {
                if (channels[index].IsAvailable)
                    return true;
            }

            return false;
        }

        private void UpdateAudioLevelBrush()
        {
            // The RGB triple comes from AudioLevelMonitor.GetLevelColor for the current level and
            // recolours the shared brush in place.
            var (r, g, b) = AudioLevelMonitor.GetLevelColor(_audioLevel);
            _audioLevelBrush.Color = Color.FromRgb(r, g, b);
        }

        // 当收到音频电平更新时的回调方法
        public void OnAudioLevelUpdated(double level)
        {
            AudioLevel = level;
        }

        /// <summary>
        /// Both refresh methods only delegate to the presenter; its property changes then arrive
        /// through OnMiniKioskPropertyChanged.
        /// </summary>
        public void RefreshKioskState()
        {
            _miniKiosk.Refresh();
        }

        public void RefreshKioskClocks()
        {
            _miniKiosk.RefreshClocks();
        }

        public void AdvanceKioskTeleprompter(TimeSpan elapsed)
        {
            // Elapsed time is discarded while paused, not accumulated, so resuming does not jump
            // ahead.
            if (!IsKioskTeleprompterPlaying)
            {
                return;
            }

            _miniKiosk.AdvanceTeleprompter(elapsed);
        }

        /// <summary>
        /// The offset goes to the presenter; the resulting TeleprompterOffset change is forwarded
        /// as KioskTeleprompterOffset.
        /// </summary>
        public void ReportKioskTeleprompterOffset(double offset)
        {
            _miniKiosk.ReportTeleprompterOffset(offset);
        }

        private void ClearAnnotations()
        {
            Domain.Project.Scene? currentSlide = _presentationViewModel.CurrentScene;
            // Does nothing when no scene is current; otherwise the clear goes through the
            // project's UndoableOps.
            if (currentSlide is null)
            {
                return;
            }

            _presentationViewModel.UndoableOps.ClearAnnotations(currentSlide);
        }

        /// <summary>
        /// Binds the camera settings to the selected or current-scene camera, initialises its
        /// background, then refreshes KioskCamera and HasKioskCamera. It returns early when no
        /// camera element exists.
        /// </summary>
        private async System.Threading.Tasks.Task PrepareKioskChromakeyAsync()
        {
            var cameraElement = ResolveKioskCameraElement();
            if (cameraElement is null)
            {
                return;
            }

            _mainViewModel.CameraSettings.BindToElement(cameraElement);
            await _mainViewModel.CameraSettings.CameraBackground.InitializeAsync();
            OnPropertyChanged(nameof(KioskCamera));
            OnPropertyChanged(nameof(HasKioskCamera));
        }

        private async System.Threading.Tasks.Task SelectKioskBackgroundAsync(
            CameraBackgroundPresetViewModel? preset)
        {
            // Needs a preset and some camera element. It does not bind CameraSettings itself; it
            // acts on whatever element KioskCamera is currently bound to, enabling chromakey
            // before selecting the preset by id.
            if (preset is null || ResolveKioskCameraElement() is null)
            {
                return;
            }

            KioskCamera.Effects.EnableChromakey = true;
            await KioskCamera.CameraBackground.SelectPresetAsync(preset.Id);
        }

        /// <summary>
        /// A selected camera takes priority; otherwise the first camera in the current scene is
        /// used. The result is null when neither exists or no scene is current.
        /// </summary>
        private Domain.Elements.SceneElement? ResolveKioskCameraElement()
        {
            var selectedCamera = _mainViewModel.Selection.SelectedElements
                .FirstOrDefault(element => element.Type == Domain.Elements.ElementType.Camera);
            if (selectedCamera is not null)
                return selectedCamera;

            return _presentationViewModel.CurrentScene?.Elements
                .FirstOrDefault(element => element.Type == Domain.Elements.ElementType.Camera);
        }

        // 开始监控系统资源
        public void StartSystemMonitoring()
        {
            // Calling it again while running does nothing.
            if (_systemMonitor is not null)
            {
                return;
            }

            _systemMonitor = new SystemMonitorService();
            // The handler is attached before Start, and GPU availability is re-raised once the
            // monitor exists.
            _systemMonitor.MetricsUpdated += OnSystemMetricsUpdated;
            _systemMonitor.Start();
            IsSystemMonitoringEnabled = true;
            OnPropertyChanged(nameof(IsGpuMonitoringAvailable));
        }

        private void HideTeleprompter()
        {
            // Flips the setting, so the same command both hides and shows the kiosk teleprompter.
            Settings.ShowKioskTeleprompter = !Settings.ShowKioskTeleprompter;
        }

        private void ToggleTeleprompter()
        {
            _mainViewModel.Teleprompter.TogglePlayback();
        }

        private void ToggleKioskTeleprompterPlayback()
        {
            IsKioskTeleprompterPlaying = !IsKioskTeleprompterPlaying;
        }

        private void RewindKioskTeleprompter()
        {
            // One step is the font size (at least 5) times 1.35, and the rewind moves back four
            // steps, never below zero. With font size 20 a step is 27 and the jump 108, so offset
            // 80 becomes 0.
            double step = Math.Max(5, Prompter.FontSize) * 1.35;
            _miniKiosk.ReportTeleprompterOffset(
                Math.Max(0, _miniKiosk.TeleprompterOffset - (step * 4)));
        }

        private void ChangeTeleprompterSpeed(double delta)
        {
            // No bounds are applied here; the prompter view model receives the raw sum.
            Prompter.ScrollSpeed += delta;
        }

        private void OnPrompterViewerChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Managers.TeleprompterManager.HasActiveViewer))
                OnPropertyChanged(nameof(HasTeleprompterViewer));
        }

        private void OnPrompterPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Playing state and speed each refresh their own text; either padding property
            // refreshes the computed kiosk text margin.
            if (e.PropertyName == nameof(GlobalTeleprompterViewModel.IsPlaying))
                OnPropertyChanged(nameof(IsTeleprompterPlaying));
            else if (e.PropertyName == nameof(GlobalTeleprompterViewModel.ScrollSpeed))
                OnPropertyChanged(nameof(TeleprompterSpeedText));
            else if (e.PropertyName is nameof(GlobalTeleprompterViewModel.HorizontalPadding)
                     or nameof(GlobalTeleprompterViewModel.HorizontalPaddingPercent))
            {
                OnPropertyChanged(nameof(KioskTeleprompterTextMargin));
            }
        }

        // 停止监控系统资源
        public void StopSystemMonitoring()
        {
            // Detaches, stops and disposes the monitor before clearing the field, then always
            // resets the flag and readings to zero, even if monitoring was never started.
            if (_systemMonitor is not null)
            {
                _systemMonitor.MetricsUpdated -= OnSystemMetricsUpdated;
                _systemMonitor.Stop();
                _systemMonitor.Dispose();
                _systemMonitor = null;
            }
            IsSystemMonitoringEnabled = false;
            CpuUsage = 0;
            RamUsage = 0;
            GpuUsage = 0;
        }

        private void OnSystemMetricsUpdated()
        {
            // The update is captured, then posted to the UI thread. If monitoring was stopped or
            // restarted before the post runs, the field no longer matches and the stale values are
            // dropped.
            var monitor = _systemMonitor;
            if (monitor is null)
                return;

            Dispatcher.UIThread.Post(() =>
            {
                if (!ReferenceEquals(_systemMonitor, monitor))
                    return;

                CpuUsage = monitor.CpuUsage;
                RamUsage = monitor.RamUsage;
                GpuUsage = monitor.GpuUsage;
                OnPropertyChanged(nameof(IsGpuMonitoringAvailable));
            });
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            // A pending kiosk countdown is cancelled, and the recording status loses its cancel
            // callback and seconds, so nothing is left referring to this presenter.
            if (_miniKiosk.IsCountdown)
            {
                _miniKiosk.CancelCountdownCommand.Execute(null);
                _recordingStatus.CancelCountdown = null;
                _recordingStatus.CountdownSeconds = 0;
            }
            // Monitoring and the toolbar timer stop before the handlers are detached.
            StopSystemMonitoring();
            _countdown.Stop();
            _presentationViewModel.PropertyChanged -= OnPresentationPropertyChanged;
            _mainViewModel.PropertyChanged -= OnMainViewModelPropertyChanged;
            _drawingSettings.PropertyChanged -= OnDrawingSettingsPropertyChanged;
            _recordingStatus.PropertyChanged -= OnRecordingStatusPropertyChanged;
            _appSettings.PropertyChanged -= OnAppSettingsPropertyChanged;
            _miniKiosk.PropertyChanged -= OnMiniKioskPropertyChanged;
            _audioAvailabilityObserver?.Dispose();
            Prompter.PropertyChanged -= OnPrompterPropertyChanged;
            _mainViewModel.Teleprompter.PropertyChanged -= OnPrompterViewerChanged;
        }
    }
}
