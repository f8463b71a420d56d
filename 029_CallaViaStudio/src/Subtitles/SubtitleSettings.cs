using System;
using System.Text.Json.Serialization;
using CallaVia.Studio.Engine.Subtitles.Registry;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Subtitles;

/// <summary>
/// Конфигурация субтитров для встроенного редактора. Все чекбоксы
/// выключены по умолчанию — пользователь сам решает, нужны они или нет
/// при записи/конвертации.
/// </summary>
public sealed class SubtitleSettings : BaseViewModel
{
    private bool _recordSubtitleTrack;
    private bool _showLiveCaptions;
    private bool _autoGenerateAfterRecording;
    private string _modelId = SubtitleModelRegistry.Default.Id;
    private string _language = "ru";
    private string _translationTargetLanguage = string.Empty;
    private string? _microphoneDeviceName;

    /// <summary>Записывать SRT рядом с записью видео.</summary>
    [JsonPropertyName("recordSubtitleTrack")]
    public bool RecordSubtitleTrack
    {
        get => _recordSubtitleTrack;
        set => SetProperty(ref _recordSubtitleTrack, value);
    }

    /// <summary>Показывать распознанный текст поверх превью монтажа в реалтайме.</summary>
    [JsonPropertyName("showLiveCaptions")]
    public bool ShowLiveCaptions
    {
        get => _showLiveCaptions;
        set => SetProperty(ref _showLiveCaptions, value);
    }

    /// <summary>Сгенерировать SRT по читанию WAV после записи.</summary>
    [JsonPropertyName("autoGenerateAfterRecording")]
    public bool AutoGenerateAfterRecording
    {
        get => _autoGenerateAfterRecording;
        set => SetProperty(ref _autoGenerateAfterRecording, value);
    }

    /// <summary>ID выбранной модели из реестра.</summary>
    [JsonPropertyName("modelId")]
    public string ModelId
    {
        get => _modelId;
        // Null or blank IDs fall back to the registry default, so a settings file with an empty or
        // missing value never stores an empty ID. An ID that is non-blank but unknown is kept as
        // is and resolved later by ResolveCurrentModel.
        set => SetProperty(ref _modelId, string.IsNullOrWhiteSpace(value) ? SubtitleModelRegistry.Default.Id : value);
    }

    /// <summary>Код языка распознавания ("ru", "en", ...).</summary>
    [JsonPropertyName("language")]
    public string Language
    {
        get => _language;
        // A null or blank code falls back to "ru", the same as the field's initial value.
        set => SetProperty(ref _language, string.IsNullOrWhiteSpace(value) ? "ru" : value);
    }

    /// <summary>
    /// Целевой язык перевода ("" — без перевода).
    /// </summary>
    [JsonPropertyName("translationTargetLanguage")]
    public string TranslationTargetLanguage
    {
        get => _translationTargetLanguage;
        // Null is stored as the empty string, which means no translation, so readers only need to
        // check for empty.
        set => SetProperty(ref _translationTargetLanguage, value ?? string.Empty);
    }

    /// <summary>Имя устройства микрофона. null = устройство по умолчанию.</summary>
    [JsonPropertyName("microphoneDeviceName")]
    public string? MicrophoneDeviceName
    {
        get => _microphoneDeviceName;
        // Null is kept rather than normalized, because it selects the default device.
        set => SetProperty(ref _microphoneDeviceName, value);
    }

    /// <summary>Любой из режимов, требующий загрузки модели STT.</summary>
    [JsonIgnore]
    public bool AnyActive => RecordSubtitleTrack || ShowLiveCaptions;

    // -- Silero VAD параметры (опциональные, для тонкой настройки) ---------

    private float _vadSpeechThreshold = 0.5f;
    private int _vadMinSilenceMs = 700;
    private int _vadMinSpeechMs = 500;
    private int _vadSpeechPadMs = 300;

    /// <summary>Порог вероятности речи VAD (0.1-0.95). Дефолт 0.5.</summary>
    [JsonPropertyName("vadSpeechThreshold")]
    public float VadSpeechThreshold
    {
        get => _vadSpeechThreshold;
        // The value is clamped before it is compared and stored, so an out-of-range value from a
        // settings file or the UI is pulled into range. For example, 1.2 becomes 0.95 and 0.0
        // becomes 0.1.
        set => SetProperty(ref _vadSpeechThreshold, Math.Clamp(value, 0.1f, 0.95f));
    }

    /// <summary>Минимальная длина тишины для разделения реплик (мс). Дефолт 700.</summary>
    [JsonPropertyName("vadMinSilenceMs")]
    public int VadMinSilenceMs
    {
        get => _vadMinSilenceMs;
        // Clamped to 200–3000 ms. For example, 50 is stored as 200.
        set => SetProperty(ref _vadMinSilenceMs, Math.Clamp(value, 200, 3000));
    }

    /// <summary>Минимальная длина сегмента речи (мс). Дефолт 500.</summary>
    [JsonPropertyName("vadMinSpeechMs")]
    public int VadMinSpeechMs
    {
        get => _vadMinSpeechMs;
        // Clamped to 100–2000 ms. For example, 5000 is stored as 2000.
        set => SetProperty(ref _vadMinSpeechMs, Math.Clamp(value, 100, 2000));
    }

    /// <summary>Добавочный padding вокруг сегмента (мс). Дефолт 300.</summary>
    [JsonPropertyName("vadSpeechPadMs")]
    public int VadSpeechPadMs
    {
        get => _vadSpeechPadMs;
        // Clamped to 0–1000 ms, so a negative padding is stored as 0.
        set => SetProperty(ref _vadSpeechPadMs, Math.Clamp(value, 0, 1000));
    }

    /// <summary>Текущая модель из реестра (или модель по умолчанию, если ID не найден).</summary>
    public SubtitleModelEntry ResolveCurrentModel()
        => SubtitleModelRegistry.GetById(_modelId) ?? SubtitleModelRegistry.Default;
}
