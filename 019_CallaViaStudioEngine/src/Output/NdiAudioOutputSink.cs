/*
 * Sends one block of mixed audio per Emit call to an NDI sender, together with the mixer's channel
 * count, sample rate and the caller's output timestamp in nanoseconds.
 */
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Ndi;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Adapter that pushes the mixer's Program bus, or a selected bus, into a
/// timestamp-aware NDI sender.
/// </summary>
public sealed class NdiAudioOutputSink : IAudioOutputSink
{
    private readonly INdiProgramOutputSender _sender;
    private readonly AudioOutputSelection? _selection;

    internal string? SelectedBusId => _selection?.BusId;

    public NdiAudioOutputSink(INdiOutputSender sender, AudioOutputSelection? selection = null)
    {
        ArgumentNullException.ThrowIfNull(sender);
        // The constructor accepts the general sender type but rejects any sender that does not
        // also implement INdiProgramOutputSender.
        _sender = sender as INdiProgramOutputSender ??
            throw new ArgumentException(
                "The program audio sink requires a timestamp-aware NDI sender.", nameof(sender));
        _selection = selection;
    }

    public void Emit(AudioMixer mixer, long outputTimestampNs)
    {
        // Without a selection, the Program buffer is sent. An empty buffer sends nothing for this
        // call.
        var buffer = _selection is null
            ? mixer.GetProgramBuffer()
            : mixer.GetBusBuffer(_selection.BusId);
        if (buffer.IsEmpty) return;
        _sender.SendProgramAudioInterleaved(
            buffer, mixer.Channels, mixer.SampleRate, outputTimestampNs);
    }
}
