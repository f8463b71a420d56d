namespace CallaVia.Studio.Recording.Interfaces;

/// <summary>
/// Interface per output recording FFmpeg specifico.
/// Aggiunge metodi specifici per FFmpeg: BuildFFmpegArguments, AutoDetectHardwareEncoder, etc.
/// </summary>
public interface IFFmpegRecordingOutput : IRecordingOutput
{
    /// <summary>
    /// Costruisce gli argomenti FFmpeg per la registrazione.
    /// </summary>
    /// <returns>Stringa con gli argomenti FFmpeg.</returns>
    string BuildFFmpegArguments();

    /// <summary>
    /// Rileva automaticamente l'encoder hardware disponibile.
    /// </summary>
    /// <returns>Encoder hardware disponibile.</returns>
    string AutoDetectHardwareEncoder();

    /// <summary>
    /// Ottiene le impostazioni dell'encoder hardware specifico.
    /// </summary>
    /// <param name="encoder">Nome dell'encoder.</param>
    /// <returns>Impostazioni dell'encoder.</returns>
    string GetHardwareEncoderSettings(string encoder);

    /// <summary>
    /// Gets the input arguments for capturing system audio based on platform.
    /// </summary>
    string GetAudioInput();

}
