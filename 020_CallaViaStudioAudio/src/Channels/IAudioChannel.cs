/*
 * Describes a mixer row as settable properties whose changes listeners can follow through the
 * inherited INotifyPropertyChanged. It also exposes a live level, an editable filter collection,
 * and a factory for a provider that a named recorder reads.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CallaVia.Studio.Audio.Filters;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Audio;

/// <summary>One mixer row: a source with its fader, mute, routing, sync offset and local effects.</summary>
public interface IAudioChannel : INotifyPropertyChanged
{
    string Id { get; }
    string Name { get; set; }
    AudioDevice Device { get; }
    AudioChannelKind Kind { get; }
    bool IsRemovable { get; }
    bool IsAvailable { get; }
    float Volume { get; set; }
    bool Muted { get; set; }
    AudioMonitoring Monitoring { get; set; }
    AudioSourceRouting AudioRouting { get; set; }
    byte AudioTrackMask { get; set; }
    float SyncOffsetSeconds { get; set; }
    SourcePeakLevel CurrentLevel { get; }
    ObservableCollection<IAudioFilter> Filters { get; }
    /// <summary>
    /// The consumer name identifies the reader the returned provider is created for.
    /// </summary>
    IAudioProvider CreateRecordingProvider(string consumerName);
}
