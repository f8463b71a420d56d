/*
 * Keeps one monitoring playback device running exactly while the program bus or any channel asks
 * for monitoring, and keeps capture and meters alive while the mixer has channels. Mixer,
 * master-bus and per-channel events all funnel into Reevaluate, which starts or stops the device
 * under one lock. A start creates the device, starts it, then registers it with the compositor's
 * audio mix driver to get a lease. A stop first detaches that lease with a timeout. If the driver
 * keeps the device past the timeout, cleanup is deferred until the lease drains and then posted
 * back to the owner thread, and no new device starts in the meantime.
 */
using Avalonia.Threading;
using System.Collections.Specialized;
using System.ComponentModel;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Services;

/// <summary>
/// Owns the single monitoring playback device. The device is created when a
/// channel or the program bus asks for monitoring. It is released as soon as
/// nothing wants it. The device is registered with the engine's audio mix as
/// a monitor consumer.
/// </summary>
public sealed class AudioMonitoringController : IDisposable
{
    /// <summary>
    /// Disposed is true when there was no device or its Dispose returned. Failure holds the Stop or
    /// Dispose exception, or an AggregateException of both.
    /// </summary>
    private readonly record struct PlaybackCleanupResult(bool Disposed, Exception? Failure);

    private readonly IAudioMixerService _mixer;
    private readonly IAudioMixerMasterBus? _masterBus;
    private readonly SceneCompositorService _compositor;
    private readonly IAudioPlaybackDeviceFactory _playbackFactory;
    /// <summary>
    /// Passed to StopAudioMonitor as the wait for detaching the lease. The public constructor uses
    /// two seconds.
    /// </summary>
    private readonly TimeSpan _monitorStopTimeout;
    /// <summary>
    /// Runs deferred cleanup on the owner thread. The public constructor posts to the Avalonia UI
    /// thread.
    /// </summary>
    private readonly Action<Action> _dispatchToOwner;
    private readonly MediaCaptureServiceProvider? _captureProvider;
    /// <summary>
    /// Guards _playback, _monitorLease and _monitorStopPending, which the event handlers and the
    /// deferred drain callback both touch.
    /// </summary>
    private readonly object _monitorStateLock = new();
    /// <summary>
    /// Channels whose PropertyChanged is currently hooked, so handlers can be detached on removal,
    /// on resync and on Dispose.
    /// </summary>
    private readonly HashSet<IAudioChannel> _subscribed = new();
    private IAudioPlaybackDevice? _playback;
    private OutputSinkLease<IAudioPlaybackDevice>? _monitorLease;
    /// <summary>
    /// Set when the driver returned TimedOutRetained. While it is set, starts are refused and
    /// further stops return at once, until the deferred cleanup clears it.
    /// </summary>
    private bool _monitorStopPending;
    /// <summary>
    /// Last demand sent to the capture provider and meters, so that only real changes are
    /// forwarded.
    /// </summary>
    private bool _liveAudioDemand;
    private bool _disposed;

    public AudioMonitoringController(IAudioMixerService mixer, SceneCompositorService compositor, IAudioPlaybackDeviceFactory playbackFactory,
        MediaCaptureServiceProvider? captureProvider = null)
        : this(mixer, compositor, playbackFactory, captureProvider, TimeSpan.FromSeconds(2), callback => Dispatcher.UIThread.Post(callback))
    {
    }

    internal AudioMonitoringController(IAudioMixerService mixer, SceneCompositorService compositor,
        IAudioPlaybackDeviceFactory playbackFactory, MediaCaptureServiceProvider? captureProvider,
        TimeSpan monitorStopTimeout, Action<Action> dispatchToOwner)
    {
        // Zero or negative timeouts are rejected.
        if (monitorStopTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(monitorStopTimeout), monitorStopTimeout, "Monitoring stop timeout must be positive.");
        _mixer = mixer ?? throw new ArgumentNullException(nameof(mixer));
        _compositor = compositor ?? throw new ArgumentNullException(nameof(compositor));
        _playbackFactory = playbackFactory ?? throw new ArgumentNullException(nameof(playbackFactory));
        _captureProvider = captureProvider;
        _monitorStopTimeout = monitorStopTimeout;
        _dispatchToOwner = dispatchToOwner ?? throw new ArgumentNullException(nameof(dispatchToOwner));
        _mixer.ChannelsChanged += OnChannelsChanged;
        _mixer.ChannelRemoving += OnChannelRemoving;
        _mixer.MonitoringDeviceChanged += OnMonitoringDeviceChanged;
        // The master bus is optional; only a mixer that implements it lets MonitorProgram request
        // monitoring.
        _masterBus = mixer as IAudioMixerMasterBus;
        if (_masterBus is not null) _masterBus.MonitorProgramChanged += OnMonitorProgramChanged;
        // Channel handlers are hooked first so later property changes are seen, then the monitor
        // and live-audio state are brought in line with the current channels.
        SubscribeAll();
        Reevaluate();
        ReevaluateLiveAudio();
    }

