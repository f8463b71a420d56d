/*
 * Binds a streaming settings editor to an engine StreamingSettings object: each setter stores its
 * value in its own backing field, writes the same value straight into that object, and raises
 * notifications for the derived properties that read it, such as CanStream, the encoder flags and
 * the delay estimates. The constructor copies the settings into the fields and builds the encoder
 * preset list. Only after that does it subscribe to its own PropertyChanged, where a change to a
 * persistent property copies every field back into the settings and calls AppSettings.Save if an
 * AppSettings was supplied. Choosing a platform loads that platform's preset through the ordinary
 * setters while a flag holds back saving, then saves once. A culture change rebuilds the option
 * collections and re-raises the selections, so bound views show the new localized text.
 */
namespace CallaVia.Studio.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Every write-through below is gated on SetProperty returning true, which the code uses as the
    /// sign that the stored value actually changed.
    /// </summary>
    public class StreamingSettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// The settings object is exposed through Settings. Setters write into it immediately, so
        /// it reflects edits even when nothing is saved.
        /// </summary>
        private readonly CallaVia.Studio.Engine.StreamingSettings _settings;
        /// <summary>
        /// Only stored here and handed out through RuntimeStatus.
        /// </summary>
        private readonly StreamingStatusViewModel _runtimeStatus;
        /// <summary>
        /// Optional save target. When it is null, OnPersistentPropertyChanged returns before
        /// synchronising or saving.
        /// </summary>
        private readonly CallaVia.Studio.Services.AppSettings? _appSettings;
        /// <summary>
        /// True only while SelectedPlatform applies a preset. OnPersistentPropertyChanged checks
        /// it, so the many setter calls made during that load do not each trigger a save.
        /// </summary>
        private bool _isApplyingPlatformPreset;

        // Backing fields for property-bound state
        private bool _isEnabled;
        private CallaVia.Studio.Engine.StreamingProtocol _selectedProtocol;
        private CallaVia.Studio.Engine.StreamingPlatform _selectedPlatform;
        private CallaVia.Studio.Engine.StreamingRateControl _rateControl;
        /// <summary>
        /// RateControl sets this to null when the mode leaves Cqp, and PreferredEncoder sets it to
        /// null whenever the encoder name changes.
        /// </summary>
        private int? _cqpQuantizer;
        /// <summary>
        /// RateControl sets this to null whenever the mode is anything other than Vbr.
        /// </summary>
        private int? _maximumBitrateKbps;
        private int _maxBFrames;
        private CallaVia.Studio.Engine.VideoCodec _selectedVideoCodec;

        private bool _dynamicBitrate;
        private bool _lowLatencyMode;
        /// <summary>
        /// Zero means the delay is off. The editor accepts 1 to 1800 seconds, and
        /// IsStreamDelayRangeInvalid flags values below 0 or above 1800.
        /// </summary>
        private int _streamDelaySec;

        /// <summary>
        /// Starts from a fresh StreamingSettings and a fresh status view model with no AppSettings,
        /// so edits are written into the settings object but never saved.
        /// </summary>
        public StreamingSettingsViewModel()
            : this(new CallaVia.Studio.Engine.StreamingSettings(), new StreamingStatusViewModel(), null)
        {
        }

        /// <summary>
        /// Edits the given settings object in place; passing null throws ArgumentNullException from
        /// the private constructor. No AppSettings is attached, so nothing is saved.
        /// </summary>
        public StreamingSettingsViewModel(CallaVia.Studio.Engine.StreamingSettings settings)
            : this(settings, new StreamingStatusViewModel(), null)
        {
        }

        /// <summary>
        /// Pairs an externally owned status view model with fresh settings. A null argument throws
        /// ArgumentNullException.
        /// </summary>
        public StreamingSettingsViewModel(StreamingStatusViewModel runtimeStatus)
            : this(new CallaVia.Studio.Engine.StreamingSettings(), runtimeStatus, null)
        {
        }

        /// <summary>
        /// Order matters here. LoadFromSettings fills the fields and raises a blanket notification
        /// before PropertyChanged is hooked to OnPersistentPropertyChanged, so loading never
        /// triggers a save.
        /// </summary>
        private StreamingSettingsViewModel(
            CallaVia.Studio.Engine.StreamingSettings settings,
            StreamingStatusViewModel runtimeStatus,
            CallaVia.Studio.Services.AppSettings? appSettings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Field initializers have already filled AvailableEncoders, so inserting at Count - 1
            // places VaApi just before Software, which stays the last entry.
            if (System.OperatingSystem.IsLinux())
            {
                AvailableEncoders.Insert(
                    AvailableEncoders.Count - 1,
                    CallaVia.Studio.Engine.HardwareEncoderChoice.VaApi);
            }
            _runtimeStatus = runtimeStatus ?? throw new ArgumentNullException(nameof(runtimeStatus));
            _appSettings = appSettings;
            LoadFromSettings();
            PropertyChanged += OnPersistentPropertyChanged;
            // Subscribes to the shared localization manager so that the option lists and
            // selections are re-rendered whenever the culture switches.
            CallaVia.Studio.Localization.LocalizationManager.Instance.CultureChanged += OnCultureChanged;
        }

        /// <summary>
        /// Rebuilds each option list and re-raises the matching selection and delay text
        /// properties, so bindings fetch fresh localized display strings; the selected values
        /// themselves are not changed.
        /// </summary>
        private void OnCultureChanged()
        {
            RefreshLocalizedCollection(AvailableProtocols);
            RefreshLocalizedCollection(AvailablePlatforms);
            RefreshLocalizedCollection(AvailableScaleFilters);
            RefreshLocalizedCollection(AvailableEncoders);
            RefreshLocalizedCollection(AvailableVideoCodecs);
            RefreshLocalizedCollection(ResolutionPresets);
            RefreshLocalizedCollection(FrameRatePresets);
            OnPropertyChanged(nameof(SelectedProtocol));
            OnPropertyChanged(nameof(SelectedPlatform));
            OnPropertyChanged(nameof(ScaleFilter));
            OnPropertyChanged(nameof(SelectedEncoder));
            OnPropertyChanged(nameof(SelectedVideoCodec));
            OnPropertyChanged(nameof(SelectedResolutionPreset));
            OnPropertyChanged(nameof(SelectedFrameRatePreset));
            // Both delay texts are built from localized templates formatted with CurrentCulture,
            // so they must be re-read after a culture switch.
            OnPropertyChanged(nameof(StreamDelayMemoryEstimateText));
            OnPropertyChanged(nameof(StreamDelayValidationText));
        }

        /// <summary>
        /// Copies the items to a temporary list first because the source is cleared before
        /// refilling. The same items come back in the same order, and the Clear and Add
        /// notifications make bound views rebuild how each item is displayed.
        /// </summary>
        private static void RefreshLocalizedCollection<T>(ObservableCollection<T> collection)
        {
            var items = new System.Collections.Generic.List<T>(collection);
            collection.Clear();
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        // Streaming settings collections
        public System.Collections.ObjectModel.ObservableCollection<CallaVia.Studio.Engine.StreamingPlatform> AvailablePlatforms { get; } =
            new()
            {
                CallaVia.Studio.Engine.StreamingPlatform.YouTube,
                CallaVia.Studio.Engine.StreamingPlatform.Twitch,
                CallaVia.Studio.Engine.StreamingPlatform.Facebook,
                CallaVia.Studio.Engine.StreamingPlatform.Kick,
                CallaVia.Studio.Engine.StreamingPlatform.TikTok,
                CallaVia.Studio.Engine.StreamingPlatform.CustomRtMp
            };

        /// <summary>
        /// RefreshStreamingPresets fills this with the preset names for the selected encoder. It
        /// stays empty for encoders that have no list in this class.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> StreamingPresets { get; } = [];

        /// <summary>
        /// Copied from VideoSettingsPresetCatalog. ApplyPlatformPreset searches it by width and
        /// height.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<VideoResolutionPreset> ResolutionPresets { get; } =
            new(VideoSettingsPresetCatalog.Resolutions);

        /// <summary>
        /// Copied from the catalog. ApplyPlatformPreset searches it by frame rate.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<VideoFrameRatePreset> FrameRatePresets { get; } =
            new(VideoSettingsPresetCatalog.FrameRates);

        public System.Collections.ObjectModel.ObservableCollection<CallaVia.Studio.Engine.StreamingRateControl> AvailableRateControls { get; } =
            new()
            {
                CallaVia.Studio.Engine.StreamingRateControl.Cbr,
                CallaVia.Studio.Engine.StreamingRateControl.Vbr,
                CallaVia.Studio.Engine.StreamingRateControl.Cqp
            };

        public System.Collections.ObjectModel.ObservableCollection<string> AvailableProfiles { get; } =
            new() { "high", "main", "baseline" };

        /// <summary>
        /// On Linux the constructor inserts VaApi before the final Software entry.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<CallaVia.Studio.Engine.HardwareEncoderChoice> AvailableEncoders { get; } =
            new()
            {
                CallaVia.Studio.Engine.HardwareEncoderChoice.Auto,
                CallaVia.Studio.Engine.HardwareEncoderChoice.Nvenc,
                CallaVia.Studio.Engine.HardwareEncoderChoice.Qsv,
                CallaVia.Studio.Engine.HardwareEncoderChoice.Amf,
                CallaVia.Studio.Engine.HardwareEncoderChoice.Software
            };

        public System.Collections.ObjectModel.ObservableCollection<CallaVia.Studio.Engine.VideoCodec> AvailableVideoCodecs { get; } =
            new()
            {
                CallaVia.Studio.Engine.VideoCodec.H264,
                CallaVia.Studio.Engine.VideoCodec.Hevc,
                CallaVia.Studio.Engine.VideoCodec.Av1
            };

        public System.Collections.ObjectModel.ObservableCollection<CallaVia.Studio.Engine.OutputScaleFilter> AvailableScaleFilters { get; } =
            new()
            {
                CallaVia.Studio.Engine.OutputScaleFilter.Point,
                CallaVia.Studio.Engine.OutputScaleFilter.Bilinear,
                CallaVia.Studio.Engine.OutputScaleFilter.Bicubic,
                CallaVia.Studio.Engine.OutputScaleFilter.Lanczos
            };

        public System.Collections.ObjectModel.ObservableCollection<CallaVia.Studio.Engine.StreamingProtocol> AvailableProtocols { get; } =
            new()
            {
                CallaVia.Studio.Engine.StreamingProtocol.Auto,
                CallaVia.Studio.Engine.StreamingProtocol.Rtmp,
                CallaVia.Studio.Engine.StreamingProtocol.Rtmps,
                CallaVia.Studio.Engine.StreamingProtocol.Srt,
                CallaVia.Studio.Engine.StreamingProtocol.Rist,
                CallaVia.Studio.Engine.StreamingProtocol.Whip
            };

        /// <summary>
        /// Preset names offered for each hardware encoder. RefreshStreamingPresets shows one of
        /// these arrays, and DefaultStreamingPreset picks the fallback name from it.
        /// </summary>
        private static readonly string[] NvencPresets =
        [
            "p1", "p2", "p3", "p4", "p5", "p6", "p7"
        ];

        private static readonly string[] QsvPresets =
        [
            "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow"
        ];

        private static readonly string[] AmfPresets =
        [
            "quality", "balanced", "speed"
        ];

        /// <summary>
        /// LoadFromSettings replaces these initial values during construction. The two selected
        /// presets are the exception and keep the catalog's first entries.
        /// </summary>
        private string _rtmpUrl = "";
        private string _streamKey = "";
        private int _streamingBitrate = 6000;
        private int _streamingWidth = 1280;
        private int _streamingHeight = 720;
        private int _streamingFrameRate = 30;
        private string _streamingPreset = "veryfast";
        /// <summary>
        /// Indexing [0] requires the catalog to hold at least one resolution, and the same holds
        /// for frame rates on the next line.
        /// </summary>
        private VideoResolutionPreset _selectedResolutionPreset = VideoSettingsPresetCatalog.Resolutions[0];
        private VideoFrameRatePreset _selectedFrameRatePreset = VideoSettingsPresetCatalog.FrameRates[0];
        private int _audioBitrate = 160;
        private int _connectionTimeout = 30;
        private int _bufferSize = 2;
        private bool _autoReconnect = true;
        private string _encoderProfile = "high";
        private int _keyframeIntervalSec = 2;
        private string _preferredEncoder = string.Empty;
        private string _customEncoderParams = ""; // Custom encoder parameters
        private int _reconnectDelaySec = 2;
        private int _maxReconnectRetries = 25;
        private int _dropThresholdMs = 700;
        private int _pframeDropThresholdMs = 900;
        private CallaVia.Studio.Engine.OutputScaleFilter _scaleFilter =
            CallaVia.Studio.Engine.OutputScaleFilter.Bilinear;

        /// <summary>
        /// CanStream and IsConfigurationMissing both test IsEnabled, so they are re-raised on every
        /// real change.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (SetProperty(ref _isEnabled, value))
                {
                    _settings.IsEnabled = value;
                    OnPropertyChanged(nameof(CanStream));
                    OnPropertyChanged(nameof(CannotStream));
                    OnPropertyChanged(nameof(RequiresCredentials));
                    OnPropertyChanged(nameof(IsConfigurationMissing));
                }
            }
        }

        /// <summary>
        /// The URL feeds PublicEndpoint and the transport URL check behind CanStream, so both are
        /// re-raised. RequiresCredentials is re-raised too, because it reads the settings'
        /// unresolved secret state, which the URL can affect.
        /// </summary>
        public string RtmpUrl
        {
            get => _rtmpUrl;
            set
            {
                if (SetProperty(ref _rtmpUrl, value))
                {
                    _settings.RtmpUrl = value;
                    OnPropertyChanged(nameof(PublicEndpoint));
                    OnPropertyChanged(nameof(CanStream));
                    OnPropertyChanged(nameof(CannotStream));
                    OnPropertyChanged(nameof(RequiresCredentials));
                    OnPropertyChanged(nameof(IsConfigurationMissing));
                }
            }
        }

        /// <summary>
        /// Re-raises the same dependents as RtmpUrl, because the public endpoint and the credential
        /// state read the key as well.
        /// </summary>
        public string StreamKey
        {
            get => _streamKey;
            set
            {
                if (SetProperty(ref _streamKey, value))
                {
                    _settings.StreamKey = value;
                    OnPropertyChanged(nameof(PublicEndpoint));
                    OnPropertyChanged(nameof(CanStream));
                    OnPropertyChanged(nameof(CannotStream));
                    OnPropertyChanged(nameof(RequiresCredentials));
                    OnPropertyChanged(nameof(IsConfigurationMissing));
                }
            }
        }

        public CallaVia.Studio.Engine.StreamingProtocol SelectedProtocol
        {
            get => _selectedProtocol;
            set
            {
                // Enum.IsDefined rejects numeric values with no named member, such as a cast
                // integer, before anything is stored or written to the settings.
                if (!Enum.IsDefined(value))
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(value),
                        value,
                        "Unknown streaming protocol.");
                }
                if (SetProperty(ref _selectedProtocol, value))
                {
                    _settings.Protocol = value;
                    OnPropertyChanged(nameof(CanStream));
                    OnPropertyChanged(nameof(CannotStream));
                    OnPropertyChanged(nameof(IsConfigurationMissing));
                }
            }
        }

        public CallaVia.Studio.Engine.StreamingPlatform SelectedPlatform
        {
            get => _selectedPlatform;
            set
            {
                // Equality is checked before validation, so re-selecting the current platform
                // neither reloads its preset nor saves.
                if (_selectedPlatform == value)
                {
                    return;
                }

                if (!Enum.IsDefined(value))
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                // The flag is raised before SetProperty. As a result, the SelectedPlatform
                // notification and every setter run by ApplyPlatformPreset reach
                // OnPersistentPropertyChanged and are skipped there.
                _isApplyingPlatformPreset = true;
                try
                {
                    SetProperty(ref _selectedPlatform, value);
                    _settings.Platform = value;
                    ApplyPlatformPreset(value);
                    OnPropertyChanged(nameof(IsPlatformSettingsEditable));
                    // Refresh command availability after platform change
                    OnPropertyChanged(nameof(CanStream));
                    OnPropertyChanged(nameof(CannotStream));
                    OnPropertyChanged(nameof(IsConfigurationMissing));
                }
                finally
                {
                    // The finally block clears the flag even if a preset setter throws. In that
                    // case the exception propagates and the single save below does not run.
                    _isApplyingPlatformPreset = false;
                }

                // A platform switch is a profile load, so save it once after
                // the preset has been fully normalized.
                OnPersistentPropertyChanged(
                    this,
                    new System.ComponentModel.PropertyChangedEventArgs(nameof(SelectedPlatform)));
            }
        }

        /// <summary>
        /// False only for CustomRtMp; every other platform reports true.
        /// </summary>
        public bool IsPlatformSettingsEditable =>
            SelectedPlatform != CallaVia.Studio.Engine.StreamingPlatform.CustomRtMp;

        public int StreamingBitrate
        {
            get => _streamingBitrate;
            set
            {
                if (SetProperty(ref _streamingBitrate, value))
                {
                    // Bitrate feeds the delay buffer estimate, so the delay properties and
                    // CanStream are refreshed. Width, height and frame rate below do not do this.
                    _settings.StreamingBitrate = value;
                    OnStreamDelayConfigurationChanged();
                }
            }
        }

        public int StreamingWidth
        {
            get => _streamingWidth;
            set
            {
                if (SetProperty(ref _streamingWidth, value))
                {
                    _settings.StreamingWidth = value;
                }
            }
        }

        public int StreamingHeight
        {
            get => _streamingHeight;
            set
            {
                if (SetProperty(ref _streamingHeight, value))
                {
                    _settings.StreamingHeight = value;
                }
            }
        }

        public int StreamingFrameRate
        {
            get => _streamingFrameRate;
            set
            {
                if (SetProperty(ref _streamingFrameRate, value))
                {
                    _settings.StreamingFrameRate = value;
                }
            }
        }

        public string StreamingPreset
        {
            get => _streamingPreset;
            set
            {
                if (SetProperty(ref _streamingPreset, value))
                {
                    _settings.StreamingPreset = value;
                }
            }
        }

        public VideoResolutionPreset SelectedResolutionPreset
        {
            get => _selectedResolutionPreset;
            set
            {
                // A null value is ignored, so a binding that clears its selection keeps the
                // previous preset.
                if (value != null && SetProperty(ref _selectedResolutionPreset, value))
                {
                    OnPropertyChanged(nameof(IsCustomResolutionPreset));
                    // Non-custom presets must carry Width and Height, because .Value on a null
                    // int? throws InvalidOperationException. A custom preset leaves the current
                    // dimensions for manual entry. The dimensions go through their setters, so
                    // they are written to the settings and are persistent changes.
                    if (!value.IsCustom)
                    {
                        StreamingWidth = value.Width!.Value;
                        StreamingHeight = value.Height!.Value;
                    }
                }
            }
        }

        public bool IsCustomResolutionPreset => _selectedResolutionPreset.IsCustom;

        public VideoFrameRatePreset SelectedFrameRatePreset
        {
            get => _selectedFrameRatePreset;
            set
            {
                if (value != null && SetProperty(ref _selectedFrameRatePreset, value))
                {
                    OnPropertyChanged(nameof(IsCustomFrameRatePreset));
                    if (!value.IsCustom)
                    {
                        // Non-custom entries must carry FramesPerSecond; an entry holding 60 sets
                        // StreamingFrameRate to 60. A custom entry leaves the current rate for
                        // manual entry.
                        StreamingFrameRate = value.FramesPerSecond!.Value;
                    }
                }
            }
        }

        public bool IsCustomFrameRatePreset => _selectedFrameRatePreset.IsCustom;

        /// <summary>
        /// Has no backing field and reads and writes the settings object directly, so
        /// LoadFromSettings and SynchronizeSettings do not copy it. Because SetProperty is not
        /// used, the notification is raised by hand, followed by the delay refresh, since audio is
        /// part of the estimate's configuration.
        /// </summary>
        public bool EnableAudio
        {
            get => _settings.EnableAudio;
            set
            {
                if (_settings.EnableAudio == value)
                {
                    return;
                }

                _settings.EnableAudio = value;
                OnPropertyChanged(nameof(EnableAudio));
                OnStreamDelayConfigurationChanged();
            }
        }

        public int AudioBitrate
        {
            get => _audioBitrate;
            set
            {
                if (SetProperty(ref _audioBitrate, value))
                {
                    _settings.AudioBitrate = value;
                    OnStreamDelayConfigurationChanged();
                }
            }
        }

        public int ConnectionTimeout
        {
            get => _connectionTimeout;
            set
            {
                if (SetProperty(ref _connectionTimeout, value))
                {
                    _settings.ConnectionTimeout = value;
                }
            }
        }

        public int BufferSize
        {
            get => _bufferSize;
            set
            {
                if (SetProperty(ref _bufferSize, value))
                {
                    _settings.BufferSize = value;
                }
            }
        }

        public bool AutoReconnect
        {
            get => _autoReconnect;
            set
            {
                if (SetProperty(ref _autoReconnect, value))
                {
                    _settings.AutoReconnect = value;
                }
            }
        }

        public string EncoderProfile
        {
            get => _encoderProfile;
            set
            {
                if (SetProperty(ref _encoderProfile, value))
                {
                    _settings.EncoderProfile = value;
                }
            }
        }

        public CallaVia.Studio.Engine.StreamingRateControl RateControl
        {
            get => _rateControl;
            set
            {
                if (_rateControl == value)
                {
                    return;
                }

                // Switching mode clears the values that belong to other modes before all three are
                // written to the settings. For example, Vbr with a 9000 kbps ceiling switched to
                // Cbr leaves MaximumBitrateKbps null, and any switch away from Cqp drops
                // CqpQuantizer. Notifications are raised by hand because two other fields change
                // without going through their setters.
                _rateControl = value;
                if (value != CallaVia.Studio.Engine.StreamingRateControl.Cqp)
                    _cqpQuantizer = null;
                if (value != CallaVia.Studio.Engine.StreamingRateControl.Vbr)
                    _maximumBitrateKbps = null;
                _settings.RateControl = value;
                _settings.CqpQuantizer = _cqpQuantizer;
                _settings.MaximumBitrateKbps = _maximumBitrateKbps;
                OnPropertyChanged(nameof(RateControl));
                OnPropertyChanged(nameof(CqpQuantizer));
                OnPropertyChanged(nameof(MaximumBitrateKbps));
                OnPropertyChanged(nameof(IsCqpMode));
                OnPropertyChanged(nameof(IsVbrMode));
                OnPropertyChanged(nameof(IsBitrateMode));
                OnStreamDelayConfigurationChanged();
            }
        }

        public int? CqpQuantizer
        {
            get => _cqpQuantizer;
            set
            {
                if (SetProperty(ref _cqpQuantizer, value))
                    _settings.CqpQuantizer = value;
            }
        }

        public int? MaximumBitrateKbps
        {
            get => _maximumBitrateKbps;
            set
            {
                if (SetProperty(ref _maximumBitrateKbps, value))
                {
                    _settings.MaximumBitrateKbps = value;
                    // A change to the VBR ceiling can move the delay estimate, so the delay
                    // properties are refreshed.
                    OnStreamDelayConfigurationChanged();
                }
            }
        }

        public bool IsCqpMode => RateControl == CallaVia.Studio.Engine.StreamingRateControl.Cqp;
        public bool IsVbrMode => RateControl == CallaVia.Studio.Engine.StreamingRateControl.Vbr;
        /// <summary>
        /// True for both Cbr and Vbr; false only in Cqp.
        /// </summary>
        public bool IsBitrateMode => !IsCqpMode;

        /// <summary>
        /// These properties read NativeQuantizerRange on every access, so they follow
        /// PreferredEncoder. When no native range exists, the quantizer bounds fall back to 0 and
        /// 255.
        /// </summary>
        public bool IsNativeQuantizerAvailable => NativeQuantizerRange.HasValue;
        public int MinimumCqpQuantizer => NativeQuantizerRange?.Minimum ?? 0;
        public int MaximumCqpQuantizer => NativeQuantizerRange?.Maximum ?? 255;
        /// <summary>
        /// 2,147,483 multiplied by 1000 is 2,147,483,000, which still fits in a 32-bit int.
        /// </summary>
        public int MaximumVbrBitrateKbps => 2_147_483;

        /// <summary>
        /// Asks StreamingRateOverrides for the quantizer range of the current encoder name. A
        /// NotSupportedException becomes null, meaning no native range. Nothing is cached, so every
        /// read queries again.
        /// </summary>
        private (int Minimum, int Maximum)? NativeQuantizerRange
        {
            get
            {
                try
                {
                    return CallaVia.Studio.Engine.StreamingRateOverrides.GetQuantizerRange(PreferredEncoder);
                }
                catch (NotSupportedException)
                {
                    return null;
                }
            }
        }

        public int KeyframeIntervalSec
        {
            get => _keyframeIntervalSec;
            set
            {
                if (SetProperty(ref _keyframeIntervalSec, value))
                {
                    _settings.KeyframeIntervalSec = value;
                }
            }
        }

        public int MaxBFrames
        {
            get => _maxBFrames;
            set
            {
                if (SetProperty(ref _maxBFrames, value))
                {
                    _settings.MaxBFrames = value;
                }
            }
        }

        public string PreferredEncoder
        {
            get => _preferredEncoder;
            set
            {
                // The quantizer is cleared before the new name is stored because its valid range
                // comes from the encoder through NativeQuantizerRange, so a value chosen for one
                // encoder is dropped when the name changes. Assigning the same name leaves the
                // quantizer untouched.
                if (_preferredEncoder != value)
                {
                    _cqpQuantizer = null;
                    _settings.CqpQuantizer = null;
                }
                if (SetProperty(ref _preferredEncoder, value))
                {
                    _settings.PreferredEncoder = value;
                    // SelectedEncoder is computed from this name and the quantizer bounds depend
                    // on it, so all of them are re-raised along with the streamability flags.
                    OnPropertyChanged(nameof(SelectedEncoder));
                    OnPropertyChanged(nameof(CqpQuantizer));
                    OnPropertyChanged(nameof(IsNativeQuantizerAvailable));
                    OnPropertyChanged(nameof(MinimumCqpQuantizer));
                    OnPropertyChanged(nameof(MaximumCqpQuantizer));
                    OnPropertyChanged(nameof(CanStream));
                    OnPropertyChanged(nameof(CannotStream));
                    OnPropertyChanged(nameof(IsConfigurationMissing));
                }
            }
        }

        public CallaVia.Studio.Engine.HardwareEncoderChoice SelectedEncoder
        {
            // Derived from the stored encoder name on each read; there is no separate field.
            get => CallaVia.Studio.Engine.HardwareEncoderChoiceMap.FromEncoderName(_preferredEncoder);
            set
            {
                // The stored name combines codec and hardware choice. If the mapped name equals
                // the current one, nothing happens, not even a preset refresh.
                string encoderName = CallaVia.Studio.Engine.HardwareEncoderChoiceMap.ToPreferredEncoder(
                    SelectedVideoCodec,
                    value);
                if (_preferredEncoder != encoderName)
                {
                    PreferredEncoder = encoderName;
                    // Rebuilds the preset list for the new encoder, which may replace
                    // StreamingPreset with that encoder's default.
                    RefreshStreamingPresets(value);
                    OnPropertyChanged(nameof(SelectedEncoder));
                }
            }
        }

        public CallaVia.Studio.Engine.VideoCodec SelectedVideoCodec
        {
            get => _selectedVideoCodec;
            set
            {
                if (SetProperty(ref _selectedVideoCodec, value))
                {
                    _settings.Codec = value;
                    // Keeps the same hardware choice across a codec switch. The SelectedEncoder
                    // argument is read from the old name before PreferredEncoder is reassigned,
                    // and ToPreferredEncoder maps that choice to the new codec's encoder name.
                    PreferredEncoder =
                        CallaVia.Studio.Engine.HardwareEncoderChoiceMap.ToPreferredEncoder(
                            value,
                            SelectedEncoder);
                    // Reuses the encoder choice now derived from the new name, so the preset list
                    // matches it.
                    RefreshStreamingPresets(SelectedEncoder);
                    OnPropertyChanged(nameof(SelectedEncoder));
                    OnPropertyChanged(nameof(CanStream));
                    OnPropertyChanged(nameof(CannotStream));
                    OnPropertyChanged(nameof(IsConfigurationMissing));
                }
            }
        }

        public string CustomEncoderParams
        {
            get => _customEncoderParams;
            set
            {
                if (SetProperty(ref _customEncoderParams, value))
                {
                    _settings.CustomEncoderParams = value;
                }
            }
        }

        public int ReconnectDelaySec
        {
            get => _reconnectDelaySec;
            set
            {
                if (SetProperty(ref _reconnectDelaySec, value))
                {
                    _settings.ReconnectDelaySec = value;
                }
            }
        }

        public int MaxReconnectRetries
        {
            get => _maxReconnectRetries;
            set
            {
                if (SetProperty(ref _maxReconnectRetries, value))
                {
                    _settings.MaxReconnectRetries = value;
                }
            }
        }

        public int DropThresholdMs
        {
            get => _dropThresholdMs;
            set
            {
                if (SetProperty(ref _dropThresholdMs, value))
                {
                    _settings.DropThresholdMs = value;
                }
            }
        }

        public int PFrameDropThresholdMs
        {
            get => _pframeDropThresholdMs;
            set
            {
                if (SetProperty(ref _pframeDropThresholdMs, value))
                {
                    _settings.PFrameDropThresholdMs = value;
                }
            }
        }

        public bool DynamicBitrate
        {
            get => _dynamicBitrate;
            set
            {
                if (SetProperty(ref _dynamicBitrate, value))
                {
                    _settings.DynamicBitrate = value;
                    OnStreamDelayConfigurationChanged();
                }
            }
        }

        public bool LowLatencyMode
        {
            get => _lowLatencyMode;
            set
            {
                if (SetProperty(ref _lowLatencyMode, value))
                {
                    _settings.LowLatencyMode = value;
                }
            }
        }

        public int StreamDelaySec
        {
            get => _streamDelaySec;
            set
            {
                // Validation runs before the value is stored, so if it throws, both the field and
                // the settings keep the previous delay.
                CallaVia.Studio.Engine.Output.Streaming.StreamingDelayBuffer
                    .ValidateDelaySeconds(value);
                if (SetProperty(ref _streamDelaySec, value))
                {
                    _settings.StreamDelaySec = value;
                    OnStreamDelayConfigurationChanged();
                }
            }
        }

        public bool IsStreamDelayEnabled
        {
            get => _streamDelaySec != 0;
            set
            {
                // Writes only when the on/off state changes: enabling sets 1 second and disabling
                // sets 0. Enabling while already at 30 keeps 30.
                if (value != IsStreamDelayEnabled)
                {
                    StreamDelaySec = value ? 1 : 0;
                }
            }
        }

        public int? StreamDelayEditorValue
        {
            get
            {
                // Returns null for 0 (off) and for any out-of-range value, so the editor shows no
                // number. A null write is ignored rather than turning the delay off.
                return _streamDelaySec is >= 1 and <= 1800 ? _streamDelaySec : null;
            }
            set
            {
                if (value.HasValue)
                {
                    StreamDelaySec = value.Value;
                }
            }
        }

        public int MaximumStreamDelaySec => 1800;
        /// <summary>
        /// Zero counts as valid here because it means off; only negative values and values above
        /// 1800 are flagged.
        /// </summary>
        public bool IsStreamDelayRangeInvalid => _streamDelaySec is < 0 or > 1800;
        public bool HasStreamDelayDynamicBitrateConflict => IsStreamDelayEnabled && DynamicBitrate;

        public long? StreamDelayEstimatedBytes
        {
            get
            {
                // An out-of-range delay has no estimate at all.
                if (IsStreamDelayRangeInvalid)
                {
                    return null;
                }
                // With the delay off, the encoded rate is taken as 0 without asking the engine.
                // Otherwise the estimate reads the settings object, which the setters keep
                // current, and its nullable result is passed to EstimateBytes unchanged.
                long? encodedKbps = _streamDelaySec == 0
                    ? 0
                    : CallaVia.Studio.Engine.Output.Streaming.StreamingDelayBuffer
                        .EstimateEncodedKbps(_settings);
                return CallaVia.Studio.Engine.Output.Streaming.StreamingDelayBuffer.EstimateBytes(
                    _streamDelaySec,
                    encodedKbps);
            }
        }

        public bool IsStreamDelayBudgetInvalid
        {
            get
            {
                if (!IsStreamDelayEnabled)
                {
                    return false;
                }
                int budget = _settings.StreamDelayMemoryBudgetMb;
                // Budgets outside 1 to 16384 MB are invalid whatever the estimate, for example a
                // budget of 0 with the delay on.
                if (budget is < 1 or > 16384)
                {
                    return true;
                }
                long? estimatedBytes = StreamDelayEstimatedBytes;
                // An unknown estimate reads as 0 and also fails the HasValue test, so a null
                // estimate never counts as over budget; only a known size larger than the budget
                // in bytes does.
                return estimatedBytes.GetValueOrDefault() >
                       CallaVia.Studio.Engine.Output.Streaming.StreamingDelayBuffer.BudgetBytes(
                           _settings.StreamDelayMemoryBudgetMb) &&
                       estimatedBytes.HasValue;
            }
        }

        /// <summary>
        /// Any one of these three errors makes CanStream false.
        /// </summary>
        public bool HasStreamDelayConfigurationError =>
            IsStreamDelayRangeInvalid ||
            HasStreamDelayDynamicBitrateConflict ||
            IsStreamDelayBudgetInvalid;

        public string StreamDelayMemoryEstimateText
        {
            get
            {
                // An invalid range produces no estimate text; StreamDelayValidationText reports
                // that case instead.
                if (IsStreamDelayRangeInvalid)
                {
                    return string.Empty;
                }
                if (!IsStreamDelayEnabled)
                {
                    return CallaVia.Studio.Localization.LocalizationManager.Instance
                        .Get("Streaming_DelayDisabled");
                }
                // A missing estimate still shows the budget, using the template for an unknown
                // memory size.
                if (StreamDelayEstimatedBytes is not { } estimatedBytes)
                {
                    return string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        CallaVia.Studio.Localization.LocalizationManager.Instance
                            .Get("Streaming_DelayMemoryUnknown"),
                        _settings.StreamDelayMemoryBudgetMb);
                }
                // Converts bytes to binary megabytes: 62,914,560 bytes gives 60.0, which is then
                // formatted with the current culture.
                double estimateMb = estimatedBytes / 1_048_576.0;
                return string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    CallaVia.Studio.Localization.LocalizationManager.Instance
                        .Get("Streaming_DelayMemoryEstimate"),
                    estimateMb,
                    _settings.StreamDelayMemoryBudgetMb);
            }
        }

        public string StreamDelayValidationText
        {
            get
            {
                // Checks run in priority order (range, then the dynamic bitrate conflict, then the
                // budget), and only the first failing check is reported.
                if (IsStreamDelayRangeInvalid)
                {
                    return string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        CallaVia.Studio.Localization.LocalizationManager.Instance
                            .Get("Streaming_DelayRangeInvalid"),
                        MaximumStreamDelaySec);
                }
                if (HasStreamDelayDynamicBitrateConflict)
                {
                    return CallaVia.Studio.Localization.LocalizationManager.Instance
                        .Get("Streaming_DelayDynamicBitrateConflict");
                }
                // Also covers the disabled delay, since IsStreamDelayBudgetInvalid returns false
                // whenever the delay is off.
                if (!IsStreamDelayBudgetInvalid)
                {
                    return string.Empty;
                }
                // At this point the budget is known to be invalid. Either its bounds are wrong,
                // reported with the 16384 upper limit, or the estimate exceeds it.
                int budget = _settings.StreamDelayMemoryBudgetMb;
                if (budget is < 1 or > 16384)
                {
                    return string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        CallaVia.Studio.Localization.LocalizationManager.Instance
                            .Get("Streaming_DelayBudgetInvalid"),
                        16384);
                }
                double estimateMb = StreamDelayEstimatedBytes.GetValueOrDefault() / 1_048_576.0;
                return string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    CallaVia.Studio.Localization.LocalizationManager.Instance
                        .Get("Streaming_DelayBudgetExceeded"),
                    estimateMb,
                    _settings.StreamDelayMemoryBudgetMb);
            }
        }

        /// <summary>
        /// Central notifier for everything derived from the delay, bitrate, rate control and audio
        /// values. It includes CanStream and CannotStream because both depend on
        /// HasStreamDelayConfigurationError. Any setter whose value the estimate or the conflict
        /// check reads should call it.
        /// </summary>
        private void OnStreamDelayConfigurationChanged()
        {
            OnPropertyChanged(nameof(IsStreamDelayEnabled));
            OnPropertyChanged(nameof(StreamDelayEditorValue));
            OnPropertyChanged(nameof(IsStreamDelayRangeInvalid));
            OnPropertyChanged(nameof(HasStreamDelayDynamicBitrateConflict));
            OnPropertyChanged(nameof(StreamDelayEstimatedBytes));
            OnPropertyChanged(nameof(IsStreamDelayBudgetInvalid));
            OnPropertyChanged(nameof(HasStreamDelayConfigurationError));
            OnPropertyChanged(nameof(StreamDelayMemoryEstimateText));
            OnPropertyChanged(nameof(StreamDelayValidationText));
            OnPropertyChanged(nameof(CanStream));
            OnPropertyChanged(nameof(CannotStream));
        }

        public CallaVia.Studio.Engine.OutputScaleFilter ScaleFilter
        {
            get => _scaleFilter;
            set
            {
                // Undefined enum values are rejected before storing. LoadFromSettings also goes
                // through this setter, so an unknown stored filter throws during construction.
                if (!Enum.IsDefined(value))
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown output scale filter.");
                }
                if (SetProperty(ref _scaleFilter, value))
                {
                    _settings.ScaleFilter = value;
                }
            }
        }

        /// <summary>
        /// Requires the editor to be enabled, a transport URL that the settings can build, and no
        /// delay configuration error.
        /// </summary>
        public bool CanStream => IsEnabled && _settings.CanBuildTransportUrl() && !HasStreamDelayConfigurationError;

        public bool CannotStream => !CanStream;

        public bool RequiresCredentials => _settings.HasUnresolvedSecretReference;

        /// <summary>
        /// When an unresolved secret reference exists, RequiresCredentials takes over and this hint
        /// stays false even if the URL cannot be built.
        /// </summary>
        public bool IsConfigurationMissing => (!IsEnabled || !_settings.CanBuildTransportUrl())
            && !RequiresCredentials;

        public string PublicEndpoint => _settings.GetPublicEndpoint();
        public bool IsStreamingPresetAvailable => StreamingPresets.Count > 0;

        public CallaVia.Studio.Engine.StreamingSettings Settings => _settings;
        public StreamingStatusViewModel RuntimeStatus => _runtimeStatus;

        /// <summary>
        /// Runs for every PropertyChanged this instance raises, derived ones included. A full sync
        /// and one Save call follow only when the name passes IsPersistentProperty, no platform
        /// preset is loading, and an AppSettings is present.
        /// </summary>
        private void OnPersistentPropertyChanged(
            object? sender,
            System.ComponentModel.PropertyChangedEventArgs eventArgs)
        {
            if (_isApplyingPlatformPreset ||
                _appSettings is null ||
                !IsPersistentProperty(eventArgs.PropertyName))
            {
                return;
            }

            SynchronizeSettings();
            _appSettings.Save();
        }

        /// <summary>
        /// Copies every backing field into the settings object before saving, so the saved state
        /// matches the view's fields as a whole. EnableAudio is absent because it lives only in the
        /// settings object.
        /// </summary>
        private void SynchronizeSettings()
        {
            _settings.IsEnabled = _isEnabled;
            _settings.RtmpUrl = _rtmpUrl;
            _settings.StreamKey = _streamKey;
            _settings.Protocol = _selectedProtocol;
            _settings.Platform = _selectedPlatform;
            _settings.StreamingBitrate = _streamingBitrate;
            _settings.StreamingWidth = _streamingWidth;
            _settings.StreamingHeight = _streamingHeight;
            _settings.StreamingFrameRate = _streamingFrameRate;
            _settings.StreamingPreset = _streamingPreset;
            _settings.AudioBitrate = _audioBitrate;
            _settings.ConnectionTimeout = _connectionTimeout;
            _settings.BufferSize = _bufferSize;
            _settings.AutoReconnect = _autoReconnect;
            _settings.EncoderProfile = _encoderProfile;
            _settings.RateControl = _rateControl;
            _settings.CqpQuantizer = _cqpQuantizer;
            _settings.MaximumBitrateKbps = _maximumBitrateKbps;
            _settings.KeyframeIntervalSec = _keyframeIntervalSec;
            _settings.MaxBFrames = _maxBFrames;
            _settings.PreferredEncoder = _preferredEncoder;
            _settings.Codec = _selectedVideoCodec;
            _settings.CustomEncoderParams = _customEncoderParams;
            _settings.ReconnectDelaySec = _reconnectDelaySec;
            _settings.MaxReconnectRetries = _maxReconnectRetries;
            _settings.DropThresholdMs = _dropThresholdMs;
            _settings.PFrameDropThresholdMs = _pframeDropThresholdMs;
            _settings.DynamicBitrate = _dynamicBitrate;
            _settings.LowLatencyMode = _lowLatencyMode;
            _settings.StreamDelaySec = _streamDelaySec;
            _settings.ScaleFilter = ScaleFilter;
        }

        /// <summary>
        /// Names of user-editable values whose change triggers a save. Derived names such as
        /// CanStream or the delay texts are left out. SelectedEncoder and the resolution and frame
        /// rate selectors reach saving through the PreferredEncoder, StreamingWidth,
        /// StreamingHeight and StreamingFrameRate changes they cause.
        /// </summary>
        private static bool IsPersistentProperty(string? propertyName)
        {
            return propertyName is nameof(IsEnabled)
                or nameof(StreamKey)
                or nameof(RtmpUrl)
                or nameof(SelectedProtocol)
                or nameof(SelectedPlatform)
                or nameof(StreamingBitrate)
                or nameof(PreferredEncoder)
                or nameof(StreamingWidth)
                or nameof(EncoderProfile)
                or nameof(DynamicBitrate)
                or nameof(LowLatencyMode)
                or nameof(StreamDelaySec)
                or nameof(StreamingHeight)
                or nameof(StreamingPreset)
                or nameof(DropThresholdMs)
                or nameof(StreamingFrameRate)
                or nameof(MaximumBitrateKbps)
                or nameof(SelectedVideoCodec)
                or nameof(AudioBitrate)
                or nameof(CqpQuantizer)
                or nameof(EnableAudio)
                or nameof(RateControl)
                or nameof(ScaleFilter)
                or nameof(ConnectionTimeout)
                or nameof(ReconnectDelaySec)
                or nameof(BufferSize)
                or nameof(MaxBFrames)
                or nameof(AutoReconnect)
                or nameof(KeyframeIntervalSec)
                or nameof(CustomEncoderParams)
                or nameof(MaxReconnectRetries)
                or nameof(PFrameDropThresholdMs);
        }

        /// <summary>
        /// Assigns fields directly instead of through setters, so nothing is written back and no
        /// per-property events fire. ScaleFilter is the exception and goes through its setter for
        /// validation.
        /// </summary>
        private void LoadFromSettings()
        {
            _isEnabled = _settings.IsEnabled;
            _rtmpUrl = _settings.RtmpUrl;
            _streamKey = _settings.StreamKey;
            _selectedProtocol = _settings.Protocol;
            _selectedPlatform = _settings.Platform;
            _streamingBitrate = _settings.StreamingBitrate;
            _streamingWidth = _settings.StreamingWidth;
            _streamingHeight = _settings.StreamingHeight;
            _streamingFrameRate = _settings.StreamingFrameRate;
            _streamingPreset = _settings.StreamingPreset;
            _audioBitrate = _settings.AudioBitrate;
            _connectionTimeout = _settings.ConnectionTimeout;
            _bufferSize = _settings.BufferSize;
            _autoReconnect = _settings.AutoReconnect;
            _encoderProfile = _settings.EncoderProfile;
            _rateControl = _settings.RateControl;
            _cqpQuantizer = _settings.CqpQuantizer;
            _maximumBitrateKbps = _settings.MaximumBitrateKbps;
            _keyframeIntervalSec = _settings.KeyframeIntervalSec;
            _maxBFrames = _settings.MaxBFrames;
            _preferredEncoder = _settings.PreferredEncoder;
            _selectedVideoCodec = _settings.Codec;
            _customEncoderParams = _settings.CustomEncoderParams;
            _reconnectDelaySec = _settings.ReconnectDelaySec;
            _maxReconnectRetries = _settings.MaxReconnectRetries;
            _dropThresholdMs = _settings.DropThresholdMs;
            _pframeDropThresholdMs = _settings.PFrameDropThresholdMs;
            _dynamicBitrate = _settings.DynamicBitrate;
            _lowLatencyMode = _settings.LowLatencyMode;
            _streamDelaySec = _settings.StreamDelaySec;
            ScaleFilter = _settings.ScaleFilter;
            // Aligns the preset list and StreamingPreset with the loaded encoder. A stored preset
            // that the encoder does not offer is replaced by that encoder's default and written
            // back to the settings.
            RefreshStreamingPresets(SelectedEncoder);
            // An empty property name tells bindings that every property has changed.
            OnPropertyChanged("");
        }

        private void RefreshStreamingPresets(CallaVia.Studio.Engine.HardwareEncoderChoice encoder)
        {
            // Auto, Software and any other choice map to an empty list.
            IReadOnlyList<string> presets = encoder switch
            {
                CallaVia.Studio.Engine.HardwareEncoderChoice.Nvenc => NvencPresets,
                CallaVia.Studio.Engine.HardwareEncoderChoice.Qsv => QsvPresets,
                CallaVia.Studio.Engine.HardwareEncoderChoice.Amf => AmfPresets,
                _ => []
            };

            // The collection is cleared and refilled in place because the property is get-only and
            // bindings keep this same instance.
            StreamingPresets.Clear();
            foreach (string preset in presets)
            {
                StreamingPresets.Add(preset);
            }

            // Keeps the current preset only on an exact ordinal match. For example, p5 under Nvenc
            // moving to Qsv is not found and becomes veryfast, while moving to Software gives the
            // empty string.
            string nextPreset = presets.Contains(_streamingPreset, StringComparer.Ordinal)
                ? _streamingPreset
                : DefaultStreamingPreset(encoder);
            if (!string.Equals(_streamingPreset, nextPreset, StringComparison.Ordinal))
            {
                _streamingPreset = nextPreset;
                _settings.StreamingPreset = nextPreset;
                // Stored through the field and the settings rather than the setter. The
                // notification still carries the StreamingPreset name into
                // OnPersistentPropertyChanged, which saves unless a platform preset is loading.
                OnPropertyChanged(nameof(StreamingPreset));
            }

            // Raised every time because the list size can change even when the preset name does
            // not.
            OnPropertyChanged(nameof(IsStreamingPresetAvailable));
        }

        /// <summary>
        /// Fallback names, each taken from the matching array above; encoders without a list get an
        /// empty string.
        /// </summary>
        private static string DefaultStreamingPreset(CallaVia.Studio.Engine.HardwareEncoderChoice encoder)
        {
            return encoder switch
            {
                CallaVia.Studio.Engine.HardwareEncoderChoice.Nvenc => "p5",
                CallaVia.Studio.Engine.HardwareEncoderChoice.Qsv => "veryfast",
                CallaVia.Studio.Engine.HardwareEncoderChoice.Amf => "speed",
                _ => string.Empty
            };
        }

        /// <summary>
        /// A null preset leaves everything unchanged. Every assignment uses a public setter, so
        /// each one writes to the settings and raises its notifications while SelectedPlatform's
        /// flag blocks saving.
        /// </summary>
        private void ApplyPlatformPreset(CallaVia.Studio.Engine.StreamingPlatform platform)
        {
            var preset = CallaVia.Studio.Engine.StreamingSettings.GetPlatformPreset(platform);
            if (preset is not null)
            {
                SelectedProtocol = preset.Protocol;
                // Custom RTMP keeps the user's own URL; every other platform takes the preset URL.
                if (platform != CallaVia.Studio.Engine.StreamingPlatform.CustomRtMp)
                    RtmpUrl = preset.RtmpUrl;
                StreamingBitrate = preset.StreamingBitrate;
                StreamingWidth = preset.StreamingWidth;
                StreamingHeight = preset.StreamingHeight;
                StreamingFrameRate = preset.StreamingFrameRate;
                StreamingPreset = preset.StreamingPreset;
                EncoderProfile = preset.EncoderProfile;
                // RateControl is set before the quantizer and the VBR ceiling below, because
                // changing it clears both.
                RateControl = preset.RateControl;
                KeyframeIntervalSec = preset.KeyframeIntervalSec;
                AudioBitrate = preset.AudioBitrate;
                // Only Custom RTMP applies the full set of encoder, transport and delay values;
                // other platforms stop after the basic video and audio fields.
                if (platform == CallaVia.Studio.Engine.StreamingPlatform.CustomRtMp)
                {
                    // Codec comes first because its setter rewrites PreferredEncoder from the
                    // current hardware choice. The preset's exact encoder name then overrides
                    // that, and CqpQuantizer follows because changing PreferredEncoder clears it.
                    SelectedVideoCodec = preset.Codec;
                    PreferredEncoder = preset.PreferredEncoder;
                    CqpQuantizer = preset.CqpQuantizer;
                    MaximumBitrateKbps = preset.MaximumBitrateKbps;
                    MaxBFrames = preset.MaxBFrames;
                    CustomEncoderParams = preset.CustomEncoderParams;
                    EnableAudio = preset.EnableAudio;
                    ConnectionTimeout = preset.ConnectionTimeout;
                    BufferSize = preset.BufferSize;
                    AutoReconnect = preset.AutoReconnect;
                    ReconnectDelaySec = preset.ReconnectDelaySec;
                    MaxReconnectRetries = preset.MaxReconnectRetries;
                    DropThresholdMs = preset.DropThresholdMs;
                    PFrameDropThresholdMs = preset.PFrameDropThresholdMs;
                    DynamicBitrate = preset.DynamicBitrate;
                    LowLatencyMode = preset.LowLatencyMode;
                    StreamDelaySec = preset.StreamDelaySec;
                    ScaleFilter = preset.ScaleFilter;
                    // These values have no view-model property, so they are written straight to
                    // the settings object and raise no notification.
                    _settings.Hdr10Output = preset.Hdr10Output;
                    _settings.AudioOutputSelection = preset.AudioOutputSelection;
                    _settings.StreamDelayMemoryBudgetMb = preset.StreamDelayMemoryBudgetMb;
                    _settings.ApplyServiceSettings = preset.ApplyServiceSettings;

                    // First throws InvalidOperationException when nothing matches, and an entry
                    // with a null Width, Height or FramesPerSecond never matches. The preset's
                    // size and frame rate must therefore exist as fixed catalog entries.
                    SelectedResolutionPreset = ResolutionPresets.First(p =>
                        p.Width == preset.StreamingWidth &&
                        p.Height == preset.StreamingHeight);
                    SelectedFrameRatePreset = FrameRatePresets.First(p =>
                        p.FramesPerSecond == preset.StreamingFrameRate);
                    // PreferredEncoder was set directly above, which does not refresh the list.
                    // The preset names are rebuilt here, and StreamingPreset is corrected if the
                    // preset's value is not offered by that encoder.
                    RefreshStreamingPresets(SelectedEncoder);
                }
            }
        }

        /// <summary>
        /// Accepts a resolution string that the catalog parses; unparsable input changes nothing.
        /// Only width and height are set, and SelectedResolutionPreset is left as it was.
        /// </summary>
        public void ApplyResolutionPreset(string preset)
        {
            if (!VideoSettingsPresetCatalog.TryParseResolution(
                preset,
                out int width,
                out int height))
            {
                return;
            }

            StreamingWidth = width;
            StreamingHeight = height;
        }
    }
}
