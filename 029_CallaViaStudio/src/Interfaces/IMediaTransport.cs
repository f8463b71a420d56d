/*
 * Adds position, duration, async seeking and a state-change event to media controls.
 */
namespace CallaVia.Studio.Interfaces;

public interface IMediaTransport : IMediaControllable
{
    TimeSpan Position { get; }
    TimeSpan Duration { get; }
    Task SeekAsync(TimeSpan position);
    event Action TransportStateChanged;
}
