using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Transcription;

/// <summary>
/// Disposable because it holds a loaded Whisper model; InitializeAsync loads the model before
/// transcription and sets CurrentModel.
/// </summary>
public interface ITranscriptionService : IDisposable
{
    /// <summary>
    /// Transcribes audio asynchronously
    /// </summary>
    /// <param name="audioStream">Audio data stream</param>
    /// <param name="settings">Optional transcription settings</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Transcription result with segments and detected language</returns>
    Task<ITranscriptionResult> TranscribeAsync(
        Stream audioStream, 
        TranscriptionSettings? settings = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Transcribes audio file
    /// </summary>
    /// <param name="audioFilePath">Path to audio file</param>
    /// <param name="settings">Optional transcription settings</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Transcription result</returns>
    Task<ITranscriptionResult> TranscribeFileAsync(
        string audioFilePath,
        TranscriptionSettings? settings = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stream-based transcription for real-time processing
    /// </summary>
    /// <param name="audioStream">Audio data stream</param>
    /// <param name="settings">Optional transcription settings</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Async stream of transcription segments</returns>
    IAsyncEnumerable<TranscriptionSegment> TranscribeStreamAsync(
        Stream audioStream,
        TranscriptionSettings? settings = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads a Whisper model if not already present
    /// </summary>
    /// <param name="modelType">Model type to download</param>
    /// <param name="progressCallback">Optional progress callback</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Download task</returns>
    Task DownloadModelAsync(
        WhisperModelType modelType,
        Action<float>? progressCallback = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a model is downloaded
    /// </summary>
    Task<bool> IsModelDownloadedAsync(WhisperModelType modelType);

    /// <summary>
    /// Gets list of supported languages
    /// </summary>
    IReadOnlyList<TranscriptionLanguage> SupportedLanguages { get; }

    /// <summary>
    /// Gets information about the currently loaded model
    /// </summary>
    WhisperModelInfo? CurrentModel { get; }

    /// <summary>
    /// Initializes the transcription service with specified model
    /// </summary>
    /// <param name="modelType">Model type to use</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Initialization task</returns>
    Task InitializeAsync(
        WhisperModelType modelType = WhisperModelType.Base,
        CancellationToken cancellationToken = default);
}


/// <summary>
/// Types of Whisper models available
/// </summary>
public enum WhisperModelType
{
    /// <summary>
    /// Ordered from smallest to largest model. Base is the default used by InitializeAsync. Larger
    /// models cost more download size and memory for better accuracy.
    /// </summary>
    Tiny,
    Base,
    Small,
    Medium,
    Large,
    /// <summary>
    /// LargeV2 and LargeV3 are separate Large revisions and each has its own download checked by
    /// IsModelDownloadedAsync.
    /// </summary>
    LargeV2,
    LargeV3
}
