/*
 * Drives a step-by-step dubbing flow for one video: the user picks languages, voice and a
 * recognition model, then the view model calls the dubbing service either straight through to a
 * dubbed file or in two stages with a translation review in between. Steps move Input →
 * PreparingTranslation → ReviewTranslation → Synthesizing → Done, and failures or cancellation
 * drop back one stage. Each run creates its own cancellation source, and progress reports from a
 * run are applied only while that source is still current. UI-bound changes go through the
 * supplied dispatcher. After Close, every command is disabled and late results are ignored.
 */
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Engine.Subtitles.Nmt;
using CallaVia.Studio.Services.Dubbing;
using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Tts;

namespace CallaVia.Studio.ViewModels.Dubbing;

public sealed partial class DubbingWizardViewModel : BaseViewModel
{
    private const string Component = nameof(DubbingWizardViewModel);
    private readonly IDubbingService _dubbing;
    private readonly ISubtitleModelStore _modelStore;
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Set to 1 with Interlocked.Exchange so InitializeAsync does its work only once.
    /// </summary>
    private int _initialized;
    /// <summary>
    /// Cancellation source for the running operation; it is replaced at each start and disposed and
    /// nulled by EndBusy, and progress callbacks compare against it to reject stale reports.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Once true, it stays true; every async continuation checks it before touching state.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Temp subtitle file produced by the review path and overwritten with the user's edits before
    /// synthesis; SynthesizeAsync refuses to run while it is null.
    /// </summary>
    private string? _translationSrtPath;
    private string _videoPath = string.Empty;
    private string _videoFileName = string.Empty;
    private DubbingWizardStep _step;
    private bool _withReview = true;
    private bool _isBusy;
    private string? _errorMessage;
    private string _progressText = string.Empty;
    private int _progressCompleted;
    private int _progressTotal;
    private string _outputPath = string.Empty;
    private string _resultSummary = string.Empty;
    /// <summary>
    /// Cached result of the sidecar check; when true, CanStart no longer requires a recognition
    /// model for the source language.
    /// </summary>
    private bool _hasUsableSidecar;

    public DubbingWizardViewModel(
        IDubbingService dubbing,
        ISubtitleModelStore modelStore,
        string? recordingPath = null,
        Action<Action>? dispatch = null)
    {
        _dubbing = dubbing ?? throw new ArgumentNullException(nameof(dubbing));
        _modelStore = modelStore ?? throw new ArgumentNullException(nameof(modelStore));
        // Without a dispatcher, callbacks run inline on whatever thread reports them.
        _dispatch = dispatch ?? (action => action());

        Languages = DubLanguageOption.Supported;
        // FindLanguage falls back to the first supported language if "ru" or "en" is not in the
        // list.
        _sourceLanguage = FindLanguage("ru");
        _targetLanguage = FindLanguage("en");
        Voices = [.. TtsModelRegistry.VoiceStyleIds];
        _voice = "M1";
        var downloadedAsrModels = GetDownloadedAsrModels();
        AsrModels = new ObservableCollection<SubtitleModelEntry>(downloadedAsrModels);
        // Prefers the registry's default model by case-insensitive id, then the first downloaded
        // model; null when nothing is downloaded, which leaves CanStart depending on a sidecar.
        _asrModel = downloadedAsrModels.FirstOrDefault(model => string.Equals(
            model.Id, SubtitleModelRegistry.Default.Id, StringComparison.OrdinalIgnoreCase))
            ?? downloadedAsrModels.FirstOrDefault();
        Cues = new ObservableCollection<DubCueViewModel>();

        if (!string.IsNullOrEmpty(recordingPath))
        {
            _videoPath = recordingPath;
            _videoFileName = Path.GetFileName(recordingPath);
            _hasUsableSidecar = HasUsableSidecar();
        }

        StartCommand = new AsyncCommand(StartAsync, () => CanStart);
        SynthesizeCommand = new AsyncCommand(SynthesizeAsync, () => CanSynthesize);
        CancelCommand = new Command(Cancel, () => IsBusy);
        BackCommand = new Command(Back, () => CanBack);
        OpenFolderCommand = new Command(OpenOutputFolder, () => IsDoneStep);
    }

