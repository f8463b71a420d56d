namespace CallaVia.Studio.Lib.Recording;

/// <summary>
/// Тип образца синхронизации
/// </summary>
public enum SyncSampleType
{
    Video,
    Audio
}

/// <summary>
/// Образец синхронизации аудио и видео
/// </summary>
public class SyncSample
{
    /// <summary>
    /// Stopwatch milliseconds since Start at which the sample was registered.
    /// </summary>
    public long RecordingTime { get; set; }
    public long VideoTimestamp { get; set; }
    public long AudioTimestamp { get; set; }
    /// <summary>
    /// Pts relative to the first pts of its stream, or -1 when the sample belongs to the other
    /// stream.
    /// </summary>
    public long VideoPts { get; set; }
    public long AudioPts { get; set; }
    public SyncSampleType Type { get; set; }
}
