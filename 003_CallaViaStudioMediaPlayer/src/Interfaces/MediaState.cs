/*
 * Enumerates the playback states a media engine reports, from Stopped through Error.
 */
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.MediaPlayer.Interfaces;

/// <summary>
/// 媒体状态
/// </summary>
public enum MediaState
{
    Stopped,
    Opening,
    Playing,
    Paused,
    Buffering,
    Error
}
