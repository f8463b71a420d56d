using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Audio.Denoise;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain.Draw;
using CallaVia.Studio.Domain.Input;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.VirtualCamera;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services.AndroidTv;
using CallaVia.Studio.Services.CameraSources;
using CallaVia.Studio.Services.LightControl;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.Settings;
using CallaVia.Studio.Services.StreamDeck;
using CallaVia.Studio.Services.WakeOnLan;
using CallaVia.Studio.Subtitles;

namespace CallaVia.Studio.Services;

/// <summary>
/// The application's persisted preferences. One instance is loaded at start-up through
/// <see cref="Load"/>, which binds it to its <see cref="AppSettingsFileStore"/>; every setter raises
/// <see cref="PropertyChanged"/>.
/// </summary>
public sealed class AppSettings : INotifyPropertyChanged
{
    internal const string FileName = "settings.json";

    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    private AppSettingsFileStore? _store;
    private bool _legacyStreamingWirePresent;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when the MCP server or its UI diagnostics are switched on or off.</summary>
    public event EventHandler? McpUiDiagnosticsChanged;

    // General
    public string UiLanguage { get; set => Set(ref field, value); } = "ru";
    public string? UiThemeMode { get; set => Set(ref field, value); } = "auto";
    public bool UiDarkTheme { get; set => Set(ref field, value); }
    public bool CheckForUpdatesOnStartup { get; set => Set(ref field, value); } = true;
    public bool OpenLastProjectOnStartup { get; set => Set(ref field, value); } = true;
    public bool LaunchInKioskMode { get; set => Set(ref field, value); }
    public bool ShowCanvasGrid { get; set => Set(ref field, value); }
    public int FileShortcutDefaultsVersion { get; set => Set(ref field, value); }
    public List<KeyBindingDto>? KeyBindings { get; set => Set(ref field, value); }

    // Documents and session
    public string? LastPresentationId { get; set => Set(ref field, value); }
    public string? LastFilePath { get; set => Set(ref field, value); }
    public string? ActivePresentationId { get; set => Set(ref field, value); }
    public List<OpenPresentationState> OpenPresentations { get; set => Set(ref field, value ?? []); } = [];
    public Dictionary<string, DocumentImportPreferences?> DocumentImportPreferences { get; set => Set(ref field, value ?? []); } = [];

    // Layout
    public double SlidesPanelWidth { get; set => Set(ref field, value); } = 200;
    public double RightPanelWidth { get; set => Set(ref field, value); } = 320;
    public double? BottomDockHeight { get; set => Set(ref field, value); }

    // Studio mode and kiosk
    public bool ShowStudioToolbar { get; set => Set(ref field, value); } = true;
    public bool ShowStudioRecordingIndicator { get; set => Set(ref field, value); } = true;
    public StudioPanelPosition StudioToolbarPosition { get; set => Set(ref field, value); }
    public double StudioPanelOpacity { get; set => Set(ref field, value); } = 1.0;
    public bool ShowKioskTeleprompter { get; set => Set(ref field, value); }
    public double KioskTeleprompterScale { get; set => Set(ref field, value); } = 1.0;
    public double KioskTeleprompterHeightScale { get; set => Set(ref field, value); } = 1.0;
    public KioskTeleprompterPosition KioskTeleprompterPosition { get; set => Set(ref field, value); }
    public int KioskTeleprompterDelaySeconds { get; set => Set(ref field, value); }
    public int KioskRecordingDelaySeconds { get; set => Set(ref field, value); } = 3;
    public int KioskRecordingLimitMinutes { get; set => Set(ref field, value); }
    public string? KioskScenarioDirectory { get; set => Set(ref field, value); }
    public List<string> KioskScenarioPaths { get; set => Set(ref field, value ?? []); } = [];
    public List<string> KioskScenarioSearchDirectories { get; set => Set(ref field, value ?? []); } = [];
    public string? ActiveKioskScenarioPath { get; set => Set(ref field, value); }
    public TeleprompterSettingsDto? TeleprompterSettings { get; set => Set(ref field, value); }

    // Gestures and touch
    public bool EnableSelectionPinchGesture { get; set => Set(ref field, value); } = true;
    public bool EnableTwoFingerSwipeNavigation { get; set => Set(ref field, value); } = true;
    public bool EnableTwoFingerRotationGesture { get; set => Set(ref field, value); } = true;
    public bool EnableTouchMenuTestShortcuts { get; set => Set(ref field, value); }

