using System.Collections.Frozen;
using System.Collections.Immutable;

namespace CallaVia.Studio.Engine.Subtitles.Registry;

/// <summary>
/// Язык, поддерживаемый движком субтитров.
/// </summary>
public sealed record SubtitleLanguage(string Code, string NativeName)
{
    /// <summary>
    /// Возвращает нативное имя для UI-пикера моделей.
    /// </summary>
    public override string ToString() => NativeName;
}

/// <summary>
/// Описание модели распознавания: движок, поддерживаемые языки,
/// зеркала для скачивания и возможности модели.
/// </summary>
public sealed record SubtitleModelEntry(
    string Id,
    SubtitleEngine Engine,
    string DisplayName,
    string Description,
    long SizeMB,
    FrozenSet<string> SupportedLanguages,
    string DefaultLanguage,
    ImmutableArray<DownloadMirror> Mirrors,
    SubtitleModelCapabilities Capabilities,
    string EngineSpecific)
{
    /// <summary>
    /// Signals whether this model supports any language (Whisper auto-detect).
    /// </summary>
    public bool IsMultilingual => (Capabilities & SubtitleModelCapabilities.Multilingual) != 0;

    /// <summary>
    /// Проверяет, поддерживается ли язык code движком.
    /// </summary>
    public bool SupportsLanguage(string code) => IsMultilingual || SupportedLanguages.Contains(code);
}

/// <summary>
/// URL зеркала и расширение файла для скачивания.
/// </summary>
public readonly record struct DownloadMirror(string Url, string Extension);
