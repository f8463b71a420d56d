using Avalonia.Media;
using SkiaSharp;
using CallaVia.Studio.Recording.Components;

namespace CallaVia.Studio.Recording;

/// <summary>
/// Source of the recording.
/// </summary>
public enum RecordingSource
{
    /// <summary>
    /// No active recording.
    /// </summary>
    None,

    /// <summary>
    /// CallaVia internal recording.
    /// </summary>
    CallaVia,

    /// <summary>
    /// OBS external recording.
    /// </summary>
    OBS
}
