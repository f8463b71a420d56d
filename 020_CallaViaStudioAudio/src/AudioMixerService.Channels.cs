/*
 * Exposes the channel roster and the persisted mixer settings, and implements the add, remove and
 * element-adoption paths that change the roster. Each settings setter writes into `_store.Current`
 * and raises its event only when the value really changes. Synchronous adds reserve the endpoint
 * identity, then create and start a handle, then publish under `_pendingCaptureGate`. Async adds
 * insert the row first and attach the handle later through `QueueCaptureHandleAttach`. Element
 * rows are indexed by scene element id in `_elementChannels`, and the filter chains they drop
 * collect in `_retiredElementChains` until `ReleaseRetired`. `Save` debounces through a one-shot
 * timer, and `DoSaveCore` rebuilds the stored channel list from the roster plus the dormant camera
 * configs.
 */
using System.Collections.Specialized;
using CallaVia.Studio.Audio.Channels;
using CallaVia.Studio.Audio.Filters;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Audio;

public sealed partial class AudioMixerService
{
  public IReadOnlyList<IAudioChannel> Channels => _channels;

  public event NotifyCollectionChangedEventHandler? ChannelsChanged;
  /// <summary>
  /// A standalone channel is about to be removed — its analysis consumers
  /// must be released now, not on some later tick.
  /// </summary>
  public event Action<IAudioChannel>? ChannelRemoving;
  public event Action<float>? MasterVolumeChanged;
  public event Action<bool>? ProgramLimiterEnabledChanged;
  public event Action<bool>? MonitorProgramChanged;
  /// <summary>Fired when the program loudness window is reset — the program
  /// analysis owner subscribes and clears its map.</summary>
  public event Action? ProgramLoudnessResetRequested;

  /// <summary>Raises <see cref="ProgramLoudnessResetRequested"/>.</summary>
  public void ResetProgramLoudness() => ProgramLoudnessResetRequested?.Invoke();

  /// <summary>The operator's "hear the composed program" toggle, persisted in
  /// the mixer settings.</summary>
  public bool MonitorProgram
  {
    get => _store.Current.MonitorProgram;
    set
    {
      // Writing the same value again leaves the store untouched and raises no
      // `MonitorProgramChanged`, so subscribers see real changes only.
      if (_store.Current.MonitorProgram == value) return;
      _store.Current.MonitorProgram = value;
      MonitorProgramChanged?.Invoke(value);
    }
  }

  public bool ProgramLimiterEnabled
  {
    get => _store.Current.ProgramLimiterEnabled;
    set
    {
      // The same equality guard applies here: a repeated value neither writes the store nor raises
      // `ProgramLimiterEnabledChanged`.
      if (_store.Current.ProgramLimiterEnabled == value) return;
      _store.Current.ProgramLimiterEnabled = value;
      ProgramLimiterEnabledChanged?.Invoke(value);
    }
  }

  public float MasterVolume
  {
    // The stored gain is passed through `RequireLinearGain` on every read, not only when it is
    // written through this setter.
    get => AudioValueValidation.RequireLinearGain(_store.Current.MasterVolume, nameof(MasterVolume));
    set
    {
      var normalized = AudioValueValidation.RequireLinearGain(value, nameof(MasterVolume));
      // Changes of 0.001 or less are ignored. For example, stored 0.5 and new 0.5008 differ by
      // 0.0008, so 0.5 stays and no event fires. New 0.502 is written and raised.
      if (Math.Abs(_store.Current.MasterVolume - normalized) <= 0.001f) return;
      _store.Current.MasterVolume = normalized;
      MasterVolumeChanged?.Invoke(normalized);
    }
  }

  public int SampleRate
  {
    get => _store.Current.SampleRate;
    // Written straight into the store, with no validation and no change event.
    set => _store.Current.SampleRate = value;
  }

  // Monitoring output: which device program audio plays to. Resolved against
  // the live endpoint list on selection and on every device change — an unset
  // selection falls back to the system default.

