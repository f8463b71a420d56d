/*
 * Holds the camera effect parameters that an Avalonia editor binds to, and turns each change into
 * notifications for the rendering side. Setters first clamp input with NormalizeFinite. A few
 * toggles and the chromakey color then raise FiltersChanged at once, while sliders, paths and
 * other keys debounce it by 30 ms through ScheduleUpdateFilters. AI setters instead rebuild an
 * immutable CameraAiRuntimeSettings snapshot under _loadLock and raise AiSettingsChanged, and the
 * render thread reads that snapshot through CaptureAiRuntimeSettings with a volatile read.
 * LoadFrom and SaveTo copy every field to and from a CameraEffectsDto; LoadFrom writes the backing
 * fields directly, then announces all properties at once. Both events stay silent while
 * _isInitializing is true, which holds from construction until CompleteInitialization, the
 * IsInitializing setter, or the end of the outermost LoadFrom.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Localization;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using System.Windows.Input;
using System.IO;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Camera 效果参数集合。
/// </summary>
public sealed class CameraEffectsSettings : BaseViewModel
{
    /// <summary>
    /// Chromakey and composition fields start at their type defaults. LoadFrom falls back to 0.02
    /// similarity and 0.01 blend when the DTO holds non-finite values.
    /// </summary>
    private Color _chromakeyColor;
    private Color _backgroundColor;
    private double _blend;
    private double _similarity;
    private bool _enableChromakey;
    private bool _enableMirroredCamera;
    /// <summary>
    /// Image-correction values. HasImageCorrection and ResetImageCorrection treat 0 as neutral for
    /// brightness, hue, sharpness and white balance, and 1 as neutral for contrast, saturation and
    /// gamma.
    /// </summary>
    private bool _enableImageCorrection;
    private double _brightness;
    private double _contrast;
    private double _saturation;
    private double _gamma;
    private double _hue;
    private double _sharpness;
    private double _whiteBalanceTemperature;
    private double _whiteBalanceTint;
    /// <summary>
    /// LUT state. The path is kept as stored (possibly relative), and AbsoluteLutFilePath resolves
    /// it against _resourceBasePath on every read.
    /// </summary>
    private bool _enableLut;
    private string? _lutFilePath;
    private bool _enableGpuDenoise;
    /// <summary>
    /// Source for the pending debounced filter update. Each ScheduleUpdateFilters call cancels and
    /// replaces it, so only the newest delay is left uncancelled.
    /// </summary>
    private CancellationTokenSource? _updateFiltersTokenSource;
    /// <summary>
    /// Guards reading, cancelling and replacing _updateFiltersTokenSource, so two overlapping
    /// schedule calls cannot both cancel the same old source and each leave a live delay behind.
    /// </summary>
    private readonly Lock _updateLock = new Lock();

    /// <summary>
    /// 渲染线程可直接读取的 AI 设置快照。UI 线程保存草稿后发布不可变副本。
    /// </summary>
    private CameraAiRuntimeSettings _aiRuntimeSettings;

    /// <summary>
    /// Field initializers such as _aiProvider = "auto" and _aiBackgroundMode = 3 have already run
    /// when this body executes, so the snapshot published at its end carries those defaults. No
    /// event fires during construction because _isInitializing starts out true.
    /// </summary>
    public CameraEffectsSettings()
    {
        _resetImageCorrectionCommand = new Command(ResetImageCorrection);
        _selectLutFileCommand = new AsyncCommand(SelectLutFileAsync);
        // The clear commands assign null through the public setters, so the derived file name, the
        // Has* flag, the absolute path and the filter refresh all follow, exactly as for a picked
        // file.
        _clearLutCommand = new Command(() => LutFilePath = null);

        _selectMaskFileCommand = new AsyncCommand(SelectMaskFileAsync);
        _clearMaskCommand = new Command(() => MaskFilePath = null);

        _selectAiBackgroundImageCommand = new AsyncCommand(SelectAiBackgroundImageAsync);
        _clearAiBackgroundImageCommand = new Command(() => AiBackgroundImagePath = null);

        // Publishing here means CaptureAiRuntimeSettings returns a complete snapshot before any
        // load or AI edit has happened.
        PublishAiRuntimeSettings();
    }

    /// <summary>
    /// 启用绿幕抠图效果。
    /// </summary>
    public bool EnableChromakey
    {
        get => _enableChromakey;
        set
        {
            // Toggles like this one call UpdateFilters directly instead of going through the 30 ms
            // debounce, and only when SetProperty reports a change.
            if (SetProperty(ref _enableChromakey, value))
            {
                UpdateFilters();
            }
        }
    }

    /// <summary>
    /// 色度键颜色。
    /// </summary>
    public Color ChromakeyColor
    {
        get => _chromakeyColor;
        set
        {
            // UpdateFilters runs after SetProperty whatever its result, so assigning the same
            // color again still raises FiltersChanged once initialization is over.
            SetProperty(ref _chromakeyColor, value);
            UpdateFilters();
        }
    }

    /// <summary>
    /// 色度键混合参数。
    /// </summary>
    public double Blend
    {
        get => _blend;
        set
        {
            // Out-of-range input is clamped into [0, 0.5], and a NaN or infinity falls back to the
            // current _blend, so the stored value stays as it was. Example: 0.8 stores 0.5.
            double normalized = NormalizeFinite(value, 0, 0.5, _blend);
            if (SetProperty(ref _blend, normalized))
            {
                // Continuous values go through ScheduleUpdateFilters, so a slider drag ends in one
                // FiltersChanged after 30 ms without further changes, not one per tick.
                ScheduleUpdateFilters();
            }
        }
    }

    /// <summary>
    /// 色度键相似度阈值。
    /// </summary>
    public double Similarity
    {
        get => _similarity;
        set
        {
            // The lower bound is 0.001 rather than 0, so an input of 0 or below stores 0.001.
            double normalized = NormalizeFinite(value, 0.001, 0.5, _similarity);
            if (SetProperty(ref _similarity, normalized))
            {
                ScheduleUpdateFilters();
            }
        }
    }

    /// <summary>
    /// 构图背景色。
    /// </summary>
    public Color BackgroundColor
    {
        get => _backgroundColor;
        set
        {
            // The background color only feeds the BackgroundBrush binding. It neither schedules a
            // filter update nor raises FiltersChanged.
            if (SetProperty(ref _backgroundColor, value))
            {
                OnPropertyChanged(nameof(BackgroundBrush));
            }
        }
    }

    /// <summary>
    /// 构图背景色画刷。
    /// </summary>
    public IBrush BackgroundBrush => _backgroundColor.ToBrush();

    /// <summary>
    /// 启用导出镜像。
    /// </summary>
    public bool EnableMirroredCamera
    {
        get => _enableMirroredCamera;
        set
        {
            if (SetProperty(ref _enableMirroredCamera, value))
            {
                UpdateFilters();
            }
        }
    }

    /// <summary>
    /// 启用图像校正。
    /// </summary>
    public bool EnableImageCorrection
    {
        get => _enableImageCorrection;
        set
        {
            // Switching correction on or off leaves the stored values alone. HasImageCorrection
            // looks only at those values and ignores this flag.
            if (SetProperty(ref _enableImageCorrection, value))
            {
                UpdateFilters();
            }
        }
    }

    /// <summary>
    /// 亮度。
    /// </summary>
    public double Brightness
    {
        get => _brightness;
        set
        {
            // Every image-correction setter also raises HasImageCorrection, because that property
            // is computed from all eleven correction values and has no backing field to change on
            // its own.
            double normalized = NormalizeFinite(value, -1, 1, _brightness);
            if (SetProperty(ref _brightness, normalized))
            {
                OnPropertyChanged(nameof(HasImageCorrection));
                ScheduleUpdateFilters();
            }
        }
    }

    /// <summary>
    /// 对比度。
    /// </summary>
    public double Contrast
    {
        get => _contrast;
        set
        {
            double normalized = NormalizeFinite(value, 0, 2, _contrast);
            if (SetProperty(ref _contrast, normalized))
            {
                OnPropertyChanged(nameof(HasImageCorrection));
                ScheduleUpdateFilters();
            }
        }
    }

        /// <summary>
        /// 饱和度。
        /// </summary>
        public double Saturation
        {
            get => _saturation;
            set
            {
                double normalized = NormalizeFinite(value, 0, 2, _saturation);
                if (SetProperty(ref _saturation, normalized))
                {
                    OnPropertyChanged(nameof(HasImageCorrection));
                    ScheduleUpdateFilters();
                }
            }
        }

        /// <summary>
        /// 伽马。
        /// </summary>
        public double Gamma
        {
            get => _gamma;
            set
            {
                // The floor is 0.1, so 0 or a negative gamma stores 0.1.
                double normalized = NormalizeFinite(value, 0.1, 3, _gamma);
                if (SetProperty(ref _gamma, normalized))
                {
                    OnPropertyChanged(nameof(HasImageCorrection));
                    ScheduleUpdateFilters();
                }
            }
        }

        /// <summary>
        /// 色调。
        /// </summary>
        public double Hue
        {
            get => _hue;
            set
            {
                // Hue is clamped, not wrapped around. Example: 200 stores 180 and -270 stores
                // -180.
                double normalized = NormalizeFinite(value, -180, 180, _hue);
                if (SetProperty(ref _hue, normalized))
                {
                    OnPropertyChanged(nameof(HasImageCorrection));
                    ScheduleUpdateFilters();
                }
            }
        }

        /// <summary>
        /// 锐化。
        /// </summary>

        public double Sharpness
        {
            get => _sharpness;
            set
            {
                double normalized = NormalizeFinite(value, 0, 1, _sharpness);
                if (SetProperty(ref _sharpness, normalized))
                {
                    OnPropertyChanged(nameof(HasImageCorrection));
                    ScheduleUpdateFilters();
                }
            }
        }

        /// <summary>
        /// Temperature and tint are offsets in [-1, 1] with 0 as neutral, and HasImageCorrection
        /// counts them as active beyond 0.001.
        /// </summary>
        public double WhiteBalanceTemperature
        {
            get => _whiteBalanceTemperature;
            set
            {
                double normalized = NormalizeFinite(value, -1, 1, _whiteBalanceTemperature);
                if (SetProperty(ref _whiteBalanceTemperature, normalized))
                {
                    OnPropertyChanged(nameof(HasImageCorrection));
                    ScheduleUpdateFilters();
                }
            }
        }

        public double WhiteBalanceTint
        {
            get => _whiteBalanceTint;
            set
            {
                double normalized = NormalizeFinite(value, -1, 1, _whiteBalanceTint);
                if (SetProperty(ref _whiteBalanceTint, normalized))
                {
                    OnPropertyChanged(nameof(HasImageCorrection));
                    ScheduleUpdateFilters();
                }
            }
        }

        /// <summary>
        /// The per-channel gains live in [0, 2] and start at the neutral 1.0 through explicit
        /// initializers. LoadFrom falls back to 1.0 for non-finite values.
        /// </summary>
        private double _redChannelBalance = 1.0;
        public double RedChannelBalance
        {
            get => _redChannelBalance;
            set
            {
                double normalized = NormalizeFinite(value, 0, 2.0, _redChannelBalance);
                if (SetProperty(ref _redChannelBalance, normalized))
                {
                    OnPropertyChanged(nameof(HasImageCorrection));
                    ScheduleUpdateFilters();
                }
            }
        }

        private double _greenChannelBalance = 1.0;
        public double GreenChannelBalance
        {
            get => _greenChannelBalance;
            set
            {
                double normalized = NormalizeFinite(value, 0, 2.0, _greenChannelBalance);
                if (SetProperty(ref _greenChannelBalance, normalized))
                {
                    OnPropertyChanged(nameof(HasImageCorrection));
                    ScheduleUpdateFilters();
                }
            }
        }

        private double _blueChannelBalance = 1.0;
        public double BlueChannelBalance
        {
            get => _blueChannelBalance;
            set
            {
                double normalized = NormalizeFinite(value, 0, 2.0, _blueChannelBalance);
                if (SetProperty(ref _blueChannelBalance, normalized))
                {
                    OnPropertyChanged(nameof(HasImageCorrection));
                    ScheduleUpdateFilters();
                }
            }
        }

        /// <summary>
        /// True when any correction value sits away from its neutral point by more than a
        /// tolerance: 0.001 for most values, 0.1 degrees for Hue and 0.01 for Sharpness. Example:
        /// Hue 0.05 with everything else neutral gives false, while Contrast 1.002 gives true.
        /// </summary>
        public bool HasImageCorrection
            => Math.Abs(Brightness - 0.0) > 0.001 ||
               Math.Abs(Contrast - 1.0) > 0.001 ||
               Math.Abs(Saturation - 1.0) > 0.001 ||
               Math.Abs(Gamma - 1.0) > 0.001 ||
               Math.Abs(Hue) > 0.1 ||
               Math.Abs(Sharpness) > 0.01 ||
               Math.Abs(WhiteBalanceTemperature) > 0.001 ||
               Math.Abs(WhiteBalanceTint) > 0.001 ||
               Math.Abs(RedChannelBalance - 1.0) > 0.001 ||
               Math.Abs(GreenChannelBalance - 1.0) > 0.001 ||
               Math.Abs(BlueChannelBalance - 1.0) > 0.001;

        /// <summary>
        /// Bound to a reset button. The command is built once in the constructor and exposed
        /// read-only.
        /// </summary>
        public ICommand ResetImageCorrectionCommand => _resetImageCorrectionCommand;
        private readonly ICommand _resetImageCorrectionCommand;

        /// <summary>
        /// Assigns through the public setters, so clamping, HasImageCorrection notifications and
        /// scheduling all run. Each setter restarts the 30 ms debounce, so the eleven assignments
        /// end in at most one FiltersChanged. Setters whose value is already neutral report no
        /// change and schedule nothing.
        /// </summary>
        private void ResetImageCorrection()
        {
            Brightness = 0.0;
            Contrast = 1.0;
            Saturation = 1.0;
            Gamma = 1.0;
            Hue = 0.0;
            Sharpness = 0.0;
            WhiteBalanceTemperature = 0.0;
            WhiteBalanceTint = 0.0;
            RedChannelBalance = 1.0;
            GreenChannelBalance = 1.0;
            BlueChannelBalance = 1.0;
        }

    /// <summary>
    /// Import/Export root for relative camera resources. Empty means project-bundle root.
    /// </summary>
    public string ResourceBasePath
    {
        get => _resourceBasePath;
        set
        {
            // Null is stored as an empty string, so the resolver and equality checks always
            // receive a non-null base.
            string normalized = value ?? string.Empty;
            if (!SetProperty(ref _resourceBasePath, normalized)) return;

            // The absolute paths are derived from this base, so they are announced again. The AI
            // snapshot embeds the resolved background image path, so it is rebuilt as well and
            // subscribers are told.
            OnPropertyChanged(nameof(AbsoluteLutFilePath));
            OnPropertyChanged(nameof(AbsoluteMaskFilePath));
            OnPropertyChanged(nameof(AbsoluteAiBackgroundImagePath));
            PublishAiRuntimeSettings();
            RaiseAiChanged();
        }
    }

    public bool EnableLut
    {
        get => _enableLut;
        set
        {
            if (SetProperty(ref _enableLut, value))
            {
                UpdateFilters();
            }
        }
    }

    public string? LutFilePath
    {
        get => _lutFilePath;
        set
        {
            // Only a real change announces the derived LutFileName, HasLut and AbsoluteLutFilePath
            // and schedules a filter update.
            if (SetProperty(ref _lutFilePath, value))
            {
                OnPropertyChanged(nameof(LutFileName));
                OnPropertyChanged(nameof(HasLut));
                OnPropertyChanged(nameof(AbsoluteLutFilePath));
                ScheduleUpdateFilters();
            }
        }
    }

    /// <summary>
    /// Null or empty gives an empty string, otherwise the last path segment. Example:
    /// "/luts/warm.cube" gives "warm.cube".
    /// </summary>
    public string LutFileName => !String.IsNullOrEmpty(_lutFilePath) ? Path.GetFileName(_lutFilePath) : "";

    public bool HasLut => !String.IsNullOrEmpty(_lutFilePath);

    /// <summary>
    /// Resolved through CameraProperties.ResolveResourcePath on every read, so a change of
    /// ResourceBasePath shows up without touching the stored relative path.
    /// </summary>
    public string AbsoluteLutFilePath => CameraProperties.ResolveResourcePath(_resourceBasePath, _lutFilePath);
    /// <summary>
    /// Empty by default. The ResourceBasePath setter turns null into empty, and LoadFrom only
    /// assigns a non-null value here.
    /// </summary>
    private string _resourceBasePath = String.Empty;

    private double _lutAmount = 1.0;
    public double LutAmount
    {
        get => _lutAmount;
        set
        {
            // Mix amount clamped to [0, 1] and debounced like the other sliders. LoadFrom falls
            // back to 1.0 for non-finite values.
            double normalized = NormalizeFinite(value, 0, 1, _lutAmount);
            if (SetProperty(ref _lutAmount, normalized))
            {
                ScheduleUpdateFilters();
            }
        }
    }

    private readonly ICommand _selectLutFileCommand;
    public ICommand SelectLutFileCommand => _selectLutFileCommand;

    private readonly ICommand _clearLutCommand;
    public ICommand ClearLutCommand => _clearLutCommand;

    /// <summary>
    /// Opens a single-file picker filtered to .cube files, with an all-files fallback, and stores
    /// the chosen path through LutFilePath so all of its notifications fire.
    /// </summary>
    private async Task SelectLutFileAsync()
    {
        // A picker needs a top-level window. Outside a classic desktop lifetime, or before
        // MainWindow exists, the method returns and nothing changes.
        var topLevel = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (topLevel == null) return;

        var storageProvider = topLevel.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = LocalizationManager.Instance.Get("CameraLutPickerTitle"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("CUBE LUT") { Patterns = new[] { "*.cube" } },
                new FilePickerFileType("All files") { Patterns = new[] { "*" } }
            }
        };

        // Cancelling the dialog yields an empty list, so LutFilePath is left unchanged. Otherwise
        // the local filesystem path of the first file is stored.
        var result = await storageProvider.OpenFilePickerAsync(options);
        if (result.Count > 0)
        {
            LutFilePath = result[0].Path.LocalPath;
        }
    }

    public bool EnableGpuDenoise
    {
        get => _enableGpuDenoise;
        set
        {
            // Unlike the chromakey and LUT toggles, this switch goes through the 30 ms debounce
            // instead of calling UpdateFilters directly.
            if (SetProperty(ref _enableGpuDenoise, value))
            {
                ScheduleUpdateFilters();
            }
        }
    }

    private double _denoiseSigma = 2.0;
    public double DenoiseSigma
    {
        get => _denoiseSigma;
        set
        {
            // Sigma is kept in [0.5, 5.0], and LoadFrom falls back to 2.0 for a non-finite sigma.
            double normalized = NormalizeFinite(value, 0.5, 5.0, _denoiseSigma);
            if (SetProperty(ref _denoiseSigma, normalized))
            {
                ScheduleUpdateFilters();
            }
        }
    }

    private double _denoiseThreshold = 0.05;
    public double DenoiseThreshold
    {
        get => _denoiseThreshold;
        set
        {
            // The threshold is kept in [0.01, 0.2]. Example: 0.5 stores 0.2.
            double normalized = NormalizeFinite(value, 0.01, 0.2, _denoiseThreshold);
            if (SetProperty(ref _denoiseThreshold, normalized))
            {
                ScheduleUpdateFilters();
            }
        }
    }

    /// <summary>
    /// Defaults to "auto" here, but LoadFrom stores an empty string when the DTO has no provider.
    /// </summary>
    private string _aiProvider = "auto";
    /// <summary>
    /// Preferred AI execution provider.
    /// </summary>
    public string AiProvider
    {
        get => _aiProvider;
        set
        {
            // AI setters rebuild the runtime snapshot before raising AiSettingsChanged, so a
            // subscriber that calls CaptureAiRuntimeSettings from its handler already sees the new
            // value. They never raise FiltersChanged.
            if (SetProperty(ref _aiProvider, value))
            {
                PublishAiRuntimeSettings();
                RaiseAiChanged();
            }
        }
    }

    private bool _enableAiBackgroundRemoval;
    public bool EnableAiBackgroundRemoval
    {
        get => _enableAiBackgroundRemoval;
        set
        {
            if (SetProperty(ref _enableAiBackgroundRemoval, value))
            {
                PublishAiRuntimeSettings();
                // HasAiEffects is announced after publishing because it reads the snapshot, not
                // the field.
                OnPropertyChanged(nameof(HasAiEffects));
                RaiseAiChanged();
            }
        }
    }

    private bool _aliceBackgroundControlEnabled;

    /// <summary>
    /// Whether Alice may temporarily override <see cref="EnableAiBackgroundRemoval"/>.
    /// </summary>
    public bool AliceBackgroundControlEnabled
    {
        get => _aliceBackgroundControlEnabled;
        set
        {
            // This flag is saved and loaded but is not part of CameraAiRuntimeSettings, so it
            // raises AiSettingsChanged without rebuilding the snapshot.
            if (SetProperty(ref _aliceBackgroundControlEnabled, value))
            {
                RaiseAiChanged();
            }
        }
    }

    private int _aiQuality = 1;
    public int AiQuality
    {
        get => _aiQuality;
        set
        {
            // Negative values are ignored outright and the old quality stays, while values above 2
            // are capped at 2. Example: -1 keeps the current 1 and 7 stores 2. LoadFrom clamps
            // instead, turning -1 into 0.
            if (value < 0) return;
            if (SetProperty(ref _aiQuality, Math.Min(value, 2)))
            {
                PublishAiRuntimeSettings();
                RaiseAiChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 3, the highest mode the setter accepts.
    /// </summary>
    private int _aiBackgroundMode = 3;
    public int AiBackgroundMode
    {
        get => _aiBackgroundMode;
        set
        {
            // Same rule as AiQuality with a cap of 3: negatives leave the mode unchanged and 9
            // stores 3.
            if (value < 0) return;
            if (SetProperty(ref _aiBackgroundMode, Math.Min(value, 3)))
            {
                PublishAiRuntimeSettings();
                RaiseAiChanged();
            }
        }
    }

    private double _aiBackgroundBlurStrength = 0.5;
    public double AiBackgroundBlurStrength
    {
        get => _aiBackgroundBlurStrength;
        set
        {
            // Clamped to [0, 1]. A non-finite value keeps the current strength, and LoadFrom falls
            // back to 0.5.
            double normalized = NormalizeFinite(value, 0, 1, _aiBackgroundBlurStrength);
            if (SetProperty(ref _aiBackgroundBlurStrength, normalized))
            {
                PublishAiRuntimeSettings();
                RaiseAiChanged();
            }
        }
    }

    private string? _aiBackgroundImagePath;
    public string? AiBackgroundImagePath
    {
        get => _aiBackgroundImagePath;
        set
        {
            // Returns early when nothing changed, so the derived properties and the snapshot are
            // only refreshed on a real change.
            if (!SetProperty(ref _aiBackgroundImagePath, value)) return;
            OnPropertyChanged(nameof(AbsoluteAiBackgroundImagePath));
            OnPropertyChanged(nameof(AiBackgroundImageFileName));
            OnPropertyChanged(nameof(HasAiBackgroundImage));
            PublishAiRuntimeSettings();
            RaiseAiChanged();
        }
    }

    /// <summary>
    /// Uses the same resolver and base as the snapshot, so the UI shows the path the render side
    /// will use.
    /// </summary>
    public string? AbsoluteAiBackgroundImagePath => CameraProperties.ResolveResourcePath(_resourceBasePath, _aiBackgroundImagePath);

    public string AiBackgroundImageFileName => !String.IsNullOrEmpty(_aiBackgroundImagePath) ? Path.GetFileName(_aiBackgroundImagePath) : "";

    public bool HasAiBackgroundImage => !String.IsNullOrEmpty(_aiBackgroundImagePath);

    private readonly ICommand _selectAiBackgroundImageCommand;
    public ICommand SelectAiBackgroundImageCommand => _selectAiBackgroundImageCommand;

    private readonly ICommand _clearAiBackgroundImageCommand;
    public ICommand ClearAiBackgroundImageCommand => _clearAiBackgroundImageCommand;

    /// <summary>
    /// Same picker flow as the LUT picker, but limited to common image extensions with no all-files
    /// entry. The result goes through AiBackgroundImagePath, which also republishes the snapshot.
    /// </summary>
    private async Task SelectAiBackgroundImageAsync()
    {
        var topLevel = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (topLevel == null) return;

        var storageProvider = topLevel.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = LocalizationManager.Instance.Get("CameraBackgroundPickerTitle"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Images") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp" } }
            }
        };

        var result = await storageProvider.OpenFilePickerAsync(options);
        if (result.Count > 0)
        {
            AiBackgroundImagePath = result[0].Path.LocalPath;
        }
    }

    /// <summary>
    /// Defaults to green. LoadFrom replaces it with the ARGB bytes stored in the DTO.
    /// </summary>
    private Color _aiBackgroundColor = Avalonia.Media.Colors.Green;
    public Color AiBackgroundColor
    {
        get => _aiBackgroundColor;
        set
        {
            if (SetProperty(ref _aiBackgroundColor, value))
            {
                PublishAiRuntimeSettings();
                RaiseAiChanged();
            }
        }
    }

    private double _aiTemporalSmoothing = 0.4;
    public double AiTemporalSmoothing
    {
        get => _aiTemporalSmoothing;
        set
        {
            // The upper bound is 0.95, not 1.0. Example: 1.0 stores 0.95, and LoadFrom falls back
            // to 0.4.
            double normalized = NormalizeFinite(value, 0.0, 0.95, _aiTemporalSmoothing);
            if (SetProperty(ref _aiTemporalSmoothing, normalized))
            {
                PublishAiRuntimeSettings();
                RaiseAiChanged();
            }
        }
    }

    private int _aiMaskThresholdU8;
    public int AiMaskThresholdU8
    {
        get => _aiMaskThresholdU8;
        set
        {
            // Byte-ranged threshold: 300 stores 255 and -5 stores 0. Unlike AiQuality, negatives
            // are clamped rather than ignored.
            int normalized = Math.Clamp(value, 0, 255);
            if (SetProperty(ref _aiMaskThresholdU8, normalized))
            {
                PublishAiRuntimeSettings();
                RaiseAiChanged();
            }
        }
    }

    private int _aiMaskDilateIters;
    public int AiMaskDilateIters
    {
        get => _aiMaskDilateIters;
        set
        {
            // Iteration count clamped to 0..3.
            int normalized = Math.Clamp(value, 0, 3);
            if (SetProperty(ref _aiMaskDilateIters, normalized))
            {
                PublishAiRuntimeSettings();
                RaiseAiChanged();
            }
        }
    }

    private int _aiMaskBlurRadius;
    public int AiMaskBlurRadius
    {
        get => _aiMaskBlurRadius;
        set
        {
            // Radius clamped to 0..16.
            int normalized = Math.Clamp(value, 0, 16);
            if (SetProperty(ref _aiMaskBlurRadius, normalized))
            {
                PublishAiRuntimeSettings();
                RaiseAiChanged();
            }
        }
    }

    private double _aiMaskShaderThreshold;
    public double AiMaskShaderThreshold
    {
        get => _aiMaskShaderThreshold;
        set
        {
            // Kept in [0, 0.5], with 0 as the LoadFrom fallback.
            double normalized = NormalizeFinite(value, 0.0, 0.5, _aiMaskShaderThreshold);
            if (SetProperty(ref _aiMaskShaderThreshold, normalized))
            {
                PublishAiRuntimeSettings();
                RaiseAiChanged();
            }
        }
    }

    private double _aiEdgeSharpness;
    public double AiEdgeSharpness
    {
        get => _aiEdgeSharpness;
        set
        {
            // Kept in [0, 1], with 0 as the LoadFrom fallback.
            double normalized = NormalizeFinite(value, 0.0, 1.0, _aiEdgeSharpness);
            if (SetProperty(ref _aiEdgeSharpness, normalized))
            {
                PublishAiRuntimeSettings();
                RaiseAiChanged();
            }
        }
    }

    /// <summary>
    /// Computed from the published snapshot rather than the fields, so it matches what the render
    /// thread sees. Only background removal and auto-framing count; AI denoise does not.
    /// </summary>
    public bool HasAiEffects
    {
        get
        {
            CameraAiRuntimeSettings? settings = CaptureAiRuntimeSettings();
            return settings is not null &&
                   (settings.BackgroundRemovalEnabled || settings.AutoFrameEnabled);
        }
    }

    private bool _enableAiAutoFrame;
    public bool EnableAiAutoFrame
    {
        get => _enableAiAutoFrame;
        set
        {
            // Auto-framing feeds HasAiEffects, so besides republishing it announces that property.
            if (!SetProperty(ref _enableAiAutoFrame, value)) return;
            PublishAiRuntimeSettings();
            OnPropertyChanged(nameof(HasAiEffects));
            RaiseAiChanged();
        }
    }

    private bool _enableAiDenoise;
    public bool EnableAiDenoise
    {
        get => _enableAiDenoise;
        set
        {
            // AI denoise is not counted by HasAiEffects, so only the snapshot and the event are
            // refreshed.
            if (!SetProperty(ref _enableAiDenoise, value)) return;
            PublishAiRuntimeSettings();
            RaiseAiChanged();
        }
    }

    private int _aiDenoiseStrength;
    /// <summary>
    /// AI denoise strength in [0, 1].
    /// </summary>
    public int AiDenoiseStrength
    {
        get => _aiDenoiseStrength;
        set
        {
            // As an int clamped to [0, 1], the value can only be 0 or 1. Example: 3 stores 1 and
            // -2 stores 0.
            int clamped = Math.Clamp(value, 0, 1);
            if (!SetProperty(ref _aiDenoiseStrength, clamped)) return;
            PublishAiRuntimeSettings();
            RaiseAiChanged();
        }
    }

    /// <summary>
    /// The auto-frame values start from CameraAutoFrameSettings.Default, so a fresh instance
    /// publishes the same numbers as that default.
    /// </summary>
    private double _aiAutoFrameMaxZoom = CameraAutoFrameSettings.Default.MaxZoom;
    /// <summary>
    /// Maximum scale magnification for the AI auto-frame path; range [1, 4].
    /// </summary>
    public double AiAutoFrameMaxZoom
    {
        get => _aiAutoFrameMaxZoom;
        set
        {
            // Zoom is kept in [1, 4]. Example: 0.5 stores 1.0.
            double normalized = NormalizeFinite(value, 1.0, 4.0, _aiAutoFrameMaxZoom);
            if (!SetProperty(ref _aiAutoFrameMaxZoom, normalized)) return;
            PublishAiRuntimeSettings();
            RaiseAiChanged();
        }
    }

    private double _aiAutoFrameHeadroom = CameraAutoFrameSettings.Default.Headroom;
    /// <summary>Headroom (fraction above the subject in [0, 0.5]).</summary>
    public double AiAutoFrameHeadroom
    {
        get => _aiAutoFrameHeadroom;
        set
        {
            double normalized = NormalizeFinite(value, 0.0, 0.5, _aiAutoFrameHeadroom);
            if (!SetProperty(ref _aiAutoFrameHeadroom, normalized)) return;
            PublishAiRuntimeSettings();
            RaiseAiChanged();
        }
    }

    private double _aiAutoFrameSmoothingSeconds = CameraAutoFrameSettings.Default.SmoothingSeconds;
    /// <summary>Motion-smoothing time constant in seconds, in [0, 2].</summary>
    public double AiAutoFrameSmoothingSeconds
    {
        get => _aiAutoFrameSmoothingSeconds;
        set
        {
            // Smoothing time is kept in [0, 2] seconds. Example: 3 stores 2.0.
            double normalized = NormalizeFinite(value, 0.0, 2.0, _aiAutoFrameSmoothingSeconds);
            if (!SetProperty(ref _aiAutoFrameSmoothingSeconds, normalized)) return;
            PublishAiRuntimeSettings();
            RaiseAiChanged();
        }
    }

    /// <summary>
    /// Raised whenever an AI parameter changes.
    /// </summary>
    public event Action? AiSettingsChanged;

    /// <summary>
    /// Returns the immutable AI runtime snapshot that the render thread reads. Acquires no
    /// UI locks; safe to call from any thread.
    /// </summary>
    public CameraAiRuntimeSettings CaptureAiRuntimeSettings()
    {
        // Pairs with the Volatile.Write in PublishAiRuntimeSettingsUnderLock, so a reader gets
        // either the previous snapshot or the fully built new one.
        return Volatile.Read(ref _aiRuntimeSettings);
    }

    private void PublishAiRuntimeSettings()
    {
        // Setters publish under _loadLock, so a snapshot cannot be built while LoadFrom is halfway
        // through rewriting fields. LoadFrom calls the UnderLock variant itself because it already
        // holds this lock.
        lock (_loadLock)
        {
            PublishAiRuntimeSettingsUnderLock();
        }
    }

    private void PublishAiRuntimeSettingsUnderLock()
    {
        // Copies the current AI fields into a new record and resolves the background image path
        // against _resourceBasePath at this moment. That is why a base path change has to
        // republish.
        var snapshot = new CameraAiRuntimeSettings(
            _aiProvider,
            _enableAiBackgroundRemoval,
            _aiQuality,
            _aiBackgroundMode,
            _aiBackgroundBlurStrength,
            CameraProperties.ResolveResourcePath(_resourceBasePath, _aiBackgroundImagePath),
            _aiBackgroundColor,
            _aiTemporalSmoothing,
            _aiMaskThresholdU8,
            _aiMaskDilateIters,
            _aiMaskBlurRadius,
            _aiMaskShaderThreshold,
            _aiEdgeSharpness)
        {
            AutoFrameEnabled = _enableAiAutoFrame,
            DenoiseEnabled = _enableAiDenoise,
            DenoiseStrength = _aiDenoiseStrength,
        };
        // Auto-frame settings start from CameraAutoFrameSettings.Default and overwrite three
        // members, so any other members keep their defaults. The stored doubles are narrowed to
        // float here.
        snapshot = snapshot with
        {
            AutoFrameSettings = CameraAutoFrameSettings.Default with
            {
                MaxZoom = (float)_aiAutoFrameMaxZoom,
                Headroom = (float)_aiAutoFrameHeadroom,
                SmoothingSeconds = (float)_aiAutoFrameSmoothingSeconds,
            },
        };
        // The swap is one reference write done after the record is fully built, so
        // CaptureAiRuntimeSettings never returns a partly filled snapshot.
        Volatile.Write(ref _aiRuntimeSettings, snapshot);
    }

    /// <summary>
    /// Raises <see cref="AiSettingsChanged"/> only when not in the initialization or load
    /// lifecycle. Suppression is through field initializing state, not event unsubscribe,
    /// to avoid races with subscribers that attached before initialization.
    /// </summary>
    private void RaiseAiChanged()
    {
        // Suppressed during construction and loads through the flag, so subscribers stay attached
        // and get no event for intermediate states.
        if (_isInitializing) return;
        InvokeObservers(AiSettingsChanged, nameof(AiSettingsChanged));
    }

    /// <summary>
    /// Public entry point for UI code that mutates an AI field without going through its
    /// setter. Notifies subscribers unless the editor is still initializing.
    /// </summary>
    public void NotifyAiRuntimeChanged()
    {
        // Only raises the event. The snapshot is not rebuilt here, so CaptureAiRuntimeSettings
        // reflects a value only after one of the publishing paths has run.
        RaiseAiChanged();
    }

    private string? _maskFilePath;
    public string? MaskFilePath
    {
        get => _maskFilePath;
        set
        {
            // Mirrors LutFilePath: the derived name, flag and absolute path are announced and a
            // filter update is debounced.
            if (SetProperty(ref _maskFilePath, value))
            {
                OnPropertyChanged(nameof(MaskFileName));
                OnPropertyChanged(nameof(HasMask));
                OnPropertyChanged(nameof(AbsoluteMaskFilePath));
                ScheduleUpdateFilters();
            }
        }
    }

    public string MaskFileName => !String.IsNullOrEmpty(_maskFilePath) ? Path.GetFileName(_maskFilePath) : "";

    public bool HasMask => !String.IsNullOrEmpty(_maskFilePath);

    /// <summary>
    /// Resolved through CameraProperties.ResolveResourcePath against the current base on every
    /// read.
    /// </summary>
    public string AbsoluteMaskFilePath => CameraProperties.ResolveResourcePath(_resourceBasePath, _maskFilePath);

    private double _maskOpacity = 1.0;
    public double MaskOpacity
    {
        get => _maskOpacity;
        set
        {
            // Opacity is kept in [0, 1]. A non-finite value keeps the current opacity, and
            // LoadFrom falls back to 1.0.
            double normalized = NormalizeFinite(value, 0, 1, _maskOpacity);
            if (SetProperty(ref _maskOpacity, normalized))
            {
                ScheduleUpdateFilters();
            }
        }
    }

    private readonly ICommand _selectMaskFileCommand;
    public ICommand SelectMaskFileCommand => _selectMaskFileCommand;

    private readonly ICommand _clearMaskCommand;
    public ICommand ClearMaskCommand => _clearMaskCommand;

    /// <summary>
    /// Picks an overlay image the same way the background picker does and stores it through
    /// MaskFilePath.
    /// </summary>
    private async Task SelectMaskFileAsync()
    {
        var topLevel = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (topLevel == null) return;

        var storageProvider = topLevel.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = LocalizationManager.Instance.Get("CameraOverlayPickerTitle"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Images") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp" } }
            }
        };

        var result = await storageProvider.OpenFilePickerAsync(options);
        if (result.Count > 0)
        {
            MaskFilePath = result[0].Path.LocalPath;
        }
    }

    /// <summary>
    /// The backing field is declared near _loadLock. This switch is debounced like the key sliders.
    /// </summary>
    public bool EnableColorKey
    {
        get => _enableColorKey;
        set
        {
            if (SetProperty(ref _enableColorKey, value))
            {
                ScheduleUpdateFilters();
            }
        }
    }

    private Color _colorKeyColor = Avalonia.Media.Colors.Green;
    public Color ColorKeyColor
    {
        get => _colorKeyColor;
        set
        {
            if (SetProperty(ref _colorKeyColor, value))
            {
                ScheduleUpdateFilters();
            }
        }
    }

    private double _colorKeySimilarity = 0.15;
    public double ColorKeySimilarity
    {
        get => _colorKeySimilarity;
        set
        {
            // The floor is 0.001, so 0 stores 0.001. The default and LoadFrom fallback is 0.15.
            double normalized = NormalizeFinite(value, 0.001, 1.0, _colorKeySimilarity);
            if (SetProperty(ref _colorKeySimilarity, normalized))
            {
                ScheduleUpdateFilters();
            }
        }
    }

    private double _colorKeySmoothness = 0.1;
    public double ColorKeySmoothness
    {
        get => _colorKeySmoothness;
        set
        {
            // Kept in [0, 0.5], with 0.1 as the default and LoadFrom fallback.
            double normalized = NormalizeFinite(value, 0, 0.5, _colorKeySmoothness);
            if (SetProperty(ref _colorKeySmoothness, normalized))
            {
                ScheduleUpdateFilters();
            }
        }
    }

    public bool EnableLumaKey
    {
        get => _enableLumaKey;
        set
        {
            if (SetProperty(ref _enableLumaKey, value))
            {
                ScheduleUpdateFilters();
            }
        }
    }

    private double _lumaKeyMin = 0.0;
    public double LumaKeyMin
    {
        get => _lumaKeyMin;
        set
        {
            // Clamped to [0, 1] and then capped at the current maximum, keeping LumaKeyMin <=
            // LumaKeyMax. Example: with max 0.6, setting 0.9 stores 0.6.
            double normalized = Math.Min(NormalizeFinite(value, 0, 1, _lumaKeyMin), _lumaKeyMax);
            if (SetProperty(ref _lumaKeyMin, normalized))
            {
                ScheduleUpdateFilters();
            }
        }
    }

    private double _lumaKeyMax = 1.0;
    public double LumaKeyMax
    {
        get => _lumaKeyMax;
        set
        {
            // Clamped to [0, 1] and then raised to the current minimum. Example: with min 0.4,
            // setting 0.1 stores 0.4.
            double normalized = Math.Max(NormalizeFinite(value, 0, 1, _lumaKeyMax), _lumaKeyMin);
            if (SetProperty(ref _lumaKeyMax, normalized))
            {
                ScheduleUpdateFilters();
            }
        }
    }

    private double _lumaKeySmoothness = 0.05;
    public double LumaKeySmoothness
    {
        get => _lumaKeySmoothness;
        set
        {
            // Kept in [0, 0.5], with 0.05 as the default and LoadFrom fallback.
            double normalized = NormalizeFinite(value, 0, 0.5, _lumaKeySmoothness);
            if (SetProperty(ref _lumaKeySmoothness, normalized))
            {
                ScheduleUpdateFilters();
            }
        }
    }

    /// <summary>
    /// Starts true, so nothing is raised while the owner wires handlers. It is volatile because
    /// LoadFrom rewrites it and the event raisers read it.
    /// </summary>
    private volatile bool _isInitializing = true;
    /// <summary>
    /// Serializes snapshot publishing with LoadFrom's bulk field writes.
    /// </summary>
    private readonly Lock _loadLock = new();
    private bool _enableColorKey;
    private bool _enableLumaKey;
    /// <summary>
    /// Counts LoadFrom calls in progress. It is changed only through Interlocked.
    /// </summary>
    private int _loadDepth;

    private void ScheduleUpdateFilters()
    {
        // Held for the whole swap, so cancelling the old source and installing the new one happen
        // as one step.
        using (_updateLock.EnterScope())
        {
            var oldCts = _updateFiltersTokenSource;
            // The old delay is cancelled before its source is disposed, so its continuation finds
            // the token cancelled and does nothing.
            oldCts?.Cancel();
            oldCts?.Dispose();

            _updateFiltersTokenSource = new CancellationTokenSource();
            var token = _updateFiltersTokenSource.Token;

            // The continuation has no options, so it runs whether the delay finished or was
            // cancelled, which is why the token is checked again. Only an uncancelled delay
            // marshals UpdateFilters onto the UI thread. Example: three slider ticks 10 ms apart
            // cancel the first two delays and give one FiltersChanged about 30 ms after the third.
            _ = Task.Delay(30, token).ContinueWith(_ =>
            {
                if (!token.IsCancellationRequested)
                {
                    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(UpdateFilters);
                }
            }, TaskScheduler.Default);
        }
    }

    internal void UpdateFilters()
    {
        // Both the immediate and the debounced paths end here, so suppression during
        // initialization covers them both.
        if (!_isInitializing) InvokeObservers(FiltersChanged, nameof(FiltersChanged));
    }

    /// <summary>
    /// Calls each handler in the invocation list separately, so an exception from one is swallowed
    /// and the rest still run. A plain multicast invoke would stop at the first throwing handler.
    /// </summary>
    private static void InvokeObservers(Action? observers, string eventName)
    {
        if (observers is null) return;
        foreach (Action observer in observers.GetInvocationList().Cast<Action>())
        {
            try
            {
                observer();
            }
            catch (Exception)
            {
                // A bad UI observer must not abort the model mutation or sibling observers.
            }
        }
    }

    /// <summary>
    /// Project loads may deserialize a complete camera effect graph and replace many camera
    /// AI fields. Keep PropertyChanged visible through that wire, but coalesce per-field
    /// render/preview work until the complete model and its runtime snapshot are published.
    /// </summary>
    /// <param name="dto">The effects DTO to load.</param>
    /// <param name="resourceBasePath">Optional project directory different from ResourceBasePath.</param>
    public void LoadFrom(CameraEffectsDto dto, string? resourceBasePath = null)
    {
        // Checked before the depth counter is touched, so a null DTO throws without entering
        // initializing mode.
        ArgumentNullException.ThrowIfNull(dto);
        // Depth counting lets overlapping loads nest. Each entry raises the depth and forces
        // initializing mode, and only the last one to leave clears the flag.
        Interlocked.Increment(ref _loadDepth);
        _isInitializing = true;
        try
        {
            using (_loadLock.EnterScope())
            {
                // A null argument keeps the current base. The field is assigned directly, so
                // ResourceBasePath's own notifications are replaced by the bulk announcement after
                // the lock.
                if (resourceBasePath is not null)
                {
                    _resourceBasePath = resourceBasePath;
                }

                // A DTO without an explicit flag turns correction on only when its raw values are
                // non-neutral. Example: Gamma 1.2 gives true, all-neutral values give false.
                _enableImageCorrection = dto.EnableImageCorrection ?? HasNonNeutralImageCorrection(dto);
                // Fields are written directly, bypassing the setters. A non-finite value falls
                // back to a fixed default rather than the current value as the setters do.
                // Example: a NaN Contrast loads as 1.0.
                _brightness = NormalizeFinite(dto.Brightness, -1, 1, 0.0);
                _contrast = NormalizeFinite(dto.Contrast, 0, 2, 1.0);
                _saturation = NormalizeFinite(dto.Saturation, 0, 2, 1.0);
                _gamma = NormalizeFinite(dto.Gamma, 0.1, 3, 1.0);
                _hue = NormalizeFinite(dto.Hue, -180, 180, 0.0);
                _sharpness = NormalizeFinite(dto.Sharpness, 0, 1, 0.0);
                _whiteBalanceTemperature = NormalizeFinite(dto.WhiteBalanceTemperature, -1, 1, 0.0);
                _whiteBalanceTint = NormalizeFinite(dto.WhiteBalanceTint, -1, 1, 0.0);
                _redChannelBalance = NormalizeFinite(dto.RedChannelBalance, 0.0, 2.0, 1.0);
                _greenChannelBalance = NormalizeFinite(dto.GreenChannelBalance, 0.0, 2.0, 1.0);
                _blueChannelBalance = NormalizeFinite(dto.BlueChannelBalance, 0.0, 2.0, 1.0);

                _enableMirroredCamera = dto.EnableMirroredCamera;
                _enableChromakey = dto.EnableChromakey;
                // Colors are rebuilt from the four ARGB bytes stored separately in the DTO,
                // matching how SaveTo splits them.
                _chromakeyColor = Color.FromArgb(dto.ChromakeyColorA, dto.ChromakeyColorR, dto.ChromakeyColorG, dto.ChromakeyColorB);
                _backgroundColor = Color.FromArgb(dto.BackgroundColorA, dto.BackgroundColorR, dto.BackgroundColorG, dto.BackgroundColorB);
                _similarity = NormalizeFinite(dto.ChromakeySimilarity, 0.001, 0.5, 0.02);
                _blend = NormalizeFinite(dto.ChromakeyBlend, 0, 0.5, 0.01);

                _enableColorKey = dto.EnableColorKey;
                _colorKeyColor = Color.FromArgb(dto.ColorKeyColorA, dto.ColorKeyColorR, dto.ColorKeyColorG, dto.ColorKeyColorB);
                _colorKeySimilarity = NormalizeFinite(dto.ColorKeySimilarity, 0.001, 1.0, 0.15);
                _colorKeySmoothness = NormalizeFinite(dto.ColorKeySmoothness, 0, 0.5, 0.1);

                _enableLumaKey = dto.EnableLumaKey;
                _lumaKeyMin = NormalizeFinite(dto.LumaKeyMin, 0, 1, 0);
                _lumaKeyMax = NormalizeFinite(dto.LumaKeyMax, 0, 1, 1.0);
                // Same ordering rule as the setters, applied after both ends are read. Example:
                // min 0.8 with max 0.3 loads as min 0.3, max 0.3.
                _lumaKeyMin = Math.Min(_lumaKeyMin, _lumaKeyMax);
                _lumaKeySmoothness = NormalizeFinite(dto.LumaKeySmoothness, 0, 0.5, 0.05);

                _lutFilePath = dto.LutFilePath;
                // Without an explicit flag, the LUT counts as enabled whenever a path is present.
                _enableLut = dto.EnableLut ?? !string.IsNullOrEmpty(dto.LutFilePath);
                _lutAmount = NormalizeFinite(dto.LutAmount, 0, 1, 1.0);

                _maskFilePath = dto.MaskFilePath;
                _maskOpacity = NormalizeFinite(dto.MaskOpacity, 0, 1, 1.0);

                _enableGpuDenoise = dto.EnableGpuDenoise;
                _denoiseSigma = NormalizeFinite(dto.DenoiseSigma, 0.5, 5.0, 2.0);
                _denoiseThreshold = NormalizeFinite(dto.DenoiseThreshold, 0.01, 0.2, 0.05);

                // A missing provider becomes an empty string, not the "auto" default of a fresh
                // instance.
                _aiProvider = dto.AiProvider ?? string.Empty;
                _enableAiBackgroundRemoval = dto.EnableAiBackgroundRemoval;
                _enableAiDenoise = dto.EnableAiDenoise;
                _aiDenoiseStrength = Math.Clamp(dto.AiDenoiseStrength, 0, 1);
                _enableAiAutoFrame = dto.EnableAiAutoFrame;
                _aiAutoFrameMaxZoom = NormalizeFinite(dto.AiAutoFrameMaxZoom, 1.0, 4.0,
                    CameraAutoFrameSettings.Default.MaxZoom);
                _aiAutoFrameHeadroom = NormalizeFinite(dto.AiAutoFrameHeadroom, 0.0, 0.5,
                    CameraAutoFrameSettings.Default.Headroom);
                _aiAutoFrameSmoothingSeconds = NormalizeFinite(dto.AiAutoFrameSmoothingSeconds, 0.0, 2.0,
                    CameraAutoFrameSettings.Default.SmoothingSeconds);
                _aliceBackgroundControlEnabled = dto.AliceBackgroundControlEnabled;
                // Clamped rather than ignored as in the setter, so an out-of-range stored quality
                // still loads within 0..2.
                _aiQuality = Math.Clamp(dto.AiQuality, 0, 2);
                _aiBackgroundMode = Math.Clamp(dto.AiBackgroundMode, 0, 3);
                _aiBackgroundBlurStrength = NormalizeFinite(dto.AiBackgroundBlurStrength, 0, 1, 0.5);
                _aiBackgroundImagePath = dto.AiBackgroundImagePath;
                _aiBackgroundColor = Color.FromArgb(dto.AiBackgroundColorA, dto.AiBackgroundColorR, dto.AiBackgroundColorG, dto.AiBackgroundColorB);
                _aiTemporalSmoothing = NormalizeFinite(dto.AiTemporalSmoothing, 0.0, 0.95, 0.4);
                _aiMaskThresholdU8 = Math.Clamp(dto.AiMaskThresholdU8, 0, 255);
                _aiMaskDilateIters = Math.Clamp(dto.AiMaskDilateIters, 0, 3);
                _aiMaskBlurRadius = Math.Clamp(dto.AiMaskBlurRadius, 0, 16);
                _aiMaskShaderThreshold = NormalizeFinite(dto.AiMaskShaderThreshold, 0.0, 0.5, 0.0);
                _aiEdgeSharpness = NormalizeFinite(dto.AiEdgeSharpness, 0.0, 1.0, 0.0);

                // Publish the new AI snapshot while still holding the load lock, so any reader
                // that observes the freshly loaded settings sees a matching snapshot.
                PublishAiRuntimeSettingsUnderLock();
            }

            // PropertyChanged goes out after the lock is released, so handlers that read
            // properties or cause a publish do not run while LoadFrom holds _loadLock.
            RaisePropertyChangedForAllEffectFields();
            UpdateFilters();
        }
        finally
        {
            // Depth returns to 0 only when the outermost load leaves. The flag is then cleared
            // even if CompleteInitialization was never called before the load.
            _isInitializing = Interlocked.Decrement(ref _loadDepth) > 0;
        }
    }

    /// <summary>
    /// Writes all serializable camera effect fields into <paramref name="dto"/>.
    /// </summary>
    /// <param name="dto">The target DTO.</param>
    public void SaveTo(CameraEffectsDto dto)
    {
        // The flags are always written explicitly, so a reload takes them from the DTO instead of
        // inferring them from the values.
        dto.EnableImageCorrection = EnableImageCorrection;
        dto.Brightness = Brightness;
        dto.Contrast = Contrast;
        dto.Saturation = Saturation;
        dto.Gamma = Gamma;
        dto.Hue = Hue;
        dto.Sharpness = Sharpness;
        dto.WhiteBalanceTemperature = WhiteBalanceTemperature;
        dto.WhiteBalanceTint = WhiteBalanceTint;
        dto.RedChannelBalance = RedChannelBalance;
        dto.GreenChannelBalance = GreenChannelBalance;
        dto.BlueChannelBalance = BlueChannelBalance;

        dto.EnableMirroredCamera = EnableMirroredCamera;
        dto.EnableChromakey = EnableChromakey;
        dto.ChromakeyColorR = ChromakeyColor.R;
        dto.ChromakeyColorG = ChromakeyColor.G;
        dto.ChromakeyColorB = ChromakeyColor.B;
        dto.ChromakeyColorA = ChromakeyColor.A;
        dto.BackgroundColorR = BackgroundColor.R;
        dto.BackgroundColorG = BackgroundColor.G;
        dto.BackgroundColorB = BackgroundColor.B;
        dto.BackgroundColorA = BackgroundColor.A;
        dto.ChromakeySimilarity = Similarity;
        dto.ChromakeyBlend = Blend;

        dto.EnableColorKey = EnableColorKey;
        dto.ColorKeyColorR = ColorKeyColor.R;
        dto.ColorKeyColorG = ColorKeyColor.G;
        dto.ColorKeyColorB = ColorKeyColor.B;
        dto.ColorKeyColorA = ColorKeyColor.A;
        dto.ColorKeySimilarity = ColorKeySimilarity;
        dto.ColorKeySmoothness = ColorKeySmoothness;

        dto.EnableLumaKey = EnableLumaKey;
        dto.LumaKeyMin = LumaKeyMin;
        dto.LumaKeyMax = LumaKeyMax;
        dto.LumaKeySmoothness = LumaKeySmoothness;

        // Paths are saved as stored, relative or absolute, not as the resolved Absolute* values,
        // so they stay tied to whatever base is set when the project is loaded.
        dto.LutFilePath = LutFilePath;
        dto.EnableLut = EnableLut;
        dto.LutAmount = LutAmount;

        dto.MaskFilePath = MaskFilePath;
        dto.MaskOpacity = MaskOpacity;

        dto.EnableGpuDenoise = EnableGpuDenoise;
        dto.DenoiseSigma = DenoiseSigma;
        dto.DenoiseThreshold = DenoiseThreshold;

        // The AI section is written from the public getters, so the saved values are the already
        // clamped ones.
        dto.AiProvider = AiProvider;
        dto.EnableAiBackgroundRemoval = EnableAiBackgroundRemoval;
        dto.EnableAiDenoise = EnableAiDenoise;
        dto.AiDenoiseStrength = AiDenoiseStrength;
        dto.EnableAiAutoFrame = EnableAiAutoFrame;
        dto.AiAutoFrameMaxZoom = AiAutoFrameMaxZoom;
        dto.AiAutoFrameHeadroom = AiAutoFrameHeadroom;
        dto.AiAutoFrameSmoothingSeconds = AiAutoFrameSmoothingSeconds;
        dto.AliceBackgroundControlEnabled = AliceBackgroundControlEnabled;
        dto.AiQuality = AiQuality;
        dto.AiBackgroundMode = AiBackgroundMode;
        dto.AiBackgroundBlurStrength = AiBackgroundBlurStrength;
        dto.AiBackgroundImagePath = AiBackgroundImagePath;
        dto.AiBackgroundColorR = AiBackgroundColor.R;
        dto.AiBackgroundColorG = AiBackgroundColor.G;
        dto.AiBackgroundColorB = AiBackgroundColor.B;
        dto.AiBackgroundColorA = AiBackgroundColor.A;
        dto.AiTemporalSmoothing = AiTemporalSmoothing;
        dto.AiMaskThresholdU8 = AiMaskThresholdU8;
        dto.AiMaskDilateIters = AiMaskDilateIters;
        dto.AiMaskBlurRadius = AiMaskBlurRadius;
        dto.AiMaskShaderThreshold = AiMaskShaderThreshold;
        dto.AiEdgeSharpness = AiEdgeSharpness;
    }

    /// <summary>
    /// LoadFrom bypasses the setters, so every bound property, including the derived ones such as
    /// HasLut, BackgroundBrush and HasAiEffects, has to be announced here. A bound property left
    /// out of this list will not refresh after a load.
    /// </summary>
    private void RaisePropertyChangedForAllEffectFields()
    {
        string[] fieldNames =
        {
            nameof(ResourceBasePath),
            nameof(WhiteBalanceTemperature),
            nameof(WhiteBalanceTint),
            nameof(RedChannelBalance),
            nameof(GreenChannelBalance),
            nameof(BlueChannelBalance),
            nameof(EnableImageCorrection),
            nameof(Brightness),
            nameof(Contrast),
            nameof(Saturation),
            nameof(Gamma),
            nameof(Hue),
            nameof(Sharpness),
            nameof(HasImageCorrection),
            nameof(EnableMirroredCamera),
            nameof(EnableChromakey),
            nameof(ChromakeyColor),
            nameof(BackgroundColor),
            nameof(BackgroundBrush),
            nameof(Similarity),
            nameof(Blend),
            nameof(EnableColorKey),
            nameof(ColorKeyColor),
            nameof(ColorKeySimilarity),
            nameof(ColorKeySmoothness),
            nameof(EnableLumaKey),
            nameof(LumaKeyMin),
            nameof(LumaKeyMax),
            nameof(LumaKeySmoothness),
            nameof(LutFilePath),
            nameof(AbsoluteLutFilePath),
            nameof(LutFileName),
            nameof(HasLut),
            nameof(LutAmount),
            nameof(EnableLut),
            nameof(MaskFilePath),
            nameof(AbsoluteMaskFilePath),
            nameof(MaskFileName),
            nameof(HasMask),
            nameof(MaskOpacity),
            nameof(EnableGpuDenoise),
            nameof(DenoiseSigma),
            nameof(DenoiseThreshold),
            nameof(AiProvider),
            nameof(EnableAiBackgroundRemoval),
            nameof(EnableAiAutoFrame),
            nameof(AiAutoFrameMaxZoom),
            nameof(AiAutoFrameHeadroom),
            nameof(AiAutoFrameSmoothingSeconds),
            nameof(EnableAiDenoise),
            nameof(AiDenoiseStrength),
            nameof(AliceBackgroundControlEnabled),
            nameof(HasAiEffects),
            nameof(AiQuality),
            nameof(AiBackgroundMode),
            nameof(AiBackgroundBlurStrength),
            nameof(AiBackgroundImagePath),
            nameof(AbsoluteAiBackgroundImagePath),
            nameof(AiBackgroundImageFileName),
            nameof(HasAiBackgroundImage),
            nameof(AiBackgroundColor),
            nameof(AiTemporalSmoothing),
            nameof(AiMaskThresholdU8),
            nameof(AiMaskDilateIters),
            nameof(AiMaskBlurRadius),
            nameof(AiMaskShaderThreshold),
            nameof(AiEdgeSharpness),
        };

        // Raised one name at a time through OnPropertyChangedSafely.
        foreach (string fieldName in fieldNames)
        {
            OnPropertyChangedSafely(fieldName);
        }
    }

    /// <summary>
    /// Tests the raw DTO values before any clamping, with the same tolerances as
    /// HasImageCorrection. An out-of-range Brightness of 5 counts as non-neutral, while NaN
    /// compares false everywhere and so counts as neutral.
    /// </summary>
    private static bool HasNonNeutralImageCorrection(CameraEffectsDto dto)
    {
        return Math.Abs(dto.Brightness) > 0.001 ||
               Math.Abs(dto.Contrast - 1.0) > 0.001 ||
               Math.Abs(dto.Saturation - 1.0) > 0.001 ||
               Math.Abs(dto.Gamma - 1.0) > 0.001 ||
               Math.Abs(dto.Hue) > 0.1 ||
               Math.Abs(dto.Sharpness) > 0.01 ||
               Math.Abs(dto.WhiteBalanceTemperature) > 0.001 ||
               Math.Abs(dto.WhiteBalanceTint) > 0.001 ||
               Math.Abs(dto.RedChannelBalance - 1.0) > 0.001 ||
               Math.Abs(dto.GreenChannelBalance - 1.0) > 0.001 ||
               Math.Abs(dto.BlueChannelBalance - 1.0) > 0.001;
    }

    /// <summary>
    /// Math.Clamp never sees NaN or an infinity; those return the fallback as given, without
    /// clamping. Example: (NaN, 0, 1, 0.7) gives 0.7 and (1.5, 0, 1, 0.7) gives 1.
    /// </summary>
    private static double NormalizeFinite(double value, double minimum, double maximum, double fallback)
    {
        if (!double.IsFinite(value))
        {
            return fallback;
        }

        return Math.Clamp(value, minimum, maximum);
    }

    /// <summary>
    /// Raised when any field changes and UpdateFilters() is invoked.
    /// </summary>
    public event Action? FiltersChanged;

    /// <summary>
    /// Exits the startup/load suppression phase after the owning editor has wired events.
    /// </summary>
    public void CompleteInitialization()
    {
        // Called once the owner has attached its handlers. From then on, setters raise
        // FiltersChanged and AiSettingsChanged.
        _isInitializing = false;
    }

    /// <summary>
    /// The public setter lets callers turn suppression back on. LoadFrom overwrites the flag from
    /// its depth count when it finishes.
    /// </summary>
    public bool IsInitializing
    {
        get => _isInitializing;
        set => _isInitializing = value;
    }
}
