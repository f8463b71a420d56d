/*
 * Play, pause and stop controls for media, plus a playing flag.
 */
namespace CallaVia.Studio.Interfaces;

public interface IMediaControllable
{
    void Play();
    void Pause();
    void Stop();
    bool IsPlaying { get; }
}