  public string? MonitoringDeviceId
  {
    get => _store.Current.MonitoringDeviceId;
    set
    {
      ObjectDisposedException.ThrowIf(_disposed, this);
      if (string.Equals(_store.Current.MonitoringDeviceId, value, StringComparison.Ordinal)) return;
      _store.Current.MonitoringDeviceId = value;
      // The resolved id is recomputed before subscribers are told. A selected id that is missing
      // from the output list resolves to null here; it does not resolve to the default output.
      _resolvedMonitoringDeviceId = ResolveMonitoringDeviceId();
      RaiseMonitoringDeviceChanged();
    }
  }

  public event Action? MonitoringDeviceChanged;

  /// <summary>
  /// The audible master sync offset, persisted per installation.
  /// </summary>
  public float MasterSyncOffsetSeconds
  {
    get => AudioValueValidation.RequireFiniteSeconds(
      _store.Current.MasterSyncOffsetSeconds, nameof(MasterSyncOffsetSeconds));
    // Validated on both write and read, so a non-finite value is rejected on either side.
    set => _store.Current.MasterSyncOffsetSeconds = AudioValueValidation.RequireFiniteSeconds(
      value, nameof(MasterSyncOffsetSeconds));
  }

  /// <summary>
  /// Adds a microphone input and starts its capture.
  /// </summary>
  public IAudioChannel AddMicrophone(AudioDevice device)
  {
    ArgumentNullException.ThrowIfNull(device);
    // The reservation makes a concurrent add of the same endpoint and capture kind throw until the
    // `finally` releases it. By then a published channel is in `_channels`, which the duplicate
    // check also scans.
    var identity = ReserveEndpointAddition(new AudioEndpointIdentity(device.Path, AudioEndpointCaptureKind.Input));
    try
    {
      // `TryCreateHandle` turns factory failures into null. The channel is still created and
      // published, but without capture.
      var handle = TryCreateHandle(identity);
      var ch = new MicrophoneAudioChannel(Guid.NewGuid().ToString("N"), device.Name, device);
      // This starts before the handle is attached. Its callback saves only while the channel is
      // still in the roster and the mixer is not disposed.
      PrepareAutomaticInputChannelDetection(ch);
      StartAndAttachCaptureHandle(ch, handle);

      PublishAddedCaptureChannel(ch);
      return ch;
    }
    finally { ReleaseEndpointAddition(identity); }
  }

  public IAudioChannel AddDesktopAudio(AudioDevice device)
  {
    ArgumentNullException.ThrowIfNull(device);
    var identity = ReserveEndpointAddition(new AudioEndpointIdentity(device.Path, AudioEndpointCaptureKind.Loopback));
    try
    {
      var handle = TryCreateHandle(identity);
      var ch = new DesktopAudioChannel(Guid.NewGuid().ToString("N"), device.Name, device);
      StartAndAttachCaptureHandle(ch, handle);

      PublishAddedCaptureChannel(ch);
      return ch;
    }
    finally { ReleaseEndpointAddition(identity); }
  }

  private AudioEndpointIdentity ReserveEndpointAddition(AudioEndpointIdentity identity)
  {
    // The duplicate check and the reservation happen in one locked step, so two callers cannot
    // both pass the check for the same identity.
    lock (_pendingCaptureGate)
    {
      ThrowIfEndpointAlreadyAdded(identity);
      _pendingEndpointAdditions.Add(identity);
    }

    return identity;
  }

  private void ReleaseEndpointAddition(AudioEndpointIdentity identity)
  {
    lock (_pendingCaptureGate) _pendingEndpointAdditions.Remove(identity);
  }

