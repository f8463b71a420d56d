/*
 * JSON data records for the settings of each output target type, with property names fixed by
 * JsonPropertyName. Most records are plain init-only carriers. The streaming record, however,
 * derives a HasUnresolvedSecretReference flag inside its init accessors and splits the endpoint
 * into a raw form kept in memory and a persistence form written to JSON. Because init accessors
 * run in the order properties are assigned, the flag's final value depends on which of the URL,
 * stream key and secret id is assigned last.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Output;

/// <summary>
/// TZ 8.11.2: настройки файлового вывода — каталог, контейнер, автоматический ремукс,
/// удаление исходника после ремукса, faststart, шаблон имени файла, битрейт аудио,
/// отдельная аудиодорожка и идентификатор аудиошины.
/// </summary>
public sealed record FileConfigDto : OutputOpaqueDto
{
    private bool _saveSeparateAudioTrack;

    [JsonPropertyName("directory")] public string Directory { get; init; } = "";
    /// <summary>
    /// The container is held as text with 'Mp4' as default; the other defaults match the initial
    /// values in FileOutputConfig.
    /// </summary>
    [JsonPropertyName("container")] public string Container { get; init; } = "Mp4";
    [JsonPropertyName("autoRemux")] public bool AutoRemux { get; init; } = true;
    [JsonPropertyName("deleteSourceAfterRemux")] public bool DeleteSourceAfterRemux { get; init; } = true;
    [JsonPropertyName("useFastStart")] public bool UseFastStart { get; init; } = true;
    [JsonPropertyName("fileNamePattern")] public string FileNamePattern { get; init; } = "";
    /// <summary>
    /// This record does not normalize values, so unlike FileOutputConfig it keeps a bitrate of 0 or
    /// below as read.
    /// </summary>
    [JsonPropertyName("audioBitrate")] public int AudioBitrate { get; init; } = 128;
    [JsonPropertyName("saveSeparateAudioTrack")] public bool SaveSeparateAudioTrack { get => _saveSeparateAudioTrack; init => _saveSeparateAudioTrack = value; }
    [JsonPropertyName("audioBusId")] public string? AudioBusId { get; init; }
}

/// <summary>
/// TZ 8.11.2 (сетевая трансляция): протокол, URL, ключ потока, идентификатор
/// сохранённого секрета и идентификатор аудиошины. В JSON пишется только
/// <see cref="PersistenceUrl"/>; сырой <see cref="Url"/> и <see cref="StreamKey"/> не сериализуются.
/// </summary>
public sealed record RtmpConfigDto : OutputOpaqueDto
{
    [JsonPropertyName("audioBusId")] public string? AudioBusId { get; init; }

    private string _protocol = "Auto";
    private string _url = "";
    private string _streamKey = "";
    private string _streamingSecretId = "";
    /// <summary>
    /// Starts false. Only the StreamingSecretId accessor or a direct HasUnresolvedSecretReference
    /// assignment can set it to true; the URL and stream key inputs can only clear it.
    /// </summary>
    private bool _hasUnresolvedSecretReference;

    [JsonPropertyName("protocol")]
    public string Protocol
    {
        get => _protocol;
        // A null protocol falls back to 'Auto', the same value as the default.
        init => _protocol = value ?? "Auto";
    }

    /// <summary>
    /// Сырой URL трансляции для FFmpeg. Не сериализуется; если URL содержит
    /// чувствительные данные, ссылка на секрет считается разрешённой.
    /// </summary>
    [JsonIgnore]
    public string Url
    {
        get => _url;
        init
        {
            _url = value ?? "";
            // A URL that carries sensitive data counts as resolving the secret, so the flag is
            // cleared.
            if (StreamingEndpointPersistencePolicy.ContainsSensitiveData(_url))
            {
                _hasUnresolvedSecretReference = false;
            }
        }
    }

    /// <summary>Сохраняемый URL-эндпоинт (<see cref="StreamingEndpointPersistencePolicy.GetPersistenceEndpoint"/>).</summary>
    [JsonPropertyName("url")]
    public string PersistenceUrl
    {
        // Writing emits the policy's persistence form of the raw URL rather than the URL itself.
        // Reading stores the saved text as the raw URL, so a round trip keeps only what the policy
        // chose to persist.
        get => StreamingEndpointPersistencePolicy.GetPersistenceEndpoint(_url);
        init
        {
            _url = value ?? "";
            if (StreamingEndpointPersistencePolicy.ContainsSensitiveData(_url))
            {
                _hasUnresolvedSecretReference = false;
            }
        }
    }

    [JsonPropertyName("streamingSecretId")]
    public string StreamingSecretId
    {
        get => _streamingSecretId;
        init
        {
            _streamingSecretId = value ?? "";
            // Evaluated against the key and URL assigned so far. For example, secret id 's1' with
            // an empty key and a plain URL yields true; a non-empty StreamKey assigned afterwards
            // turns the flag back to false.
            _hasUnresolvedSecretReference = !string.IsNullOrEmpty(_streamingSecretId)
                && string.IsNullOrEmpty(_streamKey)
                && !StreamingEndpointPersistencePolicy.ContainsSensitiveData(_url);
        }
    }

    /// <summary>Ключ потока; не сериализуется. Непустой ключ разрешает ссылку на секрет.</summary>
    [JsonIgnore]
    public string StreamKey
    {
        get => _streamKey;
        init
        {
            _streamKey = value ?? "";
            if (!string.IsNullOrEmpty(_streamKey))
            {
                _hasUnresolvedSecretReference = false;
            }
        }
    }

    /// <summary>
    /// Есть идентификатор сохранённого секрета, но ни ключа потока, ни чувствительных
    /// данных в URL нет.
    /// </summary>
    [JsonIgnore]
    public bool HasUnresolvedSecretReference
    {
        get => _hasUnresolvedSecretReference;
        // This accessor overwrites the field outright, so assigning it after the other properties
        // replaces the derived value; JSON never sets it because of JsonIgnore.
        init => _hasUnresolvedSecretReference = value;
    }

    /// <summary>Write-only import input. It is intentionally not a settled or user-facing property.</summary>
    [JsonPropertyName("streamKey")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LegacyStreamKeyWire
    {
        // The getter always returns null, so with WhenWritingNull the 'streamKey' property is
        // never written; it only feeds the stream key when JSON is read.
        get => null;
        init
        {
            // Same logic as StreamKey: a non-empty key clears the unresolved flag.
            _streamKey = value ?? "";
            if (!string.IsNullOrEmpty(_streamKey))
            {
                _hasUnresolvedSecretReference = false;
            }
        }
    }
}

/// <summary>TZ 8.11.2 (цель NDI): имя источника и идентификатор аудиошины.</summary>
public sealed record NdiConfigDto : OutputOpaqueDto
{
    /// <summary>
    /// A plain carrier with no normalization; AudioBusId stays null when it is absent from the
    /// JSON.
    /// </summary>
    [JsonPropertyName("sourceName")] public string SourceName { get; init; } = "";
    [JsonPropertyName("audioBusId")] public string? AudioBusId { get; init; }
}

/// <summary>Цель Virtual Camera: имя устройства.</summary>
public sealed record VCamConfigDto : OutputOpaqueDto
{
    /// <summary>Отображаемое имя устройства в системе захвата.</summary>
    [JsonPropertyName("deviceName")] public string DeviceName { get; init; } = "";
}

/// <summary>TZ 8.11.2 (цель проекции): ключ целевого монитора.</summary>
public sealed record ProjectionConfigDto : OutputOpaqueDto
{
    /// <summary>
    /// Empty by default; this record does not check the key against any monitor.
    /// </summary>
    [JsonPropertyName("monitorKey")] public string MonitorKey { get; init; } = "";
}
