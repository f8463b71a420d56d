using System;
using CallaVia.Studio.Recording;

namespace CallaVia.Studio.Recording.Interfaces;

/// <summary>
/// Interface for recording progress monitoring.
/// </summary>
/// <remarks>
/// Interface for recording progress monitoring.
/// </remarks>
public interface IRecordingMetrics
{
    /// <summary>
    /// Event raised when progress is updated.
    /// </summary>
    event Action<RecordingProgress>? ProgressUpdated;

    /// <summary>
    /// Starts tracking metrics.
    /// </summary>
    void StartTracking();

    /// <summary>
    /// Stops tracking metrics.
    /// </summary>
    void StopTracking();

    /// <summary>
    /// Registers that a frame has been processed successfully.
    /// </summary>
    void RegisterProcessedFrame();

    /// <summary>
    /// Registers bytes written to output.
    /// </summary>
    void RegisterBytesWritten(long bytes);

    /// <summary>
    /// Gets the current progress snapshot.
    /// </summary>
    RecordingProgress GetCurrentProgress();
}