  private void ThrowIfEndpointAlreadyAdded(AudioEndpointIdentity identity)
  {
    ObjectDisposedException.ThrowIf(_disposed, this);
    // An identity counts as taken when an add for it is still in flight, or when any capture row
    // in the roster already holds it.
    var duplicated = _pendingEndpointAdditions.Contains(identity)
      || _channels.OfType<CaptureAudioChannel>().Any(channel => channel.CaptureIdentity == identity);
    if (!duplicated) return;
    // The message depends on the capture kind. Loopback, Application and any other kind fall to
    // the last arm.
    throw new InvalidOperationException(identity.CaptureKind switch
    {
      AudioEndpointCaptureKind.Input =>
        $"Аудиоустройство '{identity.EndpointId}' уже добавлено в микшер как {AudioChannelKind.Microphone}.",
      AudioEndpointCaptureKind.SystemExcludingSelf =>
        "Системный звук без CallaVia уже добавлен в микшер.",
      _ =>
        $"Аудиоустройство '{identity.EndpointId}' уже добавлено в микшер как {AudioChannelKind.DesktopAudio}.",
    });
  }

  private void PublishAddedCaptureChannel(IAudioChannel channel)
  {
    bool published;
    lock (_pendingCaptureGate)
    {
      // This shares the lock with `Dispose`, which sets `_disposed` and snapshots `_channels` in
      // one step. The channel is therefore either in that snapshot or torn down right here, and it
      // is never dropped unowned.
      published = !_disposed;
      if (published) _channels.Add(channel);
    }

    if (!published)
    {
      // The mixer was already disposed, so the handle is stopped and no Add notification is
      // raised.
      DisposeHandleOf(channel);
      return;
    }

    RaiseChanged(NotifyCollectionChangedAction.Add, channel);
  }

  public Task<IAudioChannel> AddMicrophoneAsync(AudioDevice device, CancellationToken ct = default)
  {
    ArgumentNullException.ThrowIfNull(device);
    // Unlike `AddMicrophone`, the row becomes visible in `Channels` at once, before any handle
    // exists. Its capture arrives later on the caller's context.
    var channel = new MicrophoneAudioChannel(Guid.NewGuid().ToString("N"), device.Name, device);
    PrepareAutomaticInputChannelDetection(channel);
    return AddCaptureChannelAsync(
      channel,
      new AudioEndpointIdentity(device.Path, AudioEndpointCaptureKind.Input),
      ct);
  }

  private void PrepareAutomaticInputChannelDetection(MicrophoneAudioChannel channel)
  {
    // Without an owner context, automatic input-channel detection is never started.
    if (_syncCtx is null) return;
    channel.BeginAutomaticInputChannelDetection(_syncCtx, () =>
    {
      lock (_pendingCaptureGate)
        if (_disposed || !_channels.Contains(channel)) return;

      Save();
    });
  }

  public Task<IAudioChannel> AddDesktopAudioAsync(AudioDevice device, CancellationToken ct = default)
  {
    ArgumentNullException.ThrowIfNull(device);
    var channel = new DesktopAudioChannel(Guid.NewGuid().ToString("N"), device.Name, device);
    return AddCaptureChannelAsync(
      channel,
      new AudioEndpointIdentity(device.Path, AudioEndpointCaptureKind.Loopback),
      ct);
  }

  /// <summary>True when this platform can capture system audio without CallaVia: Windows process loopback.</summary>
  public bool SupportsSystemAudio => _factory.SupportsCaptureKind(AudioEndpointCaptureKind.SystemExcludingSelf);

  /// <summary>
  /// Adds a system-audio channel: the whole desktop mix, minus CallaVia's own
  /// process tree. The capture key is a constant, not the endpoint.
  /// </summary>
  /// <param name="name">The operator's channel name; required — the UI prompts for it.</param>
  public Task<IAudioChannel> AddSystemAudioAsync(string name, CancellationToken ct = default)
  {
    // The name is checked before platform support, so an empty name throws `ArgumentException`
    // even on an unsupported platform.
    ArgumentException.ThrowIfNullOrWhiteSpace(name);
    if (!SupportsSystemAudio)
      throw new PlatformNotSupportedException(
        "System audio without CallaVia needs Windows process loopback, which this platform does not offer.");
    var channel = new SystemAudioChannel(Guid.NewGuid().ToString("N"), name, null);
    return AddCaptureChannelAsync(channel, AudioEndpointIdentity.SystemExcludingSelf, ct);
  }

