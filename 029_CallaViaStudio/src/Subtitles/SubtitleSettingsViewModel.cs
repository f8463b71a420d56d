/*
 * View model for the automatic subtitle settings screen. It mirrors fields of
 * AppSettings.SubtitleSettings, and every setter that changes a value saves the settings at once.
 * Four observable lists back the pickers: installed models, languages the selected model supports,
 * reachable translation targets, and microphones. Selecting a model rebuilds the language list.
 * Selecting a language rebuilds the translation targets, so the lists cascade in that order. It
 * also follows device changes and the overlay service's state and audio level, which drive the
 * live-caption toggle and the microphone meter.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Engine.Subtitles;
using CallaVia.Studio.Engine.Subtitles.Nmt;
using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.Helpers;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Subtitles;

/// <summary>Microphone option for subtitle transcription.</summary>
public sealed record SubtitleMicrophoneOption(string DisplayName, string? DeviceName)
{
    /// <summary>
    /// The "System default" entry is the one option with a null device name, and that null is what
    /// gets saved for it.
    /// </summary>
    public bool IsSystemDefault => DeviceName is null;
    public override string ToString() => DisplayName;
}

/// <summary>Settings screen for automatic subtitles. Persists model/language/track preferences and toggles live captions.</summary>
public sealed class SubtitleSettingsViewModel : BaseViewModel
{
    private readonly AppSettings _appSettings;
    private readonly ISubtitleModelStore _modelStore;
    private readonly SileroVadModelStore _vadModelStore;
    private readonly IAudioDeviceService _audioDevices;
    /// <summary>
    /// Optional: without it the live toggle does nothing and the meter stays at its -90 dB start.
    /// </summary>
    private readonly SubtitleOverlayService? _overlay;

    private SubtitleModelEntry? _selectedModel;
    private SubtitleLanguage? _selectedLanguage;
    private SubtitleMicrophoneOption? _selectedMicrophone;
    private float _micLevelDb = -90f;
    private TranslationTargetItem? _selectedTranslationTarget;

    public ObservableCollection<SubtitleModelEntry> AvailableModels { get; }
    public ObservableCollection<SubtitleLanguage> AvailableLanguages { get; }
    public ObservableCollection<TranslationTargetItem> AvailableTranslationTargets { get; }
    public ObservableCollection<SubtitleMicrophoneOption> Microphones { get; }

    public SubtitleSettingsViewModel(
        AppSettings appSettings,
        IAudioDeviceService audioDevices,
        ISubtitleModelStore modelStore,
        SubtitleOverlayService? overlay,
        SileroVadModelStore vadModelStore)
    {
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _audioDevices = audioDevices ?? throw new ArgumentNullException(nameof(audioDevices));
        _modelStore = modelStore ?? throw new ArgumentNullException(nameof(modelStore));
        _vadModelStore = vadModelStore ?? throw new ArgumentNullException(nameof(vadModelStore));
        _overlay = overlay;
        AvailableModels = [];
        AvailableLanguages = [];
        AvailableTranslationTargets = [];
        Microphones = [];
        ToggleLiveCaptionsCommand = new AsyncCommand(ToggleLiveCaptionsAsync, () => CanToggleLiveCaptions);

        // The model has to be set before the refresh calls, because the language refresh and the
        // status properties dereference it with "!". The language field is assigned directly, so
        // nothing is saved during construction.
        _selectedModel = appSettings.SubtitleSettings.ResolveCurrentModel();
        _selectedLanguage = FindLanguage(appSettings.SubtitleSettings.Language);
        RefreshInstalledModels();
        RefreshAvailableLanguages();
        // Runs after the language is known, because it builds routes from the saved source
        // language.
        RefreshTranslationTargets();
        RefreshMicrophones();

        _audioDevices.DevicesChanged += OnDevicesChanged;
        if (_overlay is not null)
        {
            _overlay.PropertyChanged += OnOverlayChanged;
            _overlay.AudioLevelChanged += OnMicLevelChanged;
        }
    }

    /// <summary>
    /// Rebuilds the installed-model list from what the model store finds on disk.
    /// </summary>
    public void RefreshInstalledModels()
    {
        AvailableModels.Clear();
        // Registry entries are sorted ordinally by display name, and only those the store reports
        // as downloaded are listed.
        foreach (var entry in SubtitleModelRegistry.All.Values.OrderBy(e => e.DisplayName, StringComparer.Ordinal))
        {
            if (_modelStore.IsDownloaded(entry)) AvailableModels.Add(entry);
        }
        // Raises every property that depends on the installed list or on whether the selection is
        // installed, because the collection change alone does not update them.
        OnPropertyChanged(nameof(HasInstalledModels));
        OnPropertyChanged(nameof(CanToggleLiveCaptions));
        OnPropertyChanged(nameof(IsSelectedModelDownloaded));
        OnPropertyChanged(nameof(SelectedModelStatus));
        OnPropertyChanged(nameof(SelectedInstalledModel));
        OnPropertyChanged(nameof(HasSelectedInstalledModel));
    }

    /// <summary>True when the transient preview overlay is on screen.</summary>
    public bool IsLiveOverlayActive => _overlay?.IsRequested ?? false;

    /// <summary>
    /// An overlay that is already running stays switchable even when no model is installed, so it
    /// can still be turned off.
    /// </summary>
    public bool CanToggleLiveCaptions => HasInstalledModels || IsLiveOverlayActive;

    /// <summary>
    /// Latest microphone peak in dBFS. Drives the meter strip so users can tell whether their
    /// voice is reaching the recognizer at all.
    /// </summary>
    public float MicLevelDb
    {
        get => _micLevelDb;
        private set
        {
            // A 0.5 dB dead band keeps small jitter from flooding the meter. A change from -30 to
            // -30.3 is ignored, while -30 to -29 updates.
            if (MathF.Abs(_micLevelDb - value) < 0.5f) return;
            _micLevelDb = value;
            OnPropertyChanged(nameof(MicLevelDb));
            OnPropertyChanged(nameof(MicLevelDbText));
            OnPropertyChanged(nameof(MicLevelPercent));
        }
    }

    /// <summary>
    /// At -60 dBFS or below the level counts as silence and a dash is shown instead of a number.
    /// </summary>
    public string MicLevelDbText => _micLevelDb <= -60f ? "—" : $"{_micLevelDb:F0} dB";

    /// <summary>0..100 meter fill; -60 dBFS (effectively silence) maps to empty, 0 dBFS to full.</summary>
    public double MicLevelPercent => Math.Clamp((_micLevelDb + 60f) / 60f * 100d, 0d, 100d);

    private void OnMicLevelChanged(float dbfs)
    {
        // Posts to the UI thread so the property-changed notifications fire there, whatever thread
        // raises the level event.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => MicLevelDb = dbfs);
    }

    public ICommand ToggleLiveCaptionsCommand { get; }

    /// <summary>
    /// Turns the transient preview captions on or off immediately, independent of whether an
    /// actual recording is running. Starting the preview while no subtitle feature is active
    /// also switches on the "Show live captions" setting.
    /// </summary>
    private async Task ToggleLiveCaptionsAsync()
    {
        // The toggle is checked again here because the command may run without its can-execute
        // state having been refreshed.
        if (_overlay is null || !CanToggleLiveCaptions) return;

        if (_overlay.IsRequested)
        {
            await _overlay.DisableAsync();
        }
        else
        {
            // Turning on captions with every subtitle feature off would show nothing, so "Show
            // live captions" is enabled and saved first.
            if (!_appSettings.SubtitleSettings.AnyActive)
            {
                _appSettings.SubtitleSettings.ShowLiveCaptions = true;
                _appSettings.Save();
                OnPropertyChanged(nameof(ShowLiveCaptions));
            }
            await _overlay.StartAsync(SubtitleOverlayService.SubtitleOwner.LiveToggle);
        }

        OnPropertyChanged(nameof(IsLiveOverlayActive));
    }

    public bool RecordSubtitleTrack
    {
        get => _appSettings.SubtitleSettings.RecordSubtitleTrack;
        set
        {
            // Each of these setters returns early on an equal value, so rebinding the same value
            // neither writes the settings file nor raises change events.
            if (_appSettings.SubtitleSettings.RecordSubtitleTrack == value) return;
            _appSettings.SubtitleSettings.RecordSubtitleTrack = value;
            _appSettings.Save();
            OnPropertyChanged();
        }
    }

    public bool ShowLiveCaptions
    {
        get => _appSettings.SubtitleSettings.ShowLiveCaptions;
        set
        {
            if (_appSettings.SubtitleSettings.ShowLiveCaptions == value) return;
            _appSettings.SubtitleSettings.ShowLiveCaptions = value;
            _appSettings.Save();
            OnPropertyChanged();
        }
    }

    public bool AutoGenerateAfterRecording
    {
        get => _appSettings.SubtitleSettings.AutoGenerateAfterRecording;
        set
        {
            if (_appSettings.SubtitleSettings.AutoGenerateAfterRecording == value) return;
            _appSettings.SubtitleSettings.AutoGenerateAfterRecording = value;
            _appSettings.Save();
            OnPropertyChanged();
        }
    }

    public SubtitleModelEntry? SelectedModel
    {
        get => _selectedModel;
        set
        {
            // A null from the picker is ignored so the selection is never cleared. The comparison
            // is by reference, so an equal but different entry is still applied and saved.
            if (value is null || ReferenceEquals(value, _selectedModel)) return;
            _selectedModel = value;
            _appSettings.SubtitleSettings.ModelId = value.Id;
            _appSettings.Save();

            OnPropertyChanged();
            OnPropertyChanged(nameof(IsSelectedModelDownloaded));
            OnPropertyChanged(nameof(SelectedModelStatus));
            OnPropertyChanged(nameof(IsLanguageLocked));
            OnPropertyChanged(nameof(LockedLanguageName));
            OnPropertyChanged(nameof(IsVadApplicable));
            // The language list is rebuilt before the check below, so a fallback such as
            // FirstOrDefault picks from the new model's languages.
            RefreshAvailableLanguages();

            // Reset language when the new model does not support the current one.
            if (_selectedLanguage is null || !value.SupportsLanguage(_selectedLanguage.Code))
            {
                // This goes through the SelectedLanguage setter, so the new language is saved and
                // the translation targets are rebuilt. If the default is unknown and the list is
                // empty, the result is null and nothing further happens.
                SelectedLanguage = FindLanguage(value.DefaultLanguage)
                    ?? AvailableLanguages.FirstOrDefault();
            }

            OnPropertyChanged(nameof(SelectedInstalledModel));
            OnPropertyChanged(nameof(HasSelectedInstalledModel));
        }
    }

    public TranslationTargetItem? SelectedTranslationTarget
    {
        get => _selectedTranslationTarget;
        set
        {
            // SetProperty only reports true on a real change. A null target is shown but never
            // saved.
            if (SetProperty(ref _selectedTranslationTarget, value) && value is not null)
            {
                _appSettings.SubtitleSettings.TranslationTargetLanguage = value.Code;
                _appSettings.Save();
            }
        }
    }

    /// <summary>
    /// The first entry is always the "no translation" item, so real targets exist only when the
    /// count exceeds one.
    /// </summary>
    public bool HasTranslationTargets => AvailableTranslationTargets.Count > 1;

    public SubtitleLanguage? SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            if (SetProperty(ref _selectedLanguage, value) && value is not null)
            {
                // The settings value must be written before the translation targets are rebuilt,
                // because that rebuild reads the source language from settings.
                _appSettings.SubtitleSettings.Language = value.Code;
                RefreshTranslationTargets();
                _appSettings.Save();
            }
        }
    }

    /// <summary>True when the selected model can only transcribe one language - the picker is read-only.</summary>
    public bool IsLanguageLocked => !_selectedModel!.IsMultilingual;
    /// <summary>
    /// A default language missing from the registry falls back to its raw code.
    /// </summary>
    public string LockedLanguageName => FindLanguage(_selectedModel!.DefaultLanguage)?.NativeName
        ?? _selectedModel!.DefaultLanguage;

    /// <summary>Silence gating settings only apply to models that run through a VAD.</summary>
    public bool IsVadApplicable => _selectedModel!.Engine == SubtitleEngine.SherpaOnnx
            || _selectedModel.Engine == SubtitleEngine.MoonshineStreaming;

    public SubtitleMicrophoneOption? SelectedMicrophone
    {
        get => _selectedMicrophone;
        set
        {
            // A null option, which the bound list pushes while it is cleared, is not saved; the
            // system default entry saves its null device name.
            if (!SetProperty(ref _selectedMicrophone, value) || value is null) return;
            _appSettings.SubtitleSettings.MicrophoneDeviceName = value.DeviceName;
            _appSettings.Save();
        }
    }

    /// <summary>
    /// Float comparison uses a 0.001 tolerance, so tiny slider drift does not trigger a save.
    /// </summary>
    public float VadSpeechThreshold
    {
        get => _appSettings.SubtitleSettings.VadSpeechThreshold;
        set
        {
            if (MathF.Abs(_appSettings.SubtitleSettings.VadSpeechThreshold - value) < 0.001f) return;
            _appSettings.SubtitleSettings.VadSpeechThreshold = value;
            _appSettings.Save();
            OnPropertyChanged();
        }
    }

    public int VadMinSilenceMs
    {
        get => _appSettings.SubtitleSettings.VadMinSilenceMs;
        set
        {
            if (_appSettings.SubtitleSettings.VadMinSilenceMs == value) return;
            _appSettings.SubtitleSettings.VadMinSilenceMs = value;
            _appSettings.Save();
            OnPropertyChanged();
        }
    }

    public int VadMinSpeechMs
    {
        get => _appSettings.SubtitleSettings.VadMinSpeechMs;
        set
        {
            if (_appSettings.SubtitleSettings.VadMinSpeechMs == value) return;
            _appSettings.SubtitleSettings.VadMinSpeechMs = value;
            _appSettings.Save();
            OnPropertyChanged();
        }
    }

    public int VadSpeechPadMs
    {
        get => _appSettings.SubtitleSettings.VadSpeechPadMs;
        set
        {
            if (_appSettings.SubtitleSettings.VadSpeechPadMs == value) return;
            _appSettings.SubtitleSettings.VadSpeechPadMs = value;
            _appSettings.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Resetting applies the same Balanced preset as the Balanced button, and each getter builds a
    /// new command instance.
    /// </summary>
    public ICommand ResetVadDefaultsCommand => new Command(() => ApplyVadPreset(VadTuning.Balanced));

    public ICommand ApplyVadBalancedCommand => new Command(() => ApplyVadPreset(VadTuning.Balanced));
    public ICommand ApplyVadLectureCommand => new Command(() => ApplyVadPreset(VadTuning.Lecture));
    public ICommand ApplyVadFastCommand => new Command(() => ApplyVadPreset(VadTuning.FastConversation));

    /// <summary>
    /// Each assignment goes through its setter, so every value that changes is saved and raised on
    /// its own, while unchanged ones are skipped.
    /// </summary>
    private void ApplyVadPreset(VadTuning p)
    {
        VadSpeechThreshold = p.SpeechThreshold;
        VadMinSilenceMs = p.MinSilenceMs;
        VadMinSpeechMs = p.MinSpeechMs;
        VadSpeechPadMs = p.SpeechPadMs;
    }

    /// <summary>
    /// Both the speech model and the VAD model must be on disk for the selection to count as ready.
    /// </summary>
    public bool IsSelectedModelDownloaded => _modelStore.IsDownloaded(_selectedModel!)
        && _vadModelStore.IsDownloaded;

    public bool HasInstalledModels => AvailableModels.Count > 0;
    public bool HasSelectedInstalledModel => SelectedInstalledModel is not null;

    public SubtitleModelEntry? SelectedInstalledModel
    {
        // Returns null when the selected model is not installed, so the installed-model picker
        // shows no selection instead of an entry missing from its list.
        get => AvailableModels.Contains(_selectedModel!) ? _selectedModel : null;
        // Values outside the installed list are ignored.
        set { if (value is not null && AvailableModels.Contains(value)) SelectedModel = value; }
    }

    /// <summary>
    /// When either model is missing, a fixed instruction string is shown instead of the model name.
    /// </summary>
    public string SelectedModelStatus => !IsSelectedModelDownloaded
        ? "Установите необходимые модели в Настройки → Зависимости → Субтитры."
        : _selectedModel!.DisplayName;

    // ----- Internals -----

    private void RefreshTranslationTargets()
    {
        var currentSource = _appSettings.SubtitleSettings.Language;
        var saved = _appSettings.SubtitleSettings.TranslationTargetLanguage;

        AvailableTranslationTargets.Clear();
        // An empty code marks the "no translation" choice, which the text converter recognises.
        AvailableTranslationTargets.Add(new TranslationTargetItem("", "Без перевода"));

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in NmtModelRegistry.Pairs.Values)
        {
            // Several registry pairs can share a target language; the first one seen
            // (case-insensitive) decides and later ones are skipped.
            if (!seen.Add(pair.TargetLanguage)) continue;
            // The route may chain several models from the current source language. Targets with no
            // route are left out, so changing the source can remove the saved target.
            var route = NmtModelRegistry.FindRoute(currentSource, pair.TargetLanguage);
            if (route.IsEmpty) continue;
            var final = route[route.Length - 1];
            // A target is only marked available when every hop on its route is downloaded.
            var downloaded = route.All(new NmtModelStore().IsDownloaded);
            AvailableTranslationTargets.Add(new TranslationTargetItem(
                pair.TargetLanguage, final.TargetDisplayName, IsAvailable: downloaded));
        }

        // If the saved target is no longer reachable, selection falls back to "no translation",
        // and that fallback is written back to settings. Example: with "de" saved and no route
        // from the new source, the setting becomes "".
        var match = AvailableTranslationTargets.FirstOrDefault(t => t.Code == saved) ?? AvailableTranslationTargets[0];
        if (match.Code != saved)
        {
            _appSettings.SubtitleSettings.TranslationTargetLanguage = match.Code;
            _appSettings.Save();
        }
        // The field is set directly, not through the setter, so this path saves only in the
        // fallback case above.
        _selectedTranslationTarget = match;
        OnPropertyChanged(nameof(SelectedTranslationTarget));
        OnPropertyChanged(nameof(HasTranslationTargets));
    }

    private void RefreshAvailableLanguages()
    {
        AvailableLanguages.Clear();
        var model = _selectedModel!;
        if (model.IsMultilingual)
        {
            // A multilingual model offers every registry language. A single-language model offers
            // only its own codes, in its order, and skips codes the registry does not know.
            foreach (var lang in SubtitleModelRegistry.AllLanguages)
                AvailableLanguages.Add(lang);
        }
        else
        {
            foreach (var code in model.SupportedLanguages)
            {
                var match = SubtitleModelRegistry.AllLanguages.FirstOrDefault(l => l.Code == code);
                if (match is not null) AvailableLanguages.Add(match);
            }
        }
    }

    private SubtitleLanguage? FindLanguage(string code)
        => SubtitleModelRegistry.AllLanguages.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));

    private void OnDevicesChanged()
    {
        // If posting to the dispatcher throws, the refresh runs on the calling thread instead.
        try { Avalonia.Threading.Dispatcher.UIThread.Post(RefreshMicrophones); }
        catch { RefreshMicrophones(); }
    }

    private void RefreshMicrophones()
    {
        Microphones.Clear();
        // The system default entry always sits at index 0, and it is also the fallback below.
        Microphones.Add(new SubtitleMicrophoneOption("System default", null));
        foreach (var d in _audioDevices.InputDevices)
            Microphones.Add(new SubtitleMicrophoneOption(d.Name, d.Name));

        var saved = _appSettings.SubtitleSettings.MicrophoneDeviceName;
        SubtitleMicrophoneOption? match = null;
        foreach (var option in Microphones)
        {
            // A saved null matches the system default, whose device name is also null. Matching is
            // ordinal, so names must agree exactly.
            if (string.Equals(option.DeviceName, saved, StringComparison.Ordinal)) { match = option; break; }
        }
        // When the saved device is absent, for example unplugged, the default is shown but the
        // saved name is kept. The device is therefore selected again once it returns.
        _selectedMicrophone = match ?? Microphones[0];
        OnPropertyChanged(nameof(SelectedMicrophone));
    }

    private void OnOverlayChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes to the active or requested state affect the toggle, so other overlay
        // properties are ignored.
        if (e.PropertyName is nameof(SubtitleOverlayService.IsActive) or nameof(SubtitleOverlayService.IsRequested))
        {
            OnPropertyChanged(nameof(IsLiveOverlayActive));
            OnPropertyChanged(nameof(CanToggleLiveCaptions));
        }
    }

    /// <summary>
    /// Represents one picker entry. IsAvailable is false when part of the translation route has not
    /// been downloaded yet.
    /// </summary>
    public sealed record TranslationTargetItem(string Code, string Display, bool IsAvailable = true)
    {
        public override string ToString() => Display;
    }
}
