using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Ai.Documents;
using CallaVia.Studio.Services.AiSlideGeneration;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Services.EditorApi.Contracts;
using GenerationVerbosity = CallaVia.Studio.Services.EditorApi.Contracts.GenerationVerbosity;

namespace CallaVia.Studio.ViewModels.AiGeneration;

/// <summary>
/// Визард AI-генерации задаёт пользователю вопросы: сначала источник (тема и/или
/// файл-документ), затем просмотр-редактирование текста, затем настройки видео
/// (стиль, тема, язык, визуалы) и, наконец, фоновая генерация на сервере.
/// </summary>
public sealed class AiGenerationWizardViewModel : BaseViewModel
{
    private const double PreviewWidth = 320;

    private readonly AiDeckGenerationService _service;
    private readonly IDeckTarget _target;
    private readonly Action<Action> _dispatch;
    private readonly IReferenceExtractionClient? _referenceClient;
    private CancellationTokenSource? _cts;
    private AiGenerationWizardStep _step = AiGenerationWizardStep.Input;
    private bool _isBusy;
    private string? _errorMessage;
    private string _sourceFileName = string.Empty;
    private string _sourceText = string.Empty;
    private string _topic = string.Empty;
    private string _presentationName = string.Empty;
    private string _referenceUrl = string.Empty;
    private string _selectedThemeId;
    private GenerationVerbosity _verbosity = GenerationVerbosity.Medium;
    private GenerationLanguage _language;
    private PresentationStyle _style;
    private bool _generateImages = true;
    private bool _generatePrompterText;
    private int _slideCount = 8;
    private string _progressText = string.Empty;
    private int _progressCompleted;
    private int _progressTotal = 9;
    private int _slidesAdded;
    private LayoutMode _mode;
    private SpeakerZone? _speakerZone;
    private bool _showSpeakerTextBackdrop = true;

    public const int MaxReferences = 5;

    /// <summary>Создаёт визард генерации презентации, работающий с переданным сервисом и целевой сценой.</summary>
    public AiGenerationWizardViewModel(
        AiDeckGenerationService service,
        IDeckTarget target,
        Action<Action>? dispatch = null,
        IReferenceExtractionClient? referenceClient = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        // Without a dispatcher, actions run at once on the calling thread.
        _dispatch = dispatch ?? (static action => action());
        _referenceClient = referenceClient;

        Themes = WebEditorAiThemeCatalog.All
            .Select(theme => new ThemeOption(theme.Id, theme.LocalizationKey))
            .ToImmutableArray();
        // An empty theme catalog leaves an empty id, which the catalog check in CanGenerate then
        // has to accept or reject.
        _selectedThemeId = Themes.Length > 0 ? Themes[0].Id : string.Empty;
        References = new ObservableCollection<AiReferenceItemViewModel>();

        GenerateCommand = new AsyncCommand(() => GeneratePresentationAsync(), () => CanGenerate);
        BackCommand = new Command(Back, () => CanGoBack);
        CancelCommand = new Command(Cancel, () => IsBusy);
        RemoveReferenceCommand = new Command<AiReferenceItemViewModel>(RemoveReference, item => item is not null && !IsBusy);
        AddUrlCommand = new AsyncCommand(() => AddUrlReferenceAsync(), () => CanAddUrl);
    }

    /// <summary>Темы оформления, доступные для выбора в визарде.</summary>
    public ImmutableArray<ThemeOption> Themes { get; }

    /// <summary>Прикреплённые к презентации источники (документы и ссылки) в порядке добавления.</summary>
    public ObservableCollection<AiReferenceItemViewModel> References { get; }

    /// <summary>Текущий активный шаг визарда.</summary>
    public AiGenerationWizardStep Step
    {
        get => _step;
        private set
        {
            // The step flags and command states depend on the step, so they are raised only when
            // it really changes.
            if (SetProperty(ref _step, value))
            {
                OnPropertyChanged(nameof(IsInputStep));
                OnPropertyChanged(nameof(IsEditTextStep));
                OnPropertyChanged(nameof(IsGeneratingStep));
                OnPropertyChanged(nameof(IsDoneStep));
                RaiseDerived();
            }
        }
    }

    /// <summary>True, когда визард находится на шаге ввода источника.</summary>
    public bool IsInputStep => Step == AiGenerationWizardStep.Input;

