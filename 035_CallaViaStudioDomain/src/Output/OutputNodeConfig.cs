using System;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Output;

/// <summary>
/// RTMP/RTMPS-выход: сервер ingest + ключ потока и аудиоисточник.
/// </summary>
public sealed class RtmpOutputConfig : OutputNodeConfig
{
    private string _url = string.Empty;
    private string _streamKey = string.Empty;
    private string _streamingSecretId = string.Empty;
    private string _audioBusId;
    private OutputStreamingProtocol _protocol;
    private bool _hasUnresolvedSecretReference;

    /// <summary>
    /// Шина аудиомикшера-источника (<see cref="AudioMixerOutputConfig.BusId"/>);
    /// <c>null</c> — выход без аудиоканала.
    /// </summary>
    public string AudioBusId
    {
        get => _audioBusId;
        set => Set(ref _audioBusId, string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    /// <summary>Транспортный протокол исходящего RTMP-трафика: цифровой RTMP или RTMPS поверх TLS.</summary>
    public OutputStreamingProtocol Protocol
    {
        get => _protocol;
        set => Set(ref _protocol, value);
    }

    /// <summary>Сервер ingest без ключа потока, например <c>rtmp://host:1935/live</c>.</summary>
    public string Url
    {
        get => _url;
        set
        {
            // Null becomes an empty string; the secret id is cleared only when the value really
            // differs, so re-assigning the same address keeps the existing id.
            var next = value ?? string.Empty;
            var changed = !string.Equals(_url, next, StringComparison.Ordinal);
            Set(ref _url, next);
            // Only an actual change ends the unresolved state, so re-assigning the same address
            // keeps an id the key vault still holds.
            if (changed)
            {
                _hasUnresolvedSecretReference = false;
                _streamingSecretId = string.Empty;
            }
            // This runs after the id reset so that a changed secret-bearing address gets a fresh
            // id rather than keeping the old one.
            RefreshSecretId();
        }
    }

    /// <summary>Секретный ключ потока — хранится отдельно и приклеивается к <see cref="Url"/> при отдаче движку.</summary>
    public string StreamKey
    {
        get => _streamKey;
        set
        {
            // Same rule as Url: a different key drops the old id, and RefreshSecretId issues a new
            // one when the key is non-empty.
            var next = value ?? string.Empty;
            var changed = !string.Equals(_streamKey, next, StringComparison.Ordinal);
            Set(ref _streamKey, next);
            if (changed)
            {
                _hasUnresolvedSecretReference = false;
                _streamingSecretId = string.Empty;
            }
            RefreshSecretId();
        }
    }

    public string StreamingSecretId
    {
        get => _streamingSecretId;
        set
        {
            Set(ref _streamingSecretId, value ?? string.Empty);
            // The reference counts as unresolved only when an id exists, no key is loaded, and the
            // URL carries no secret of its own to stand in for one.
            _hasUnresolvedSecretReference = !string.IsNullOrEmpty(_streamingSecretId) &&
                                            string.IsNullOrEmpty(_streamKey) &&
                                            !StreamingEndpointPersistencePolicy.ContainsSensitiveData(_url);
        }
    }

    public bool HasUnresolvedSecretReference => _hasUnresolvedSecretReference;

    public void MarkSecretReferenceUnavailable()
    {
        // Clears the key field directly, bypassing Set, so no PropertyChanged or Changed fires for
        // it.
        _hasUnresolvedSecretReference = !string.IsNullOrEmpty(_streamingSecretId);
        _streamKey = string.Empty;
    }

    public void HydrateSecretReference(string secretId, string fullEndpoint, string streamKey)
    {
        // Order matters: Url and StreamKey each reset the id, so the id is written last to win;
        // the unresolved flag is then cleared explicitly.
        Url = fullEndpoint;
        StreamKey = streamKey;
        StreamingSecretId = secretId;
        _hasUnresolvedSecretReference = false;
    }

    private void RefreshSecretId()
    {
        // A new id is made only when a secret exists and there is no id yet. An id is dropped only
        // when nothing secret remains and no unresolved reference would lose its link.
        var hasSensitiveEndpoint = StreamingEndpointPersistencePolicy.ContainsSensitiveData(_url);
        var containsSecret = !string.IsNullOrEmpty(_streamKey) || hasSensitiveEndpoint;
        if (containsSecret && string.IsNullOrEmpty(_streamingSecretId))
            _streamingSecretId = Guid.NewGuid().ToString("N");
        else if (!containsSecret && !_hasUnresolvedSecretReference)
            _streamingSecretId = string.Empty;
    }
}

/// <summary>
/// NDI-выход: имя NDI-источника в сети.
/// </summary>
public sealed class NdiOutputConfig : OutputNodeConfig
{
    private string _sourceName = string.Empty;
    private string _audioBusId;

    /// <summary>NDI-источник, который видят приёмники в NDI-дискавери.</summary>
    public string SourceName
    {
        get => _sourceName;
        set => Set(ref _sourceName, value ?? string.Empty);
    }

    /// <summary>
    /// Шина аудиомикшера-источника (<see cref="AudioMixerOutputConfig.BusId"/>);
    /// <c>null</c> — выход без аудиоканала.
    /// </summary>
    public string AudioBusId
    {
        get => _audioBusId;
        set => Set(ref _audioBusId, string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }
}

/// <summary>
/// VirtualCam-выход: имя виртуального устройства.
/// </summary>
public sealed class VCamOutputConfig : OutputNodeConfig
{
    private string _deviceName = string.Empty;

    /// <summary>
    /// Отображаемое имя виртуальной камеры в системе; <c>null</c> нормируется в пустую строку.
    /// </summary>
    public string DeviceName
    {
        get => _deviceName;
        set => Set(ref _deviceName, value ?? string.Empty);
    }
}

/// <summary>
/// Projection-выход: поставляет свой кадр мониторам, назначенным на выход графа.
/// </summary>
public sealed class ProjectionOutputConfig : OutputNodeConfig
{
    private string _monitorKey = string.Empty;

    /// <summary>
    /// Ключ назначения экранной проекции; <c>null</c> нормируется в пустую строку.
    /// </summary>
    public string MonitorKey
    {
        get => _monitorKey;
        set => Set(ref _monitorKey, value ?? string.Empty);
    }
}