    public ImmutableArray<DubLanguageOption> Languages { get; }
    public ImmutableArray<string> Voices { get; }
    public ObservableCollection<SubtitleModelEntry> AsrModels { get; }
    public bool HasAsrModels => AsrModels.Count > 0;

    private SubtitleModelEntry? _asrModel;
    public SubtitleModelEntry? AsrModel
    {
        get => _asrModel;
        set
        {
            // Only an actual change re-validates the input options and refreshes command states.
            if (SetProperty(ref _asrModel, value))
            {
                UpdateInputOptionsStatus();
                RaiseDerived();
            }
        }
    }

    public event EventHandler<DubbingResult>? Completed;
    public ObservableCollection<DubCueViewModel> Cues { get; }

    public string VideoPath => _videoPath;
    public bool HasVideo => !string.IsNullOrEmpty(_videoPath);
    public string VideoFileName { get => _videoFileName; private set => SetProperty(ref _videoFileName, value); }

    private DubLanguageOption _sourceLanguage;
    public DubLanguageOption SourceLanguage
    {
        get => _sourceLanguage;
        set
        {
            // Null resets to the default source language; a change rebuilds the model list before
            // validation so the check sees the reselected model.
            if (SetProperty(ref _sourceLanguage, value ?? FindLanguage("ru")))
            {
                RefreshAsrModels();
                UpdateInputOptionsStatus();
                RaiseDerived();
            }
        }
    }

    private DubLanguageOption _targetLanguage;
    public DubLanguageOption TargetLanguage
    {
        get => _targetLanguage;
        set
        {
            if (SetProperty(ref _targetLanguage, value ?? FindLanguage("en")))
            {
                UpdateInputOptionsStatus();
                RaiseDerived();
            }
        }
    }

    private string _voice;
    public string Voice
    {
        get => _voice;
        // Null or empty falls back to the default voice, so CanStart's voice check holds after any
        // assignment.
        set => SetProperty(ref _voice, string.IsNullOrEmpty(value) ? "M1" : value);
    }

    public bool WithReview
    {
        get => _withReview;
        set => SetProperty(ref _withReview, value);
    }

    public DubbingWizardStep Step
    {
        get => _step;
        private set
        {
            // The step flags are computed properties, so each one is announced here whenever the
            // step changes.
            if (SetProperty(ref _step, value))
            {
                OnPropertyChanged(nameof(IsInputStep));
                OnPropertyChanged(nameof(IsPreparingStep));
                OnPropertyChanged(nameof(IsReviewStep));
                OnPropertyChanged(nameof(IsSynthesizingStep));
                OnPropertyChanged(nameof(IsDoneStep));
                OnPropertyChanged(nameof(IsProgressStep));
                RaiseDerived();
            }
        }
    }

