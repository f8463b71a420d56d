using System.Collections.Generic;

namespace CallaVia.Studio.Transcription;

/// <summary>
/// Results of audio transcription operation
/// </summary>
public interface ITranscriptionResult
{
    /// <summary>
    /// Full transcribed text
    /// </summary>
    string FullText { get; }

    /// <summary>
    /// Segmented transcription with timestamps
    /// </summary>
    IReadOnlyList<TranscriptionSegment> Segments { get; }
        
    /// <summary>
    /// Detected language code (e.g., "en", "it", "de")
    /// </summary>
    string DetectedLanguage { get; }

    /// <summary>
    /// Total duration in seconds
    /// </summary>
    double Duration { get; }
}
