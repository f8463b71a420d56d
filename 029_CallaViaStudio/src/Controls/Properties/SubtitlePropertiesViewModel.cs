/*
 * Turns a chosen video into SRT subtitles with a Whisper speech model, then builds lecture notes,
 * test questions and a glossary from the transcript through a content generation service. The
 * constructor creates the services, fills the language and Whisper model lists, wires the commands
 * and starts two background checks. Control runs from choosing or downloading a model, through
 * ProcessVideoAsync, which checks and initializes the model, runs the subtitle service and stores
 * the SRT path, transcript and source video. The generation commands then read
 * GeneratedTranscription and write markdown files next to that video. IsProcessing and
 * GeneratedTranscription act as shared gates whose setters re-query the dependent commands, and
 * the long operations report progress and caught errors through Progress and StatusMessage instead
 * of throwing.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Subtitles;
using CallaVia.Studio.Transcription;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Pairs a display name with the language code passed to the subtitle service; ToString returns
/// Name, so a list without an item template shows the name.
/// </summary>
public class LanguageItem
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;

    public override string ToString() => Name;
}

/// <summary>
/// One selectable Whisper model: only the enum Type reaches the service calls, while Name, SizeMB
/// and Description are for display.
/// </summary>
public class WhisperModelItem
{
    public string Name { get; set; } = string.Empty;
    public WhisperModelType Type { get; set; }
    public int SizeMB { get; set; }
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Builds the list text, e.g. Name "Base" with SizeMB 142 gives "Base (~142 MB)".
    /// </summary>
    public override string ToString() => $"{Name} (~{SizeMB} MB)";
}

public class SubtitlePropertiesViewModel : BaseViewModel
{
    private readonly ISubtitleService _subtitleService;
    private readonly IContentGenerationService _contentGenerationService;
    /// <summary>
    /// The same instance is handed to SubtitleService's constructor, so download, initialization
    /// and CurrentModel checks here act on the object that service was given.
    /// </summary>
    private readonly WhisperTranscriptionService _whisperService;
    
    private string? _selectedVideoPath;
    private bool _isProcessing;
    private double _progress;
    private string? _statusMessage;
    private string? _generatedSrtPath;
    private string? _generatedTranscription;
    /// <summary>
    /// Exists only while ProcessVideoAsync runs: it is created at its start and disposed and nulled
    /// in its finally, so a cancel request outside that window finds nothing to cancel.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private string? _selectedModel;
    /// <summary>
    /// Starts as "ru", which matches the code of the first AvailableLanguages entry that the
    /// constructor selects.
    /// </summary>
    private string _language = "ru";
    private LanguageItem? _selectedLanguage;
    private bool _isModelDownloaded;
    private WhisperModelItem? _selectedWhisperModel;
    /// <summary>
    /// The video that produced the current transcription, set only after a successful run so
    /// generated files stay beside it.
    /// </summary>
    private string? _transcribedVideoPath;

    public ObservableCollection<string> AvailableModels { get; } = new();
    public ObservableCollection<LanguageItem> AvailableLanguages { get; } = new();
    public ObservableCollection<WhisperModelItem> AvailableWhisperModels { get; } = new();

    public SubtitlePropertiesViewModel()
    {
        // Initialize services (in production, use DI)
        _whisperService = new WhisperTranscriptionService();
        _subtitleService = new SubtitleService(_whisperService);
        _contentGenerationService = new ContentGenerationService();

        // Setup languages
        AvailableLanguages.Add(new LanguageItem { Name = "Русский", Code = "ru" });
        AvailableLanguages.Add(new LanguageItem { Name = "English", Code = "en" });
        AvailableLanguages.Add(new LanguageItem { Name = "Español", Code = "es" });
        AvailableLanguages.Add(new LanguageItem { Name = "Français", Code = "fr" });
        AvailableLanguages.Add(new LanguageItem { Name = "Deutsch", Code = "de" });
        AvailableLanguages.Add(new LanguageItem { Name = "中文", Code = "zh" });
        _selectedLanguage = AvailableLanguages[0];

        // Setup Whisper models
        AvailableWhisperModels.Add(new WhisperModelItem 
        { 
            Name = "Tiny", 
            Type = WhisperModelType.Tiny, 
            SizeMB = 75, 
            Description = "Самая быстрая, низкое качество" 
        });
        AvailableWhisperModels.Add(new WhisperModelItem 
        { 
            Name = "Base", 
            Type = WhisperModelType.Base, 
            SizeMB = 142, 
            Description = "Быстрая, среднее качество" 
        });
        AvailableWhisperModels.Add(new WhisperModelItem 
        { 
            Name = "Small", 
            Type = WhisperModelType.Small, 
            SizeMB = 466, 
            Description = "Хорошее качество" 
        });
        AvailableWhisperModels.Add(new WhisperModelItem 
        { 
            Name = "Medium", 
            Type = WhisperModelType.Medium, 
            SizeMB = 1500, 
            Description = "Высокое качество" 
        });
        AvailableWhisperModels.Add(new WhisperModelItem 
        { 
            Name = "Large", 
            Type = WhisperModelType.Large, 
            SizeMB = 2900, 
            Description = "Максимальное качество" 
        });
        _selectedWhisperModel = AvailableWhisperModels[1]; // Default to Base

        // Commands
        ProcessVideoCommand = new AsyncCommand(ProcessVideoAsync, () => CanProcessVideo);
        // Each predicate is read when the command is queried; the property setters below call
        // RaiseCanExecuteChanged whenever an input to a predicate changes, so bound buttons
        // refresh.
        CancelProcessingCommand = new AsyncCommand(CancelProcessingAsync, () => IsProcessing);
        GenerateLectureNotesCommand = new AsyncCommand(GenerateLectureNotesAsync, () => HasTranscription);
        GenerateTestQuestionsCommand = new AsyncCommand(GenerateTestQuestionsAsync, () => HasTranscription);
        GenerateGlossaryCommand = new AsyncCommand(GenerateGlossaryAsync, () => HasTranscription);
        RefreshModelsCommand = new AsyncCommand(RefreshModelsAsync);
        DownloadWhisperModelCommand = new AsyncCommand(DownloadWhisperModelAsync, () => !IsProcessing);
        
        // Start loading models
        _ = RefreshModelsAsync();
        _ = CheckWhisperModelAsync();
    }

    public string? SelectedVideoPath
    {
        get => _selectedVideoPath;
        set
        {
            // Only on an actual change is CanProcessVideo announced and the process command
            // re-queried, because that command's predicate depends on this path.
            if (SetProperty(ref _selectedVideoPath, value))
            {
                OnPropertyChanged(nameof(CanProcessVideo));
                ((AsyncCommand)ProcessVideoCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public string Language
    {
        get => _language;
        set => SetProperty(ref _language, value);
    }

    public LanguageItem? SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // Writes the code straight into the backing field of Language, which ProcessVideoAsync
            // passes to the subtitle service; a null selection leaves the previous code in place.
            if (SetProperty(ref _selectedLanguage, value) && value != null)
            {
                _language = value.Code;
            }
        }
    }

    public bool IsProcessing
    {
        get => _isProcessing;
        set
        {
            // Three commands depend on this flag: processing and download need it false, cancel
            // needs it true. The generation commands are gated only on the transcription.
            if (SetProperty(ref _isProcessing, value))
            {
                OnPropertyChanged(nameof(CanProcessVideo));
                ((AsyncCommand)ProcessVideoCommand).RaiseCanExecuteChanged();
                ((AsyncCommand)CancelProcessingCommand).RaiseCanExecuteChanged();
                ((AsyncCommand)DownloadWhisperModelCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public double Progress
    {
        get => _progress;
        set => SetProperty(ref _progress, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public string? GeneratedSrtPath
    {
        get => _generatedSrtPath;
        set => SetProperty(ref _generatedSrtPath, value);
    }

    public string? GeneratedTranscription
    {
        get => _generatedTranscription;
        set
        {
            if (SetProperty(ref _generatedTranscription, value))
            {
                // The three generation commands become available or unavailable together with
                // HasTranscription, so they are re-queried here.
                OnPropertyChanged(nameof(HasTranscription));
                ((AsyncCommand)GenerateLectureNotesCommand).RaiseCanExecuteChanged();
                ((AsyncCommand)GenerateTestQuestionsCommand).RaiseCanExecuteChanged();
                ((AsyncCommand)GenerateGlossaryCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// A blank path or a running operation disables processing; e.g. path "C:\v\a.mp4" while
    /// IsProcessing is true yields false.
    /// </summary>
    public bool CanProcessVideo => !string.IsNullOrWhiteSpace(SelectedVideoPath) && !IsProcessing;

    public string? SelectedModel
    {
        get => _selectedModel;
        set
        {
            // Forwards the choice to the content generation service for later generation calls; a
            // null value is stored here but not forwarded.
            if (SetProperty(ref _selectedModel, value) && value != null)
            {
                _contentGenerationService.SelectedModel = value;
            }
        }
    }

    public WhisperModelItem? SelectedWhisperModel
    {
        get => _selectedWhisperModel;
        set
        {
            if (SetProperty(ref _selectedWhisperModel, value) && value != null)
            {
                // Re-checks download state for the newly chosen model, updating IsModelDownloaded
                // and StatusMessage when the check completes.
                _ = CheckWhisperModelAsync();
            }
        }
    }

    public bool HasTranscription => !string.IsNullOrWhiteSpace(GeneratedTranscription);

    public ICommand ProcessVideoCommand { get; }
    public ICommand CancelProcessingCommand { get; }
    public ICommand GenerateLectureNotesCommand { get; }
    public ICommand GenerateTestQuestionsCommand { get; }
    public ICommand GenerateGlossaryCommand { get; }
    public ICommand RefreshModelsCommand { get; }
    public ICommand DownloadWhisperModelCommand { get; }

    public bool IsModelDownloaded
    {
        get => _isModelDownloaded;
        set => SetProperty(ref _isModelDownloaded, value);
    }

    private async Task CheckWhisperModelAsync()
    {
        try
        {
            // Falls back to Base when nothing is selected, matching the constructor's default, and
            // any exception becomes a status message so the discarded callers never see it.
            var modelType = _selectedWhisperModel?.Type ?? WhisperModelType.Base;
            IsModelDownloaded = await _whisperService.IsModelDownloadedAsync(modelType);
            
            if (!IsModelDownloaded)
            {
                StatusMessage = $"⚠️ Модель {_selectedWhisperModel?.Name ?? "Base"} не загружена. Нажмите 'Скачать модель' для загрузки.";
            }
            else
            {
                StatusMessage = $"✓ Модель {_selectedWhisperModel?.Name ?? "Base"} готова к использованию";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Ошибка проверки модели: {ex.Message}";
        }
    }

    private async Task DownloadWhisperModelAsync()
    {
        try
        {
            var modelType = _selectedWhisperModel?.Type ?? WhisperModelType.Base;
            var modelName = _selectedWhisperModel?.Name ?? "Base";
            
            // IsProcessing stays set for the whole download so Process and Download remain
            // disabled; the finally clears it on success and on failure.
            IsProcessing = true;
            Progress = 0;
            StatusMessage = $"Загрузка модели {modelName}...";

            await _whisperService.DownloadModelAsync(modelType, progress =>
            {
                // The callback value is scaled by 100 for display, so a reported 0.42 becomes
                // Progress 42 and the text shows "42%".
                Progress = progress * 100;
                StatusMessage = $"Загрузка модели {modelName}: {Progress:F0}%";
            });

            // After download, initialize the model
            Progress = 90;
            StatusMessage = "Инициализация модели...";
            await _whisperService.InitializeAsync(modelType);
            
            IsModelDownloaded = true;
            Progress = 100;
            
            // Report the loaded model
            var model = _whisperService.CurrentModel;
            if (model != null)
            {
                // Converts bytes to mebibytes, e.g. 148,897,792 / 1,048,576 = 142.0, shown with
                // one decimal.
                var sizeMB = model.SizeInBytes / (1024.0 * 1024.0);
                StatusMessage = $"✓ Модель {modelName} загружена и готова! Размер: {sizeMB:F1} MB\nПуть: {model.FilePath}";
            }
            else
            {
                StatusMessage = $"⚠️ Модель загружена, но не инициализирована";
            }
        }
        catch (Exception ex)
        {
            // Show detailed error to help debugging
            var errorDetails = ex.InnerException != null 
                ? $"{ex.Message}\n{ex.InnerException.Message}"
                : ex.Message;
            // When an inner exception exists, its message is appended on a second line after the
            // outer message.
            StatusMessage = $"❌ Ошибка загрузки модели: {errorDetails}";
        }
        finally
        {
            IsProcessing = false;
        }
    }

    private async Task RefreshModelsAsync()
    {
        try
        {
            StatusMessage = "Загрузка списка моделей...";
            var models = await _contentGenerationService.GetAvailableModelsAsync();
            
            // Clears and refills the existing collection, because AvailableModels is a get-only
            // property the view binds to.
            AvailableModels.Clear();
            foreach (var model in models)
            {
                AvailableModels.Add(model);
            }

            // The first model is picked only when none is chosen yet, so a refresh keeps an
            // existing choice.
            if (AvailableModels.Count > 0 && string.IsNullOrEmpty(SelectedModel))
            {
                SelectedModel = AvailableModels[0];
            }

            StatusMessage = $"Загружено моделей: {AvailableModels.Count}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Ошибка загрузки моделей: {ex.Message}";
        }
    }

    private async Task ProcessVideoAsync()
    {
        // Repeats the path check from CanProcessVideo in case the method is invoked while the path
        // is blank.
        if (string.IsNullOrWhiteSpace(SelectedVideoPath))
            return;

        try
        {
            IsProcessing = true;
            Progress = 0;
            _cancellationTokenSource = new CancellationTokenSource();

            var modelType = _selectedWhisperModel?.Type ?? WhisperModelType.Base;
            var modelName = _selectedWhisperModel?.Name ?? "Base";
            
            // Check if model is downloaded
            StatusMessage = $"Проверка модели {modelName}...";
            Progress = 5;
            
            // Returning here or after the null-model check still runs the finally, so IsProcessing
            // is cleared and the token source disposed.
            if (!await _whisperService.IsModelDownloadedAsync(modelType))
            {
                StatusMessage = $"⚠️ Модель {modelName} не найдена. Сначала скачайте модель.";
                return;
            }
            
            // Initialize Whisper model if not loaded
            StatusMessage = $"Инициализация модели {modelName}...";

            // Ensure model is initialized
            await _whisperService.InitializeAsync(modelType, _cancellationTokenSource.Token);
            
            // The token passed to InitializeAsync lets a cancel abort initialization; that
            // surfaces as OperationCanceledException, handled below.
            if (_whisperService.CurrentModel == null)
            {
                StatusMessage = $"❌ Ошибка: модель не инициализирована";
                return;
            }

            Progress = 10;
            StatusMessage = "Извлечение аудио из видео...";

            Progress = 15;

            // Generate output paths
            var directory = Path.GetDirectoryName(SelectedVideoPath)!;
            // Outputs go beside the source, e.g. "C:\v\lecture.mov" gives
            // "C:\v\lecture_subtitles.srt" and "C:\v\lecture_with_subtitles.mp4".
            var fileName = Path.GetFileNameWithoutExtension(SelectedVideoPath);
            var srtPath = Path.Combine(directory, $"{fileName}_subtitles.srt");
            var outputVideoPath = Path.Combine(directory, $"{fileName}_with_subtitles.mp4");

            StatusMessage = "Генерация субтитров с помощью Whisper...";
            Progress = 30;

            // Process video
            var videoPath = SelectedVideoPath;
            // The path is read into a local before the await, so the values stored afterwards
            // describe the video actually processed even if SelectedVideoPath changes meanwhile.
            var result = await _subtitleService.ProcessVideoAsync(
                videoPath,
                outputVideoPath,
                srtPath,
                Language,
                _cancellationTokenSource.Token);

            Progress = 90;
            StatusMessage = "Обработка завершена!";

            // Update result
            GeneratedSrtPath = result.SrtFilePath;
            // Recorded before GeneratedTranscription, so by the time that setter enables the
            // generation commands, the output directory already points at this video.
            _transcribedVideoPath = videoPath;
            GeneratedTranscription = result.FullTranscription;

            Progress = 100;
            StatusMessage = $"Готово! Обработано за {result.ProcessingDuration.TotalSeconds:F1} сек.";
        }
        catch (OperationCanceledException)
        {
            // This catch must precede the general one, since OperationCanceledException is also an
            // Exception and would otherwise be reported as an error.
            StatusMessage = "Обработка отменена";
        }
        catch (Exception ex)
        {
            // Show detailed error message
            var errorDetails = ex.InnerException != null 
                ? $"{ex.Message}\nВнутренняя ошибка: {ex.InnerException.Message}"
                : ex.Message;
            StatusMessage = $"❌ Ошибка: {errorDetails}";
        }
        finally
        {
            IsProcessing = false;
            // Disposing and then nulling means a later cancel request finds no source and does
            // nothing.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }

    private async Task CancelProcessingAsync()
    {
        // A null source means no video run is active, so the call is a no-op; the await only
        // satisfies the Task-returning signature the command takes.
        _cancellationTokenSource?.Cancel();
        await Task.CompletedTask;
    }

    private async Task GenerateLectureNotesAsync()
    {
        // Repeats the HasTranscription check so a direct call with no transcript exits without
        // calling the service.
        if (string.IsNullOrWhiteSpace(GeneratedTranscription))
            return;

        try
        {
            StatusMessage = "Генерация конспекта лекции...";
            
            var notes = await _contentGenerationService.GenerateLectureNotesAsync(GeneratedTranscription);
            
            // The output directory is taken from the video the transcription was made from.
            var directory = Path.GetDirectoryName(_transcribedVideoPath ?? SelectedVideoPath)!;
            var fileName = Path.GetFileNameWithoutExtension(_transcribedVideoPath ?? SelectedVideoPath);
            var notesPath = Path.Combine(directory, $"{fileName}_lecture_notes.md");
            
            // WriteAllTextAsync creates or overwrites the file, so regenerating replaces earlier
            // notes of the same name.
            await File.WriteAllTextAsync(notesPath, notes);
            
            StatusMessage = $"Конспект сохранен: {notesPath}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Ошибка генерации конспекта: {ex.Message}";
        }
    }

    private async Task GenerateTestQuestionsAsync()
    {
        if (string.IsNullOrWhiteSpace(GeneratedTranscription))
            return;

        try
        {
            StatusMessage = "Генерация тестовых заданий...";
            
            // Passes a fixed 5 as the second argument, and the result is saved as "<video
            // name>_test_questions.md" beside the transcribed video.
            var tests = await _contentGenerationService.GenerateTestQuestionsAsync(GeneratedTranscription, 5);
            
            var directory = Path.GetDirectoryName(_transcribedVideoPath ?? SelectedVideoPath)!;
            var fileName = Path.GetFileNameWithoutExtension(_transcribedVideoPath ?? SelectedVideoPath);
            var testsPath = Path.Combine(directory, $"{fileName}_test_questions.md");
            
            // As with the notes, an existing file with this name is overwritten.
            await File.WriteAllTextAsync(testsPath, tests);
            
            StatusMessage = $"Тесты сохранены: {testsPath}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Ошибка генерации тестов: {ex.Message}";
        }
    }

    private async Task GenerateGlossaryAsync()
    {
        if (string.IsNullOrWhiteSpace(GeneratedTranscription))
            return;

        try
        {
            StatusMessage = "Генерация глоссария терминов...";
            
            var glossary = await _contentGenerationService.GenerateGlossaryAsync(GeneratedTranscription);
            
            // Uses the same directory rule as the other generators and falls back to
            // SelectedVideoPath only when no transcribed video was recorded.
            var directory = Path.GetDirectoryName(_transcribedVideoPath ?? SelectedVideoPath)!;
            var fileName = Path.GetFileNameWithoutExtension(_transcribedVideoPath ?? SelectedVideoPath);
            var glossaryPath = Path.Combine(directory, $"{fileName}_glossary.md");
            
            // The glossary file is overwritten on each run, and any failure, including the write,
            // is reported as a status message.
            await File.WriteAllTextAsync(glossaryPath, glossary);
            
            StatusMessage = $"Глоссарий сохранен: {glossaryPath}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Ошибка генерации глоссария: {ex.Message}";
        }
    }
}
