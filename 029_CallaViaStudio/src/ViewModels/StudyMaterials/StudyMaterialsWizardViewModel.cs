/*
 * Runs a lesson-to-study-materials wizard through four steps: Input, Generating, Review and Done.
 * Source text arrives from an .srt beside the recording, a picked file or pasted text.
 * GenerateAsync first runs an analysis pass when any selected type is AI-generated, then streams
 * materials into Materials through the dispatch callback. Export rebuilds domain objects from the
 * edited items and runs the exporter on the thread pool. IsBusy, the Step value and the _closed
 * flag gate every operation, and RaiseDerived refreshes the Can* flags and the four commands
 * whenever one of their inputs changes.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Ai.Generation;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Services.StudyMaterials;

namespace CallaVia.Studio.ViewModels.StudyMaterials;

/// <summary>
/// Состояние визарда «Учебные материалы»: выбор типов, прогресс генерации,
/// ревью с правками и выгрузка материалов под субтитрами.
/// </summary>
public sealed class StudyMaterialsWizardViewModel : BaseViewModel
{
    /// <summary>
    /// Tag passed to DiagnosticsLogger.Error so that entries from this view model can be told
    /// apart.
    /// </summary>
    private const string Component = nameof(StudyMaterialsWizardViewModel);

    private readonly StudyMaterialsService _service;
    private readonly StudyMaterialsExporter _exporter;
    /// <summary>
    /// Marshals state changes onto the UI context; when no dispatcher is given, actions run inline
    /// on the calling thread.
    /// </summary>
    private readonly System.Action<System.Action> _dispatch;
    /// <summary>
    /// Flipped to 1 by Interlocked.Exchange in InitializeAsync, so the automatic .srt load runs at
    /// most once.
    /// </summary>
    private int _initialized;
    /// <summary>
    /// Token source of the current generation run: created in GenerateAsync and disposed and nulled
    /// by EndBusy. MakeProgress compares against it to drop callbacks from older runs.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// Token source of the in-flight file read; LoadSourceAsync's finally clears it only if it
    /// still belongs to that read.
    /// </summary>
    private CancellationTokenSource _loadCts;
    /// <summary>
    /// Set once by Close and never reset; continuations check it after each await so they change no
    /// state once the window is closed.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Path of a file the user picked; it serves as the export base when there is no recording, and
    /// pasting text clears it.
    /// </summary>
    private string _pickedFilePath;

    public StudyMaterialsWizardViewModel(
        StudyMaterialsService service,
        StudyMaterialsExporter exporter,
        string recordingPath = null,
        System.Action<System.Action> dispatch = null)
    {
        _service = service ?? throw new System.ArgumentNullException(nameof(service));
        _exporter = exporter ?? throw new System.ArgumentNullException(nameof(exporter));
        _dispatch = dispatch ?? (a => a());

        RecordingPath = recordingPath;

        // Every catalog type starts checked; Track makes each checkbox toggle re-evaluate
        // CanGenerate and the commands.
        TypeOptions = new System.Collections.ObjectModel.ObservableCollection<StudyMaterialTypeOption>(
            StudyMaterialCatalog.All.Select(t => Track(new StudyMaterialTypeOption(t, isSelected: true))));

        DetailOptions =
        [
            new StudyMaterialDetailOption(StudyMaterialDetail.Concise, "Краткие"),
            new StudyMaterialDetailOption(StudyMaterialDetail.Standard, "Стандартные"),
            new StudyMaterialDetailOption(StudyMaterialDetail.Detailed, "Подробные"),
        ];
        // Standard is the default; index 1 follows the order of the array above.
        _selectedDetail = DetailOptions[1];

        Materials = new System.Collections.ObjectModel.ObservableCollection<MaterialItemViewModel>();

        GenerateCommand = new AsyncCommand(GenerateAsync, () => CanGenerate);
        CancelCommand = new Command(Cancel, () => IsBusy);
        BackCommand = new Command(Back, () => CanGoBack);
        OpenFolderCommand = new Command(OpenExportFolder, () => IsDoneStep);
    }

    /// <summary>Путь к записи урока; <see langword="null"/>, если открыт из визарда на записи.</summary>
    public string RecordingPath { get; }

    /// <summary>Чекбоксы типов материалов.</summary>
    public System.Collections.ObjectModel.ObservableCollection<StudyMaterialTypeOption> TypeOptions { get; }

    /// <summary>Варианты глубины генерации.</summary>
    public ImmutableArray<StudyMaterialDetailOption> DetailOptions { get; }

    /// <summary>Готовые материалы (заполняется на шаге «Генерация» и правится на ревью).</summary>
    public System.Collections.ObjectModel.ObservableCollection<MaterialItemViewModel> Materials { get; }

    private StudyMaterialDetailOption _selectedDetail;
    public StudyMaterialDetailOption SelectedDetail
    {
        get => _selectedDetail;
        // A null selection falls back to Standard, so GenerateAsync can always read
        // SelectedDetail.Value.
        set => SetProperty(ref _selectedDetail, value ?? DetailOptions[1]);
    }

    private string _sourceFileName = string.Empty;
    public string SourceFileName
    {
        get => _sourceFileName;
        private set => SetProperty(ref _sourceFileName, value);
    }

    private string _transcriptText = string.Empty;
    public string TranscriptText
    {
        get => _transcriptText;
        set
        {
            // Only an actual change raises the dependents; HasTranscript feeds CanGenerate, hence
            // RaiseDerived.
            if (SetProperty(ref _transcriptText, value))
            {
                OnPropertyChanged(nameof(SourceCharCount));
                OnPropertyChanged(nameof(HasTranscript));
                RaiseDerived();
            }
        }
    }

    /// <summary>Размер загруженного урока в символах.</summary>
    public int SourceCharCount => TranscriptText?.Length ?? 0;

    /// <summary>
    /// Whitespace-only text counts as no transcript and keeps Generate disabled.
    /// </summary>
    public bool HasTranscript => !string.IsNullOrWhiteSpace(TranscriptText);

    private StudyMaterialsWizardStep _step;
    public StudyMaterialsWizardStep Step
    {
        get => _step;
        private set
        {
            // Step feeds CanGenerate, CanGoBack, CanExport and OpenFolderCommand, so a change
            // refreshes the step flags and the commands.
            if (SetProperty(ref _step, value))
            {
                OnPropertyChanged(nameof(IsInputStep));
                OnPropertyChanged(nameof(IsGeneratingStep));
                OnPropertyChanged(nameof(IsReviewStep));
                OnPropertyChanged(nameof(IsDoneStep));
                RaiseDerived();
            }
        }
    }

    public bool IsInputStep => Step == StudyMaterialsWizardStep.Input;
    public bool IsGeneratingStep => Step == StudyMaterialsWizardStep.Generating;
    public bool IsReviewStep => Step == StudyMaterialsWizardStep.Review;
    public bool IsDoneStep => Step == StudyMaterialsWizardStep.Done;

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Every Can* flag requires not busy, so commands are re-evaluated on each toggle.
            if (SetProperty(ref _isBusy, value))
            {
                RaiseDerived();
            }
        }
    }

    private string _errorMessage;
    public string ErrorMessage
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

    private string _progressText = string.Empty;
    public string ProgressText
    {
        get => _progressText;
        private set => SetProperty(ref _progressText, value);
    }

    private int _progressCompleted;
    public int ProgressCompleted
    {
        get => _progressCompleted;
        private set => SetProperty(ref _progressCompleted, value);
    }

    private int _progressTotal;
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
    /// A total of zero or less, as before the first report, shows an indeterminate bar.
    /// </summary>
    public bool ProgressIndeterminate => ProgressTotal <= 0;

    private string _deckTitle = string.Empty;
    public string DeckTitle
    {
        get => _deckTitle;
        private set => SetProperty(ref _deckTitle, value);
    }

    private string _exportPdfPath = string.Empty;
    public string ExportPdfPath
    {
        get => _exportPdfPath;
        private set => SetProperty(ref _exportPdfPath, value);
    }

    private string _exportMarkdownPath = string.Empty;
    public string ExportMarkdownPath
    {
        get => _exportMarkdownPath;
        private set => SetProperty(ref _exportMarkdownPath, value);
    }

    public bool CanGenerate =>
        !_closed && !IsBusy && Step == StudyMaterialsWizardStep.Input && HasTranscript &&
        TypeOptions.Any(o => o.IsSelected);

    /// <summary>
    /// Going back is allowed from Review or Done only, never mid-generation.
    /// </summary>
    public bool CanGoBack => !_closed && !IsBusy &&
                             Step is StudyMaterialsWizardStep.Review or StudyMaterialsWizardStep.Done;

    public bool CanExport => !_closed && !IsBusy && Step == StudyMaterialsWizardStep.Review && Materials.Count > 0;

    /// <summary>
    /// Checks only that a base path exists; step and busy state are covered by CanExport, which
    /// ExportInPlaceAsync checks first.
    /// </summary>
    public bool CanExportInPlace => ExportBasePath != null;

    /// <summary>
    /// The recording path takes priority over a picked file.
    /// </summary>
    private string ExportBasePath => RecordingPath ?? _pickedFilePath;

    public AsyncCommand GenerateCommand { get; }

    public Command CancelCommand { get; }

    public Command BackCommand { get; }

    public Command OpenFolderCommand { get; }

    /// <summary>
    /// Первичная загрузка для визарда на записи: subtitles.srt из папки урока,
    /// если файла нет — просьба выбрать другой.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Exchange returns the previous value, so a second call sees 1 and stops; a closed wizard
        // returns before marking itself initialized.
        if (_closed || Interlocked.Exchange(ref _initialized, 1) != 0)
        {
            return;
        }

        // Opened without a recording: nothing to load and no error shown.
        if (string.IsNullOrEmpty(RecordingPath))
        {
            return;
        }

        // Swaps the recording's extension in the same folder, e.g. lesson.mp4 becomes lesson.srt.
        string srtPath = System.IO.Path.ChangeExtension(RecordingPath, ".srt");
        if (srtPath != null && System.IO.File.Exists(srtPath))
        {
            await LoadRecordingSrtAsync(srtPath).ConfigureAwait(true);
        }
        else
        {
            // Not fatal: the user can still pick a file or paste text, which clears this message.
            ErrorMessage = "У этой записи нет субтитров (.srt). Выберите файл субтитров или вставьте текст урока.";
        }
    }

    /// <summary>Загружает выбранный пользователем файл субтитров или текста.</summary>
    public Task LoadPickedFileAsync(string filePath)
    {
        // picked: true makes the path the export base once the read succeeds.
        return LoadSourceAsync(filePath, picked: true);
    }

    /// <summary>Принимает текст урока, вставленный вручную.</summary>
    public void UsePastedText(string text)
    {
        // Ignored while busy, so the transcript cannot change during generation, export or a file
        // read.
        if (_closed || IsBusy)
        {
            return;
        }

        _loadCts?.Cancel();
        // Pasted text has no file, so in-place export stays available only through RecordingPath.
        _pickedFilePath = null;
        SourceFileName = string.Empty;
        ErrorMessage = null;
        TranscriptText = text ?? string.Empty;
    }

    public async Task GenerateAsync()
    {
        if (!CanGenerate)
        {
            return;
        }

        // Captured before any state changes, in catalog order.
        List<StudyMaterialType> types = SelectedTypes();
        ErrorMessage = null;
        IsBusy = true;
        // Results of an earlier run are dropped before the new one starts.
        Materials.Clear();
        Step = StudyMaterialsWizardStep.Generating;
        // New source per run; the MakeProgress calls below capture this exact instance.
        _cts = new CancellationTokenSource();

        try
        {
            var options = new StudyMaterialsOptions(SelectedDetail.Value);

            LessonAnalysis analysis = null;
            // Template-only selections skip analysis and pass a null analysis to the service.
            if (types.Any(StudyMaterialCatalog.IsAiGenerated))
            {
                analysis = await _service.AnalyzeAsync(
                    TranscriptText, options, MakeProgress(), _cts.Token).ConfigureAwait(true);
                if (_closed)
                {
                    return;
                }

                // The analysis title becomes the export title; ExportTitle substitutes a default
                // when it is blank.
                DeckTitle = analysis.TitleRu;
            }

            // Materials arrive one by one, so a cancel or failure mid-stream leaves the items
            // already added in place.
            await foreach (StudyMaterial material in
                           _service.GenerateAsync(analysis, types, TranscriptText, options, MakeProgress(),
                               _cts.Token).ConfigureAwait(true))
            {
                if (_closed)
                {
                    return;
                }

                // The dispatched action may run after Close, so it rechecks the flag itself.
                _dispatch(() =>
                {
                    if (!_closed)
                    {
                        Materials.Add(new MaterialItemViewModel(material));
                    }
                });
            }

            if (_closed)
            {
                return;
            }

            // Review is reached normally only after the whole stream completes.
            Step = StudyMaterialsWizardStep.Review;
        }
        catch (System.OperationCanceledException)
        {
            if (_closed)
            {
                return;
            }

            // Cancel keeps partial work: with 2 of 5 materials added the wizard shows those 2 in
            // Review; with none it returns to Input. No error is shown.
            Step = Materials.Count > 0 ? StudyMaterialsWizardStep.Review : StudyMaterialsWizardStep.Input;
        }
        catch (System.Exception ex)
        {
            // Logged before the closed check, so failures are recorded even after the window
            // closes.
            DiagnosticsLogger.Error(Component, ex);
            if (_closed)
            {
                return;
            }

            ErrorMessage = DescribeFailure(ex);
            // Same step rule as cancellation, but with a user-facing message from DescribeFailure.
            Step = Materials.Count > 0 ? StudyMaterialsWizardStep.Review : StudyMaterialsWizardStep.Input;
        }
        finally
        {
            // Runs on every exit, including the early returns after Close, so _cts is always
            // disposed.
            EndBusy();
        }
    }

    public async Task ExportInPlaceAsync()
    {
        if (!CanExport)
        {
            return;
        }

        string basePath = ExportBasePath;
        if (basePath == null)
        {
            return;
        }

        // Snapshot built on the calling thread from the current markdown, including the user's
        // edits; the closure passed to Task.Run only sees these arrays.
        System.Collections.Generic.IReadOnlyList<StudyMaterial> materials = CurrentMaterials();
        string title = ExportTitle();

        await RunExportAsync(() => _exporter.Export(materials, basePath, title)).ConfigureAwait(true);
    }

    public async Task ExportToAsync(string pdfPath)
    {
        if (!CanExport)
        {
            return;
        }

        System.ArgumentException.ThrowIfNullOrWhiteSpace(pdfPath);
        // The markdown file sits beside the PDF: C:\out\notes.pdf gives C:\out\notes.md.
        string mdPath = System.IO.Path.ChangeExtension(pdfPath, ".md");
        System.Collections.Generic.IReadOnlyList<StudyMaterial> materials = CurrentMaterials();
        string title = ExportTitle();

        await RunExportAsync(() => _exporter.ExportTo(materials, pdfPath, mdPath, title)).ConfigureAwait(true);
    }

    /// <summary>
    /// Only signals cancellation; GenerateAsync and LoadSourceAsync decide the resulting step and
    /// busy state in their own catch and finally blocks.
    /// </summary>
    public void Cancel()
    {
        _cts?.Cancel();
        _loadCts?.Cancel();
    }

    /// <summary>
    /// Repeated calls return here; the first cancels running work and raises RaiseDerived so every
    /// command, all gated on !_closed, disables.
    /// </summary>
    public void Close()
    {
        if (_closed)
        {
            return;
        }

        _closed = true;
        Cancel();
        RaiseDerived();
    }

    /// <summary>
    /// Критическая ошибка обвязывающей команды: пишем диагностику и, пока окно открыто,
    /// показываем понятное сообщение вместо немой команды.
    /// </summary>
    public void ReportError(System.Exception error)
    {
        // Always logs, but shows nothing once the window is closed.
        DiagnosticsLogger.Error(Component, error);
        if (_closed)
        {
            return;
        }

        // The localized template receives the exception message as its only argument.
        ErrorMessage = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            LocalizationManager.Instance.Get("Workspace_ActionFailed"),
            error.Message);
    }

    public void Back()
    {
        // Materials are kept when going back; the next GenerateAsync clears them.
        if (!CanGoBack)
        {
            return;
        }

        ErrorMessage = null;
        Step = StudyMaterialsWizardStep.Input;
    }

    public void OpenExportFolder()
    {
        // Nothing to reveal until an export has set the PDF path.
        if (string.IsNullOrEmpty(ExportPdfPath))
        {
            return;
        }

        try
        {
            // Windows selects the file in Explorer, macOS reveals it with open -R, and other
            // systems open the containing folder with xdg-open.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + ExportPdfPath + "\""));
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo("open");
                startInfo.ArgumentList.Add("-R");
                startInfo.ArgumentList.Add(ExportPdfPath);
                System.Diagnostics.Process.Start(startInfo);
            }
            else
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo("xdg-open") { UseShellExecute = false };
                startInfo.ArgumentList.Add(System.IO.Path.GetDirectoryName(ExportPdfPath) ?? string.Empty);
                System.Diagnostics.Process.Start(startInfo);
            }
        }
        catch (System.Exception ex)
        {
            // A failure to open the folder is only logged; no message reaches the user.
            DiagnosticsLogger.Error(Component, ex);
        }
    }

    private async Task RunExportAsync(System.Func<StudyMaterialsExportResult> export)
    {
        // Rechecked here because the lambda-based exports call it after their own checks and an
        // await boundary may have passed.
        if (!CanExport)
        {
            return;
        }

        ErrorMessage = null;
        IsBusy = true;
        try
        {
            // The exporter runs on the thread pool; ConfigureAwait(true) brings the continuation
            // back to the captured context to set bound properties.
            StudyMaterialsExportResult result = await Task.Run(export).ConfigureAwait(true);
            if (_closed)
            {
                return;
            }

            ExportPdfPath = result.PdfPath;
            ExportMarkdownPath = result.MarkdownPath;
            Step = StudyMaterialsWizardStep.Done;
        }
        catch (System.Exception ex)
        {
            DiagnosticsLogger.Error(Component, ex);
            if (_closed)
            {
                return;
            }

            // The step stays Review, so the user can retry after the message.
            ErrorMessage = "Не удалось сохранить файлы: " + ex.Message;
        }
        finally
        {
            // Exports never create _cts, so only IsBusy is reset instead of calling EndBusy.
            IsBusy = false;
        }
    }

    private System.Collections.Generic.IReadOnlyList<StudyMaterial> CurrentMaterials()
    {
        return Materials.Select(m => m.ToDomain()).ToArray();
    }

    private string ExportTitle()
    {
        return string.IsNullOrWhiteSpace(DeckTitle) ? "Учебные материалы" : DeckTitle;
    }

    private List<StudyMaterialType> SelectedTypes()
    {
        // The set removes duplicates and the catalog filter restores catalog order regardless of
        // TypeOptions order.
        var selected = new HashSet<StudyMaterialType>();
        foreach (StudyMaterialTypeOption option in TypeOptions)
        {
            if (option.IsSelected)
            {
                selected.Add(option.Type);
            }
        }

        return StudyMaterialCatalog.All.Where(selected.Contains).ToList();
    }

    private Task LoadRecordingSrtAsync(string srtPath)
    {
        return LoadSourceAsync(srtPath, picked: false);
    }

    private async Task LoadSourceAsync(string path, bool picked)
    {
        if (_closed || IsBusy)
        {
            return;
        }

        // A newer read supersedes any earlier one, which then sees its own token cancelled.
        _loadCts?.Cancel();
        using var cancellation = new CancellationTokenSource();
        _loadCts = cancellation;
        IsBusy = true;
        try
        {
            string text = await System.IO.File.ReadAllTextAsync(path, cancellation.Token).ConfigureAwait(true);
            // The read result is discarded if a Cancel arrived during it.
            if (_closed || cancellation.IsCancellationRequested)
            {
                return;
            }

            // Only picked files become the export base; the recording's .srt leaves RecordingPath
            // in charge.
            if (picked)
            {
                _pickedFilePath = path;
            }

            TranscriptText = text;
            SourceFileName = System.IO.Path.GetFileName(path);
            ErrorMessage = null;
        }
        catch (System.OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Загрузка отменена.
        }
        catch (System.Exception ex)
        {
            // Other failures, such as a missing or locked file, surface through ReportError and
            // leave the current transcript untouched.
            ReportError(ex);
        }
        finally
        {
            // Only the read that still owns _loadCts clears it and IsBusy, so a superseded read
            // cannot end a newer one's busy state.
            if (ReferenceEquals(_loadCts, cancellation))
            {
                _loadCts = null;
                IsBusy = false;
            }
        }
    }

    private StudyMaterialTypeOption Track(StudyMaterialTypeOption option)
    {
        // The handler holds this view model for as long as the option lives; both are created
        // together and share a lifetime.
        option.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(StudyMaterialTypeOption.IsSelected))
            {
                RaiseDerived();
            }
        };
        return option;
    }

    private System.IProgress<GenerationProgress> MakeProgress()
    {
        // Каждый запуск привязан к своему CTS: колбэки отменённого запуска
        // не трогают счётчики и состояние уже нового запуска.
        CancellationTokenSource operation = _cts;
        // Each report passes through _dispatch before touching bound properties.
        return new InlineProgress(p => _dispatch(() =>
        {
            if (!_closed && ReferenceEquals(_cts, operation))
            {
                ApplyProgress(p);
            }
        }));
    }

    private void ApplyProgress(GenerationProgress p)
    {
        ProgressCompleted = p.Completed;
        ProgressTotal = p.Total;
        // Completed 1 of Total 4 reads "Материал 2 из 4"; at Completed 4 of 4, Min(5, 4) keeps it
        // at "4 из 4". Max(Total, 1) keeps the cap at least 1.
        ProgressText = p.Phase == GenerationPhase.Analysis
            ? "Анализируем урок…"
            : $"Материал {System.Math.Min(p.Completed + 1, System.Math.Max(p.Total, 1))} из {p.Total}" +
              (string.IsNullOrEmpty(p.Detail) ? string.Empty : " — " + p.Detail);
    }

    private void EndBusy()
    {
        // After this, a late Cancel is a no-op and callbacks from the finished run fail the
        // ReferenceEquals check in MakeProgress.
        _cts?.Dispose();
        _cts = null;
        IsBusy = false;
    }

    private static string DescribeFailure(System.Exception ex)
    {
        // Any exception that is not an API error is reported as a connectivity problem.
        if (ex is not AiContentApiException apiError)
        {
            return "Не удалось связаться с CallaVia Web API. Проверьте подключение к интернету.";
        }

        // A gateway timeout is checked before the error code, so it wins even when a code is
        // present.
        if (apiError.StatusCode == 504)
        {
            return "Генерация заняла слишком долго. Попробуйте ещё раз.";
        }

        // The error code is matched first and the status code only as a fallback: an unknown code
        // with status 503 hits the >= 500 arm, and 402 without a known code gets the generic
        // message.
        return apiError.ErrorCode switch
        {
            "ValidationFailed" or "RequiredFieldMissing" or "InvalidFormat" or
                "InvalidRange" or "InvalidValue" => "Проверьте исходные данные учебных материалов.",
            "Unauthorized" => "Сессия CallaVia истекла. Войдите в аккаунт заново.",
            "Forbidden" or "AiAccessDenied" => "ИИ недоступен для пользователя или выбранной организации.",
            "AiGenerationLimitExceeded" or "AiPremiumLimitExceeded" => "Квота генерации исчерпана. Попробуйте позже.",
            "AiLlmUnavailable" => "Сервис ИИ временно недоступен. Попробуйте позже.",
            "AiInvalidResponse" => "Сервис ИИ вернул некорректный ответ. Попробуйте ещё раз.",
            _ => apiError.StatusCode switch
            {
                401 => "Сессия CallaVia истекла. Войдите в аккаунт заново.",
                402 => "Не удалось сгенерировать материалы через CallaVia Web API.",
                403 => "ИИ недоступен для пользователя или выбранной организации.",
                429 => "Квота генерации исчерпана. Попробуйте позже.",
                >= 500 => "Сервис ИИ временно недоступен. Попробуйте позже.",
                400 or 422 => "Проверьте исходные данные учебных материалов.",
                _ => "Не удалось сгенерировать материалы через CallaVia Web API."
            }
        };
    }

    /// <summary>
    /// Called from every setter that feeds a Can* flag, so bindings and commands stay in step with
    /// state.
    /// </summary>
    private void RaiseDerived()
    {
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanExport));
        OnPropertyChanged(nameof(CanExportInPlace));

        GenerateCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
        BackCommand.RaiseCanExecuteChanged();
        OpenFolderCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Calls the handler synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to the captured SynchronizationContext; switching threads is left to _dispatch.
    /// </summary>
    private sealed class InlineProgress : System.IProgress<GenerationProgress>
    {
        private readonly System.Action<GenerationProgress> _handler;

        public InlineProgress(System.Action<GenerationProgress> handler)
        {
            _handler = handler;
        }

        public void Report(GenerationProgress value)
        {
            _handler(value);
        }
    }
}
