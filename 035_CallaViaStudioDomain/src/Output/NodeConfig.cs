/*
 * Typed, self-normalizing settings for output graph nodes: an abstract base over OutputObservable,
 * plus encoder and file-output configurations. Every setter first clamps or cleans its input and
 * then passes the result to the inherited Set. As a result, each backing field holds only
 * normalized values, and all change notification goes through one base path. Defaults live in
 * field initializers, so a newly constructed config is already valid before any setter runs.
 */
namespace CallaVia.Studio.Domain.Output;

/// <summary>
/// Базовый тип типизированной конфигурации ноды графа вывода (TZ 8.1.2).
/// Любое изменение параметров конфигурации поднимает <see cref="OutputObservable.Changed"/>.
/// </summary>
public abstract class OutputNodeConfig : OutputObservable
{
    /// <summary>
    /// Protected, so only derived config types can be created; it does no work and leaves all state
    /// to the subclasses.
    /// </summary>
    protected OutputNodeConfig()
    {
    }
}

/// <summary>
/// Конфигурация ноды кодера видео (TZ 6.4, 8.1.2). Значения нормализуются:
/// ширина/высота неотрицательны и округлены вниз до чётного, FPS зажат 1..480,
/// битрейт не меньше 1, <see cref="Crf"/> зажат 0..51, null-пресет заменяется на <c>medium</c>.
/// Для <see cref="Width"/>/<see cref="Height"/> значение 0 означает "как у источника".
/// </summary>
public sealed class EncoderNodeConfig : OutputNodeConfig
{
    /// <summary>
    /// Codec, hardware preference and resolution mode have no initializer, so they start at their
    /// enum default values.
    /// </summary>
    private OutputVideoCodec _codec;
    private OutputHardwarePreference _hardware;
    private OutputResolutionMode _resolutionMode;
    private int _width;
    private int _height;
    /// <summary>
    /// These initial values already lie inside the ranges the setters enforce (60 in 1..480, 23 in
    /// 0..51, bitrate at least 1), so defaults never need normalizing.
    /// </summary>
    private int _fps = 60;
    private int _bitrateKbps = 12000;
    private OutputQualityPreset _qualityPreset = OutputQualityPreset.Balanced;
    private int _crf = 23;
    private string _encodingPreset = "medium";

    public EncoderNodeConfig()
    {
    }

    public OutputVideoCodec Codec { get => _codec; set => Set(ref _codec, value); }

    public OutputHardwarePreference Hardware { get => _hardware; set => Set(ref _hardware, value); }

    /// <summary>Режим разрешения.</summary>
    public OutputResolutionMode ResolutionMode
    {
        get => _resolutionMode;
        set => Set(ref _resolutionMode, value);
    }

    /// <summary>
    /// Ширина вывода, чётная. <c>0</c> — как у источника.
    /// </summary>
    public int Width
    {
        get => _width;
        // Negative input becomes 0, and clearing the low bit rounds odd values down. For example,
        // 1921 stores 1920 and -5 stores 0; an input of 1 also becomes 0, which means as the
        // source.
        set => Set(ref _width, Math.Max(0, value) & ~1);
    }

    /// <summary>
    /// Высота вывода, чётная. <c>0</c> — как у источника.
    /// </summary>
    public int Height
    {
        get => _height;
        // Same rule as Width: 1081 stores 1080, and any value below 2 collapses to 0.
        set => Set(ref _height, Math.Max(0, value) & ~1);
    }

    /// <summary>Целевая частота кадров.</summary>
    public int Fps
    {
        get => _fps;
        // Out-of-range values are clamped rather than rejected: 0 stores 1 and 1000 stores 480.
        set => Set(ref _fps, Math.Clamp(value, 1, 480));
    }

    /// <summary>Целевой видеобитрейт в кбит/с.</summary>
    public int BitrateKbps { get => _bitrateKbps; set => Set(ref _bitrateKbps, Math.Max(1, value)); }

    /// <summary>Пресет качества.</summary>
    public OutputQualityPreset QualityPreset { get => _qualityPreset; set => Set(ref _qualityPreset, value); }

    /// <summary>Сырой CRF (0..51).</summary>
    public int Crf { get => _crf; set => Set(ref _crf, Math.Clamp(value, 0, 51)); }

