/*
 * Builds the mixer from persisted settings, owns every capture handle's lifecycle, binds
 * application-audio channels to running processes, follows device changes, and tears everything
 * down on dispose. `_pendingCaptureGate` guards the roster together with the handle bookkeeping.
 * That bookkeeping holds handles that are started but not yet attached, each factory-created
 * handle until its disposal succeeds, handles whose disposal is pending or failed, channels
 * mid-acquisition, and deferred reconciliations. Application work runs on the owner context
 * through `OnApplicationOwnerAsync`. Each channel's `ApplicationCaptureState` tracks its desired
 * and bound targets, plus a revision that invalidates stale acquisitions. `Dispose` snapshots and
 * clears the roster under the lock, then saves it and tears down retired, pending and channel
 * handles, collecting the failures.
 */
using System.Collections.Specialized;
using CallaVia.Studio.Audio.Channels;
using CallaVia.Studio.Audio.Filters;
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Audio;

/// <summary>
/// CallaVia's audio mixer (TWO-TIER model): the mixer is a SOURCE SURFACE over
/// the scene, not a clip store. The ELEMENT tier — <see cref="ElementAudioChannel"/>
/// rows adopted from clips — is rebuilt from the scene on every open and never
/// serialised here; this store persists only the STANDALONE rows (microphone /
/// desktop / system / application audio, and parked CameraAudio rows with no
/// live camera yet — those re-bind onto the camera's row the moment it registers).
///
/// The mixer is orthogonal to the preview monitor: hearing an element is a mixer
/// fader, never a side effect of which clip the operator is previewing.
/// </summary>
public sealed partial class AudioMixerService : IAudioMixerService, IDisposable, IAudioMixerMasterVolumeNotifier,
  IAudioMixerMasterBus, IElementAudioChains, ICameraAudioChannels, IApplicationAudioMixer
{
  private readonly IApplicationAudioCatalog? _applicationCatalog;
  private Timer? _applicationPollTimer;
  /// <summary>
  /// Set from 0 to 1 with `CompareExchange` while a poll runs, so timer ticks never overlap. It is
  /// reset in the poll's `finally`.
  /// </summary>
  private int _applicationPollPending;
  /// <summary>
  /// Each refresh takes the next number before reading the catalog. The owner applies a snapshot
  /// only when it is not older than `_appliedApplicationSnapshot`.
  /// </summary>
  private long _applicationSnapshotSequence;
  private long _appliedApplicationSnapshot;
  private readonly IAudioDeviceService _devices;
  private readonly IAudioProviderFactory _factory;
  private readonly IAudioMixerSettingsStore _store;
  /// <summary>
  /// The roster snapshot taken by the first `Dispose`. It is kept until the final save succeeds.
  /// </summary>
  private IAudioChannel[]? _shutdownChannels;
  /// <summary>
  /// Makes a nested or concurrent `Dispose` return at once. It is cleared when `Dispose` finishes,
  /// so a later call can retry.
  /// </summary>
  private bool _shutdownInProgress;
  /// <summary>
  /// The monitoring device currently in effect: the selection if it is present, otherwise the
  /// default output, otherwise null.
  /// </summary>
  private string? _resolvedMonitoringDeviceId;
  private volatile bool _disposed;
  private readonly AudioSidechainBinder _sidechains;
  private Timer? _saveDebounce;
  private readonly SynchronizationContext? _syncCtx;
  private readonly int _saveDebounceMs;

  private readonly Lock _applicationOwnerGate = new();
  private readonly Dictionary<ApplicationAudioChannel, ApplicationCaptureState> _applicationStates = new();
  private readonly List<IAudioChannel> _channels = new();
  private readonly object _pendingCaptureGate = new();
  /// <summary>
  /// Handles that are started but whose attach has not run yet. `Dispose` tears down whatever is
  /// left here.
  /// </summary>
  private readonly HashSet<IAudioCaptureHandle> _pendingCaptureHandles = new();
  /// <summary>
  /// Every handle created by `CreateHandle`, until its `Dispose` succeeds.
  /// `StopAndDisposeCaptureHandle` ignores handles missing from this map.
  /// </summary>
  private readonly Dictionary<IAudioCaptureHandle, AudioEndpointIdentity> _captureHandleIdentities =
    new(ReferenceEqualityComparer.Instance);
  /// <summary>
  /// Handles whose teardown has begun but whose `Dispose` has not yet succeeded.
  /// `RetryRetiredCaptureHandles` tries them again.
  /// </summary>
  private readonly HashSet<IAudioCaptureHandle> _retiredCaptureHandles = new(ReferenceEqualityComparer.Instance);
  /// <summary>
  /// Marks handles whose Stop/Dispose is running, so a second concurrent cleanup of the same handle
  /// throws.
  /// </summary>
  private readonly HashSet<IAudioCaptureHandle> _captureCleanupInProgress = new(ReferenceEqualityComparer.Instance);
  /// <summary>
  /// Channels with a handle being created or attached. Device reconciliation defers these instead
  /// of acquiring twice.
  /// </summary>
  private readonly HashSet<IAudioChannel> _captureAcquisitions = new(ReferenceEqualityComparer.Instance);
  private readonly HashSet<IAudioChannel> _deferredCaptureReconciliations = new(ReferenceEqualityComparer.Instance);
  /// <summary>
  /// Identities with an add or an application acquisition in flight. They are also checked by the
  /// duplicate test.
  /// </summary>
  private readonly HashSet<AudioEndpointIdentity> _pendingEndpointAdditions = new();
  private readonly Dictionary<string, ElementAudioChannel> _elementChannels = new(StringComparer.Ordinal);
  private readonly List<FilterChainAudioProvider> _retiredElementChains = new();
  /// <summary>
  /// CameraAudio configs with no live camera, keyed by channel id. They are persisted as is and
  /// consumed by `Register`.
  /// </summary>
  private readonly Dictionary<string, AudioMixerChannelConfig> _dormantCameraConfigs = new(StringComparer.Ordinal);

  private static readonly Lock RetainedCleanupGate = new();
  /// <summary>
  /// Holds a reference to each mixer that still has retired handles, and is updated under
  /// `RetainedCleanupGate`.
  /// </summary>
  private static readonly HashSet<AudioMixerService> RetainedCleanupOwners = new();

  public AudioMixerService(
    IAudioDeviceService devices,
    IAudioProviderFactory factory,
    IAudioMixerSettingsStore store,
    TimeSpan? saveDebounceInterval = null,
    IApplicationAudioCatalog? applicationCatalog = null,
    TimeSpan? applicationPollInterval = null,
    SynchronizationContext? ownerContext = null)
  {
    _devices = devices;
    _factory = factory;
    _store = store;
    _syncCtx = ownerContext ?? SynchronizationContext.Current;
    _applicationCatalog = applicationCatalog;
    // Polling posts its results to an owner context, so an interval without a context is rejected.
    if (applicationPollInterval.HasValue && _syncCtx is null)
      throw new ArgumentException(
        "Application audio polling requires an owner synchronization context.", nameof(ownerContext));
    // The accepted range is 1 ms through 4294967294 ms, the largest finite period
    // `System.Threading.Timer` takes.
    if (applicationPollInterval is { } requestedInterval
        && (requestedInterval.TotalMilliseconds < 1d || requestedInterval.TotalMilliseconds > 4294967294d))
      throw new ArgumentOutOfRangeException(nameof(applicationPollInterval));

    // A null interval gives 0 ms, which makes every `Save` synchronous. Fractions of a millisecond
    // are truncated.
    _saveDebounceMs = (int)(saveDebounceInterval ?? TimeSpan.Zero).TotalMilliseconds;
    var settings = _store.Current;
    // All persisted values are validated before any channel or handle is created.
    ValidatePersistedSettings(settings);
    // The first row per capture identity owns the capture; later duplicates
    // are restored without activating it.
    var claimedIdentities = new HashSet<AudioEndpointIdentity>();
    foreach (var config in settings.Channels)
    {
      if (config.Kind == AudioChannelKind.CameraAudio)
      {
        _dormantCameraConfigs[config.Id] = config;
        continue;
      }

      var identity = PersistedCaptureIdentity(config);
      // A row with no identity always activates. For two desktop rows on the same device path, the
      // first `Add` returns true and captures, and the second returns false and restores without a
      // handle.
      var activateCapture = identity is null || claimedIdentities.Add(identity.Value);
      _channels.Add(MaterializeChannel(config, activateCapture));
    }

    // The subscription is made only after the roster is complete, so a device change never sees a
    // half-built list.
    _devices.DevicesChanged += OnDevicesChanged;
    _resolvedMonitoringDeviceId = ResolveMonitoringDeviceId();
    _sidechains = new AudioSidechainBinder(this);
    if (SupportsApplicationAudio && applicationPollInterval is { } pollInterval)
      _applicationPollTimer = new Timer(OnApplicationAudioPoll, null, pollInterval, pollInterval);
  }

  public bool SupportsApplicationAudio =>
    _applicationCatalog is not null && _factory.SupportsCaptureKind(AudioEndpointCaptureKind.Application);

  public Task<ApplicationAudioCatalogSnapshot> GetApplicationsAsync(CancellationToken cancellationToken = default)
  {
    ObjectDisposedException.ThrowIf(_disposed, this);
    if (!SupportsApplicationAudio)
      throw new PlatformNotSupportedException("Application audio capture is unavailable on this platform.");
    // An empty path list asks only for the general catalog, with no watched executables.
    return Task.Run(() => _applicationCatalog!.ReadSnapshot(Array.Empty<string>()), cancellationToken);
  }

  public async Task<IAudioChannel> AddApplicationAudioAsync(
    string executablePath, string name, CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(name);
    cancellationToken.ThrowIfCancellationRequested();
    if (!SupportsApplicationAudio)
      throw new PlatformNotSupportedException("Application audio capture is unavailable on this platform.");
    var channel = new ApplicationAudioChannel(Guid.NewGuid().ToString("N"), name, executablePath);
    // The duplicate check uses the channel's application identity, so a second row for an
    // executable with the same identity throws.
    lock (_pendingCaptureGate)
    {
      ThrowIfEndpointAlreadyAdded(channel.CaptureIdentity!.Value);
      _channels.Add(channel);
    }

    RaiseChanged(NotifyCollectionChangedAction.Add, channel);
    Save();
    // One refresh tries to bind the new row. By default it waits for the acquisitions it starts.
    await RefreshApplicationSourcesAsync(cancellationToken).ConfigureAwait(false);
    return channel;
  }

  /// <summary>
  /// Reads the application catalog for every application channel and, on the
  /// owner context, reconciles each channel's desired target and starts the
  /// acquisitions that are due.
  /// </summary>
  internal async Task RefreshApplicationSourcesAsync(
    CancellationToken cancellationToken = default, bool waitForAcquisitions = true)
  {
    // The paths are read under the lock, the catalog on a pool thread, and the reconciliation on
    // the owner. A mixer with no application rows does nothing.
    if (!SupportsApplicationAudio) return;
    string[] paths;
    lock (_pendingCaptureGate)
    {
      if (_disposed) return;
      paths = _channels.OfType<ApplicationAudioChannel>().Select(channel => channel.ExecutablePath).ToArray();
    }

    if (paths.Length == 0) return;

    // The sequence is taken before the read. If poll A gets 5 and call B gets 6 and B applies
    // first, `_appliedApplicationSnapshot` becomes 6 and A's snapshot (5 < 6) is dropped.
    var sequence = Interlocked.Increment(ref _applicationSnapshotSequence);
    ApplicationAudioCatalogSnapshot snapshot;
    try
    {
      snapshot = await Task.Run(() => _applicationCatalog!.ReadSnapshot(paths), cancellationToken)
        .ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      throw;
    }
    catch (Exception error)
    {
      System.Diagnostics.Trace.TraceError($"Application audio discovery failed: {error}");
      snapshot = new ApplicationAudioCatalogSnapshot(
        Array.Empty<ApplicationAudioTarget>(),
        paths.Select(path => new ApplicationAudioTarget(path, path, ApplicationAudioAvailability.Error, 0, 0L)).ToArray(),
        [error.Message]);
    }

    Task[] acquisitions = Array.Empty<Task>();
    await OnApplicationOwnerAsync(() =>
    {
      if (_disposed || sequence < _appliedApplicationSnapshot) return;
      _appliedApplicationSnapshot = sequence;
      var pending = new List<Task>();
      ApplicationAudioChannel[] channels;
      lock (_pendingCaptureGate)
        channels = _channels.OfType<ApplicationAudioChannel>().ToArray();

      // States of channels that left the roster are dropped only when idle: no acquisition
      // running, cleanup not blocked, and no live handle for the bound target.
      foreach (var removed in _applicationStates.Keys.Except(channels).ToArray())
      {
        var removedState = _applicationStates[removed];
        if (removedState is not null && removedState.Acquisition is null && !removedState.CleanupBlocked
            && !RetainsApplicationTarget(removedState.Bound))
          _applicationStates.Remove(removed);
      }

      foreach (var channel in channels)
      {
        lock (_pendingCaptureGate)
        {
          if (_disposed) return;
          // Removed rows are skipped, and so are later rows that duplicate an earlier row's
          // identity.
          if (!_channels.Contains(channel) || IsPersistedDuplicateLocked(channel)) continue;
        }

        if (!_applicationStates.TryGetValue(channel, out var state))
        {
          state = new ApplicationCaptureState(channel);
          _applicationStates.Add(channel, state);
        }

        // Paths match case-insensitively. A watched executable absent from the snapshot is treated
        // as NotRunning.
        var target = snapshot.WatchedApplications.FirstOrDefault(candidate =>
            string.Equals(candidate.ExecutablePath, channel.ExecutablePath, StringComparison.OrdinalIgnoreCase))
          ?? new ApplicationAudioTarget(
            channel.ExecutablePath, channel.Name, ApplicationAudioAvailability.NotRunning, 0, 0L);
        // A Ready target that overlaps another state's bound or acquiring target, per
        // `OverlapsWith`, is demoted to OverlappingCapture and is not acquired.
        if (target.Availability == ApplicationAudioAvailability.Ready
            && _applicationStates.Values.Any(other => !ReferenceEquals(other, state)
              && ((other.Bound is { } bound && target.OverlapsWith(bound))
                || (other.AcquiringTarget is { } acquiring && target.OverlapsWith(acquiring)))))
          target = target with { Availability = ApplicationAudioAvailability.OverlappingCapture };

        // A new target bumps the revision, so an acquisition already running for the old revision
        // will not publish. It also clears the retry backoff.
        if (!SameApplicationTarget(state.Desired, target))
        {
          state.Desired = target;
          state.Revision++;
          state.RetryAfter = 0L;
          if (!state.CleanupBlocked) channel.CaptureError = null;
        }

        // While a capture error is set, the channel keeps its Error availability instead of
        // mirroring the target.
        if (channel.CaptureError is null) channel.Availability = target.Availability;
        if (target.Availability == ApplicationAudioAvailability.Error)
          channel.CaptureError = string.Join(Environment.NewLine, snapshot.Diagnostics);

        if (state.Acquisition is { } running)
        {
          pending.Add(running);
          continue;
        }

        // `RetryAfter` is in `Stopwatch` ticks, and 0 means no backoff is pending.
        if (state.CleanupBlocked || System.Diagnostics.Stopwatch.GetTimestamp() < state.RetryAfter) continue;
        // The channel is already capturing this exact target, so nothing is retired or reacquired.
        if (target.Availability == ApplicationAudioAvailability.Ready && channel.IsAvailable
            && SameApplicationTarget(state.Bound, target) && channel.Handle?.IsRunning == true)
          continue;

        var stableIdentity = channel.CaptureIdentity!.Value;
        try
        {
          lock (_pendingCaptureGate)
          {
            // A failed `Add` means another add or acquisition owns this identity, so this channel
            // waits for a later refresh.
            if (!_pendingEndpointAdditions.Add(stableIdentity)) continue;
            _captureAcquisitions.Add(channel);
            var previous = channel.Handle;
            if (previous is not null)
            {
              // The old handle is only marked retired and detached here. Its Stop/Dispose runs off
              // the owner in `CreateCandidate`, through `RetryRetiredCaptureHandles`.
              channel.PublishUnavailableGeneration();
              if (_disposed || !_channels.Contains(channel))
              {
                _captureAcquisitions.Remove(channel);
                _pendingEndpointAdditions.Remove(stableIdentity);
                continue;
              }

              if (_captureHandleIdentities.ContainsKey(previous))
              {
                _retiredCaptureHandles.Add(previous);
                lock (RetainedCleanupGate)
                  RetainedCleanupOwners.Add(this);
              }

              channel.Handle = null;
            }
            else
              channel.IsAvailable = false;
          }
        }
        catch (Exception error)
        {
          System.Diagnostics.Trace.TraceError($"Application audio generation retirement failed: {error}");
          lock (_pendingCaptureGate)
          {
            _captureAcquisitions.Remove(channel);
            _pendingEndpointAdditions.Remove(stableIdentity);
          }

          channel.CaptureError = error.Message;
          channel.Availability = ApplicationAudioAvailability.Error;
          // A retry waits 3 s: now plus 3 × `Stopwatch.Frequency` ticks.
          state.RetryAfter = System.Diagnostics.Stopwatch.GetTimestamp() + 3L * System.Diagnostics.Stopwatch.Frequency;
          continue;
        }

        // Only Ready targets are recorded, so overlap checks by other channels see the pending
        // capture.
        state.AcquiringTarget = target.Availability == ApplicationAudioAvailability.Ready ? target : null;
        state.Acquisition = AcquireApplicationAsync(state, state.Revision, target);
        // The observer logs a fault that nobody awaits; it is not otherwise handled.
        _ = ObserveApplicationAcquisitionAsync(state.Acquisition);
        pending.Add(state.Acquisition);
      }

      acquisitions = pending.ToArray();
    }).ConfigureAwait(false);

    // Polls pass false, so the poll flag clears once acquisitions are scheduled, not once they
    // finish.
    if (waitForAcquisitions)
      await Task.WhenAll(acquisitions).ConfigureAwait(false);
  }

  private async Task AcquireApplicationAsync(ApplicationCaptureState state, long revision, ApplicationAudioTarget target)
  {
    // Yielding lets the caller store the returned task in `state.Acquisition` before any work
    // runs.
    await Task.Yield();
    var channel = state.Channel;
    var stableIdentity = channel.CaptureIdentity!.Value;
    IAudioCaptureHandle? candidate = null;
    var cleanupFailed = false;
    try
    {
      // The pool thread tears down the earlier generation and creates the candidate. Publication
      // then runs on the owner, and the `finally` clears the acquisition state on the owner even
      // after a failure.
      await Task.Run(CreateCandidate).ConfigureAwait(false);
      await OnApplicationOwnerAsync(PublishCandidate).ConfigureAwait(false);
    }
    catch (Exception error)
    {
      System.Diagnostics.Trace.TraceError($"Application audio acquisition failed: {error}");
      try { DisposeCandidate(); }
      catch (Exception cleanupError)
      {
        cleanupFailed = true;
        System.Diagnostics.Trace.TraceError($"Application audio cleanup failed: {cleanupError}");
      }

      await OnApplicationOwnerAsync(() =>
      {
        // The error is recorded only when this acquisition is still the channel's current
        // revision.
        if (_disposed || !_channels.Contains(channel) || state.Revision != revision) return;
        channel.CaptureError = error.Message;
        channel.Availability = ApplicationAudioAvailability.Error;
        state.RetryAfter = System.Diagnostics.Stopwatch.GetTimestamp() + 3L * System.Diagnostics.Stopwatch.Frequency;
      }).ConfigureAwait(false);
    }
    finally
    {
      await OnApplicationOwnerAsync(FinishAcquisition).ConfigureAwait(false);
    }

    void CreateCandidate()
    {
      try { RetryRetiredCaptureHandles(stableIdentity); }
      catch
      {
        cleanupFailed = true;
        throw;
      }

      // A target that is not Ready gets no new handle, so the acquisition only tears down the old
      // generation.
      if (target.Availability != ApplicationAudioAvailability.Ready || _disposed) return;
      candidate = CreateHandle(target.CaptureIdentity);
      // Registering the candidate as pending lets `Dispose` tear it down. The `_disposed` recheck
      // catches a dispose that raced past the registration.
      lock (_pendingCaptureGate)
        if (!_disposed) _pendingCaptureHandles.Add(candidate);
      if (_disposed) DisposeCandidate();
    }

    bool IsCandidatePublishable() =>
      _pendingCaptureHandles.Contains(candidate!) && !_disposed && _channels.Contains(channel)
      && state.Revision == revision;

    // Start runs outside the lock, so publication is checked both before and after it. The state
    // may change while Start blocks.
    void PublishCandidate()
    {
      if (candidate is null) return;
      bool publishable;
      lock (_pendingCaptureGate)
        publishable = IsCandidatePublishable();
      if (!publishable)
      {
        DisposeCandidate();
        return;
      }

      StartCaptureHandle(candidate);
      Exception? failure = null;
      var rollbackOwned = false;
      lock (_pendingCaptureGate)
      {
        publishable = IsCandidatePublishable();
        if (publishable)
        {
          _pendingCaptureHandles.Remove(candidate);
          try
          {
            state.Bound = target;
            PublishStartedCaptureHandle(channel, candidate);
            channel.CaptureError = null;
          }
          catch (Exception error)
          {
            failure = error;
            // If the channel already took the handle, rollback goes through `DisposeHandleOf`.
            // Otherwise the candidate stays set, and the outer catch disposes it.
            if (CaptureChannelOwnsHandle(channel, candidate))
            {
              candidate = null;
              rollbackOwned = true;
            }
          }

          if (failure is null) candidate = null;
        }
      }

      if (failure is not null)
      {
        if (rollbackOwned)
        {
          try { DisposeHandleOf(channel); }
          catch (Exception rollbackError)
          { throw new AggregateException("Application capture publication and rollback failed.", failure, rollbackError); }
        }

        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
      }

      if (!publishable) DisposeCandidate();
    }

    void FinishAcquisition()
    {
      state.Acquisition = null;
      lock (_pendingCaptureGate)
      {
        // Cleanup stays blocked only when teardown failed and an undisposed handle of the same
        // source still exists. Blocking keeps the identity reserved, so no new acquisition starts.
        state.CleanupBlocked |= cleanupFailed
          && _captureHandleIdentities.Values.Any(identity => SameCaptureSource(identity, stableIdentity));
        _captureAcquisitions.Remove(channel);
        _deferredCaptureReconciliations.Remove(channel);
        if (!state.CleanupBlocked) _pendingEndpointAdditions.Remove(stableIdentity);
        // `Bound` survives only while its handle is undisposed. Otherwise the acquiring target
        // takes its place if that target's handle is live, else null.
        if (!RetainsApplicationTarget(state.Bound))
          state.Bound = RetainsApplicationTarget(state.AcquiringTarget) ? state.AcquiringTarget : null;
        state.AcquiringTarget = null;
        if (!_channels.Contains(channel) && !state.CleanupBlocked && !RetainsApplicationTarget(state.Bound))
          _applicationStates.Remove(channel);
      }
    }

    void DisposeCandidate()
    {
      if (candidate is null) return;
      // The candidate leaves the pending set first, so shutdown will not tear it down a second
      // time.
      lock (_pendingCaptureGate) _pendingCaptureHandles.Remove(candidate);
      try { DisposeUnpublishedCaptureHandle(candidate); }
      catch
      {
        cleanupFailed = true;
        throw;
      }

      candidate = null;
    }
  }

  private static bool SameApplicationTarget(ApplicationAudioTarget? first, ApplicationAudioTarget? second)
  {
    // Two nulls compare equal. Null against a target compares unequal because the availabilities
    // differ.
    return first?.Availability == second?.Availability
      && first?.ProcessId == second?.ProcessId
      && first?.CreationTimeUtcTicks == second?.CreationTimeUtcTicks
      && string.Equals(first?.ExecutablePath, second?.ExecutablePath, StringComparison.OrdinalIgnoreCase);
  }

  private bool RetainsApplicationTarget(ApplicationAudioTarget? target)
  {
    if (target is null) return false;
    lock (_pendingCaptureGate)
      return _captureHandleIdentities.ContainsValue(target.CaptureIdentity);
  }

  private static bool SameCaptureSource(AudioEndpointIdentity first, AudioEndpointIdentity second)
  {
    // Two application identities match on `EndpointId`, case-insensitively. Any other pairing uses
    // `==`.
    if (first.CaptureKind != AudioEndpointCaptureKind.Application || second.CaptureKind != first.CaptureKind)
      return first == second;
    return string.Equals(first.EndpointId, second.EndpointId, StringComparison.OrdinalIgnoreCase);
  }

  private Task OnApplicationOwnerAsync(Action action)
  {
    // Runs the action inline under `_applicationOwnerGate` when there is no owner context or the
    // caller is already on it. Otherwise it posts the action and completes the task when the
    // action finishes.
    if (_syncCtx is null || SynchronizationContext.Current == _syncCtx)
    {
      lock (_applicationOwnerGate)
        action();
      return Task.CompletedTask;
    }

    // Asynchronous continuations keep awaiting code from running inside the posted callback.
    var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    _syncCtx.Post(_ =>
    {
      try
      {
        action();
        completion.SetResult();
      }
      catch (Exception error)
      {
        completion.SetException(error);
      }
    }, null);
    return completion.Task;
  }

  private static async Task ObserveApplicationAcquisitionAsync(Task acquisition)
  {
    try { await acquisition.ConfigureAwait(false); }
    catch (Exception error)
    { System.Diagnostics.Trace.TraceError($"Application audio owner dispatch failed: {error}"); }
  }

  private void OnApplicationAudioPoll(object? state)
  {
    // Only the tick that moves the flag from 0 to 1 starts a poll, so overlapping ticks are
    // dropped.
    if (_disposed || Interlocked.CompareExchange(ref _applicationPollPending, 1, 0) != 0) return;
    _ = PollApplicationSourcesAsync();
  }

  private async Task PollApplicationSourcesAsync()
  {
    try
    {
      await RefreshApplicationSourcesAsync(default, waitForAcquisitions: false).ConfigureAwait(false);
    }
    catch (Exception error)
    {
      System.Diagnostics.Trace.TraceError($"Application audio polling failed: {error}");
    }
    finally
    {
      Volatile.Write(ref _applicationPollPending, 0);
    }
  }

  public IReadOnlyList<IAudioChannel> GetActiveStandaloneChannels()
  {
    lock (_pendingCaptureGate)
    {
      // Element rows are excluded, and rows that are not available are skipped. The result is a
      // copy taken under the lock.
      var result = new List<IAudioChannel>(_channels.Count);
      foreach (var channel in _channels)
        if (channel.Kind != AudioChannelKind.ElementAudio && channel.IsAvailable)
          result.Add(channel);
      return result;
    }
  }

  /// <summary>
  /// Engine snapshot for program rendering: every available channel. A failed
  /// capture or a missing element decoder (IsAvailable false) leaves the mix.
  /// </summary>
  public IReadOnlyList<IAudioChannel> GetActiveAudioChannels()
  {
    lock (_pendingCaptureGate)
    {
      var result = new List<IAudioChannel>(_channels.Count);
      foreach (var channel in _channels)
        if (channel.IsAvailable) result.Add(channel);
      return result;
    }
  }

  public void Dispose()
  {
    IAudioChannel[] channels;
    lock (_pendingCaptureGate)
    {
      // A call that arrives while teardown runs returns at once. The first call sets `_disposed`
      // and takes the snapshot; a retry after a failed save reuses that snapshot.
      if (_shutdownInProgress) return;
      _shutdownInProgress = true;
      if (!_disposed)
      {
        _disposed = true;
        _shutdownChannels = _channels.ToArray();
        _channels.Clear();
        _captureAcquisitions.Clear();
        _deferredCaptureReconciliations.Clear();
      }

      channels = _shutdownChannels ?? Array.Empty<IAudioChannel>();
    }

    // Detection is cancelled before teardown, so its callbacks cannot trigger a save.
    foreach (var channel in channels)
      if (channel is MicrophoneAudioChannel microphone)
        microphone.CancelAutomaticInputChannelDetection();

    try
    {
      _devices.DevicesChanged -= OnDevicesChanged;
      _applicationPollTimer?.Dispose();
      _applicationPollTimer = null;
      _sidechains.Dispose();
      Exception? failure = null;
      try
      {
        _saveDebounce?.Dispose();
        _saveDebounce = null;
        // Kept until the final save succeeds, so a retried dispose saves again.
        if (_shutdownChannels is not null)
        {
          // If this save throws, `_shutdownChannels` stays set. A later `Dispose` saves again and
          // tears down the same channels. After a successful save a retry finds an empty list.
          DoSaveCore(_shutdownChannels);
          _shutdownChannels = null;
        }
      }
      catch (Exception error)
      { failure = error; }
      try { RetryRetiredCaptureHandles(); }
      catch (Exception error)
      { failure = CombineFailures(failure, error, "Retired capture cleanup failed during mixer shutdown."); }
      try { DisposePendingCaptureHandles(); }
      catch (Exception error)
      { failure = CombineFailures(failure, error, "Audio mixer persistence and pending capture teardown both failed."); }

      foreach (var channel in channels)
      {
        try { DisposeHandleOf(channel); }
        catch (Exception error)
        { failure = CombineFailures(failure, error, "Audio mixer teardown encountered multiple failures."); }
        finally
        {
          // Runs even when handle disposal threw, so element detach and filter retirement are
          // never skipped.
          if (channel is ElementAudioChannel element) element.Detach();
          RetireChannelFilters(channel);
        }
      }

      _elementChannels.Clear();
      _retiredElementChains.Clear();
      if (failure is not null)
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
    finally
    {
      // Cleared in `finally` so a failed dispose can be called again.
      lock (_pendingCaptureGate) _shutdownInProgress = false;
    }
  }

  private static void RetireChannelFilters(IAudioChannel channel)
  {
    foreach (var filter in channel.Filters)
      AudioFilterLifetime.Retire(filter);
  }

  private static void ValidatePersistedSettings(AudioMixerSettings settings)
  {
    ArgumentNullException.ThrowIfNull(settings);
    AudioValueValidation.RequireLinearGain(settings.MasterVolume, nameof(settings.MasterVolume));
    AudioValueValidation.RequireFiniteSeconds(settings.MasterSyncOffsetSeconds, nameof(settings.MasterSyncOffsetSeconds));
    // Each gated value is validated BEFORE any channel materializes, so a
    // poisoned field rejects the whole file.
    foreach (var config in settings.Channels)
    {
      if (config.Kind == AudioChannelKind.ApplicationAudio)
        _ = new AudioEndpointIdentity(config.DeviceId, AudioEndpointCaptureKind.Application);
      AudioValueValidation.RequireLinearGain(config.Volume, nameof(config.Volume));
      AudioValueValidation.RequireFiniteSeconds(config.SyncOffsetSeconds, nameof(config.SyncOffsetSeconds));
    }
  }

  private IAudioChannel MaterializeChannel(AudioMixerChannelConfig cfg, bool activateCapture)
  {
    switch (cfg.Kind)
    {
      case AudioChannelKind.ApplicationAudio:
      {
        var channel = new ApplicationAudioChannel(cfg.Id, cfg.Name, cfg.DeviceId);
        ApplyConfigToChannel(channel, cfg);
        // Application rows never get a handle here; a refresh binds them. Without platform support
        // they start Unsupported.
        channel.Availability = SupportsApplicationAudio
          ? ApplicationAudioAvailability.NotRunning
          : ApplicationAudioAvailability.Unsupported;
        return channel;
      }
      case AudioChannelKind.Microphone:
      {
        var device = ResolveDevice(cfg.DeviceId, input: true);
        var channel = new MicrophoneAudioChannel(cfg.Id, cfg.Name, device, null, cfg.DeviceId);
        ApplyConfigToChannel(channel, cfg);
        // A missing device or an inactive duplicate publishes a null handle, which leaves the row
        // restored but not capturing.
        StartAndAttachCaptureHandle(channel,
          activateCapture && device is not null && channel.CaptureIdentity is { } microphoneIdentity
            ? TryCreateHandle(microphoneIdentity)
            : null);
        return channel;
      }
      case AudioChannelKind.DesktopAudio:
      {
        var device = ResolveDevice(cfg.DeviceId, input: false);
        var channel = new DesktopAudioChannel(cfg.Id, cfg.Name, device, null, cfg.DeviceId);
        ApplyConfigToChannel(channel, cfg);
        StartAndAttachCaptureHandle(channel,
          activateCapture && device is not null && channel.CaptureIdentity is { } desktopIdentity
            ? TryCreateHandle(desktopIdentity)
            : null);
        return channel;
      }
      case AudioChannelKind.SystemAudio:
      {
        // The capture key is fixed and device-free — a restored channel
        // re-establishes system-wide capture, never a re-selected endpoint.
        var channel = new SystemAudioChannel(cfg.Id, cfg.Name, null);
        ApplyConfigToChannel(channel, cfg);
        StartAndAttachCaptureHandle(channel,
          activateCapture && SupportsSystemAudio
            ? TryCreateHandle(AudioEndpointIdentity.SystemExcludingSelf)
            : null);
        return channel;
      }
      default:
      {
        // Any other kind becomes an element row with a placeholder owner. CameraAudio rows never
        // reach this switch.
        var ch = new ElementAudioChannel(cfg.Id, cfg.Name, new object());
        ApplyConfigToChannel(ch, cfg);
        return ch;
      }
    }
  }

  private static void ApplyConfigToChannel(AudioChannelBase ch, AudioMixerChannelConfig cfg)
  {
    ch.Volume = cfg.Volume;
    if (ch is MicrophoneAudioChannel microphone)
      microphone.InputChannelMode = cfg.InputChannelMode;
    ch.Muted = cfg.Muted;
    ch.AudioRouting = cfg.AudioRouting;
    // Already bounded by ValidatePersistedSettings at load.
    ch.SyncOffsetSeconds = cfg.SyncOffsetSeconds;
    // Filters are replaced, not merged. Configs that `FromConfig` turns into null are skipped.
    ch.Filters.Clear();
    if (cfg.Filters is not null)
      foreach (var fc in cfg.Filters)
      {
        var filter = AudioFilterFactory.FromConfig(fc);
        if (filter is not null) ch.Filters.Add(filter);
      }
  }

  private static AudioEndpointIdentity? PersistedCaptureIdentity(AudioMixerChannelConfig settings) => settings.Kind switch
  {
    AudioChannelKind.Microphone when !string.IsNullOrEmpty(settings.DeviceId) =>
      new AudioEndpointIdentity(settings.DeviceId, AudioEndpointCaptureKind.Input),
    AudioChannelKind.DesktopAudio when !string.IsNullOrEmpty(settings.DeviceId) =>
      new AudioEndpointIdentity(settings.DeviceId, AudioEndpointCaptureKind.Loopback),
    AudioChannelKind.SystemAudio =>
      AudioEndpointIdentity.SystemExcludingSelf,
    AudioChannelKind.ApplicationAudio =>
      new AudioEndpointIdentity(settings.DeviceId, AudioEndpointCaptureKind.Application),
    _ => null,
  };

  private bool TryResolveCaptureTarget(CaptureAudioChannel channel, out AudioDevice? device)
  {
    // System audio has no device, so resolution succeeds exactly when the platform supports it.
    if (channel.Kind == AudioChannelKind.SystemAudio)
    {
      device = null;
      return SupportsSystemAudio;
    }

    // Microphones resolve against input devices and other kinds against output devices. A null
    // pinned id resolves to nothing.
    device = channel.PersistentDeviceId is null
      ? null
      : ResolveDevice(channel.PersistentDeviceId, channel.Kind == AudioChannelKind.Microphone);
    return device is not null;
  }

  private AudioDevice? ResolveDevice(string deviceId, bool input)
  {
    if (string.IsNullOrEmpty(deviceId)) return null;
    foreach (var device in input ? _devices.InputDevices : _devices.OutputDevices)
      if (string.Equals(device.Path, deviceId, StringComparison.Ordinal)) return device;
    return null;
  }

  /// <summary>
  /// The camera-audio attach path: the channel whose id is
  /// <c>camera:{cameraId}</c> either exists already or is registered from the
  /// camera's descriptor, picking up its dormant settings.
  /// </summary>
  public IAudioChannel Register(string deviceId, string name, IAudioCaptureHandle handle)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
    ArgumentNullException.ThrowIfNull(handle);
    var channelId = AudioRoutingIds.CameraSource(deviceId);
    lock (_pendingCaptureGate)
    {
      ObjectDisposedException.ThrowIf(_disposed, this);
      var existing = _channels.Find(c => c.Id == channelId);
      // An existing row with this id is returned unchanged, and the new handle is not attached to
      // it.
      if (existing is not null) return existing;
    }

    var channel = new CameraAudioChannel(channelId, name, deviceId, handle);
    // Dormant settings are consumed, so a later `Unregister` writes a fresh copy.
    if (_dormantCameraConfigs.Remove(channelId, out var config)) ApplyConfigToChannel(channel, config);
    lock (_pendingCaptureGate)
    {
      ObjectDisposedException.ThrowIf(_disposed, this);
      _channels.Add(channel);
    }

    RaiseChanged(NotifyCollectionChangedAction.Add, channel);
    return channel;
  }

  /// <summary>
  /// The owning camera left: the row's settings persist dormant, restored on
  /// re-attach, and the channel becomes unavailable.
  /// </summary>
  public void Unregister(string deviceId)
  {
    if (string.IsNullOrWhiteSpace(deviceId)) return;
    var channelId = AudioRoutingIds.CameraSource(deviceId);
    CameraAudioChannel channel;
    lock (_pendingCaptureGate)
    {
      if (_disposed) return;
      var index = _channels.FindIndex(candidate => candidate.Id == channelId);
      if (index < 0 || _channels[index] is not CameraAudioChannel found) return;
      channel = found;
      _channels.RemoveAt(index);
    }

    try { ChannelRemoving?.Invoke(channel); }
    catch (Exception error)
    { System.Diagnostics.Trace.TraceWarning($"[AudioMixerService] ChannelRemoving handler failed for camera channel {channelId}: {error}"); }
    // The config is captured before the row is made unavailable and its filters are retired.
    _dormantCameraConfigs[channelId] = ConfigOf(channel);
    channel.IsAvailable = false;
    RetireChannelFilters(channel);
    RaiseChanged(NotifyCollectionChangedAction.Remove, channel);
    Save();
  }

  private IAudioCaptureHandle? TryCreateHandle(AudioEndpointIdentity identity)
  {
    // Every failure, including one from a disposed mixer, becomes null.
    try { return CreateHandle(identity); }
    catch (Exception) { return null; }
  }

  private IAudioCaptureHandle CreateHandle(AudioEndpointIdentity identity)
  {
    lock (_pendingCaptureGate)
      ObjectDisposedException.ThrowIf(_disposed, this);
    // Retired handles of the same source are torn down before the new one opens, so two
    // generations never overlap.
    RetryRetiredCaptureHandles(identity);
    var handle = _factory.CreateCaptureProvider(identity);
    lock (_pendingCaptureGate)
      _captureHandleIdentities.Add(handle, identity);
    return handle;
  }

  private void DisposeHandleOf(IAudioChannel ch)
  {
    IAudioCaptureHandle? handle;
    lock (_pendingCaptureGate)
    {
      handle = (ch as CaptureAudioChannel)?.Handle;
      // The handle is marked retired before the lock is released. If Stop/Dispose then throws, it
      // stays queued for `RetryRetiredCaptureHandles`.
      if (handle is not null && _captureHandleIdentities.ContainsKey(handle))
      {
        _retiredCaptureHandles.Add(handle);
        lock (RetainedCleanupGate)
          RetainedCleanupOwners.Add(this);
      }

      if (ch is AudioChannelBase channel)
        channel.IsAvailable = false;
      if (ch is CaptureAudioChannel capture)
        capture.Handle = null;
    }

    if (handle is not null) StopAndDisposeCaptureHandle(handle);
  }

  private void StopAndDisposeCaptureHandle(IAudioCaptureHandle handle)
  {
    lock (_pendingCaptureGate)
    {
      // Handles not in the identity map are ignored, so disposing the same handle again is a
      // no-op.
      if (!_captureHandleIdentities.ContainsKey(handle)) return;

      _retiredCaptureHandles.Add(handle);
      if (!_captureCleanupInProgress.Add(handle))
        throw new InvalidOperationException("Capture cleanup is already owned by another operation.");
    }

    Exception? handleFailure = null;
    // A failed Stop still lets Dispose run. Only a successful Dispose removes the handle from the
    // retired set and the identity map.
    try { handle.Stop(); }
    catch (Exception error) { handleFailure = error; }

    var disposed = false;
    try
    {
      handle.Dispose();
      disposed = true;
    }
    catch (Exception error)
    { handleFailure = CombineFailures(handleFailure, error, "Capture Stop and Dispose both failed."); }

    lock (_pendingCaptureGate)
    {
      _captureCleanupInProgress.Remove(handle);
      if (disposed)
      {
        _retiredCaptureHandles.Remove(handle);
        _captureHandleIdentities.Remove(handle);
      }

      lock (RetainedCleanupGate)
      {
        // The mixer stays in `RetainedCleanupOwners` exactly while it has retired handles left.
        if (_retiredCaptureHandles.Count == 0)
          RetainedCleanupOwners.Remove(this);
        else
          RetainedCleanupOwners.Add(this);
      }
    }

    if (handleFailure is not null)
      System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(handleFailure).Throw();
  }

  private void RetryRetiredCaptureHandles(AudioEndpointIdentity? identity = null)
  {
    IAudioCaptureHandle[] retained;
    lock (_pendingCaptureGate)
    {
      // A null identity selects every retired handle. Otherwise only handles of the same source,
      // per `SameCaptureSource`, are selected.
      retained = _retiredCaptureHandles
        .Where(handle => identity is null || SameCaptureSource(_captureHandleIdentities[handle], identity.Value))
        .ToArray();
    }

    Exception? failure = null;
    foreach (var handle in retained)
    {
      try { StopAndDisposeCaptureHandle(handle); }
      catch (Exception error)
      { failure = CombineFailures(failure, error, "Retired capture cleanup remains owned."); }
    }
    if (failure is not null)
      System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
  }

  private static Exception CombineFailures(Exception? primary, Exception additional, string message)
  {
    // With no earlier failure the new one is returned as is. With both, e.g. a save failure and
    // then a handle failure, both are wrapped in an `AggregateException` carrying the message.
    return primary is null ? additional : new AggregateException(message, primary, additional);
  }

  private void RaiseChanged(NotifyCollectionChangedAction action, IAudioChannel channel)
  {
    ChannelsChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(action, channel));
  }

  private void OnDevicesChanged()
  {
    if (_disposed) return;
    // Device events from other threads are posted to the owner context before reconciling.
    if (_syncCtx is not null && SynchronizationContext.Current != _syncCtx)
    {
      _syncCtx.Post(static state => ((AudioMixerService)state!).ReconcileDevicesChanged(), this);
      return;
    }
    ReconcileDevicesChanged();
  }

  private void ReconcileDevicesChanged(IAudioChannel? deferredChannel = null)
  {
    IAudioChannel[] channels;
    lock (_pendingCaptureGate)
    {
      if (_disposed) return;
      // Without a channel, every row is reconciled and the monitoring device is rechecked. With
      // one, only that row is reconciled, and only if it is still present.
      channels = deferredChannel is null
        ? _channels.ToArray()
        : _channels.Contains(deferredChannel) ? [deferredChannel] : [];
    }

    if (deferredChannel is null) ReconcileMonitoringDeviceChanged();

    foreach (var channel in channels)
    {
      if (channel is not CaptureAudioChannel capture
          || capture is ApplicationAudioChannel) continue;

      var resolved = TryResolveCaptureTarget(capture, out var device);
      lock (_pendingCaptureGate)
      {
        if (_disposed) return;
        if (!_channels.Contains(channel)) continue;
        // An inactive duplicate is kept unavailable until the row ahead of it leaves.
        if (IsPersistedDuplicateLocked(capture))
        {
          capture.IsAvailable = false;
          continue;
        }
        if (_captureAcquisitions.Contains(channel))
        {
          // A row already mid-acquisition is reconciled after the acquisition completes, in
          // `CompleteCaptureAcquisition`.
          _deferredCaptureReconciliations.Add(channel);
          continue;
        }
        // A running handle on a resolvable target is kept, and only the resolved device is
        // refreshed.
        if (resolved && HasRunningCaptureHandle(channel))
        {
          capture.SetResolvedDevice(device);
          if (_disposed || !_channels.Contains(channel)) continue;
          capture.IsAvailable = true;
          continue;
        }

        _captureAcquisitions.Add(channel);
      }

      try
      {
        if (capture.CaptureIdentity is { } oldIdentity)
          RetryRetiredCaptureHandles(oldIdentity);
        // The resolved device is cleared only when the endpoint is gone.
        DetachCaptureChannel(channel, device is null);
        if (!(resolved && capture.CaptureIdentity is { } newIdentity))
        {
          CompleteCaptureAcquisition(channel);
          continue;
        }

        capture.SetResolvedDevice(device);
        lock (_pendingCaptureGate)
        {
          if (_disposed || !_channels.Contains(channel))
          {
            CompleteCaptureAcquisition(channel);
            continue;
          }
        }

        var handle = TryCreateHandle(newIdentity);
        QueueCaptureHandleAttach(channel, handle, _syncCtx);
      }
      catch
      {
        CompleteCaptureAcquisition(channel);
        throw;
      }
    }
  }

  private bool IsPersistedDuplicateLocked(CaptureAudioChannel channel)
  {
    if (channel.CaptureIdentity is not { } identity) return false;
    // The earliest row with an identity wins. For rows A and B sharing a device, A reaches itself
    // first and returns false; B meets A first and returns true.
    foreach (var candidate in _channels)
    {
      if (ReferenceEquals(candidate, channel)) return false;
      if (candidate is CaptureAudioChannel active && active.CaptureIdentity == identity) return true;
    }

    return false;
  }

  private string? ResolveMonitoringDeviceId()
  {
    var selected = _store.Current.MonitoringDeviceId;
    if (!string.IsNullOrEmpty(selected))
      return ResolveDevice(selected, input: false)?.Path;

    return _devices.DefaultOutput?.Path;
  }

  private void ReconcileMonitoringDeviceChanged()
  {
    if (_disposed) return;

    var resolved = ResolveMonitoringDeviceId();
    if (string.Equals(_resolvedMonitoringDeviceId, resolved, StringComparison.Ordinal)) return;
    _resolvedMonitoringDeviceId = resolved;
    RaiseMonitoringDeviceChanged();
  }

  private void RaiseMonitoringDeviceChanged()
  {
    var subscribers = MonitoringDeviceChanged;
    if (subscribers is null) return;

    // Delivery stops between subscribers once the mixer is disposed.
    foreach (var subscriber in subscribers.GetInvocationList())
    {
      if (_disposed) return;
      ((Action)subscriber).Invoke();
    }
  }

  private void PublishStartedCaptureHandle(IAudioChannel channel, IAudioCaptureHandle? handle)
  {
    if (channel is CaptureAudioChannel capture)
    {
      capture.PublishStartedHandle(handle);
      return;
    }

    // A channel that cannot take a handle gets the handle disposed before the throw.
    if (handle is not null) StopAndDisposeCaptureHandle(handle);
    throw new InvalidOperationException($"Channel '{channel.Id}' does not accept a WASAPI capture handle.");
  }

  private void StartAndAttachCaptureHandle(IAudioChannel channel, IAudioCaptureHandle? handle)
  {
    // A null handle is still published, so the channel records that it has no capture.
    if (handle is null)
    {
      PublishStartedCaptureHandle(channel, null);
      return;
    }
    if (_disposed)
    {
      StopAndDisposeCaptureHandle(handle);
      PublishStartedCaptureHandle(channel, null);
      return;
    }
    // `StartCaptureHandle` has already disposed a handle that failed to start.
    if (!TryStartCaptureHandle(handle))
    {
      PublishStartedCaptureHandle(channel, null);
      return;
    }

    try
    {
      PublishStartedCaptureHandle(channel, handle);
    }
    catch (Exception error)
    {
      try
      {
        // Rollback goes through the channel if it already took the handle; otherwise the handle is
        // disposed directly.
        if (CaptureChannelOwnsHandle(channel, handle))
          DisposeHandleOf(channel);
        else
          DisposeUnpublishedCaptureHandle(handle);
      }
      catch (Exception rollbackError)
      { throw new AggregateException("Capture publication and rollback both failed.", error, rollbackError); }
      throw;
    }
  }

  private bool TryStartCaptureHandle(IAudioCaptureHandle handle)
  {
    try
    {
      StartCaptureHandle(handle);
      return true;
    }
    catch (Exception)
    {
      return false;
    }
  }

  private void StartCaptureHandle(IAudioCaptureHandle handle)
  {
    try
    {
      handle.Start();
      // A Start that returns without the running state counts as a failure. The handle is torn
      // down and the original error is rethrown with its stack.
      if (!handle.IsRunning)
        throw new InvalidOperationException("Capture handle Start returned without entering the running state.");
    }
    catch (Exception error)
    {
      try
      {
        StopAndDisposeCaptureHandle(handle);
      }
      catch (Exception rollbackError)
      { throw new AggregateException("Capture Start and failed-start cleanup both failed.", error, rollbackError); }
      System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
      // This line is never reached; it only satisfies the compiler's definite-throw check.
      throw;
    }
  }

  private void QueueCaptureHandleAttach(
    IAudioChannel channel,
    IAudioCaptureHandle? handle,
    SynchronizationContext? synchronizationContext)
  {
    // Handle creation failed, so there is nothing to attach and the acquisition simply ends.
    if (handle is null)
    {
      CompleteCaptureAcquisition(channel);
      return;
    }
    bool publishable;
    lock (_pendingCaptureGate)
      publishable = !_disposed && _channels.Contains(channel);
    if (!publishable)
    {
      CompleteCaptureAcquisition(channel);
      DisposeUnpublishedCaptureHandle(handle);
      return;
    }
    try { StartCaptureHandle(handle); }
    catch
    {
      CompleteCaptureAcquisition(channel);
      throw;
    }
    // The handle is registered as pending only after it started and the channel is still present,
    // so `Dispose` can take it over.
    lock (_pendingCaptureGate)
    {
      publishable = !_disposed && _channels.Contains(channel);
      if (publishable) _pendingCaptureHandles.Add(handle);
    }
    if (!publishable)
    {
      CompleteCaptureAcquisition(channel);
      DisposeUnpublishedCaptureHandle(handle);
      return;
    }

    if (synchronizationContext is null || SynchronizationContext.Current == synchronizationContext)
    {
      AttachStartedCaptureHandle();
      return;
    }

    try
    {
      synchronizationContext.Post(static state => ((Action)state!)(), new Action(AttachStartedCaptureHandle));
    }
    catch
    {
      // A post that throws withdraws the pending handle. It is disposed only when this code
      // removed it and not `Dispose`.
      CompleteCaptureAcquisition(channel);
      bool withdrawn;
      lock (_pendingCaptureGate)
        withdrawn = _pendingCaptureHandles.Remove(handle);
      if (withdrawn)
        DisposeUnpublishedCaptureHandle(handle);
      throw;
    }

    void AttachStartedCaptureHandle()
    {
      try
      {
        var disposalSelected = false;
        Exception? failure = null;
        lock (_pendingCaptureGate)
        {
          // Pending membership proves no other path, such as `Dispose`, has claimed this handle.
          var published = _pendingCaptureHandles.Contains(handle)
            && !_disposed && _channels.Contains(channel);
          if (published)
          {
            _pendingCaptureHandles.Remove(handle);
            try
            {
              var capture = (CaptureAudioChannel)channel;
              // The device is resolved again at attach time. An endpoint that vanished in the
              // meantime sends the handle to disposal.
              var resolved = TryResolveCaptureTarget(capture, out var device);
              capture.SetResolvedDevice(device);
              if (_disposed || !_channels.Contains(channel) || !resolved)
                disposalSelected = true;
              else
                PublishStartedCaptureHandle(channel, handle);
            }
            catch (Exception error)
            {
              failure = error;
              disposalSelected = !CaptureChannelOwnsHandle(channel, handle);
            }

            if (failure is null && !disposalSelected) return;
          }
          else if (_pendingCaptureHandles.Remove(handle))
            disposalSelected = true;
        }

        if (disposalSelected)
          DisposeUnpublishedCaptureHandle(handle);
        if (failure is not null)
          System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
      }
      finally
      {
        // The acquisition always ends here, which also runs any reconciliation deferred meanwhile.
        CompleteCaptureAcquisition(channel);
      }
    }
  }

  private void CompleteCaptureAcquisition(IAudioChannel channel)
  {
    lock (_pendingCaptureGate)
    {
      _captureAcquisitions.Remove(channel);
      // A deferred reconciliation runs only for a row that is still present while the mixer is
      // live, and only for that row.
      if (!_deferredCaptureReconciliations.Remove(channel) || _disposed || !_channels.Contains(channel))
        return;
    }

    if (_syncCtx is not null)
      _syncCtx.Post(static state =>
      {
        var (service, deferred) = ((AudioMixerService, IAudioChannel))state!;
        service.ReconcileDevicesChanged(deferred);
      }, (this, channel));
    else
      ReconcileDevicesChanged(channel);
  }

  /// <summary>
  /// Stops and disposes every started handle whose attach has not yet run.
  /// </summary>
  private void DisposePendingCaptureHandles()
  {
    IAudioCaptureHandle[] handles;
    lock (_pendingCaptureGate)
    {
      handles = [.. _pendingCaptureHandles];
      _pendingCaptureHandles.Clear();
    }

    Exception? failure = null;
    foreach (var handle in handles)
    {
      try { DisposeUnpublishedCaptureHandle(handle); }
      catch (Exception error)
      { failure = CombineFailures(failure, error, "Multiple pending capture handles failed teardown."); }
    }

    if (failure is not null)
      System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
  }

  private void DisposeUnpublishedCaptureHandle(IAudioCaptureHandle handle)
  {
    StopAndDisposeCaptureHandle(handle);
  }

  private void DetachCaptureChannel(IAudioChannel channel, bool clearResolvedDevice)
  {
    DisposeHandleOf(channel);
    if (clearResolvedDevice && channel is AudioChannelBase channelBase)
      channelBase.SetResolvedDevice(null);
  }

  private static bool HasRunningCaptureHandle(IAudioChannel channel)
  {
    // A capture row counts as running only if its handle reports IsRunning. Other rows fall back
    // to IsAvailable.
    return channel is CaptureAudioChannel capture
      ? capture.Handle?.IsRunning == true
      : channel.IsAvailable;
  }

  private static bool CaptureChannelOwnsHandle(IAudioChannel channel, IAudioCaptureHandle handle)
  {
    return channel is CaptureAudioChannel capture && ReferenceEquals(capture.Handle, handle);
  }

  private sealed class ApplicationCaptureState
  {
    /// <summary>
    /// The latest target reconciled from the catalog for this channel.
    /// </summary>
    internal ApplicationAudioTarget? Desired;
    /// <summary>
    /// The target of the handle that was published.
    /// </summary>
    internal ApplicationAudioTarget? Bound;
    /// <summary>
    /// The Ready target an acquisition is opening, visible to overlap checks.
    /// </summary>
    internal ApplicationAudioTarget? AcquiringTarget;
    /// <summary>
    /// Bumped on every desired-target change, so an acquisition publishes only while its revision
    /// still matches.
    /// </summary>
    internal long Revision;
    /// <summary>
    /// The `Stopwatch` timestamp before which no new acquisition starts. Zero means none is
    /// pending.
    /// </summary>
    internal long RetryAfter;
    /// <summary>
    /// Set when teardown failed while a handle of the same source survives. It keeps the identity
    /// reserved.
    /// </summary>
    internal bool CleanupBlocked;
    internal Task? Acquisition;

    public ApplicationCaptureState(ApplicationAudioChannel channel)
    {
      Channel = channel;
    }

    internal ApplicationAudioChannel Channel { get; }
  }
}