    /// <summary>True, когда визард находится на шаге редактирования текста.</summary>
    public bool IsEditTextStep => Step == AiGenerationWizardStep.EditText;

    /// <summary>True, во время фоновой генерации презентации.</summary>
    public bool IsGeneratingStep => Step == AiGenerationWizardStep.Generating;

    /// <summary>True после успешного завершения вставки слайдов.</summary>
    public bool IsDoneStep => Step == AiGenerationWizardStep.Done;

    /// <summary>True, если визард выполняет асинхронную работу и не должен принимать ввод.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetProperty(ref _isBusy, value)) RaiseDerived(); }
    }

    /// <summary>Сообщение об ошибке последней попытки (или null).</summary>
    public string? ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }

    /// <summary>Имя файла источника (или пустая строка, если текст введён вручную).</summary>
    public string SourceFileName { get => _sourceFileName; private set => SetProperty(ref _sourceFileName, value); }

    /// <summary>Текст источника; пользователь может его подправить перед генерацией.</summary>
    public string SourceText
    {
        get => _sourceText;
        // The character count and generate state follow the text, so both are raised whenever it
        // changes.
        set { if (SetProperty(ref _sourceText, value ?? string.Empty)) { OnPropertyChanged(nameof(SourceCharCount)); RaiseDerived(); } }
    }

    /// <summary>Тема презентации из текстового поля шага источника.</summary>
    public string Topic { get => _topic; set { if (SetProperty(ref _topic, value ?? string.Empty)) RaiseDerived(); } }

    /// <summary>Название презентации.</summary>
    public string PresentationName { get => _presentationName; set { if (SetProperty(ref _presentationName, value ?? string.Empty)) RaiseDerived(); } }

    /// <summary>Поле URL для добавления текста по ссылке.</summary>
    public string ReferenceUrl { get => _referenceUrl; set { if (SetProperty(ref _referenceUrl, value ?? string.Empty)) RaiseDerived(); } }

    /// <summary>Идентификатор выбранной пользователем темы оформления.</summary>
    public string SelectedThemeId { get => _selectedThemeId; set { if (SetProperty(ref _selectedThemeId, value ?? string.Empty)) RaiseDerived(); } }

    /// <summary>Уровень детализации презентации, передаваемый серверу.</summary>
    public GenerationVerbosity Verbosity { get => _verbosity; set => SetProperty(ref _verbosity, value); }

    /// <summary>Уровни детализации, которые может выбрать пользователь.</summary>
    public ImmutableArray<GenerationVerbosity> VerbosityOptions { get; } = [GenerationVerbosity.Brief, GenerationVerbosity.Medium, GenerationVerbosity.Detailed];

    /// <summary>Языки, которые может выбрать пользователь для текста генерации.</summary>
    public ImmutableArray<LanguageOption> LanguageOptions { get; } =
    [
        new LanguageOption(GenerationLanguage.Ru, "Русский"),
        new LanguageOption(GenerationLanguage.En, "English")
    ];

    /// <summary>Язык, на котором будет сгенерирована презентация.</summary>
    public GenerationLanguage Language { get => _language; set => SetProperty(ref _language, value); }

    /// <summary>Стили визуального оформления, доступные при генерации.</summary>
    public ImmutableArray<PresentationStyleOption> StyleOptions { get; } =
    [
        new PresentationStyleOption(PresentationStyle.Business, "Деловой"),
        new PresentationStyleOption(PresentationStyle.Educational, "Образовательный"),
        new PresentationStyleOption(PresentationStyle.Minimal, "Минималистичный"),
        new PresentationStyleOption(PresentationStyle.Creative, "Креативный")
    ];

    /// <summary>Визуальный стиль презентации, который будет запрошен у сервера.</summary>
    public PresentationStyle Style { get => _style; set => SetProperty(ref _style, value); }

    /// <summary>Запрашивать ли у сервера AI-иллюстрации к слайдам.</summary>
    public bool GenerateImages { get => _generateImages; set => SetProperty(ref _generateImages, value); }

    /// <summary>Запрашивать ли у сервера готовый текст для телесуфлёра по слайдам.</summary>
    public bool GeneratePrompterText { get => _generatePrompterText; set => SetProperty(ref _generatePrompterText, value); }

    /// <summary>Режимы макета плеера, которые может выбрать пользователь (слайд-шоу или спикер).</summary>
    public ImmutableArray<LayoutModeOption> ModeOptions { get; } =
    [
        new LayoutModeOption(LayoutMode.Slideshow, "AiGen_ModeSlideshow"),
        new LayoutModeOption(LayoutMode.Speaker, "AiGen_ModeSpeaker")
    ];

    /// <summary>Позиции зоны спикера (левый/правый край), доступные пользователю.</summary>
    public ImmutableArray<SpeakerPositionOption> SpeakerPositionOptions { get; } =
    [
        new SpeakerPositionOption(SpeakerZonePosition.Left, "AiGen_SpeakerLeft"),
        new SpeakerPositionOption(SpeakerZonePosition.Right, "AiGen_SpeakerRight")
    ];

    /// <summary>Режим макета плеера: слайд-шоу или выделенная зона спикера.</summary>
    public LayoutMode Mode
    {
        get => _mode;
        set
        {
            if (!SetProperty(ref _mode, value))
            {
                return;
            }

            // Returning to speaker mode restores the earlier zone if there is one; otherwise the
            // right side at 0.4 width is used. Slideshow mode always clears the zone, which
            // IsLayoutValid requires.
            SpeakerZone = value == LayoutMode.Speaker
                ? _speakerZone ?? new SpeakerZone(SpeakerZonePosition.Right, 0.4)
                : null;
            OnPropertyChanged(nameof(IsSpeakerMode));
            RaiseDerived();
        }
    }

    /// <summary>True, когда пользователь выбрал режим «Говорящая голова».</summary>
    public bool IsSpeakerMode => Mode == LayoutMode.Speaker;

    /// <summary>Сторона, у которой стоит спикер в режиме <see cref="LayoutMode.Speaker"/>.</summary>
    public SpeakerZonePosition SpeakerPosition
    {
        get => SpeakerZone?.Position ?? SpeakerZonePosition.Right;
        set
        {
            // Position and width can be set only in speaker mode; in slideshow mode the setters
            // are ignored and the getters return the defaults.
            if (Mode == LayoutMode.Speaker)
            {
                SpeakerZone = new SpeakerZone(value, SpeakerWidthPct);
            }
        }
    }

    /// <summary>Доля ширины холста, которую занимает спикер, 0.4...0.7.</summary>
    public double SpeakerWidthPct
    {
        // 0.4 is the lower end of the range IsLayoutValid accepts, so the default is valid on its
        // own.
        get => SpeakerZone?.WidthPct ?? 0.4;
        set
        {
            if (Mode == LayoutMode.Speaker)
            {
                SpeakerZone = new SpeakerZone(SpeakerPosition, value);
            }
        }
    }

    /// <summary>Текстовое представление ширины спикер-зоны для UI.</summary>
    public string SpeakerWidthPercentText => $"{SpeakerWidthPct:P0}";

    /// <summary>Показывать ли подложку под текст заметок в режиме спикера.</summary>
    public bool ShowSpeakerTextBackdrop
    {
        get => _showSpeakerTextBackdrop;
        set => SetProperty(ref _showSpeakerTextBackdrop, value);
    }

    /// <summary>Ширина зоны спикера в пикселях превью.</summary>
    public double SpeakerZonePreviewWidth
        => IsSpeakerMode ? SpeakerWidthPct * PreviewWidth : 0;

    /// <summary>Левая координата зоны спикера в пикселях превью.</summary>
    public double SpeakerZonePreviewLeft
        => IsSpeakerMode && SpeakerPosition == SpeakerZonePosition.Right ? PreviewWidth - SpeakerZonePreviewWidth : 0;

    /// <summary>Спикер-зона, которая попадёт в запрос; null для режима слайд-шоу.</summary>
    public SpeakerZone? SpeakerZone
    {
        get => _speakerZone;
        private set
        {
            if (SetProperty(ref _speakerZone, value))
            {
                OnPropertyChanged(nameof(SpeakerPosition));
                OnPropertyChanged(nameof(SpeakerWidthPct));
                OnPropertyChanged(nameof(SpeakerWidthPercentText));
                OnPropertyChanged(nameof(SpeakerZonePreviewWidth));
                OnPropertyChanged(nameof(SpeakerZonePreviewLeft));
                RaiseDerived();
            }
        }
    }

    /// <summary>Сколько слайдов попросить у сервера (1–50).</summary>
    public int SlideCount
    {
        get => _slideCount;
        // Values outside 1 to 50 are clamped instead of rejected, so 0 becomes 1 and 80 becomes
        // 50.
        set => SetProperty(ref _slideCount, Math.Clamp(value, 1, 50));
    }

    /// <summary>Текущая стадия фоновой генерации (для прогресса в UI).</summary>
    public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }

    /// <summary>Завершённые этапы обработки.</summary>
    public int ProgressCompleted { get => _progressCompleted; private set => SetProperty(ref _progressCompleted, value); }

    /// <summary>Все этапы обработки.</summary>
    public int ProgressTotal { get => _progressTotal; private set => SetProperty(ref _progressTotal, value); }

    /// <summary>Сколько слайдов реально встало в сцену после завершения генерации.</summary>
    public int SlidesAdded { get => _slidesAdded; private set => SetProperty(ref _slidesAdded, value); }

    /// <summary>Количество уже добавленных источников.</summary>
    public int ReferenceCount => References.Count;

    /// <summary>Фиксированный лимит источников AI-генерации.</summary>
    public int ReferenceLimit => MaxReferences;

    /// <summary>True, когда в списке уже пять источников.</summary>
    public bool IsReferenceLimitReached => ReferenceCount >= MaxReferences;

    /// <summary>Длина текста источника в символах, для подсказки пользователю.</summary>
    public int SourceCharCount => SourceText.Length;

    /// <summary>Можно ли перейти из шага ввода к редактированию текста.</summary>
    public bool CanAdvanceFromInput => !IsBusy && (!string.IsNullOrWhiteSpace(Topic) || ReferenceCount > 0);

    /// <summary>True, если в список ещё можно добавить хотя бы один источник.</summary>
    public bool CanAcceptReferences => !IsBusy && !IsReferenceLimitReached;

    /// <summary>True, если введён URL и его можно импортировать по кнопке.</summary>
    public bool CanAddUrl => CanAcceptReferences && _referenceClient is not null && !string.IsNullOrWhiteSpace(ReferenceUrl);

    /// <summary>True, если вставленный URL можно автоматически добавить как источник.</summary>
    public bool CanAutoAddPastedUrl => CanAcceptReferences && _referenceClient is not null && string.IsNullOrWhiteSpace(ReferenceUrl);

    /// <summary>Можно ли запустить генерацию: шаг редактирования, непустые текст и название, поддерживаемая тема и допустимый макет.</summary>
    public bool CanGenerate => !IsBusy && IsEditTextStep && !string.IsNullOrWhiteSpace(SourceText) && !string.IsNullOrWhiteSpace(PresentationName) && WebEditorAiThemeCatalog.IsSupported(SelectedThemeId) && IsLayoutValid;

    /// <summary>Есть ли смысл в действии «назад» на текущем шаге.</summary>
    public bool CanGoBack => !IsBusy && IsEditTextStep;

    /// <summary>True для slideshow либо шаблона спикера с позицией и допустимой шириной зоны.</summary>
    private bool IsLayoutValid
    {
        get
        {
            // Slideshow is valid only without a zone; speaker mode needs a defined side and a
            // finite width from 0.4 to 0.7 inclusive, so NaN or 0.75 blocks generation.
            if (Mode == LayoutMode.Slideshow && SpeakerZone is null)
            {
                return true;
            }

            return Mode == LayoutMode.Speaker
                && SpeakerZone is { Position: SpeakerZonePosition position, WidthPct: double width }
                && Enum.IsDefined(position)
                && double.IsFinite(width)
                && width is >= 0.4 and <= 0.7;
        }
    }

    /// <summary>Команда запуска генерации презентации.</summary>
    public AsyncCommand GenerateCommand { get; }

    /// <summary>Команда возврата на предыдущий шаг.</summary>
    public Command BackCommand { get; }

    /// <summary>Команда отмены выполняющейся генерации.</summary>
    public Command CancelCommand { get; }

    /// <summary>Команда удаления одного прикреплённого источника.</summary>
    public Command<AiReferenceItemViewModel> RemoveReferenceCommand { get; }

    /// <summary>Команда ручного импорта URL из текстового поля.</summary>
    public AsyncCommand AddUrlCommand { get; }

    /// <summary>
    /// Добавляет выбранные файлы как отдельные источники. Уже добавленный путь
    /// игнорируется, а файлы сверх лимита источников пропускаются.
    /// </summary>
    public async Task AddFilesAsync(IEnumerable<string> filePaths, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filePaths);
        if (IsBusy) return;

        ErrorMessage = null;
        IsBusy = true;
        try
        {
            // Blank paths are dropped and duplicates in the same batch are collapsed
            // case-insensitively before any work, so one selection never extracts the same file
            // twice.
            foreach (var filePath in filePaths.Where(static path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Cancellation is checked before each file, so the files already added stay in the
                // list when the loop stops.
                ct.ThrowIfCancellationRequested();
                // The limit is checked inside the loop because each successful file raises
                // ReferenceCount; with 3 references and 4 picked files, 2 are added and the rest
                // are skipped with this message.
                if (IsReferenceLimitReached)
                {
                    ErrorMessage = $"Можно добавить не больше {MaxReferences} источников. Остальные файлы пропущены.";
                    break;
                }

                // The full path is the identity, so a relative and an absolute path to the same
                // file count as one source.
                var identity = Path.GetFullPath(filePath);
                if (References.Any(item => string.Equals(item.SourceIdentity, identity, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                try
                {
                    var extracted = await _service.ExtractTextAsync(identity, ct).ConfigureAwait(true);
                    References.Add(new AiReferenceItemViewModel(Path.GetFileName(identity), extracted.Text, AiReferenceKind.File, identity));
                    if (extracted.Truncated)
                    {
                        ErrorMessage = $"Текст «{Path.GetFileName(identity)}» сокращён до {30000:N0} знаков.";
                    }
                }
                catch (DocumentExtractionException exception)
                {
                    ErrorMessage = exception.Message;
                }
            }
        }
        finally
        {
            IsBusy = false;
            // Raised in finally so the count and command states refresh even when the loop stops
            // early or throws.
            NotifyReferencesChanged();
        }
    }

    /// <summary>
    /// Проверяет URL и добавляет распознанную страницу как отдельный источник.
    /// При ошибке сервера пользователь видит причину, а прежний список не меняется.
    /// </summary>
    public async Task AddUrlReferenceAsync(CancellationToken ct = default)
    {
        // The null check repeats the one in CanAddUrl so the compiler knows _referenceClient is
        // non-null below.
        if (!CanAddUrl || _referenceClient is null)
        {
            return;
        }

        var uri = ParseReferenceUri(ReferenceUrl);
        if (uri is null)
        {
            ErrorMessage = "Введите полную ссылку, начинающуюся с http:// или https://.";
            return;
        }

        // AbsoluteUri is the normalized form, so links that differ only in host case or default
        // port are caught as duplicates.
        var identity = uri.AbsoluteUri;
        if (References.Any(item => string.Equals(item.SourceIdentity, identity, StringComparison.OrdinalIgnoreCase)))
        {
            ErrorMessage = "Эта ссылка уже добавлена.";
            return;
        }

        ErrorMessage = null;
        IsBusy = true;
        try
        {
            var result = await _referenceClient.ExtractUrlAsync(identity, ct).ConfigureAwait(true);
            // On failure the method returns before adding anything and keeps the typed URL, so the
            // user can correct it.
            if (!result.Success || result.Value is null)
            {
                ErrorMessage = result.ErrorMessage ?? "Не удалось извлечь текст по ссылке.";
                return;
            }

            References.Add(new AiReferenceItemViewModel(uri.Host, result.Value.Text, AiReferenceKind.Url, identity));
            // The field is cleared only after success; that also makes CanAutoAddPastedUrl true
            // again for the next paste.
            ReferenceUrl = string.Empty;
        }
        finally
        {
            IsBusy = false;
            NotifyReferencesChanged();
        }
    }

    /// <summary>
    /// Автоматически обрабатывает буфер обмена, если он содержит URL и в текстовом поле ещё нет адреса.
    /// </summary>
    public async Task<bool> TryAutoAddPastedUrlAsync(string? pastedText, CancellationToken ct = default)
    {
        // Auto-add runs only when the URL field is empty, so a paste never overwrites an address
        // the user is typing.
        if (!CanAutoAddPastedUrl || ParseReferenceUri(pastedText) is null)
        {
            return false;
        }

        // Writing the field first lets AddUrlReferenceAsync pass its CanAddUrl check and keep the
        // address shown if extraction fails; true means the paste was taken as a URL, not that it
        // was added.
        ReferenceUrl = pastedText!.Trim();
        await AddUrlReferenceAsync(ct).ConfigureAwait(true);
        return true;
    }

    /// <summary>
    /// Переходит со шага ввода источника на шаг редактирования, сформировав текст
    /// из темы и всех источников с сохранением их порядка и границ.
    /// </summary>
    public void PrepareSourceText()
    {
        if (!CanAdvanceFromInput) return;
        // A file name is shown only for a single source; with several sources or a topic alone it
        // stays empty.
        SourceFileName = References.Count == 1 ? References[0].Label : string.Empty;
        SourceText = BuildSourceText(Topic, References);
        // A name the user already typed is kept; otherwise it comes from the topic, then the first
        // source label, then a default.
        if (string.IsNullOrWhiteSpace(PresentationName))
        {
            var source = string.IsNullOrWhiteSpace(Topic)
                ? References.FirstOrDefault()?.Label ?? "Презентация"
                : Topic;
            PresentationName = NormalizePresentationName(source);
        }

        ErrorMessage = null;
        Step = AiGenerationWizardStep.EditText;
    }

    /// <summary>
    /// Удаляет указанный источник и обновляет доступность связанных команд.
    /// </summary>
    public void RemoveReference(AiReferenceItemViewModel item)
    {
        // Returns quietly for null or an item not in the list, so a repeated remove command does
        // not raise change notifications.
        if (item is not null && References.Remove(item))
        {
            NotifyReferencesChanged();
        }
    }

    /// <summary>
    /// Загружает текст из файла документа и переходит на шаг редактирования, чтобы пользователь
    /// мог его подправить. При ошибке распознавания шаг не меняется.
    /// </summary>
    public async Task LoadFileAsync(string filePath, CancellationToken ct = default)
    {
        if (IsBusy) return;
        ErrorMessage = null;
        IsBusy = true;
        try
        {
            // If extraction throws, the name, text and step are left as they were, because they
            // are set only after the await succeeds.
            var extracted = await _service.ExtractTextAsync(filePath, ct).ConfigureAwait(true);
            SourceFileName = Path.GetFileName(filePath);
            SourceText = extracted.Text;
            // Unlike PrepareSourceText, this always replaces the presentation name with the file
            // name.
            PresentationName = NormalizePresentationName(Path.GetFileNameWithoutExtension(filePath));
            if (extracted.Truncated)
            {
                ErrorMessage = $"Текст обрезан до {30000} символов.";
            }

            Step = AiGenerationWizardStep.EditText;
        }
        catch (DocumentExtractionException exception)
        {
            ErrorMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Сразу переходит на шаг редактирования для текста, вставленного из буфера обмена.
    /// </summary>
    public void UsePastedText(string? text)
    {
        SourceFileName = string.Empty;
        SourceText = text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(PresentationName))
        {
            PresentationName = NormalizePresentationName(Topic);
        }

        ErrorMessage = null;
        // Blank pasted text clears the source but keeps the wizard on the input step.
        if (!string.IsNullOrWhiteSpace(SourceText)) Step = AiGenerationWizardStep.EditText;
    }

    /// <summary>
    /// Запускает фоновую генерацию на сервере, следит за статусом и открывает результат в сцене.
    /// При отмене или ошибке визард возвращается на шаг редактирования.
    /// </summary>
    public async Task GeneratePresentationAsync(CancellationToken ct = default)
    {
        if (!CanGenerate) return;

        ErrorMessage = null;
        IsBusy = true;
        SlidesAdded = 0;
        ProgressCompleted = 0;
        ProgressTotal = 9;
        Step = AiGenerationWizardStep.Generating;
        // The linked source lets Cancel stop the run while the caller's token still cancels it
        // too; it is created only after the busy state and step are set, and EndBusy disposes it
        // and clears the field.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            var request = new AiPresentationGenerationRequest(
                NormalizeTopic(Topic, PresentationName), SlideCount, Language, Style, SourceText,
                GenerateImages: GenerateImages, Mode: Mode, SpeakerZone: Mode is LayoutMode.Speaker ? SpeakerZone : null,
                ThemeId: SelectedThemeId, Verbosity: Verbosity, PresentationName: NormalizePresentationName(PresentationName),
                RenderSpeakerZoneTextBackdrop: Mode is LayoutMode.Speaker && !ShowSpeakerTextBackdrop,
                GeneratePrompterText: GeneratePrompterText);
            // The generated result is disposed when the method leaves the try block, after the
            // target has opened its file, so opening must finish before disposal.
            await using var generated = await _service.GenerateAsync(
                request, MakeProgress(), _cts.Token).ConfigureAwait(true);
            // Steps 8 and 9 of 9 are reported locally after the server work; ProgressTotal is
            // reset to 9 above so these values line up with the bar the server fills.
            ApplyProgress(new AiGenerationProgress("Importing", "Открываем презентацию…", 8, 9));
            // A null result from the target means the downloaded file could not be opened; it is
            // turned into a download error so the user sees the message below instead of a Done
            // step with zero slides.
            var added = await _target.OpenPresentationAsync(generated.FilePath, _cts.Token).ConfigureAwait(true)
                ?? throw new AiPresentationDownloadException("Скачанный файл повреждён или имеет неподдерживаемый формат.");
            SlidesAdded = added;
            ApplyProgress(new AiGenerationProgress("Completed", "Готово.", 9, 9));
            Step = AiGenerationWizardStep.Done;
        }
        catch (OperationCanceledException)
        {
            Step = AiGenerationWizardStep.EditText;
        }
        catch (Exception ex)
        {
            ErrorMessage = DescribeFailure(ex);
            Step = AiGenerationWizardStep.EditText;
        }
        finally
        {
            // EndBusy runs on every path, so IsBusy never stays true and Cancel finds no disposed
            // source after the run.
            EndBusy();
        }
    }

    /// <summary>
    /// Запрашивает отмену фоновой генерации; визард возвращается на шаг редактирования.
    /// </summary>
    public void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Возвращает визард на шаг ввода источника из состояния редактирования.
    /// </summary>
    public void Back()
    {
        if (!CanGoBack) return;
        Step = AiGenerationWizardStep.Input;
        ErrorMessage = null;
    }

    /// <summary>
    /// Собирает один источник: тема, если она есть, затем все источники
    /// с названием и полным текстом. Границы предотвращают слияние адресов и документов.
    /// </summary>
    private static string BuildSourceText(string topic, IEnumerable<AiReferenceItemViewModel> references)
    {
        // Blocks are joined with one blank line; for example topic "AI" and one file "a.pdf" give
        // "AI", a blank line, then "--- a.pdf ---" and its text.
        var blocks = new List<string>();
        if (!string.IsNullOrWhiteSpace(topic))
        {
            blocks.Add(topic.Trim());
        }

        foreach (var reference in references)
        {
            var text = reference.Text.Trim();
            // Sources whose text is empty after trimming add no block, not even their label.
            if (!string.IsNullOrWhiteSpace(text))
            {
                blocks.Add($"--- {SanitizeReferenceLabel(reference.Label)} ---{Environment.NewLine}{text}");
            }
        }

        return string.Join($"{Environment.NewLine}{Environment.NewLine}", blocks);
    }

    private static string NormalizePresentationName(string? value)
    {
        var name = string.IsNullOrWhiteSpace(value) ? "Презентация" : value.Trim();
        // Names are cut to 200 characters; blank input becomes the default name.
        return name.Length <= 200 ? name : name[..200];
    }

    private static string NormalizeTopic(string topic, string presentationName)
    {
        // With no topic the normalized presentation name is used, so the request never gets an
        // empty topic; the result is cut to 500 characters.
        var value = string.IsNullOrWhiteSpace(topic) ? NormalizePresentationName(presentationName) : topic.Trim();
        return value.Length <= 500 ? value : value[..500];
    }

    private static string SanitizeReferenceLabel(string label)
    {
        // Line breaks and "---" are removed from the label so it cannot close its header early or
        // look like the start of another block.
        var value = label.Replace('\r', ' ').Replace('\n', ' ').Replace("---", "—", StringComparison.Ordinal).Trim();
        return value.Length <= 200 ? value : value[..200];
    }

    /// <summary>Разрешает только полные HTTP/HTTPS URL с хостом.</summary>
    private static Uri? ParseReferenceUri(string? value)
    {
        var text = value?.Trim();
        // Only absolute http or https addresses with a host pass; relative paths, other schemes
        // and blank text give null.
        return Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && !string.IsNullOrWhiteSpace(uri.Host)
            ? uri
            : null;
    }

    /// <summary>Обновляет состав списка и все команды, зависящие от лимита и активности.</summary>
    private void NotifyReferencesChanged()
    {
        OnPropertyChanged(nameof(ReferenceCount));
        OnPropertyChanged(nameof(IsReferenceLimitReached));
        // The remove command depends on IsBusy, which RaiseDerived does not refresh, so it is
        // raised here.
        RemoveReferenceCommand.RaiseCanExecuteChanged();
        RaiseDerived();
    }

    /// <summary>Создаёт IProgress&lt;T&gt;, который передаёт обновления через диспетчер UI-потока.</summary>
    private IProgress<AiGenerationProgress> MakeProgress()
        => new InlineProgress(progress => _dispatch(() => ApplyProgress(progress)));

    private void ApplyProgress(AiGenerationProgress progress)
    {
        ProgressCompleted = progress.Completed;
        ProgressTotal = progress.Total;
        ProgressText = progress.Message;
    }

    private void EndBusy()
    {
        _cts?.Dispose();
        _cts = null;
        IsBusy = false;
    }

    /// <summary>Пишет диагностику ошибки и возвращает понятное пользователю описание.</summary>
    private static string DescribeFailure(Exception ex)
    {
        // Background and unknown-status failures also log their stage and task id; only the
        // exception type and these fields are logged, not the message.
        var diagnostic = ex is AiBackgroundTaskFailedException failed
            ? $"Presentation generation failed: {ex.GetType().Name}, stage={failed.Stage}, taskId={failed.TaskId}"
            : ex is AiUnknownTaskStatusException unknown
                ? $"Presentation generation failed: {ex.GetType().Name}, stage={unknown.Stage}, taskId={unknown.TaskId}, status={unknown.Status}"
                : $"Presentation generation failed: {ex.GetType().Name}";
        CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("AiGeneration", diagnostic);
        // The order of cases matters only if these exception types inherit from one another; the
        // first match wins and any other type gets the generic text.
        return ex switch
        {
            CallaViaApiException api => CallaViaApiException.DescribeStatus(api.StatusCode),
            AiGenerationDeadlineException => "Генерация не завершилась за отведённое время.",
            AiBackgroundTaskFailedException backgroundFailure => backgroundFailure.Message,
            AiUnknownTaskStatusException => "Сервис вернул неизвестный статус задачи. Повторите позже.",
            AiGenerationProtocolException protocol => protocol.Message,
            AiPresentationDownloadException download => download.Message,
            HttpRequestException => "Нет связи с CallaVia Web API. Проверьте подключение к интернету.",
            _ => "Не удалось создать презентацию через CallaVia Web API."
        };
    }

    private void RaiseDerived()
    {
        // Every Can* property depends on busy state, step or inputs, so all of them and the
        // command states are raised together after any such change.
        OnPropertyChanged(nameof(CanAdvanceFromInput));
        OnPropertyChanged(nameof(CanAcceptReferences));
        OnPropertyChanged(nameof(CanAddUrl));
        OnPropertyChanged(nameof(CanAutoAddPastedUrl));
        OnPropertyChanged(nameof(CanGenerate));
        OnPropertyChanged(nameof(CanGoBack));
        AddUrlCommand.RaiseCanExecuteChanged();
        GenerateCommand.RaiseCanExecuteChanged();
        BackCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this calls the handler at once on the reporting thread; the move
    /// to the UI thread is done by the handler from MakeProgress.
    /// </summary>
    private sealed class InlineProgress : IProgress<AiGenerationProgress>
    {
        private readonly Action<AiGenerationProgress> _handler;

        /// <summary>Создаёт обёртку, транслирующую каждое обновление в переданный делегат.</summary>
        public InlineProgress(Action<AiGenerationProgress> handler) => _handler = handler;

        /// <summary>Передаёт обновление прогресса внешнему обработчику.</summary>
        public void Report(AiGenerationProgress value) => _handler(value);
    }
}