    /// <summary>Пресет скорости/качества кодера; null заменяется на <c>medium</c>.</summary>
    public string EncodingPreset { get => _encodingPreset; set => Set(ref _encodingPreset, value ?? "medium"); }
}

/// <summary>
/// Конфигурация ноды файлового вывода (TZ 8.1.2). Поля соответствуют
/// <see cref="FileConfigDto"/>; значения нормализуются при установке.
/// </summary>
public sealed class FileOutputConfig : OutputNodeConfig
{
    private string? _audioBusId;
    private OutputContainerFormat _container;
    private bool _saveSeparateAudioTrack;
    /// <summary>
    /// Text fields start empty instead of null, which matches what their setters produce for null
    /// input.
    /// </summary>
    private string _directory = string.Empty;
    /// <summary>
    /// The three remux-related flags default to true, the same defaults FileConfigDto uses.
    /// </summary>
    private bool _autoRemux = true;
    private bool _deleteSourceAfterRemux = true;
    private bool _useFastStart = true;
    private string _fileNamePattern = string.Empty;
    /// <summary>
    /// Default audio bitrate; the setter keeps the value at 1 or more.
    /// </summary>
    private int _audioBitrate = 128;

    public FileOutputConfig()
    {
    }

    /// <summary>Каталог вывода; null заменяется пустой строкой.</summary>
    public string Directory { get => _directory; set => Set(ref _directory, value ?? string.Empty); }

    /// <summary>Целевой контейнер.</summary>
    public OutputContainerFormat Container { get => _container; set => Set(ref _container, value); }

    /// <summary>Автоматический ремукс записанного файла.</summary>
    public bool AutoRemux { get => _autoRemux; set => Set(ref _autoRemux, value); }

    /// <summary>Удалить исходный файл после успешного ремукса (по умолчанию включено).</summary>
    public bool DeleteSourceAfterRemux { get => _deleteSourceAfterRemux; set => Set(ref _deleteSourceAfterRemux, value); }

    /// <summary>Размещение faststart при ремуксе (по умолчанию включено).</summary>
    public bool UseFastStart { get => _useFastStart; set => Set(ref _useFastStart, value); }

    /// <summary>Шаблон базового имени файла: недопустимые символы удаляются, пробелы по краям и ведущие точки/слэши обрезаются, длина не больше 200.</summary>
    public string FileNamePattern { get => _fileNamePattern; set => Set(ref _fileNamePattern, SanitizeFileName(value)); }

    /// <summary>Битрейт аудио (кбит/с), не меньше 1.</summary>
    public int AudioBitrate { get => _audioBitrate; set => Set(ref _audioBitrate, Math.Max(1, value)); }

    /// <summary>Идентификатор аудиошины; пустая строка или пробелы дают null, иначе значение обрезается.</summary>
    public string? AudioBusId { get => _audioBusId; set => Set(ref _audioBusId, string.IsNullOrWhiteSpace(value) ? null : value.Trim()); }

    /// <summary>Сохранять отдельную аудиодорожку.</summary>
    public bool SaveSeparateAudioTrack { get => _saveSeparateAudioTrack; set => Set(ref _saveSeparateAudioTrack, value); }

    /// <summary>
    /// Builds the stored file name pattern in four steps. It copies every character not in the
    /// platform's invalid file name set, trims surrounding whitespace, strips leading dots, spaces
    /// and slashes, and then cuts the result to 200 characters.
    /// </summary>
    private static string SanitizeFileName(string? value)
    {
        // Null and empty input both yield an empty pattern, so the field never becomes null.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // The invalid set comes from the current platform, so which characters are dropped can
        // differ between operating systems.
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (Array.IndexOf(invalid, ch) >= 0)
            {
                continue;
            }
            {
                sb.Append(ch);
            }
        }

        // Trim runs first, then TrimStart removes any leading run of dots, spaces and slashes: '
        // ..take 1  ' becomes '..take 1' and then 'take 1'.
        var cleaned = sb.ToString().Trim().TrimStart('.', ' ', '/', '\\');
        // The length cap applies after cleaning, so a 250-character result keeps its first 200
        // characters; no trim runs after the cut.
        return cleaned.Length > 200 ? cleaned[..200] : cleaned;
    }
}