    // Station profile (merged as one unit by the file store)
    public string? StudioDisplayId { get; set => Set(ref field, value); }
    public string? CalibrationDisplayId { get; set => Set(ref field, value); }
    public string? BoardInputDeviceId { get; set => Set(ref field, value); }
    public string? TouchMonitorInputDeviceId { get; set => Set(ref field, value); }
    public string? PendingCalibrationSystemResetMonitorPath { get; set => Set(ref field, value); }
    public CalibrationData? TouchCalibration { get; set => Set(ref field, value); }
    public Dictionary<string, CalibrationData> TouchCalibrationProfiles { get; set => Set(ref field, value ?? []); } = [];
    public TouchCalibrationDensity TouchCalibrationDensity { get; set => Set(ref field, value); } = TouchCalibrationDensity.Normal;
    public string? CalibrationBackgroundCameraDeviceId { get; set => Set(ref field, value); }
    public bool CalibrationCameraAutoSelect { get; set => Set(ref field, value); } = true;

    // Recording
    [JsonInclude]
    public int RecordingWidth { get; private set => Set(ref field, value); } = 1920;
    [JsonInclude]
    public int RecordingHeight { get; private set => Set(ref field, value); } = 1080;
    [JsonInclude]
    public Hdr10OutputSettings? RecordingHdr10Output { get; private set => Set(ref field, value); }
    public int RecordingFrameRate { get; set => Set(ref field, value); } = 30;
    public int RecordingVideoQuality { get; set => Set(ref field, value); } = 23;
    public string RecordingEncodingPreset { get; set => Set(ref field, value); } = "medium";
    public int RecordingVideoBitrate { get; set => Set(ref field, value); } = 8000;
    public int RecordingAudioBitrate { get; set => Set(ref field, value); } = 192;
    public string? RecordingRateControl { get; set => Set(ref field, value); }
    public string? RecordingContainerFormat { get; set => Set(ref field, value); }
    public string? RecordingQualityPreset { get; set => Set(ref field, value); }
    public string? RecordingHardwareEncoder { get; set => Set(ref field, value); }
    public string? RecordingVideoCodec { get; set => Set(ref field, value); }
    public string? RecordingAudioCodec { get; set => Set(ref field, value); }
    public string? RecordingScaleFilter { get; set => Set(ref field, value); }
    public int RecordingAudioTrackCount { get; set => Set(ref field, value); } = 1;
    public string[] RecordingAudioTrackNames { get; set => Set(ref field, value ?? []); } = [];
    public string[] RecordingAudioTrackLanguages { get; set => Set(ref field, value ?? []); } = [];
    public bool RecordingSaveSeparateAudioTrack { get; set => Set(ref field, value); }
    public string? RecordingOutputDirectory { get; set => Set(ref field, value); }
    public bool RecordingOutputDirectoryIsTemplate { get; set => Set(ref field, value); }
    public bool GroupRecordingsByAppSession { get; set => Set(ref field, value); }
    public bool OpenTakesMenuAfterRecording { get; set => Set(ref field, value); } = true;

    // Streaming and outputs
    public StreamingSettings Streaming { get; set => Set(ref field, value ?? new()); } = new();
    public VirtualCameraSettings VirtualCameraSettings { get; set => Set(ref field, value ?? new()); } = new();
    public string NdiOutputSourceName { get; set => Set(ref field, value); } = "CallaVia Studio";
    public int LocalFileServerPort { get; set => Set(ref field, value); } = 8088;
    public int LocalStreamingPublishPort { get; set => Set(ref field, value); } = 1935;
    public int LocalStreamingViewerPort { get; set => Set(ref field, value); } = 8089;
    public ProjectionOverlayConfig? ProjectionWidgets { get; set => Set(ref field, value); }
    public Dictionary<string, ProjectionOverlayConfig>? ProjectionOverlays { get; set => Set(ref field, value); }

    // Cameras, audio and media
    public List<CameraPresetDto>? CameraPresets { get; set => Set(ref field, value); }
    public CameraCreationPreference? NewCameraPreference { get; set => Set(ref field, value); }
    public CameraBackgroundSettings CameraBackground { get; set => Set(ref field, value ?? CameraBackgroundSettings.Default); } = CameraBackgroundSettings.Default;
    public bool GlobalChromakeyEnabled { get; set => Set(ref field, value); }
    public AudioMixerSettings AudioMixer { get; set => Set(ref field, value ?? new()); } = new();
    public DenoiseBackendKind DenoiseBackend { get; set => Set(ref field, value); } = DenoiseBackendKind.Auto;
    public SubtitleSettings SubtitleSettings { get; set => Set(ref field, value ?? new()); } = new();
    public DrawingSettings Drawing { get; set => Set(ref field, value ?? new()); } = new();
    public bool MathInkEnabled { get; set => Set(ref field, value); }
    public bool MathInkUseGpu { get; set => Set(ref field, value); }
    public string? MathInkModelDirectory { get; set => Set(ref field, value); }

