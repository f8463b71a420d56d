using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Localization;

namespace CallaVia.Studio.ViewModels.Audio;

/// <summary>One bus of the routing editor's list.</summary>
public sealed class AudioRoutingBusRow(AudioBusDefinition definition)
{
    public AudioBusDefinition Definition { get; } = definition ?? throw new ArgumentNullException(nameof(definition));

    public string Id => Definition.Id;

    /// <summary>The bus name, with its recording track number when it has one.</summary>
    public string DisplayText => Definition.TrackIndex is { } track
        ? $"{Definition.Name} ({track + 1})"
        : Definition.Name;
}

/// <summary>
/// One send of the selected source; <paramref name="bus"/> is null when the send names a bus the
/// project no longer has.
/// </summary>
public sealed class AudioRoutingSendRow(AudioSend send, AudioBusDefinition? bus)
{
    public AudioSend Send { get; } = send ?? throw new ArgumentNullException(nameof(send));

    public AudioBusDefinition? Bus { get; } = bus;

    public bool IsUnresolved => Bus is null;

    public string DisplayText => Bus?.Name ?? Send.BusId;

    /// <summary>Where the send taps the source, and its gain in percent.</summary>
    public string Subtitle => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        "{0} · {1:0}%",
        LocalizationManager.Instance.Get("AudioRouting_Tap" + Send.Tap),
        Send.Gain * 100);
}