    public bool IsInputStep => Step == DubbingWizardStep.Input;
    public bool IsPreparingStep => Step == DubbingWizardStep.PreparingTranslation;
    public bool IsReviewStep => Step == DubbingWizardStep.ReviewTranslation;
    public bool IsSynthesizingStep => Step == DubbingWizardStep.Synthesizing;
    public bool IsDoneStep => Step == DubbingWizardStep.Done;
    public bool IsProgressStep => Step is DubbingWizardStep.PreparingTranslation or DubbingWizardStep.Synthesizing;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RaiseDerived();
            }
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }
    public int ProgressCompleted { get => _progressCompleted; private set => SetProperty(ref _progressCompleted, value); }

    public int ProgressTotal
    {
        get => _progressTotal;
        private set
        {
            if (SetProperty(ref _progressTotal, value))
            {
                OnPropertyChanged(nameof(ProgressIndeterminate));
            }
        }
    }

    /// <summary>
    /// Totals of 0 or 1 show an indeterminate bar; the count text appears only from 2 up.
    /// </summary>
    public bool ProgressIndeterminate => ProgressTotal <= 1;
    public string OutputPath { get => _outputPath; private set => SetProperty(ref _outputPath, value); }
    public string ResultSummary { get => _resultSummary; private set => SetProperty(ref _resultSummary, value); }
    /// <summary>
    /// Recomputed over every cue on each read; RaiseDerived announces it after cue changes.
    /// </summary>
    public bool HasOverflowCues => Cues.Any(c => c.IsOverflowRisk);

    /// <summary>
    /// Start needs either a usable sidecar or a selected model that supports the source language; a
    /// downloaded model for another language alone is not enough.
    /// </summary>
    public bool CanStart =>
        !_closed
        && !IsBusy
        && Step == DubbingWizardStep.Input
        && HasVideo
        && !string.IsNullOrEmpty(Voice)
        && HasTranslationRoute
        && (_hasUsableSidecar || (AsrModel is not null
            && AsrModel.SupportsLanguage(SourceLanguage.Code)));

    /// <summary>
    /// Identical codes count as a route with no translation; otherwise the NMT registry must return
    /// a non-empty route.
    /// </summary>
    private bool HasTranslationRoute =>
        string.Equals(SourceLanguage.Code, TargetLanguage.Code, StringComparison.OrdinalIgnoreCase)
        || !NmtModelRegistry.FindRoute(SourceLanguage.Code, TargetLanguage.Code).IsEmpty;

    public bool CanSynthesize =>
        !_closed
        && !IsBusy
        && Step == DubbingWizardStep.ReviewTranslation
        && Cues.Count > 0;

    public bool CanBack => !_closed && !IsBusy && (Step == DubbingWizardStep.ReviewTranslation || Step == DubbingWizardStep.Done);

    public AsyncCommand StartCommand { get; }
    public AsyncCommand SynthesizeCommand { get; }
    public Command CancelCommand { get; }
    public Command BackCommand { get; }
    public Command OpenFolderCommand { get; }

    public Task InitializeAsync()
    {
        // A closed wizard or a second call does nothing; the only check is whether a preset
        // recording still exists.
        if (_closed || Interlocked.Exchange(ref _initialized, 1) != 0)
        {
            return Task.CompletedTask;
        }

        if (HasVideo && !File.Exists(_videoPath))
        {
            ErrorMessage = LocalizationManager.Instance.Get("Dub_Error_FileNotFound");
        }

        return Task.CompletedTask;
    }

    public void LoadPickedVideo(string filePath)
    {
        // Ignored while a run is active, so the video cannot change under a running operation.
        if (_closed || IsBusy || string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        _videoPath = filePath;
        VideoFileName = Path.GetFileName(filePath);
        // The sidecar flag is recomputed for the new file before RaiseDerived so CanStart reflects
        // it.
        _hasUsableSidecar = HasUsableSidecar();
        ErrorMessage = null;
        OnPropertyChanged(nameof(VideoPath));
        OnPropertyChanged(nameof(HasVideo));
        RaiseDerived();
    }

    public async Task StartAsync()
    {
        if (_closed || IsBusy || !IsInputStep)
        {
            return;
        }

        // The sidecar is checked again on disk at start time instead of relying on the earlier
        // cached value.
        _hasUsableSidecar = HasUsableSidecar();
        RaiseDerived();
        if (!CanStart)
        {
            UpdateInputOptionsStatus();
            // When video and route are fine but there is no sidecar, the blocker is the model, so
            // the ASR-language message replaces whatever UpdateInputOptionsStatus set; this also
            // covers a null model.
            if (HasVideo && HasTranslationRoute && !_hasUsableSidecar)
            {
                ErrorMessage = LocalizationManager.Instance.Get("Dub_Error_AsrLanguage");
            }
            return;
        }

        // A selected model can be deleted after the list was built, so it is checked on disk again
        // before use.
        if (!_hasUsableSidecar && !_modelStore.IsDownloaded(AsrModel!))
        {
            ErrorMessage = LocalizationManager.Instance.Get("Dub_Error_AsrModelMissing");
            return;
        }

        ErrorMessage = null;
        IsBusy = true;
        _cts = new CancellationTokenSource();
        // With a sidecar present, a model for the wrong language is passed as null rather than
        // used.
        var preferredAsrModel = AsrModel is not null && AsrModel.SupportsLanguage(SourceLanguage.Code)
            ? AsrModel
            : null;

        try
        {
            if (WithReview)
            {
                Step = DubbingWizardStep.PreparingTranslation;
                _translationSrtPath = NewTranslationSrtPath();

                var draft = await _dubbing.PrepareTranslationAsync(
                        _videoPath,
                        SourceLanguage.Code,
                        TargetLanguage.Code,
                        _translationSrtPath,
                        MakeProgress(),
                        preferredAsrModel,
                        _cts.Token)
                    .ConfigureAwait(true);

                // Turns a cancel that landed while the await was finishing into the cancellation
                // branch, so no cues appear after the user cancelled.
                _cts.Token.ThrowIfCancellationRequested();
                if (_closed)
                {
                    // Returning here still runs the finally block, so the source is disposed and
                    // busy cleared even after Close.
                    return;
                }

                PopulateCues(draft.Segments);
                ShowTranslationWarning(draft.FailedTranslationCount);
                Step = DubbingWizardStep.ReviewTranslation;
            }
            else
            {
                Step = DubbingWizardStep.Synthesizing;
                OutputPath = NewOutputPath();

                var request = new DubbingRequest(
                    _videoPath,
                    SourceLanguage.Code,
                    TargetLanguage.Code,
                    Voice,
                    OutputPath,
                    DubbingTrackMode.AddSecondaryTrack,
                    preferredAsrModel);

                var result = await _dubbing.RunAsync(request, MakeProgress(), _cts.Token).ConfigureAwait(true);
                Complete(result, _cts.Token);
            }
        }
        catch (OperationCanceledException) when (_cts?.IsCancellationRequested == true)
        {
            if (_closed)
            {
                return;
            }
            // A cancelled run returns to input with no error message.
            Step = DubbingWizardStep.Input;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(Component, ex);
            if (_closed)
            {
                return;
            }
            ErrorMessage = DescribeFailure(ex);
            Step = DubbingWizardStep.Input;
        }
        finally
        {
            // Always runs, including on the early returns after Close, so IsBusy never stays true.
            EndBusy();
        }
    }

    public async Task SynthesizeAsync()
    {
        // The path check matters because Back keeps the review cues, but only the review path sets
        // the subtitle file.
        if (!CanSynthesize || _translationSrtPath is null)
        {
            return;
        }

        ErrorMessage = null;
        IsBusy = true;
        Step = DubbingWizardStep.Synthesizing;
        _cts = new CancellationTokenSource();

        try
        {
            // The user's edits overwrite the draft subtitle file before the service reads it back.
            WriteEditedTranslation();
            OutputPath = NewOutputPath();

            var result = await _dubbing
                .SynthesizeFromTranslationAsync(
                    _videoPath,
                    _translationSrtPath,
                    SourceLanguage.Code,
                    TargetLanguage.Code,
                    Voice,
                    OutputPath,
                    MakeProgress(),
                    _cts.Token)
                .ConfigureAwait(true);

            Complete(result, _cts.Token);
        }
        catch (OperationCanceledException) when (_cts?.IsCancellationRequested == true)
        {
            if (_closed)
            {
                return;
            }
            // Failure or cancellation here returns to review, so the edited cues stay available
            // for another try.
            Step = DubbingWizardStep.ReviewTranslation;
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error(Component, ex);
            if (_closed)
            {
                return;
            }
            ErrorMessage = DescribeFailure(ex);
            Step = DubbingWizardStep.ReviewTranslation;
        }
        finally
        {
            EndBusy();
        }
    }

    public void Cancel()
    {
        // Safe to call with no run active; it only signals the current source.
        _cts?.Cancel();
    }

    public void Close()
    {
        if (_closed)
        {
            return;
        }

        // Marks the wizard closed before cancelling, so the cancellation handlers see it and leave
        // the state alone.
        _closed = true;
        Cancel();
        RaiseDerived();
    }

    public void ReportError(Exception error)
    {
        DiagnosticsLogger.Error(Component, error);
        if (_closed)
        {
            return;
        }

        // The localized template gets the exception message as its first format argument.
        ErrorMessage = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            LocalizationManager.Instance.Get("Workspace_ActionFailed"),
            error.Message);
    }

    public void Back()
    {
        if (!CanBack)
        {
            return;
        }

        ErrorMessage = null;
        // Cues and the subtitle file path are kept; a new review run repopulates the cues.
        Step = DubbingWizardStep.Input;
    }

    public void OpenOutputFolder()
    {
        if (string.IsNullOrEmpty(OutputPath))
        {
            return;
        }

        try
        {
            // Windows selects the file in Explorer, macOS reveals it in Finder, and other systems
            // open only the containing folder through xdg-open.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{OutputPath}\""));
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Process.Start(new ProcessStartInfo("open") { ArgumentList = { "-R", OutputPath } });
            }
            else
            {
                Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { Path.GetDirectoryName(OutputPath) ?? string.Empty }, UseShellExecute = false });
            }
        }
        catch (Exception ex)
        {
            // Failure to launch the file browser is logged only and not shown to the user.
            DiagnosticsLogger.Error(Component, ex);
        }
    }

    private void PopulateCues(IReadOnlyList<CallaVia.Studio.Domain.Subtitles.SubtitleSegment> segments)
    {
        // Runs through the dispatcher because the collection is UI-bound; the closed check is
        // repeated inside since the callback may run later.
        _dispatch(() =>
        {
            if (_closed)
            {
                return;
            }

            Cues.Clear();
            foreach (var segment in segments)
            {
                Cues.Add(new DubCueViewModel(segment));
            }

            OnPropertyChanged(nameof(HasOverflowCues));
            RaiseDerived();
        });
    }

    private void WriteEditedTranslation()
    {
        // Each cue converts back to a segment in display order, so the file follows the order of
        // the list.
        var edited = Cues.Select(c => c.ToSegment()).ToList();
        DubSrtWriter.Write(edited, _translationSrtPath!);
    }

    private void Complete(DubbingResult result, CancellationToken cancellationToken)
    {
        // Checked before and after applying the result: a cancel arriving in between goes to the
        // cancellation handler, which moves the step back and does not raise Completed.
        cancellationToken.ThrowIfCancellationRequested();
        if (_closed)
        {
            return;
        }

        ApplyResult(result);
        Step = DubbingWizardStep.Done;
        cancellationToken.ThrowIfCancellationRequested();
        Completed?.Invoke(this, result);
    }

    private void ApplyResult(DubbingResult result)
    {
        OutputPath = result.OutputPath;
        // The WER is shown as a percentage with one decimal, for example 0.034 gives 3.4 with the
        // culture's percent sign; with no round-trip data a dash is shown.
        var wer = result.RoundTrip is { } roundTrip
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:P1}", roundTrip.Wer)
            : "—";
        // Drift arrives in nanoseconds and is divided by one million for milliseconds with no
        // decimals, for example 12_400_000 ns gives 12.
        ResultSummary = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            "{0}: {1} · {2}: {3:0} мс · WER: {4}",
            LocalizationManager.Instance.Get("Dub_Result_Segments"),
            result.SegmentCount,
            LocalizationManager.Instance.Get("Dub_Result_Drift"),
            result.MaxStartDriftNs / 1_000_000.0,
            wer);
        // Sets or clears ErrorMessage, so a clean result also clears any earlier
        // partial-translation warning.
        ShowTranslationWarning(result.FailedTranslationCount);
        if (result.FailedTranslationCount > 0)
        {
            ResultSummary += $" · {LocalizationManager.Instance.Get("Dub_Result_Untranslated")}: {result.FailedTranslationCount}";
        }
    }

    private void ShowTranslationWarning(int failedCount)
    {
        // The warning goes into ErrorMessage, so HasError turns true even though the run
        // succeeded.
        ErrorMessage = failedCount > 0
            ? $"{LocalizationManager.Instance.Get("Dub_Warning_PartialTranslation")}: {failedCount}"
            : null;
    }

    private bool HasUsableSidecar()
    {
        if (!HasVideo)
        {
            return false;
        }
        try
        {
            // Only I/O and access errors count as "no sidecar"; other exceptions propagate to the
            // caller.
            return DubTranscriptProvider.HasUsableSidecar(_videoPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticsLogger.Warn(Component, $"Не удалось проверить готовые субтитры: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The recognition models already on disk, in a stable order for the picker.
    /// </summary>
    private IReadOnlyList<SubtitleModelEntry> GetDownloadedAsrModels() =>
        [.. SubtitleModelRegistry.All.Values
            .Where(_modelStore.IsDownloaded)
            .OrderBy(model => model.DisplayName, StringComparer.Ordinal)];

    private void RefreshAsrModels()
    {
        // The selection is restored by id because the list is rebuilt with the same entries.
        var previousModelId = _asrModel?.Id;
        var downloadedAsrModels = GetDownloadedAsrModels();
        AsrModels.Clear();
        foreach (var model in downloadedAsrModels)
        {
            AsrModels.Add(model);
        }

        // Keeps the previous model if it is still downloaded, then the default, then the first
        // entry; these id comparisons are case-sensitive, unlike the one in the constructor.
        _asrModel = downloadedAsrModels.FirstOrDefault(model => model.Id == previousModelId)
            ?? downloadedAsrModels.FirstOrDefault(model => model.Id == SubtitleModelRegistry.Default.Id)
            ?? downloadedAsrModels.FirstOrDefault();
        // The backing field is set directly, so the property is announced manually and the
        // setter's validation does not run here.
        OnPropertyChanged(nameof(AsrModel));
        OnPropertyChanged(nameof(HasAsrModels));
    }

    private void UpdateInputOptionsStatus()
    {
        // Outside input, or during a run, an error message belongs to that run and is left alone.
        if (!IsInputStep || IsBusy)
        {
            return;
        }

        // A missing language pair takes precedence; if the pair is valid, the ASR-language message
        // shows only when no sidecar covers it, otherwise any earlier message is cleared.
        ErrorMessage = !HasTranslationRoute
            ? LocalizationManager.Instance.Get("Dub_Error_Pair")
            : !_hasUsableSidecar && AsrModel is not null && !AsrModel.SupportsLanguage(SourceLanguage.Code)
            ? LocalizationManager.Instance.Get("Dub_Error_AsrLanguage")
            : null;
    }

    private IProgress<DubbingProgress> MakeProgress()
    {
        // Captures this run's source, so reports that arrive after EndBusy or after a newer start
        // no longer match and are dropped.
        var operation = _cts;
        return new InlineProgress(p => _dispatch(() =>
        {
            if (!_closed && ReferenceEquals(operation, _cts))
            {
                ApplyProgress(p);
            }
        }));
    }

    private void ApplyProgress(DubbingProgress p)
    {
        ProgressCompleted = p.Completed;
        ProgressTotal = p.Total;
        var phase = LocalizationManager.Instance.Get(PhaseKey(p.Phase));
        // For example, Completed 5 of Total 12 shows the phase name followed by "5/12"; totals of
        // 1 or less show only the phase name.
        ProgressText = p.Total > 1 ? $"{phase} — {p.Completed}/{p.Total}" : phase;
    }

    private static string PhaseKey(DubbingPhase phase) => phase switch
    {
        DubbingPhase.Transcript => "Dub_Phase_Transcript",
        DubbingPhase.Translate => "Dub_Phase_Translate",
        DubbingPhase.Synthesize => "Dub_Phase_Synthesize",
        DubbingPhase.Align => "Dub_Phase_Align",
        DubbingPhase.Mux => "Dub_Phase_Mux",
        DubbingPhase.RoundTrip => "Dub_Phase_RoundTrip",
        _ => "Dub_Phase_Synthesize"
    };

    private void EndBusy()
    {
        // Disposes and clears the source before dropping busy, so the busy change does not
        // re-enable commands while a stale source is still present.
        _cts?.Dispose();
        _cts = null;
        IsBusy = false;
    }

    private string DescribeFailure(Exception ex)
    {
        // A missing file is recognized by type; other failures are classified by fixed substrings
        // in the message, with case ignored.
        if (ex is FileNotFoundException)
        {
            return LocalizationManager.Instance.Get("Dub_Error_FileNotFound");
        }

        var message = ex.Message ?? string.Empty;
        if (message.Contains("пара", StringComparison.OrdinalIgnoreCase)
            || message.Contains("недоступ", StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationManager.Instance.Get("Dub_Error_Pair");
        }

        if (message.Contains("речи", StringComparison.OrdinalIgnoreCase)
            || message.Contains("транскрипт", StringComparison.OrdinalIgnoreCase)
            || message.Contains("реплик", StringComparison.OrdinalIgnoreCase))
        {
            return LocalizationManager.Instance.Get("Dub_Error_NoSpeech");
        }

        // Any unmatched failure gets the generic message; the details go only to the log.
        return LocalizationManager.Instance.Get("Dub_Error_Generic");
    }

    /// <summary>
    /// Every computed flag and command state is refreshed together, because each depends on step,
    /// busy, closed and input.
    /// </summary>
    private void RaiseDerived()
    {
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanSynthesize));
        OnPropertyChanged(nameof(CanBack));
        OnPropertyChanged(nameof(HasVideo));
        OnPropertyChanged(nameof(HasOverflowCues));
        StartCommand.RaiseCanExecuteChanged();
        SynthesizeCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
        BackCommand.RaiseCanExecuteChanged();
        OpenFolderCommand.RaiseCanExecuteChanged();
    }

    private DubLanguageOption FindLanguage(string code) =>
        Languages.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))
        ?? Languages[0];

    private static string NewTranslationSrtPath() =>
        Path.Combine(Path.GetTempPath(), $"vl_dub_translation_{Guid.NewGuid():N}.srt");

    private string NewOutputPath()
    {
        // The output sits next to the source; the temp folder is used only when no directory can
        // be taken from the path.
        var directory = Path.GetDirectoryName(_videoPath) ?? Path.GetTempPath();
        var stem = Path.GetFileNameWithoutExtension(_videoPath);
        var extension = Path.GetExtension(_videoPath);
        if (string.IsNullOrEmpty(extension))
        {
            extension = ".mp4";
        }

        // For example, "/rec/talk.mkv" with target "en" becomes "/rec/talk." plus the fixed
        // marker, "-en.mkv"; a file with no extension gets ".mp4".
        return Path.Combine(directory, $"{stem}.дубляж-{TargetLanguage.Code}{extension}");
    }

    private bool SupportsSourceLanguage(SubtitleModelEntry model) =>
        model.SupportsLanguage(SourceLanguage.Code);

    /// <summary>
    /// Calls the handler on the reporting thread, with no context capture; moving the call to the
    /// UI thread is left to the dispatcher inside the handler.
    /// </summary>
    private sealed class InlineProgress(Action<DubbingProgress> handler) : IProgress<DubbingProgress>
    {
        public void Report(DubbingProgress value) => handler(value);
    }
}
