/*
 * Reports changes in the availability of a mixer's audio channels through one callback. It listens
 * to the mixer's ChannelsChanged and to PropertyChanged on each current channel. When the channel
 * set changes, it re-subscribes to the new set and then calls the callback. A channel's property
 * change calls the callback only when the property is IsAvailable. Dispose detaches every handler.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Services;

/// <summary>Следит за доступностью аудиоканалов без связывания UI с внутренним набором каналов.</summary>
internal sealed class AudioChannelAvailabilityObserver : IDisposable
{
    private readonly IAudioMixerService _mixer;
    private readonly Action _availabilityChanged;
    /// <summary>
    /// A set, so a channel listed twice in the mixer gets only one handler.
    /// </summary>
    private readonly HashSet<IAudioChannel> _subscribedChannels = new();
    private bool _isDisposed;

    internal AudioChannelAvailabilityObserver(IAudioMixerService mixer, Action availabilityChanged)
    {
        _mixer = mixer ?? throw new ArgumentNullException(nameof(mixer));
        _availabilityChanged = availabilityChanged ?? throw new ArgumentNullException(nameof(availabilityChanged));
        _mixer.ChannelsChanged += OnChannelsChanged;
        // The initial subscription does not invoke the callback.
        RefreshSubscriptions();
    }

    private void OnChannelsChanged(object? sender, NotifyCollectionChangedEventArgs eventArgs)
    {
        RefreshSubscriptions();
        _availabilityChanged();
    }

    private void OnChannelPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName == nameof(IAudioChannel.IsAvailable))
            _availabilityChanged();
    }

    private void RefreshSubscriptions()
    {
        // Every channel is unhooked and then the current list is re-hooked instead of computing a
        // difference. A removed channel thus keeps no reference to this observer through its
        // handler.
        foreach (var channel in _subscribedChannels)
            channel.PropertyChanged -= OnChannelPropertyChanged;

        _subscribedChannels.Clear();
        foreach (var channel in _mixer.Channels)
        {
            if (_subscribedChannels.Add(channel))
                channel.PropertyChanged += OnChannelPropertyChanged;
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;
        _mixer.ChannelsChanged -= OnChannelsChanged;
        foreach (var channel in _subscribedChannels)
            channel.PropertyChanged -= OnChannelPropertyChanged;

        _subscribedChannels.Clear();
    }
}
