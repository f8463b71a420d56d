/*
 * Keeps each compressor's sidechain bound to the channel named by its source id as channels,
 * filter lists and source ids change. It subscribes to the mixer's channel list, to every
 * channel's filter collection and to every compressor's property changes, and each of these events
 * leads to Rebind. Rebind first syncs those subscriptions with the current channels, then
 * re-resolves the source for every compressor. Dispose removes all subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using CallaVia.Studio.Audio.Channels;

namespace CallaVia.Studio.Audio.Filters;

/// <summary>
/// Pool-wide transition between source existence/identity and sidechain
/// readers. Attached channel and compressor handlers cover ordinary property
/// and collection edits; this owner also listens to channel birth/death.
/// </summary>
internal sealed class AudioSidechainBinder : IDisposable
{
	readonly IAudioMixerService _mixer;
	/// <summary>
	/// _rebinding marks a pass in progress, and _rebindAgain records any Rebind request that
	/// arrives during that pass.
	/// </summary>
	bool _disposed, _rebinding, _rebindAgain;
	/// <summary>
	/// Reference equality ensures each distinct object gets exactly one subscription, even if two
	/// objects compare equal. These sets always mirror the handlers currently attached.
	/// </summary>
	readonly HashSet<IAudioChannel> _channels = new(ReferenceEqualityComparer.Instance);
	readonly HashSet<CompressorFilter> _compressors = new(ReferenceEqualityComparer.Instance);

	public AudioSidechainBinder(IAudioMixerService mixer)
	{
		_mixer = mixer ?? throw new ArgumentNullException(nameof(mixer));
		_mixer.ChannelsChanged += OnChannelsChanged;
		// Existing channels are bound at once rather than waiting for the first change event.
		Rebind();
	}

	public void Rebind()
	{
		if (_disposed)
			return;
		// A nested call, for example from a handler fired while a pass sets a source id, does not
		// recurse. It only asks the outer loop to run one more full pass.
		if (_rebinding)
		{
			_rebindAgain = true;
			return;
		}
		_rebinding = true;
		try
		{
			do
			{
				_rebindAgain = false;
				var channels = _mixer.Channels;
				TrackChannels(channels);
				TrackCompressors(channels);
				// Snapshots keep enumeration valid if binding triggers edits to the channel or
				// filter collections.
				foreach (var channel in channels.ToArray())
					foreach (var filter in channel.Filters.ToArray())
						if (filter is CompressorFilter c)
							Bind(c, channel, channels);
			} while (_rebindAgain && !_disposed);
		}
		finally
		{
			_rebinding = false;
		}
	}

	static void Bind(CompressorFilter compressor, IAudioChannel owner,
		IReadOnlyList<IAudioChannel> channels)
	{
		var source = compressor.SidechainSourceId;
		// An empty id or a self-reference leaves the compressor unbound.
		if (source.Length == 0 || source == owner.Id)
		{
			compressor.BindSidechain(null, sourceExists: false);
			return;
		}
		IAudioChannel? source_channel = null;
		foreach (var candidate in channels)
			if (candidate.Id == source)
			{
				source_channel = candidate;
				break;
			}
		// When the id is not found (e.g. a project whose ids were regenerated),
		// fall back to the first other channel with the stored name and adopt
		// its id.
		if (source_channel is null && compressor.SidechainSourceName.Length > 0)
		{
			foreach (var candidate in channels)
				if (candidate.Id != owner.Id && candidate.Name == compressor.SidechainSourceName)
				{
					source_channel = candidate;
					break;
				}
			if (source_channel is not null)
				compressor.SidechainSourceId = source_channel.Id;
		}
		if (source_channel is null)
		{
			// sourceExists is false when no channel matches; the stored source id still
			// distinguishes a named but missing source from having no source at all.
			compressor.BindSidechain(null, sourceExists: false);
			return;
		}
		// Refreshing the stored name keeps the name fallback current after the source channel is
		// renamed.
		compressor.SidechainSourceName = source_channel.Name;
		// A channel that is not an AudioChannelBase binds a null tap while still reporting that
		// the source exists.
		compressor.BindSidechain((source_channel as AudioChannelBase)?.Sidechain, sourceExists: true);
	}

	void TrackChannels(IReadOnlyList<IAudioChannel> channels)
	{
		// Handlers are detached from channels that have left the mixer and attached to new ones.
		// Channels already tracked are not subscribed twice.
		var current = new HashSet<IAudioChannel>(channels, ReferenceEqualityComparer.Instance);
		foreach (var stale in _channels.Where(c => !current.Contains(c)).ToArray())
		{
			stale.Filters.CollectionChanged -= OnFiltersChanged;
			_channels.Remove(stale);
		}
		foreach (var channel in channels)
			if (_channels.Add(channel))
				channel.Filters.CollectionChanged += OnFiltersChanged;
	}

	void TrackCompressors(IReadOnlyList<IAudioChannel> channels)
	{
		var current = new HashSet<CompressorFilter>(ReferenceEqualityComparer.Instance);
		foreach (var channel in channels)
			foreach (var filter in channel.Filters)
				if (filter is CompressorFilter compressor)
					current.Add(compressor);
		// Compressors removed from a filter list, or sitting on a removed channel, lose their
		// handler here.
		foreach (var stale in _compressors.Where(c => !current.Contains(c)).ToArray())
		{
			stale.PropertyChanged -= OnCompressorChanged;
			_compressors.Remove(stale);
		}
		foreach (var compressor in current)
			if (_compressors.Add(compressor))
				compressor.PropertyChanged += OnCompressorChanged;
	}

	void OnChannelsChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		Rebind();
	}

	void OnFiltersChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		Rebind();
	}

	void OnCompressorChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Only a change of source id triggers a rebind. Other compressor property changes are
		// ignored.
		if (e.PropertyName != nameof(CompressorFilter.SidechainSourceId))
			return;
		Rebind();
	}

	public void Dispose()
	{
		if (_disposed)
			return;
		// The flag is set first so any Rebind that arrives during or after disposal returns early.
		_disposed = true;
		_mixer.ChannelsChanged -= OnChannelsChanged;
		foreach (var channel in _channels)
			channel.Filters.CollectionChanged -= OnFiltersChanged;
		foreach (var compressor in _compressors)
			compressor.PropertyChanged -= OnCompressorChanged;
		_channels.Clear();
		_compressors.Clear();
	}
}