  private async Task<IAudioChannel> AddCaptureChannelAsync(
    CaptureAudioChannel channel,
    AudioEndpointIdentity identity,
    CancellationToken ct)
  {
    // The row is added and marked as acquiring in one locked step. A device-change reconciliation
    // arriving in the meantime therefore defers this channel instead of opening a second handle.
    lock (_pendingCaptureGate)
    {
      ThrowIfEndpointAlreadyAdded(identity);
      _channels.Add(channel);
      _captureAcquisitions.Add(channel);
    }

    // The context is captured before the `ConfigureAwait(false)` await, because the continuation
    // may resume on a pool thread that has no context. The attach is posted back to this captured
    // context.
    var syncContext = SynchronizationContext.Current;
    try
    {
      RaiseChanged(NotifyCollectionChangedAction.Add, channel);
      var handle = await Task.Run(() =>
      {
        ct.ThrowIfCancellationRequested();
        return CreateHandle(identity);
      }, ct).ConfigureAwait(false);
      QueueCaptureHandleAttach(channel, handle, syncContext);
    }
    catch
    {
      // On failure, including cancellation, only the acquisition mark is cleared and any deferred
      // reconciliation is scheduled. The row itself stays in `_channels` without a handle.
      CompleteCaptureAcquisition(channel);
      throw;
    }

    return channel;
  }

