/*
 * Presents an audio-capable scene element as a channel whose controls read and write the element's
 * own audio properties. Element property notifications are forwarded as channel notifications.
 * Filter sync runs both ways. Owner configs are turned into filter adapters. Local edits to the
 * adapters are debounced, converted back and written to the element. A snapshot of the last synced
 * configs keeps the owner's echo from starting a rebuild. A single filter chain is cached per raw
 * provider and is handed out through ChainFor and TakeChain. Detach flushes any pending write-back
 * and then removes every subscription.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using CallaVia.Studio.Audio.Filters;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Filters;

namespace CallaVia.Studio.Audio.Channels;

/// <summary>
/// Audio-канал, представляющий audio-capable source-элемент (видео как webcam/NDI/video-{file}
/// или чистое аудио как audio-{file}). Контролы — pass-through к SceneElement properties,
/// без дублирования state.
/// </summary>
public sealed class ElementAudioChannel : AudioChannelBase
{
    /// <summary>
    /// Debounce window: each edit restarts the timer, so a burst of filter edits inside 100 ms
    /// produces one write-back.
    /// </summary>
    internal static readonly TimeSpan WriteBackDelay = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Captured at construction. When it is null, write-backs run at once and on the caller's
    /// thread.
    /// </summary>
    private readonly SynchronizationContext _syncContext;
    /// <summary>
    /// Reference equality gives filters that are equal by value their own subscription each.
    /// </summary>
    private readonly HashSet<IAudioFilter> _watchedFilters = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Baseline of the owner's filter configs, as last loaded or written, that SyncFiltersFromOwner
    /// compares against.
    /// </summary>
    private IReadOnlyList<FilterConfig> _syncedFilters;
    /// <summary>
    /// Configs that have no adapter are kept here and appended on write-back so that they stay on
    /// the element.
    /// </summary>
    private readonly List<FilterConfig> _unmappedFilters = new();
    private Timer _writeBackTimer;
    private bool _writeBackPending;
    /// <summary>
    /// Set during RebuildFilters so that repopulating Filters is not written back to the owner.
    /// </summary>
    private bool _rebuilding;
    private bool _detached;
    private readonly string _defaultName;
    private FilterChainAudioProvider _chain;
    private IAudioProvider _chainSource;

    public object OwnerElement { get; }
    public string OwnerElementId { get; }

    public ElementAudioChannel(string id, string name, object ownerElement)
        : base(id, ResolveName(ownerElement, name), null, null)
    {
        _defaultName = name;
        OwnerElement = ownerElement;
        OwnerElementId = (ownerElement as SceneElement)?.Id;
        IsAvailable = true;   // element-каналы всегда доступны — захват под контролом element'а
        _syncContext = SynchronizationContext.Current;

        if (ownerElement is SceneElement element)
        {
            // Volume and Muted are held by the SceneElement. Subscribing to the owner
            // here avoids a second copy of the same state.
            Sidechain.SourceMuted = element.AudioMuted;
            // Filters are loaded before CollectionChanged is hooked, so the initial load never
            // schedules a write-back.
            RebuildFilters(element);
            Filters.CollectionChanged += OnFiltersChanged;
            element.PropertyChanged += OnElementPropertyChanged;
        }
    }

    /// <summary>Returns the single effect chain owned by this element source.</summary>
    internal IAudioProvider ChainFor(
        IAudioProvider raw, out FilterChainAudioProvider retired)
    {
        ArgumentNullException.ThrowIfNull(raw);
        retired = null;
        // The chain is reused while the same raw instance is passed in. A different raw instance
        // builds a new chain, and the old one goes back through retired for the caller.
        if (_chain is not null && ReferenceEquals(_chainSource, raw))
            return _chain;
        retired = _chain;
        Sidechain.SourceMuted = Muted;
        // ownsRaw is false because the raw provider stays with the caller; one chain per raw
        // source is kept.
        _chain = new FilterChainAudioProvider(raw, Filters, Sidechain, ownsRaw: false);
        _chainSource = raw;
        return _chain;
    }

    internal FilterChainAudioProvider TakeChain()
    {
        // Both fields are cleared, so the next ChainFor builds a new chain whatever raw source it
        // gets.
        var chain = _chain;
        _chain = null;
        _chainSource = null;
        return chain;
    }

    private void RebuildFilters(SceneElement element)
    {
        _rebuilding = true;
        try
        {
            // The old adapters are copied before clearing and retired only after the new list is
            // in place.
            var retired = Filters.ToArray();
            Filters.Clear();
            _unmappedFilters.Clear();
            foreach (var config in element.AudioFilters)
            {
                var adapter = AudioFilterFactory.FromDomain(config);
                if (adapter is not null)
                    Filters.Add(adapter);
                else
                    _unmappedFilters.Add(config);
            }
            foreach (var filter in retired)
                AudioFilterLifetime.Retire(filter);
            WatchFilters();
            // The baseline is built from Clone() copies of the owner's configs.
            _syncedFilters = CloneFilters(element.AudioFilters);
        }
        finally { _rebuilding = false; }
    }

    private void OnFiltersChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Subscriptions are updated even during a rebuild, so new adapters are watched from the
        // start.
        WatchFilters();
        if (!_rebuilding)
            ScheduleWriteBack();
    }

    private void OnFilterPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (!_rebuilding)
            ScheduleWriteBack();
    }

    private void WatchFilters()
    {
        // Reference diff: filters no longer listed are unsubscribed and dropped; newly listed ones
        // are subscribed once.
        var visible = new HashSet<IAudioFilter>(Filters, ReferenceEqualityComparer.Instance);
        foreach (var filter in _watchedFilters.Where(filter => !visible.Contains(filter)).ToArray())
        {
            filter.PropertyChanged -= OnFilterPropertyChanged;
            _watchedFilters.Remove(filter);
        }
        foreach (var filter in visible)
        {
            if (_watchedFilters.Add(filter))
                filter.PropertyChanged += OnFilterPropertyChanged;
        }
    }

    private void ScheduleWriteBack()
    {
        if (_detached) return;
        // With no captured context there is nothing to post to, so the write happens at once.
        if (_syncContext is null)
        {
            WriteBack();
            return;
        }
        _writeBackPending = true;

        // Timer callback touches only the synchronization context.
        _writeBackTimer ??= new Timer(_ => _syncContext.Post(_ => WriteBack(), null));
        // A one-shot due time of 100 ms, restarted on every call, which gives the debounce.
        _writeBackTimer.Change(WriteBackDelay, Timeout.InfiniteTimeSpan);
    }

    private void WriteBack()
    {
        // Cleared first, so a later Detach does not flush a second time.
        _writeBackPending = false;
        if (_detached || OwnerElement is not SceneElement element) return;
        // Example: adapters [A, B] and unmapped [X] give [A', B', X]. Unmapped configs always move
        // to the end of the list.
        var filters = Filters.Select(AudioFilterFactory.ToDomain).Concat(_unmappedFilters).ToArray();
        // The baseline is set before ReplaceAudioFilters, so an AudioFilters notification with
        // this content compares equal and skips a rebuild.
        _syncedFilters = filters;
        element.ReplaceAudioFilters(filters);
    }

    private static IReadOnlyList<FilterConfig> CloneFilters(IReadOnlyList<FilterConfig> filters) =>
        filters.Select(filter => filter.Clone()).ToArray();

    private void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means that any property may have changed, so every
        // forwarded property is refreshed.
        if (string.IsNullOrEmpty(e.PropertyName))
        {
            RaisePropertyChanged(nameof(Volume));
            // The sidechain mute state is updated before listeners hear about Muted.
            Sidechain.SourceMuted = Muted;
            RaisePropertyChanged(nameof(Muted));
            RaisePropertyChanged(nameof(Monitoring));
            RaisePropertyChanged(nameof(AudioTrackMask));
            RaisePropertyChanged(nameof(AudioRouting));
            RaisePropertyChanged(nameof(SyncOffsetSeconds));
            SyncFiltersFromOwner();
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(SceneElement.AudioRouting):
                RaisePropertyChanged(nameof(AudioRouting));
                break;
            case nameof(SceneElement.AudioFilters):
                SyncFiltersFromOwner();
                break;
            case nameof(SceneElement.Properties):
                // The name is resolved again because new Properties may carry a different display
                // name.
                Name = ResolveName(OwnerElement, _defaultName);
                break;
            case nameof(SceneElement.AudioVolume):
                RaisePropertyChanged(nameof(Volume));
                break;
            case nameof(SceneElement.AudioMuted):
                Sidechain.SourceMuted = Muted;
                RaisePropertyChanged(nameof(Muted));
                break;
            case nameof(SceneElement.AudioMonitoring):
                RaisePropertyChanged(nameof(Monitoring));
                break;
            case nameof(SceneElement.AudioTrackMask):
                RaisePropertyChanged(nameof(AudioTrackMask));
                break;
            case nameof(SceneElement.AudioSyncOffsetSeconds):
                RaisePropertyChanged(nameof(SyncOffsetSeconds));
                break;
        }
    }

    /// <summary>
    /// Канонический display-name для host-элемента. Для file-backed media — DisplayName из
    /// MediaProperties; для NDI — SourceName; для WebRTC — DisplayName; для браузера — хост
    /// адреса; иначе fallback на дефолтное имя конкретной конструкции.
    /// </summary>
    private static string ResolveName(object ownerElement, string fallback)
    {
        if (ownerElement is not SceneElement element) return fallback;
        var resolved = element.Properties switch
        {
            WebRtcSourceProperties web when !string.IsNullOrWhiteSpace(web.DisplayName) => web.DisplayName,
            MediaProperties media => media.DisplayName,
            BrowserProperties { Address: var address } when !string.IsNullOrWhiteSpace(address) => SiteName(address),
            NdiSourceProperties { SourceName: var sourceName } when !string.IsNullOrWhiteSpace(sourceName) => sourceName,
            _ => null,
        };
        // Example: MediaProperties with a blank DisplayName, or a non-element owner, gives the
        // fallback name passed to the constructor.
        return string.IsNullOrWhiteSpace(resolved) ? fallback : resolved;
    }

    /// <summary>Short, non-secret UI identity derived from a Browser address.</summary>
    private static string SiteName(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)
            ? uri.Host
            : address;

    /// <summary>
    /// Прекращает синхронизацию с владельцем. Отписка от события нужна, чтобы удалённый
    /// источник, который ещё может быть достижим снаружи, не синхронизировал невидимый канал.
    /// </summary>
    internal void Detach()
    {
        try
        {
            // Debounced edits still pending are flushed to the owner before sync stops. The
            // finally block tears down even when that write throws.
            if (_writeBackPending) WriteBack();
        }
        finally
        {
            // Set first, so a WriteBack callback that was already posted finds the flag and
            // returns.
            _detached = true;
            _writeBackTimer?.Dispose();
            _writeBackTimer = null;
            Filters.CollectionChanged -= OnFiltersChanged;
            foreach (var filter in _watchedFilters)
                filter.PropertyChanged -= OnFilterPropertyChanged;
            _watchedFilters.Clear();
            if (OwnerElement is SceneElement element)
                element.PropertyChanged -= OnElementPropertyChanged;
        }
    }

    private void SyncFiltersFromOwner()
    {
        if (_detached || OwnerElement is not SceneElement element) return;
        // When the content already equals the baseline, for example the echo of this channel's own
        // write-back, the rebuild is skipped.
        if (FilterConfig.SequenceContentEquals(element.AudioFilters, _syncedFilters)) return;
        RebuildFilters(element);
    }

    public override float Volume
    {
        // For owners that are not SceneElement, each override here reads a fixed default and its
        // setter does nothing.
        get => OwnerElement is SceneElement element ? element.AudioVolume : 1f;
        set
        {
            if (OwnerElement is SceneElement element)
                element.AudioVolume = AudioValueValidation.RequireLinearGain(value, nameof(Volume));
        }
    }

    public override bool Muted
    {
        get => OwnerElement is SceneElement element && element.AudioMuted;
        set
        {
            if (OwnerElement is SceneElement element) element.AudioMuted = value;
        }
    }

    public override AudioMonitoring Monitoring
    {
        get => OwnerElement is SceneElement element
            ? element.AudioMonitoring
            : AudioMonitoring.None;
        set
        {
            if (OwnerElement is SceneElement element)
                element.AudioMonitoring = value;
        }
    }

    /// <summary>Routes the routing policy through the owning element.</summary>
    public override AudioSourceRouting AudioRouting
    {
        get => OwnerElement is SceneElement element
            ? element.AudioRouting
            : base.AudioRouting;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (OwnerElement is SceneElement element)
                element.AudioRouting = value;
            else
                base.AudioRouting = value;
        }
    }

    public override byte AudioTrackMask
    {
        // The default mask is 1 when there is no scene element.
        get => OwnerElement is SceneElement element ? element.AudioTrackMask : (byte)1;
        set
        {
            if (OwnerElement is SceneElement element)
                element.AudioTrackMask = value;
        }
    }

    public override float SyncOffsetSeconds
    {
        get => OwnerElement is SceneElement element ? element.AudioSyncOffsetSeconds : 0f;
        set
        {
            if (OwnerElement is SceneElement element)
                element.AudioSyncOffsetSeconds =
                    AudioValueValidation.RequireFiniteSeconds(value, nameof(SyncOffsetSeconds));
        }
    }

    public override AudioChannelKind Kind => AudioChannelKind.ElementAudio;
    public override bool IsRemovable => false;   // удаляется только через element

    public override SourcePeakLevel CurrentLevel => _chain?.OutputLevel ?? default;

    /// <summary>
    /// Always throws. Element audio reaches recording through ChainFor, not through this method.
    /// </summary>
    public override IAudioProvider CreateRecordingProvider(string consumerName) =>
        throw new NotSupportedException(
            "ElementAudioChannel.CreateRecordingProvider: element каналы исключены из " +
            "GetActiveStandaloneChannels и не должны попадать в recording engine — их audio берётся " +
            "через SceneElement.FrameProvider в SceneGraphBridge.");
}
