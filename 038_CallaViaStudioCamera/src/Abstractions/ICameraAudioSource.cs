/*
 * Tells whether a camera carries embedded audio and its sample rate and channel count, and raises
 * an event for captured audio packets.
 */
namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraAudioSource
{
    bool HasEmbeddedAudio { get; }
    int SampleRate { get; }
    int Channels { get; }
    event CameraAudioPacketHandler? AudioPacketCaptured;
}
