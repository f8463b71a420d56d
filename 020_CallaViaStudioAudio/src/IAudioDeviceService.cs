/*
 * Contract for a source of current input and output device lists and their defaults, with a
 * Refresh that rereads them and DevicesChanged to signal that they were replaced.
 */
using System.Collections.Generic;

namespace CallaVia.Studio.Audio;

public interface IAudioDeviceService
{
    IReadOnlyList<AudioDevice> InputDevices { get; }
    IReadOnlyList<AudioDevice> OutputDevices { get; }

    AudioDevice? DefaultInput { get; }
    AudioDevice? DefaultOutput { get; }

    void Refresh();

    /// <summary>Runs <see cref="Refresh"/> off the calling thread.</summary>
    Task RefreshAsync() => Task.Run(Refresh);

    event System.Action? DevicesChanged;
}