  public void RemoveChannel(string channelId)
  {
    IAudioChannel? removedChannel;
    MicrophoneAudioChannel? microphone;
    Exception? failure;
    // A disposed mixer, an unknown id or a non-removable row all return silently. The lookup, the
    // check and the removal share one lock section.
    lock (_pendingCaptureGate)
    {
      if (_disposed) return;
      var index = _channels.FindIndex(channel => channel.Id == channelId);
      if (index < 0) return;
      removedChannel = _channels[index];
      if (!removedChannel.IsRemovable) return;
      _channels.RemoveAt(index);
    }

    microphone = removedChannel as MicrophoneAudioChannel;
    microphone?.CancelAutomaticInputChannelDetection();
    // A standalone's analysis consumers live outside the channel — release
    // them before the channel goes.
    try { ChannelRemoving?.Invoke(removedChannel); } catch { }
    // Each cleanup step runs even when an earlier one threw. Failures are chained by
    // `CombineFailures`, logged, and rethrown with their original stack. Exceptions from
    // `ChannelRemoving` handlers are swallowed.
    failure = null;
    try { DisposeHandleOf(removedChannel); }
    catch (Exception error) { failure = error; }
    try { RetireChannelFilters(removedChannel); }
    catch (Exception error) { failure = CombineFailures(failure, error, "Channel capture and filter cleanup failed."); }
    try { RaiseChanged(NotifyCollectionChangedAction.Remove, removedChannel); }
    catch (Exception error) { failure = CombineFailures(failure, error, "Channel removal notification failed."); }
    // Of the kinds handled in this method, only application rows trigger a save on removal here.
    if (removedChannel is ApplicationAudioChannel)
    {
      try { Save(); }
      catch (Exception error) { failure = CombineFailures(failure, error, "Channel removal settings save failed."); }
    }
    if (failure is not null)
    {
      System.Diagnostics.Trace.TraceError($"Audio channel removal failed: {failure}");
      System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
    // A restored duplicate row with the same identity can now take over the endpoint. For example,
    // with two microphone rows on one device, only the first captured. Once it is removed,
    // `IsPersistedDuplicateLocked` no longer flags the second, and reconciling it opens a handle.
    if (removedChannel is CaptureAudioChannel { CaptureIdentity: { } removedIdentity })
    {
      IAudioChannel? alternate;
      lock (_pendingCaptureGate)
        alternate = _channels.FirstOrDefault(candidate =>
          candidate is CaptureAudioChannel { CaptureIdentity: { } remainingIdentity }
          && remainingIdentity == removedIdentity);
      if (alternate is not null) ReconcileDevicesChanged(alternate);
    }
  }

  /// <summary>
  /// Adopt a scene element as an audio channel — the two-tier model's element
  /// tier. The adopted element's previous channel, if it still holds one, is
  /// retired and replaced by the new row.
  /// </summary>
  public IAudioChannel RegisterElementChannel(object sceneElement)
  {
    ArgumentNullException.ThrowIfNull(sceneElement);
    ObjectDisposedException.ThrowIf(_disposed, this);

    // A `SceneElement` with an id is looked up by id. A channel whose owner is the same instance
    // is returned as is, so repeated calls are idempotent.
    var elementId = (sceneElement as SceneElement)?.Id;
    ElementAudioChannel? previous = null;
    if (!string.IsNullOrEmpty(elementId))
    {
      if (_elementChannels.TryGetValue(elementId, out previous) && previous.OwnerElement == sceneElement)
        return previous;
    }
    else
    {
      // Untyped elements: identity fallback over the roster.
      lock (_pendingCaptureGate)
        foreach (var ch in _channels)
          if (ch is ElementAudioChannel element && element.OwnerElement == sceneElement) return element;
    }

    var created = new ElementAudioChannel(
      AudioRoutingIds.ElementSource(string.IsNullOrEmpty(elementId) ? Guid.NewGuid().ToString("N") : elementId),
      "Element",
      sceneElement);
    int index;
    lock (_pendingCaptureGate)
    {
      // The replacement takes the previous row's roster index, so the order stays stable. The old
      // row is then retired with a Replace notification.
      index = previous is null ? -1 : _channels.IndexOf(previous);
      if (index < 0) _channels.Add(created);
      else _channels[index] = created;
    }
    if (!string.IsNullOrEmpty(elementId)) _elementChannels[elementId] = created;
    if (previous is null) RaiseChanged(NotifyCollectionChangedAction.Add, created);
    else RetireElementChannel(previous, new NotifyCollectionChangedEventArgs(
      NotifyCollectionChangedAction.Replace,
      created,
      previous,
      index));
    return created;
  }

  /// <summary>
  /// Route an element's open-source provider into its channel's filter chain.
  /// </summary>
  public IAudioProvider? Resolve(SceneElement element, IAudioProvider? raw)
  {
    ArgumentNullException.ThrowIfNull(element);
    // A null provider or a disposed mixer returns the raw provider unchanged, with no filtering.
    if (raw is null || _disposed) return raw;
    // The element's channel is registered lazily; this is the safety net.
    if (!_elementChannels.TryGetValue(element.Id, out var channel) || channel.OwnerElement != element)
      channel = (ElementAudioChannel)RegisterElementChannel(element);
    // A chain that `ChainFor` swaps out may still be read by a consumer. It is therefore queued in
    // `_retiredElementChains` rather than disposed here.
    var provider = channel.ChainFor(raw, out var retiredProvider);
    if (retiredProvider is not null) _retiredElementChains.Add(retiredProvider);
    return provider;
  }

  /// <summary>
  /// Release chains swapped out by Resolve, once no consumer holds their output.
  /// </summary>
  public void ReleaseRetired()
  {
    // Call this only once no consumer still reads the outputs of earlier `Resolve` calls, because
    // every queued chain is disposed.
    if (_retiredElementChains.Count == 0) return;
    foreach (var provider in _retiredElementChains) provider.Dispose();
    _retiredElementChains.Clear();
  }

  public void UnregisterElementChannel(SceneElement expectedOwner)
  {
    ArgumentNullException.ThrowIfNull(expectedOwner);
    // Only the current owner instance can unregister. A stale element with the same id is a no-op
    // after re-registration.
    if (!_elementChannels.TryGetValue(expectedOwner.Id, out var channel)
      || channel.OwnerElement != expectedOwner)
      return;

    _elementChannels.Remove(expectedOwner.Id);
    lock (_pendingCaptureGate) _channels.Remove(channel);
    RetireElementChannel(channel, new NotifyCollectionChangedEventArgs(
      NotifyCollectionChangedAction.Remove, channel));
  }

  private void RetireElementChannel(ElementAudioChannel channel, NotifyCollectionChangedEventArgs notification)
  {
    Exception? failure = null;
    // Detach, chain takeover, filter retirement and notification each run even when an earlier
    // step threw. The failures are combined and rethrown at the end.
    try { channel.Detach(); }
    catch (Exception error) { failure = error; }

    // The chain is queued for `ReleaseRetired`, not disposed, because its output may still be in
    // use.
    var retiredProvider = channel.TakeChain();
    if (retiredProvider is not null)
      _retiredElementChains.Add(retiredProvider);
    try { RetireChannelFilters(channel); }
    catch (Exception error) { failure = CombineFailures(failure, error, "Element channel retirement failed."); }

    try { ChannelsChanged?.Invoke(this, notification); }
    catch (Exception error) { failure = CombineFailures(failure, error, "Element channel notification failed."); }
    if (failure is not null)
      System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
  }

  public void Save()
  {
    // A zero or negative interval saves synchronously. Otherwise the first call starts a one-shot
    // timer and later calls push its deadline back. For example, with 500 ms and calls at 0 ms and
    // 300 ms, there is one save at about 800 ms.
    if (_saveDebounceMs <= 0)
    {
      DoSave();
      return;
    }

    if (_saveDebounce is null)
    {
      _saveDebounce = new Timer(SaveCallback, null, _saveDebounceMs, Timeout.Infinite);
      return;
    }

    _saveDebounce.Change(_saveDebounceMs, Timeout.Infinite);
  }

  private void SaveCallback(object? state)
  {
    // The timer fires on a pool thread, so the save is posted to the owner context when there is
    // one.
    if (_syncCtx is not null)
    {
      _syncCtx.Post(_ => DoSave(), null);
      return;
    }

    DoSave();
  }

  private void DoSave()
  {
    // Saves are dropped after dispose. `Dispose` saves its own snapshot through `DoSaveCore`
    // directly.
    if (_disposed) return;
    DoSaveCore();
  }

  private void DoSaveCore(IReadOnlyList<IAudioChannel>? channels = null)
  {
    var settings = _store.Current;
    // The stored list is rebuilt from scratch on every save. Parked camera configs are appended
    // after the live rows, so their settings survive while no camera is attached.
    settings.Channels.Clear();
    foreach (var channel in channels ?? _channels)
      // Element tier is rebuilt from the scene on every open — never persisted.
      if (channel.Kind != AudioChannelKind.ElementAudio) settings.Channels.Add(ConfigOf(channel));
    foreach (var dormant in _dormantCameraConfigs.Values) settings.Channels.Add(dormant);
    _store.Save();
  }

  private static AudioMixerChannelConfig ConfigOf(IAudioChannel ch)
  {
    var config = new AudioMixerChannelConfig
    {
      Id = ch.Id, Kind = ch.Kind,
      // Pinned endpoints are stored under the operator's saved device ID.
      DeviceId = (ch as AudioChannelBase)?.PersistentDeviceId ?? ch.Device?.Path ?? string.Empty,
      Name = ch.Name, Volume = ch.Volume,
      InputChannelMode = ch is MicrophoneAudioChannel microphone ? microphone.InputChannelMode : AudioInputChannelMode.Mono,
      Muted = ch.Muted, AudioRouting = ch.AudioRouting, SyncOffsetSeconds = ch.SyncOffsetSeconds,
    };
    foreach (var filter in ch.Filters) config.Filters.Add(AudioFilterFactory.ToConfig(filter));
    return config;
  }

}
