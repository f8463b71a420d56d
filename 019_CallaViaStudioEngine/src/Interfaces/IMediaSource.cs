/*
 * Declares a media source by its capability flags and its optional video frame and audio
 * providers.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// SupportsAudio is an alias of Audio, so both names test the same bit.
/// </summary>
[Flags]
public enum MediaCapabilities
{
    None = 0,
    Video = 1 << 0,
    Audio = 1 << 1,
    SupportsAudio = Audio
}

public interface IMediaSource : IDisposable, IProvidersSource
{
    MediaCapabilities Capabilities { get; }
    IFrameSource? VideoProvider { get; }
    IAudioProvider? AudioProvider { get; }
}
