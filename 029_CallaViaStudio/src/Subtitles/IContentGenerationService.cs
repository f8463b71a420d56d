using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Subtitles;

/// <summary>
/// Sevizio per la generazione de contenuti educativi tramite OLLAMA.
/// </summary>
public interface IContentGenerationService
{
    /// <summary>
    /// Modello OLLAMA seleziona.
    /// </summary>
    string SelectedModel { get; set; }

    /// <summary>
    /// Ottiene la lista dei modelli disponibili.
    /// </summary>
    Task<List<string>> GetAvailableModelsAsync();

    /// <summary>
    /// Genera note di lezione a partire dalla trascrizioni.
    /// </summary>
    Task<string> GenerateLectureNotesAsync(string transcription, CancellationToken cancellationToken = default);

    /// <summary>
    /// Genera domande per una simulazione de test.
    /// </summary>
    Task<string> GenerateTestQuestionsAsync(string transcription, int questionCount = 5, CancellationToken cancellationToken = default);

    /// <summary>
    /// Genera un glossario defino terminil tecnici.
    /// </summary>
    Task<string> GenerateGlossaryAsync(string transcription, CancellationToken cancellationToken = default);

    /// <summary>
    /// Verificae se OLLAMA funziona e ralizzabile.
    /// </summary>
    Task<bool> IsAvailableAsync();
}
