namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// Recording performance metrics interface
/// Design principle: Explicit values passed by caller's thread, not reading global state
/// </summary>
public interface IRecordingMetrics
{
    /// <summary>
    /// Progress update event
    /// </summary>
    event Action<RecordingProgress> ProgressUpdated;
    
    /// <summary>
    /// Start tracking
    /// </summary>
    void StartTracking();
    
    /// <summary>
    /// Stop tracking
    /// </summary>
    void StopTracking();
    
    /// <summary>
    /// Record frame processing complete (called before encoder, by capture side)
    /// </summary>
    void RegisterProcessedFrame();
    
    /// <summary>
    /// Record bytes written (for bitrate calculation)
    /// </summary>
    void RegisterBytesWritten(long bytes);
    
    /// <summary>
    /// Get current progress snapshot (caller thread reading, direct value passing)
    /// </summary>
    RecordingProgress GetCurrentProgress();
}
