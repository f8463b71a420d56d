/*
 * Holds one validated send: a non-blank bus id, a defined tap and a gain from 0 to 1. Nothing here
 * checks the bus id against a routing configuration.
 */
namespace CallaVia.Studio.Domain.Audio;

/// <summary>
/// Points to one tap on a bus with a gain.
/// </summary>
public sealed record AudioSend
{
    public AudioSend(string busId, AudioSendTap tap, float gain = 1f)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(busId);
        if (!Enum.IsDefined(tap))
        {
            throw new ArgumentOutOfRangeException(nameof(tap));
        }
        if (!float.IsFinite(gain) || gain is < 0f or > 1f)
        {
            throw new ArgumentOutOfRangeException(nameof(gain));
        }

        BusId = busId;
        Tap = tap;
        Gain = gain;
    }

    public string BusId { get; }
    public AudioSendTap Tap { get; }
    public float Gain { get; }
}
