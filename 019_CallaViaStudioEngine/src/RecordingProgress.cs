namespace CallaVia.Studio.Engine;

/// <summary>
/// Recording progress.
/// <para>
/// Field name aliases are kept so callers can use either naming:
/// <list type="bullet">
///   <item><description><c>TotalFrames</c> == <c>FrameCount</c></description></item>
///   <item><description><c>FileSize</c> == <c>FileSizeKB</c> * 1024 (in bytes)</description></item>
/// </list>
/// </para>
/// </summary>
public class RecordingProgress
{
    /// <summary>
    /// Elapsed recording duration.
    /// </summary>
    public TimeSpan Duration { get; set; }

    /// <summary>
    /// Current frames per second; CurrentFps reads the same value.
    /// </summary>
    public double FrameRate { get; set; }

    /// <summary>
    /// Number of frames recorded.
    /// </summary>
    public long TotalFrames { get; set; }

    /// <summary>
    /// Alias of <see cref="TotalFrames"/>.
    /// </summary>
    public long FrameCount => TotalFrames;

    /// <summary>
    /// Numerator of DropRate; it is expected to count frames out of TotalFrames.
    /// </summary>
    public int DroppedFrames { get; set; }

    /// <summary>
    /// Output file size in KB.
    /// </summary>
    public int FileSizeKB { get; set; }

    /// <summary>
    /// Output file size in bytes.
    /// </summary>
    public long FileSize => (long)FileSizeKB * 1024;

    /// <summary>
    /// Alias of <see cref="FrameRate"/>.
    /// </summary>
    public double CurrentFps => FrameRate;

    /// <summary>
    /// Bitrate in kbps.
    /// </summary>
    public double Bitrate { get; set; }

    /// <summary>
    /// Dropped frame ratio (%).
    /// </summary>
    public double DropRate => TotalFrames == 0 ? 0 : (double)DroppedFrames / TotalFrames * 100.0;
}