    private void OnChannelsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        SubscribeAll();
        Reevaluate();
        ReevaluateLiveAudio();
        // Only Add notifications that carry items reach the capture provider, and only for
        // channels that are already available.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is not null)
        {
            foreach (object? item in e.NewItems)
            {
                if (item is IAudioChannel ch && ch.IsAvailable) _captureProvider?.NotifyMixerChannelConfigured(ch);
            }
        }
    }

    private void OnChannelRemoving(IAudioChannel ch)
    {
        // Unhooked and forgotten here so that SubscribeAll does not see the channel as still
        // subscribed.
        ch.PropertyChanged -= OnChannelPropertyChanged;
        _subscribed.Remove(ch);
        _captureProvider?.NotifyMixerChannelRemoving(ch);
    }

    // チャンネルが 1 本でもあれば capture・メーターを生かす。全削除で停止。
    private void ReevaluateLiveAudio()
    {
        if (_disposed) return;
        // True while at least one channel exists, whatever its monitoring state.
        bool demand = _mixer.Channels.Count > 0;
        if (demand == _liveAudioDemand) return;
        _liveAudioDemand = demand;
        _captureProvider?.SetLiveAudioDemand(demand);
        _compositor.AudioMixDriver.SetMetersDemand(demand);
    }

    private void SubscribeAll()
    {
        // Diffs the hooked set against the live channels. With {A,B} hooked and {B,C} current, A
        // is unhooked, C is hooked once (Add returns false for B, avoiding a second handler) and
        // the set ends as {B,C}.
        var current = new HashSet<IAudioChannel>(_mixer.Channels);
        foreach (var old in _subscribed)
        {
            if (!current.Contains(old)) old.PropertyChanged -= OnChannelPropertyChanged;
        }
        foreach (var c in current)
        {
            if (_subscribed.Add(c)) c.PropertyChanged += OnChannelPropertyChanged;
        }
        _subscribed.IntersectWith(current);
    }

    private void OnChannelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name counts as every property changed.
        if (sender is IAudioChannel ch && (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName is nameof(IAudioChannel.Monitoring) or nameof(IAudioChannel.Volume)
            or nameof(IAudioChannel.Muted) or nameof(IAudioChannel.AudioTrackMask) or nameof(IAudioChannel.SyncOffsetSeconds)))
            _captureProvider?.NotifyMixerChannelConfigured(ch);
        // Returns early, so an empty property name never reaches the IsAvailable branch.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(IAudioChannel.Monitoring))
        {
            Reevaluate();
            return;
        }
        if (e.PropertyName == nameof(IAudioChannel.IsAvailable) && sender is IAudioChannel availableChannel)
        {
            if (availableChannel.IsAvailable) _captureProvider?.NotifyMixerCaptureGenerationAvailable(availableChannel);
            else _captureProvider?.NotifyMixerCaptureGenerationUnavailable(availableChannel);
        }
    }

    /// <summary>
    /// The flag is ignored because IsMonitoringDesired reads MonitorProgram itself.
    /// </summary>
    private void OnMonitorProgramChanged(bool enabled) => Reevaluate();

    /// <summary>
    /// 監視デバイスが変わったら稼働中の再生デバイスを停止・破棄し、
    /// 停止完了後に新しい DeviceId で再評価する。
    /// </summary>
    private void OnMonitoringDeviceChanged()
    {
        if (_disposed) return;
        lock (_monitorStateLock)
        {
            // With nothing running or pending, a plain reevaluation picks up the new device id.
            // Otherwise the stop reconciles afterwards, immediately or after the drain, and the
            // restart then uses the new id.
            if (_playback is null && !_monitorStopPending) ReevaluateMonitorLocked();
            else StopMonitorLocked(reconcileAfterStop: true);
        }
    }

    private void Reevaluate()
    {
        if (_disposed) return;
        lock (_monitorStateLock) ReevaluateMonitorLocked();
    }

    private void ReevaluateMonitorLocked()
    {
        if (IsMonitoringDesired())
        {
            // A pending stop blocks a restart; the deferred cleanup reconciles once it finishes.
            if (_playback is null && !_monitorStopPending) StartMonitorLocked();
        }
        else if (_playback is not null || _monitorStopPending)
        {
            StopMonitorLocked(reconcileAfterStop: true);
        }
    }

    private bool IsMonitoringDesired()
    {
        // Monitoring is wanted if program monitoring is on or any channel's Monitoring is not Off.
        if (_masterBus?.MonitorProgram == true) return true;
        foreach (IAudioChannel ch in _mixer.Channels)
        {
            if (ch.Monitoring != CallaVia.Studio.Domain.Elements.AudioMonitoring.Off) return true;
        }
        return false;
    }

    private void StartMonitorLocked()
    {
        if (_disposed || _monitorStopPending || _playback is not null || !IsMonitoringDesired()) return;
        try
        {
            string? deviceId = _mixer.MonitoringDeviceId;
            IAudioPlaybackDevice playback = _playbackFactory.Create(deviceId);
            // _playback is assigned before Start, so a device that fails both Start and Dispose
            // stays owned for a later teardown. The lease is only taken after Start succeeds.
            StartPlaybackTransactional(playback, value => _playback = value);
            _monitorLease = _compositor.AudioMixDriver.RegisterAudioMonitor(playback);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Warn("AudioMonitoring", $"Failed to start monitor playback: {ex.GetType().Name}: {ex.Message}");
            // No reconcile here, because reconciling would call straight back into
            // StartMonitorLocked for the same failing start.
            StopMonitorLocked(reconcileAfterStop: false);
        }
    }

    /// <summary>
    /// Marks the device as owned, then starts it. If Start throws, the device is disposed,
    /// ownership is cleared and the Start exception is rethrown. If Dispose also throws, both
    /// exceptions go out as an AggregateException and ownership stays set.
    /// </summary>
    internal static void StartPlaybackTransactional(IAudioPlaybackDevice playback, Action<IAudioPlaybackDevice?> setOwner)
    {
        ArgumentNullException.ThrowIfNull(playback);
        ArgumentNullException.ThrowIfNull(setOwner);
        setOwner(playback);
        try { playback.Start(); }
        catch (Exception startEx)
        {
            try { playback.Dispose(); }
            catch (Exception disposeEx) { throw new AggregateException("Monitoring playback Start and rollback Dispose both failed; ownership is retained for teardown retry.", startEx, disposeEx); }
            setOwner(null);
            throw;
        }
    }

    private void StopMonitor() { lock (_monitorStateLock) StopMonitorLocked(); }

    /// <summary>
    /// The lease is detached before the device is stopped. If the driver throws, the lease and
    /// device are both kept. If it times out, the device is left for ReapMonitorAfterDrainAsync.
    /// </summary>
    private void StopMonitorLocked(bool reconcileAfterStop = true)
    {
        if (_monitorStopPending) return;
        OutputSinkLease<IAudioPlaybackDevice>? lease = _monitorLease;
        IAudioPlaybackDevice? playback = _playback;
        if (lease is not null)
        {
            OutputSinkLeaseStopResult result;
            try { result = _compositor.AudioMixDriver.StopAudioMonitor(lease, _monitorStopTimeout); }
            catch (Exception ex) { DiagnosticsLogger.Error("AudioMonitoring", $"Failed to detach monitor safely; device retained: {ex}"); return; }
            if (result is OutputSinkLeaseStopResult.TimedOutRetained)
            {
                _monitorStopPending = true;
                _ = ReapMonitorAfterDrainAsync(lease, playback);
                return;
            }
            _monitorLease = null;
        }
        PlaybackCleanupResult cleanup = CompleteMonitorStop(playback);
        // Cleared only when disposed and still the same instance.
        if (cleanup.Disposed && ReferenceEquals(_playback, playback)) _playback = null;
        // A failed cleanup neither reconciles nor restarts.
        if (cleanup.Failure is null) { if (reconcileAfterStop) ReconcileMonitorAfterStopLocked(); return; }
        DiagnosticsLogger.Error("AudioMonitoring", cleanup.Disposed
            ? $"Monitor playback Stop failed after successful Dispose: {cleanup.Failure}"
            : $"Monitor playback cleanup failed; ownership retained for retry: {cleanup.Failure}");
    }

    /// <summary>
    /// Awaits the drain on any thread, then hands the disposal to the owner thread through
    /// _dispatchToOwner.
    /// </summary>
    private async Task ReapMonitorAfterDrainAsync(OutputSinkLease<IAudioPlaybackDevice> lease, IAudioPlaybackDevice? playback)
    {
        try
        {
            await lease.DrainCompletion.ConfigureAwait(false);
            _dispatchToOwner(() => CompleteDeferredMonitorStopOnOwner(lease, playback));
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("AudioMonitoring", $"Failed to dispatch deferred monitor cleanup to its owner thread; device retained: {ex}");
        }
    }

    /// <summary>
    /// The fields are cleared only if they still hold these instances. The pending flag is cleared
    /// even on failure, so a later stop can retry the retained device.
    /// </summary>
    private void CompleteDeferredMonitorStopOnOwner(OutputSinkLease<IAudioPlaybackDevice> lease, IAudioPlaybackDevice? playback)
    {
        lock (_monitorStateLock)
        {
            PlaybackCleanupResult cleanup = CompleteMonitorStop(playback);
            if (cleanup.Disposed)
            {
                if (ReferenceEquals(_monitorLease, lease)) _monitorLease = null;
                if (ReferenceEquals(_playback, playback)) _playback = null;
            }
            _monitorStopPending = false;
            if (cleanup.Failure is not null)
            {
                DiagnosticsLogger.Error("AudioMonitoring", cleanup.Disposed
                    ? $"Deferred monitor Stop failed after successful Dispose: {cleanup.Failure}"
                    : $"Deferred monitor cleanup failed; ownership retained: {cleanup.Failure}");
                return;
            }
            ReconcileMonitorAfterStopLocked();
        }
    }

    private void ReconcileMonitorAfterStopLocked()
    {
        if (!_disposed) ReevaluateMonitorLocked();
    }

    /// <summary>
    /// Dispose is tried even when Stop throws. For example, if Stop throws and Dispose succeeds,
    /// the result is Disposed true with the Stop exception, and the caller drops the device but
    /// logs the failure. A null device gives (true, null).
    /// </summary>
    private static PlaybackCleanupResult CompleteMonitorStop(IAudioPlaybackDevice? playback)
    {
        Exception? failure = null; bool disposed = playback is null;
        try { playback?.Stop(); } catch (Exception ex) { failure = ex; }
        try { playback?.Dispose(); disposed = true; } catch (Exception ex) { failure = failure is null ? ex : new AggregateException("Monitoring playback Stop and Dispose both failed.", failure, ex); }
        return new(disposed, failure);
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _mixer.ChannelsChanged -= OnChannelsChanged;
        _mixer.ChannelRemoving -= OnChannelRemoving;
        _mixer.MonitoringDeviceChanged -= OnMonitoringDeviceChanged;
        if (_masterBus is not null) _masterBus.MonitorProgramChanged -= OnMonitorProgramChanged;
        foreach (var c in _subscribed) c.PropertyChanged -= OnChannelPropertyChanged;
        _subscribed.Clear();
        // テラーダウン時も driver に残っている ref を返しておく (ミキサー参照解放)。
        if (_liveAudioDemand)
        {
            _captureProvider?.SetLiveAudioDemand(false);
            _compositor.AudioMixDriver.SetMetersDemand(false);
        }
        // Runs after _disposed is set, so the reconcile inside the stop does not start a new
        // device.
        StopMonitor();
    }
}
