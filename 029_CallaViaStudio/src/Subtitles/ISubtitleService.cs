using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Subtitles;

/// <summary>
/// Sevizio per la generazione e gestione dle sottotitoli.
/// </summary>
public interface ISubtitleService
{
    /// <summary>
    /// Estrae l'audio da un file video usando FFmpeg.
    /// </summary>
    Task<string> ExtractAudioAsync(string videoPath, string? outputPath = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Genera sottotitoli da un file audio usando whisper.cpp.
    /// </summary>
    Task<SubtitleResult> GenerateSubtitlesAsync(string audioPath, string language = "ru", CancellationToken cancellationToken = default);

    /// <summary>
    /// Integra i sottotitoli in un file video.
    /// </summary>
    Task<string> EmbedSubtitlesAsync(string videoPath, string subtitlePath, string outputPath, string language = "ru", CancellationToken cancellationToken = default);

    /// <summary>
    /// Processa un video completo: estrae audio, genera sottotitoli, integra.
    /// </summary>
    Task<SubtitleResult> ProcessVideoAsync(string videoPath, string outputVideoPath, string outputSrtPath, string language = "ru", CancellationToken cancellationToken = default);
}
