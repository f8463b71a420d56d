/*
 * Runs Whisper.net speech recognition over audio streams, using GGML model files kept in a local
 * folder and downloaded on first use. InitializeAsync picks a model file and builds the
 * WhisperFactory. Each transcription takes the same single-slot semaphore, rebuilds the factory
 * from the current model's path and runs a processor configured from TranscriptionSettings.
 * TranscribeAsync collects all segments into a TranscriptionResult, while TranscribeStreamAsync
 * yields them one at a time. The factory, the current model info and the disposal flag are the
 * state shared by these calls.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Whisper.net;
using Whisper.net.Ggml;

namespace CallaVia.Studio.Transcription;

/// <summary>
/// Сегмент транскрибированной речи с временными метками
/// </summary>
public class TranscriptionSegment
{
    /// <summary>
    /// Распознанный текст
    /// </summary>
    public required string Text { get; init; }

    /// <summary>
    /// Время начала сегмента
    /// </summary>
    public required TimeSpan Start { get; init; }

    /// <summary>
    /// Время окончания сегмента
    /// </summary>
    public required TimeSpan End { get; init; }

    /// <summary>
    /// Уверенность распознавания (0.0 - 1.0)
    /// </summary>
    public float Confidence { get; init; } = 1.0f;

    /// <summary>
    /// Токены (слова) в сегменте с индивидуальными временными метками
    /// </summary>
    public IReadOnlyList<WordToken>? Tokens { get; init; }
}

/// <summary>
/// Слово (токен) с временными метками
/// </summary>
public class WordToken
{
    /// <summary>
    /// Текст токена
    /// </summary>
    public required string Word { get; init; }

    /// <summary>
    /// Время начала токена
    /// </summary>
    public required TimeSpan Start { get; init; }

    /// <summary>
    /// Время окончания токена
    /// </summary>
    public required TimeSpan End { get; init; }

    /// <summary>
    /// Вероятность токена
    /// </summary>
    public float Probability { get; init; } = 1.0f;
}

/// <summary>
/// Настройки транскрибации
/// </summary>
public class TranscriptionSettings
{
    /// <summary>
    /// Язык распознавания (null для автоопределения)
    /// </summary>
    public string? Language { get; set; }

    /// <summary>
    /// Переводить на английский
    /// </summary>
    public bool Translate { get; set; }

    /// <summary>
    /// Включить временные метки
    /// </summary>
    public bool EnableWordTimestamps { get; set; }

    /// <summary>
    /// Максимальная длина сегмента в символах
    /// </summary>
    public int MaxSegmentLength { get; set; } = 200;

    /// <summary>
    /// Температура sampling (0.0 - 1.0)
    /// </summary>
    public float Temperature { get; set; } = 0.0f;

    /// <summary>
    /// Порог вероятности для фильтрации слов
    /// </summary>
    public float WordThreshold { get; set; } = 0.5f;

    /// <summary>
    /// Подавлять пустые фрагменты
    /// </summary>
    public bool SuppressBlanks { get; set; } = true;

    /// <summary>
    /// Подавлять токены тишины
    /// </summary>
    public bool SuppressNonSpeechTokens { get; set; } = true;

    /// <summary>
    /// Инициализирующий prompt для контекста
    /// </summary>
    public string? InitialPrompt { get; set; }
}

/// <summary>
/// Информация о модели Whisper
/// </summary>
public class WhisperModelInfo
{
    /// <summary>
    /// Тип модели
    /// </summary>
    public required WhisperModelType Type { get; init; }

    /// <summary>
    /// Размер файла модели в байтах
    /// </summary>
    public required long SizeInBytes { get; init; }

    /// <summary>
    /// Путь к файлу модели
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// Поддерживает ли модель мультиязычность
    /// </summary>
    public required bool IsMultilingual { get; init; }

    /// <summary>
    /// Версия модели
    /// </summary>
    public string? Version { get; init; }
}

/// <summary>
/// Информация о поддерживаемом языке
/// </summary>
public class TranscriptionLanguage
{
    /// <summary>
    /// Код языка (ISO 639-1)
    /// </summary>
    public required string Code { get; init; }

    /// <summary>
    /// Название языка на английском
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Название языка на родном языке
    /// </summary>
    public required string NativeName { get; init; }
}

/// <summary>
/// Реализация результата транскрибации
/// </summary>
public class TranscriptionResult : ITranscriptionResult
{
    /// <summary>
    /// Computes FullText and Duration once, at construction. Texts are joined with single spaces,
    /// and Duration is the largest End in seconds, not the last segment's End. Example: segments
    /// ending at 4.0 s and then 2.5 s give 4.0. An empty list gives an empty string and 0.
    /// </summary>
    public TranscriptionResult(IReadOnlyList<TranscriptionSegment> segments, string? detectedLanguage = null)
    {
        Segments = segments;
        DetectedLanguage = detectedLanguage;
        
        var fullText = new System.Text.StringBuilder();
        double duration = 0;
        
        foreach (var segment in segments)
        {
            // Testing the builder's length instead of the loop position means an empty first text
            // adds no leading separator, but an empty later text still adds one.
            if (fullText.Length > 0)
                fullText.Append(' ');
            fullText.Append(segment.Text);
            
            if (segment.End.TotalSeconds > duration)
                duration = segment.End.TotalSeconds;
        }
        
        FullText = fullText.ToString();
        Duration = duration;
    }

    public string FullText { get; }

    public IReadOnlyList<TranscriptionSegment> Segments { get; }

    public string? DetectedLanguage { get; }

    public double Duration { get; }
}

/// <summary>
/// Провайдер транскрибации на базе Whisper.NET
/// </summary>
public class WhisperTranscriptionService : ITranscriptionService, IDisposable
{
    /// <summary>
    /// Twenty fixed entries exposed through SupportedLanguages. CreateProcessor does not compare
    /// Language against this list, so any code string reaches the builder.
    /// </summary>
    private static readonly List<TranscriptionLanguage> _supportedLanguages = new()
    {
        new TranscriptionLanguage { Code = "en", Name = "English", NativeName = "English" },
        new TranscriptionLanguage { Code = "ru", Name = "Russian", NativeName = "Русский" },
        new TranscriptionLanguage { Code = "es", Name = "Spanish", NativeName = "Español" },
        new TranscriptionLanguage { Code = "fr", Name = "French", NativeName = "Français" },
        new TranscriptionLanguage { Code = "de", Name = "German", NativeName = "Deutsch" },
        new TranscriptionLanguage { Code = "it", Name = "Italian", NativeName = "Italiano" },
        new TranscriptionLanguage { Code = "pt", Name = "Portuguese", NativeName = "Português" },
        new TranscriptionLanguage { Code = "zh", Name = "Chinese", NativeName = "中文" },
        new TranscriptionLanguage { Code = "ja", Name = "Japanese", NativeName = "日本語" },
        new TranscriptionLanguage { Code = "ko", Name = "Korean", NativeName = "한국어" },
        new TranscriptionLanguage { Code = "ar", Name = "Arabic", NativeName = "العربية" },
        new TranscriptionLanguage { Code = "hi", Name = "Hindi", NativeName = "हिन्दी" },
        new TranscriptionLanguage { Code = "uk", Name = "Ukrainian", NativeName = "Українська" },
        new TranscriptionLanguage { Code = "pl", Name = "Polish", NativeName = "Polski" },
        new TranscriptionLanguage { Code = "tr", Name = "Turkish", NativeName = "Türkçe" },
        new TranscriptionLanguage { Code = "nl", Name = "Dutch", NativeName = "Nederlands" },
        new TranscriptionLanguage { Code = "sv", Name = "Swedish", NativeName = "Svenska" },
        new TranscriptionLanguage { Code = "cs", Name = "Czech", NativeName = "Čeština" },
        new TranscriptionLanguage { Code = "el", Name = "Greek", NativeName = "Ελληνικά" },
        new TranscriptionLanguage { Code = "he", Name = "Hebrew", NativeName = "עברית" }
    };

    private readonly string _modelsPath;
    /// <summary>
    /// Null until the first successful InitializeAsync. After that it is disposed and replaced
    /// inside the lock on every transcription call.
    /// </summary>
    private WhisperFactory? _whisperFactory;
    /// <summary>
    /// Set only after a factory has been built. Its Type is what later transcriptions use to
    /// rebuild the factory from disk.
    /// </summary>
    private WhisperModelInfo? _currentModel;
    private bool _isDisposed;
    /// <summary>
    /// SemaphoreSlim with one slot. InitializeAsync and both transcribe methods hold it while they
    /// replace or use the factory, so only one processor runs at a time. It is not reentrant.
    /// </summary>
    private readonly SemaphoreSlim _initializationLock = new(1, 1);

    public WhisperTranscriptionService(string? modelsPath = null)
    {
        // Without an explicit path, models live in a Whisper folder under the user's roaming
        // application data.
        _modelsPath = modelsPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrireVia", "Models", "Whisper");

        // Created up front so DownloadModelAsync can write into it. The call does nothing when the
        // folder already exists.
        Directory.CreateDirectory(_modelsPath);
    }

    public IReadOnlyList<TranscriptionLanguage> SupportedLanguages => _supportedLanguages;

    public WhisperModelInfo? CurrentModel => _currentModel;

    /// <summary>
    /// Serialized by the lock. Downloads the model file if it is absent, then loads it and records
    /// its info in _currentModel.
    /// </summary>
    public async Task InitializeAsync(WhisperModelType modelType = WhisperModelType.Base, CancellationToken cancellationToken = default)
    {
        await _initializationLock.WaitAsync(cancellationToken);
        try
        {
            // A repeated call for the type already loaded returns without reading the file or
            // touching the factory.
            if (_whisperFactory != null && _currentModel?.Type == modelType)
            {
                return; // Уже инициализировано с нужной моделью
            }

            // Освобождаем предыдущую фабрику
            _whisperFactory?.Dispose();

            // Скачиваем модель если необходимо
            var modelPath = await EnsureModelDownloadedAsync(modelType, cancellationToken);

            // Создаем новую фабрику
            _whisperFactory = WhisperFactory.FromPath(modelPath);

            // The size is read from the file on disk, not from the estimate used to report
            // download progress.
            var fileInfo = new FileInfo(modelPath);
            _currentModel = new WhisperModelInfo
            {
                Type = modelType,
                FilePath = modelPath,
                SizeInBytes = fileInfo.Length,
                IsMultilingual = modelType != WhisperModelType.Base, // Base модель только для английского
                Version = GetModelVersion(modelType)
            };
        }
        finally
        {
            _initializationLock.Release();
        }
    }

    /// <summary>
    /// Buffers every segment before returning, so memory grows with the length of the audio. The
    /// audio stream is not disposed here.
    /// </summary>
    public async Task<ITranscriptionResult> TranscribeAsync(
        Stream audioStream, 
        TranscriptionSettings? settings = null, 
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // This check happens before the lock is taken because InitializeAsync waits on the same
        // non-reentrant semaphore. Calling it while holding the lock would never complete.
        if (_whisperFactory == null)
        {
            // Only Base is loaded implicitly. To use another model, call InitializeAsync with that
            // type first.
            await InitializeAsync(WhisperModelType.Base, cancellationToken);
        }

        await _initializationLock.WaitAsync(cancellationToken);
        try
        {
            // Пересоздаём фабрику для потокобезопасности
            var modelPath = GetModelPath(_currentModel?.Type ?? WhisperModelType.Base);
            // The factory is replaced on every call, inside _initializationLock. The path is
            // rebuilt from the current model type, with Base used when no model is recorded.
            _whisperFactory?.Dispose();
            _whisperFactory = WhisperFactory.FromPath(modelPath);

            // Default settings mean automatic language detection, no translation, temperature 0
            // and 200-character segments.
            settings ??= new TranscriptionSettings();
            
            // The processor is disposed when the try block ends, which is before the finally block
            // releases the lock.
            using var processor = CreateProcessor(settings);
            
            var segments = new List<TranscriptionSegment>();
            string? detectedLanguage = null;

            await foreach (var segment in processor.ProcessAsync(audioStream, cancellationToken))
            {
                // Определяем язык из первого сегмента если не задан явно
                if (settings.Language == null || settings.Language == "auto")
                {
                    // ??= keeps the first segment's language, so later segments cannot change it.
                    // The value stays null whenever an explicit language other than "auto" was
                    // set.
                    detectedLanguage ??= segment.Language;
                }

                // Only text and timing are copied. Confidence keeps its default of 1.0, and Tokens
                // stays null.
                segments.Add(new TranscriptionSegment
                {
                    Text = segment.Text,
                    Start = segment.Start,
                    End = segment.End
                });
            }

            return new TranscriptionResult(segments, detectedLanguage);
        }
        finally
        {
            _initializationLock.Release();
        }
    }

    public async Task<ITranscriptionResult> TranscribeFileAsync(
        string audioFilePath,
        TranscriptionSettings? settings = null,
        CancellationToken cancellationToken = default)
    {
        // Checking first makes a missing path fail with a FileNotFoundException that names the
        // path, before any model loading starts.
        if (!File.Exists(audioFilePath))
            throw new FileNotFoundException($"Аудио файл не найден: {audioFilePath}");

        // The file stream stays open until TranscribeAsync has consumed it, then the using
        // declaration disposes it.
        using var fileStream = File.OpenRead(audioFilePath);
        return await TranscribeAsync(fileStream, settings, cancellationToken);
    }

    /// <summary>
    /// Yields each segment as the processor produces it, without buffering. The caller's loop body
    /// runs while the lock is held, so other calls on this service must not be made from inside
    /// that loop: they would wait for a lock that is released only after the loop ends.
    /// </summary>
    public async IAsyncEnumerable<TranscriptionSegment> TranscribeStreamAsync(
        Stream audioStream,
        TranscriptionSettings? settings = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // As with all code in an async iterator, this check and the rest of the body run on the
        // first MoveNextAsync, not when the method is called.
        ThrowIfDisposed();

        if (_whisperFactory == null)
        {
            await InitializeAsync(WhisperModelType.Base, cancellationToken);
        }

        await _initializationLock.WaitAsync(cancellationToken);
        try
        {
            // Пересоздаём фабрику для потокобезопасности
            var modelPath = GetModelPath(_currentModel?.Type ?? WhisperModelType.Base);
            _whisperFactory?.Dispose();
            _whisperFactory = WhisperFactory.FromPath(modelPath);

            settings ??= new TranscriptionSettings();

            // The processor and the lock are released only when enumeration completes or the
            // caller disposes the enumerator.
            using var processor = CreateProcessor(settings);

            await foreach (var segment in processor.ProcessAsync(audioStream, cancellationToken))
            {
                yield return new TranscriptionSegment
                {
                    Text = segment.Text,
                    Start = segment.Start,
                    End = segment.End
                };
            }
        }
        finally
        {
            _initializationLock.Release();
        }
    }

    /// <summary>
    /// Streams an unquantized model from Whisper.net's default GGML downloader into the models
    /// folder. Progress is measured against a fixed size estimate for each type.
    /// </summary>
    public async Task DownloadModelAsync(
        WhisperModelType modelType,
        Action<float>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        // Converting first makes an unknown type throw ArgumentOutOfRangeException before any file
        // is touched.
        var ggmlType = ConvertToGgmlType(modelType);
        var modelPath = GetModelPath(modelType);

        // Проверяем минимальный размер модели (базовая модель ~147MB, минимум 1MB для подтверждения реального файла)
        const long MinModelSize = 1024 * 1024; // 1 MB

        if (File.Exists(modelPath))
        {
            var fileInfo = new FileInfo(modelPath);
            // A file larger than 1 MiB counts as complete, so progress jumps straight to 1.0. A
            // file of 1,048,576 bytes or less is deleted and downloaded again.
            if (fileInfo.Length > MinModelSize)
            {
                progressCallback?.Invoke(1.0f);
                return;
            }

            // Удаляем битый/неполный файл перед загрузкой
            File.Delete(modelPath);
        }

        var downloader = WhisperGgmlDownloader.Default;
        using var modelStream = await downloader.GetGgmlModelAsync(ggmlType, QuantizationType.NoQuantization, cancellationToken);
        // File.Create truncates. If the copy is cancelled or fails, the partial file is deleted
        // before the error is passed on.
        using var fileStream = File.Create(modelPath);

        var buffer = new byte[81920];
        long bytesRead = 0;
        // The estimate only scales progress values and has no effect on what is written.
        long estimatedSize = modelType switch
        {
            WhisperModelType.Tiny => 75L * 1024 * 1024,      // ~75MB
            WhisperModelType.Base => 142L * 1024 * 1024,     // ~142MB
            WhisperModelType.Small => 466L * 1024 * 1024,    // ~466MB
            WhisperModelType.Medium => 1500L * 1024 * 1024,  // ~1.5GB
            WhisperModelType.Large => 2900L * 1024 * 1024,   // ~2.9GB
            WhisperModelType.LargeV2 => 2900L * 1024 * 1024, // ~2.9GB
            WhisperModelType.LargeV3 => 2900L * 1024 * 1024, // ~2.9GB
            _ => 142L * 1024 * 1024
        };

        int read;
        try
        {
            while ((read = await modelStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, read, cancellationToken);
                bytesRead += read;

                // Math.Min caps progress at 1.0 when the real file is larger than the estimate.
                // Example: 150 MiB read for Base gives 150/142 ≈ 1.06, reported as 1.0. A smaller
                // file ends below 1.0.
                var progress = Math.Min(1.0f, (float)bytesRead / estimatedSize);
                progressCallback?.Invoke(progress);
            }
        }
        catch
        {
            // Disposing the stream first closes the handle so File.Delete can remove the file. The
            // later using disposal then does nothing.
            fileStream.Dispose();
            File.Delete(modelPath);
            throw;
        }
    }

    /// <summary>
    /// Uses the same 1 MiB threshold as DownloadModelAsync, so a truncated file reports false. The
    /// check runs synchronously, and its result is returned as a completed task.
    /// </summary>
    public Task<bool> IsModelDownloadedAsync(WhisperModelType modelType)
    {
        var modelPath = GetModelPath(modelType);

        if (!File.Exists(modelPath))
            return Task.FromResult(false);

        // Проверяем что файл не повреждён (минимальный размер базовой модели ~147MB, минимум 1MB для подтверждения)
        var fileInfo = new FileInfo(modelPath);
        return Task.FromResult(fileInfo.Length > 1024 * 1024); // Минимум 1MB для подтверждения реального файла модели
    }

    public void Dispose()
    {
        // Repeated calls return early. After disposal, TranscribeAsync and TranscribeStreamAsync,
        // and so TranscribeFileAsync, throw ObjectDisposedException.
        if (_isDisposed)
            return;

        _whisperFactory?.Dispose();
        _initializationLock?.Dispose();
        _isDisposed = true;
    }

    /// <summary>
    /// Translates settings into builder calls on the current factory. Blank suppression is turned
    /// off only when SuppressBlanks is false, and token timestamps are added only when
    /// EnableWordTimestamps is true.
    /// </summary>
    private WhisperProcessor CreateProcessor(TranscriptionSettings settings)
    {
        if (_whisperFactory == null)
        {
            throw new InvalidOperationException("Сервис не инициализирован. Вызовите InitializeAsync перед использованием.");
        }

        var builder = _whisperFactory.CreateBuilder();

        // Устанавливаем язык
        if (!string.IsNullOrEmpty(settings.Language))
        {
            builder.WithLanguage(settings.Language);
        }
        else
        {
            builder.WithLanguageDetection();
        }

        // Переводим на английский если нужно
        if (settings.Translate)
            {
                builder.WithTranslate();
            }

        // Инициализирующий prompt
        if (!string.IsNullOrEmpty(settings.InitialPrompt))
            {
                builder.WithPrompt(settings.InitialPrompt);
            }

        // Temperature and maximum segment length are always applied, including their default
        // values.
        builder.WithTemperature(settings.Temperature);
        builder.WithMaxSegmentLength(settings.MaxSegmentLength);

        if (!settings.SuppressBlanks)
        {
            builder.WithoutSuppressBlank();
        }

        if (settings.EnableWordTimestamps)
        {
            builder.WithTokenTimestamps();
        }

        return builder.Build();
    }

    /// <summary>
    /// Downloads only when no file exists at the path. An existing file is returned whatever its
    /// size, unlike the 1 MiB check in DownloadModelAsync.
    /// </summary>
    private async Task<string> EnsureModelDownloadedAsync(
        WhisperModelType modelType,
        CancellationToken cancellationToken)
    {
        var modelPath = GetModelPath(modelType);

        // Проверяем существует ли модель
        if (!File.Exists(modelPath))
        {
            await DownloadModelAsync(modelType, null, cancellationToken);
        }

        return modelPath;
    }

    private string GetModelPath(WhisperModelType modelType)
    {
        // Each type has one fixed file name in the models folder. Enum values not listed here
        // throw ArgumentOutOfRangeException.
        var fileName = modelType switch
        {
            WhisperModelType.Tiny => "ggml-tiny.bin",
            WhisperModelType.Base => "ggml-base.bin",
            WhisperModelType.Small => "ggml-small.bin",
            WhisperModelType.Medium => "ggml-medium.bin",
            WhisperModelType.Large => "ggml-large.bin",
            WhisperModelType.LargeV2 => "ggml-large-v2.bin",
            WhisperModelType.LargeV3 => "ggml-large-v3.bin",
            _ => throw new ArgumentOutOfRangeException(nameof(modelType))
        };

        return Path.Combine(_modelsPath, fileName);
    }

    private static GgmlType ConvertToGgmlType(WhisperModelType modelType)
    {
        // The plain Large type maps to the downloader's LargeV1.
        return modelType switch
        {
            WhisperModelType.Tiny => GgmlType.Tiny,
            WhisperModelType.Base => GgmlType.Base,
            WhisperModelType.Small => GgmlType.Small,
            WhisperModelType.Medium => GgmlType.Medium,
            WhisperModelType.Large => GgmlType.LargeV1,
            WhisperModelType.LargeV2 => GgmlType.LargeV2,
            WhisperModelType.LargeV3 => GgmlType.LargeV3,
            _ => throw new ArgumentOutOfRangeException(nameof(modelType))
        };
    }

    private static string? GetModelVersion(WhisperModelType modelType)
    {
        // Only LargeV2 and LargeV3 get a version string. All other types, including Large, get
        // null.
        return modelType switch
        {
            WhisperModelType.LargeV2 => "v2",
            WhisperModelType.LargeV3 => "v3",
            _ => null
        };
    }

    private void ThrowIfDisposed()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(nameof(WhisperTranscriptionService));
        }
    }
}