    // Devices and integrations
    public StreamDeckSettings StreamDeck { get; set => Set(ref field, value ?? new()); } = new();
    public List<LightDevice> LightDevices { get; set => Set(ref field, value ?? []); } = [];
    public List<LightDeviceGroup> LightDeviceGroups { get; set => Set(ref field, value ?? []); } = [];
    public List<WakeOnLanTarget> WakeOnLanTargets { get; set => Set(ref field, value ?? []); } = [];
    public List<AndroidTvTarget> AndroidTvTargets { get; set => Set(ref field, value ?? []); } = [];
    public bool AndroidTvTargetsMigrated { get; set => Set(ref field, value); }
    public string? OBSWebSocketUrl { get; set => Set(ref field, value); } = "ws://localhost:4455";
    public bool OBSAutoConnect { get; set => Set(ref field, value); }

    /// <summary>Held for the session only; the file store strips it from every published document.</summary>
    [JsonIgnore]
    public string OBSWebSocketPassword { get; set => Set(ref field, value ?? string.Empty); } = string.Empty;

    // MCP
    public bool EnableMcpServer
    {
        get;
        set { if (Set(ref field, value)) McpUiDiagnosticsChanged?.Invoke(this, EventArgs.Empty); }
    }

    public bool EnableMcpUiDiagnostics
    {
        get;
        set { if (Set(ref field, value)) McpUiDiagnosticsChanged?.Invoke(this, EventArgs.Empty); }
    }

    public bool EnableMcpUiControl { get; set => Set(ref field, value); }

    [JsonInclude]
    internal List<ProjectSyncCloudLink> ProjectSyncCloudLinks { get; private set; } = [];

    [JsonIgnore]
    internal bool HasSettingsStore => _store is not null;

    [JsonIgnore]
    internal NativeSettingsMutationGate NativePreferenceMutations { get; } = new();

