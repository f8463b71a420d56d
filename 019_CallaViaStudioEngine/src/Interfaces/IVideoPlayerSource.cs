/*
 * Publishes video frames by event and exposes an audio provider, raising an event when it changes.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.MediaPlayer.Interfaces;

namespace CallaVia.Studio.Engine.Interfaces;

public interface IVideoPlayerSource
{
    event Action<IVideoFrame>? FrameAvailable;

    bool IsPlaying { get; }
    IAudioProvider? AudioProvider { get; }
    event Action? AudioProviderChanged;
}
