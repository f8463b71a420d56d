namespace CallaVia.Studio.Lib.Recording;

/// <summary>
/// Статус процесса записи
/// </summary>
public enum RecordingStatus
{
    /// <summary>
    /// Idle is the default value of this enum.
    /// </summary>
    Idle,
    Initializing,
    Recording,
    Stopping,
    Processing,
    Completed,
    Error
}
