using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace CallaVia.Studio.Recording;

/// <summary>
/// Current status of the video streaming pipeline.
/// </summary>
public enum RecordingStatus
{
    /// <summary>
    /// Service is idle.
    /// </summary>
    Idle,

    /// <summary>
    /// Initializing the service.
    /// </summary>
    Initializing,

    /// <summary>
    /// Currently streaming video.
    /// </summary>
    Recording,

    /// <summary>
    /// streaming paused.
    /// </summary>
    Paused,

    /// <summary>
    /// Stopping streaming process.
    /// </summary>
    Stopping,

    /// <summary>
    /// Processing final output.
    /// </summary>
    Processing,

    /// <summary>
    /// Streaming completed successfully.
    /// </summary>
    Completed,

    /// <summary>
    /// Streaming encountered an error.
    /// </summary>
    Error
}
