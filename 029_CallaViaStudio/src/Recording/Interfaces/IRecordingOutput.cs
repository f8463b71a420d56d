using System;
using System.Threading.Tasks;
using CallaVia.Studio.Recording.Interfaces;

namespace CallaVia.Studio.Recording.Interfaces;

/// <summary>
/// Interface per output di registrazione generico.
/// Estende IFrameOutput con gestione file di output.
/// </summary>
/// <remarks>
/// Interface per output di registrazione generico.
/// Estende IFrameOutput con gestione file di output.
/// </remarks>
public interface IRecordingOutput : IFrameOutput, IDisposable
{
    /// <summary>
    /// Indica se è in corso la registrazione.
    /// </summary>
    bool IsRecording { get; }

    /// <summary>
    /// Percorso del file di output.
    /// </summary>
    string OutputPath { get; }

    /// <summary>
    /// Avvia la registrazione su file.
    /// </summary>
    /// <param name="outputPath">Percorso del file di output.</param>
    /// <param name="width">Larghezza del frame.</param>
    /// <param name="height">Altezza del frame.</param>
    /// <param name="frameRate">Frame rate.</param>
    /// <param name="settings">Impostazioni di registrazione.</param>
    /// <returns>Task che completa quando la registrazione e'partita.</returns>
    Task StartAsync(string outputPath, int width, int height, int frameRate, RecorderSettings settings);

    /// <summary>
    /// Ferma la registrazione e finalizza il file.
    /// </summary>
    /// <returns>Task che completa quando il file e'finalizzato.</returns>
    Task StopAsync();

    /// <summary>
    /// Scrive un frame nel file di output.
    /// </summary>
    /// <param name="frameData">Dati del frame.</param>
    Task WriteFrameAsync(byte[] frameData);

    /// <summary>
    /// Evento sollevato al termine della registrazione, con il percorso del file.
    /// </summary>
    event Action<string>? RecordingCompleted;

    /// <summary>
    /// Evento sollevato per errori di registrazione.
    /// </summary>
    event Action<Exception>? RecordingError;
}