    internal static AppSettingsLoadResult Load()
    {
        var path = StudioDataPaths.GetFilePath(FileName);
        var legacyPath = Path.Combine(LegacyUserStorage.DirectoryPath, FileName);
        var store = new AppSettingsFileStore(
            path,
            JsonOptions,
            streamingSecrets: StreamingSecretPersistence.Shared,
            legacyUserSettingsPath: string.Equals(
                Path.GetFullPath(legacyPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)
                ? null
                : legacyPath,
            prepareStorage: () => Directory.CreateDirectory(StudioDataPaths.Root));
        return Load(store);
    }

    internal static AppSettingsLoadResult Load(AppSettingsFileStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        var result = store.Load();
        result.Settings._store = store;
        return result;
    }

    /// <summary>Saves and logs a failure; callers that must know the outcome use <see cref="SaveDurably"/>.</summary>
    internal AppSettingsSaveResult Save()
    {
        if (_store is null)
            return AppSettingsSaveResult.Success();
        var result = _store.Save(this);
        if (!result.Succeeded)
            DiagnosticsLogger.Warn(nameof(AppSettings), AppSettingsDiagnostics.FormatSave(result));
        return result;
    }

    internal AppSettingsSaveResult SaveDurably()
        => _store?.Save(this) ?? NotConfigured();

    internal Task<AppSettingsSaveResult> SaveAsync()
        => _store?.SaveAsync(this) ?? Task.FromResult(NotConfigured());

    /// <summary>
    /// Reconciles this instance with the published file after a blocked load or a station-profile
    /// conflict; the properties that changed raise <see cref="PropertyChanged"/>.
    /// </summary>
    internal AppSettingsSaveResult RecoverPersistence()
        => _store?.Recover(this, out _) ?? NotConfigured();

    private static AppSettingsSaveResult NotConfigured() => AppSettingsSaveResult.Failed(
        "settings_store_not_configured",
        new InvalidOperationException("These settings are not bound to a settings file."));

    public void SetRecordingCanvas(int width, int height, Hdr10OutputSettings? hdr10Output)
    {
        RecordingWidth = width;
        RecordingHeight = height;
        RecordingHdr10Output = hdr10Output;
    }

    internal void SetOpenPresentationSession(IEnumerable<OpenPresentationState> entries, string? activePresentationId)
    {
        ArgumentNullException.ThrowIfNull(entries);
        OpenPresentations = entries.ToList();
        ActivePresentationId = activePresentationId;
        var active = OpenPresentations.FirstOrDefault(entry =>
            string.Equals(entry.PresentationId, activePresentationId, StringComparison.Ordinal));
        if (active is not null)
        {
            LastPresentationId = active.PresentationId;
            LastFilePath = active.FilePath;
        }
    }

    internal void ReplaceProjectSyncCloudLinks(IEnumerable<ProjectSyncCloudLink> links)
    {
        ArgumentNullException.ThrowIfNull(links);
        ProjectSyncCloudLinks = links.ToList();
        OnPropertyChanged(nameof(ProjectSyncCloudLinks));
    }

    internal void MarkLegacyStreamingSettingsWirePresent() => _legacyStreamingWirePresent = true;

    /// <summary>Reports, once, that the loaded document used the legacy "streamingSettings" section.</summary>
    internal bool ConsumeLegacyStreamingSettingsWire()
    {
        var present = _legacyStreamingWirePresent;
        _legacyStreamingWirePresent = false;
        return present;
    }

    /// <summary>
    /// Folds the legacy per-display calibration profiles into the single calibration of the
    /// assigned board. Returns true when the settings changed and must be saved.
    /// </summary>
    internal bool MigrateCalibrationProfiles()
    {
        if (TouchCalibrationProfiles.Count == 0)
            return false;
        if (TouchCalibration is null)
        {
            CalibrationData? chosen = null;
            if (CalibrationDisplayId is { } displayId)
                TouchCalibrationProfiles.TryGetValue(displayId, out chosen);
            chosen ??= TouchCalibrationProfiles.Values.FirstOrDefault(profile =>
                !string.IsNullOrWhiteSpace(BoardInputDeviceId) &&
                string.Equals(profile.BoardInputDeviceId, BoardInputDeviceId, StringComparison.OrdinalIgnoreCase));
            TouchCalibration = chosen;
        }
        TouchCalibrationProfiles = [];
        return true;
    }

    /// <summary>
    /// Camera presets written in an older shape load through the current DTO; the file needs a
    /// save when its stored presets differ from their current serialized form.
    /// </summary>
    internal static bool MigrateLegacyCameraPresets(AppSettings settings, string originalContent)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.CameraPresets is not { Count: > 0 } presets)
            return false;
        JsonNode? stored;
        try
        {
            stored = JsonNode.Parse(originalContent) is JsonObject root
                ? root.FirstOrDefault(property =>
                    string.Equals(property.Key, "cameraPresets", StringComparison.OrdinalIgnoreCase)).Value
                : null;
        }
        catch (JsonException)
        {
            return false;
        }
        var current = JsonSerializer.SerializeToNode(presets, JsonOptions);
        return !JsonNode.DeepEquals(stored, current);
    }

    /// <summary>
    /// Copies every persisted value of <paramref name="recovered"/> that differs from this
    /// instance and returns the names of the properties that changed.
    /// </summary>
    internal IReadOnlyCollection<string> ApplyRecoveredSettings(AppSettings recovered)
    {
        ArgumentNullException.ThrowIfNull(recovered);
        var changed = new List<string>();
        foreach (var property in typeof(AppSettings).GetProperties(
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            if (property.GetIndexParameters().Length > 0 || property.SetMethod is null ||
                Attribute.IsDefined(property, typeof(JsonIgnoreAttribute)) ||
                (property.GetMethod?.IsPublic != true && !Attribute.IsDefined(property, typeof(JsonIncludeAttribute))))
                continue;
            var mine = property.GetValue(this);
            var theirs = property.GetValue(recovered);
            if (JsonNode.DeepEquals(
                JsonSerializer.SerializeToNode(mine, property.PropertyType, JsonOptions),
                JsonSerializer.SerializeToNode(theirs, property.PropertyType, JsonOptions)))
                continue;
            property.SetValue(this, theirs);
            changed.Add(property.Name);
        }
        foreach (var name in changed.Where(name => name == nameof(ProjectSyncCloudLinks)))
            OnPropertyChanged(name);
        return changed;
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
