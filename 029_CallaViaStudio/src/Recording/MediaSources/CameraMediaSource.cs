/*
 * Presents one scene element's camera as a video-only media source whose frame provider reads a
 * swappable shared camera source through lambdas, so the provider follows a later RebindShared
 * without being rebuilt. Element, property and global-effect change events rebuild the filter
 * parameters, the AI effect demand and the active and showing leases held on the shared source. A
 * configuration version plus a count of in-flight publications let the provider tell when filter
 * parameters and LUT or mask assets are stable. Dispose releases leases, assets, the provider and
 * the device reference, and keeps going past individual failures.
 */
using System;
using System.Threading;

namespace CallaVia.Studio.Recording.MediaSources;

public sealed class CameraMediaSource : CallaVia.Studio.Engine.Interfaces.IMediaSource, IDisposable, CallaVia.Studio.Domain.Elements.IProvidersSource
{
    private readonly CallaVia.Studio.Domain.Elements.SceneElement _element;
    /// <summary>
    /// Volatile because the provider's lambdas read it from other threads while RebindShared swaps
    /// it under the lifecycle lock.
    /// </summary>
    private volatile CallaVia.Studio.Services.CameraSources.SharedCameraSource _shared;
    private Action _releaseDeviceRef;
    private readonly Action _onFrameReceived;
    private readonly CallaVia.Studio.Camera.Backgrounds.ICameraBackgroundChangeSource? _cameraBackgroundChangeSource;
    private readonly CallaVia.Studio.Engine.Providers.CameraFrameProvider _videoProvider;
    private readonly Lock _lifecycleLock = new Lock();
    private CallaVia.Studio.Services.CameraSources.CameraSourceActivityLease? _activeLease;
    private CallaVia.Studio.Services.CameraSources.CameraSourceActivityLease? _showingLease;
    private readonly Lock _paramsLock = new Lock();
    private CallaVia.Studio.Camera.Shaders.GpuFilterParams _params = CallaVia.Studio.Camera.Shaders.GpuFilterParams.Default;
    /// <summary>
    /// Incremented at the start of each RebuildParams, so a reader can detect that a rebuild ran
    /// between two reads.
    /// </summary>
    private long _filterConfigurationVersion;
    private volatile bool _filterAssetsReady;
    /// <summary>
    /// Count of rebinds and property updates in progress; while it is above zero,
    /// GetFilterConfigurationVersion reports -1.
    /// </summary>
    private int _filterPublicationsPending;
    private volatile CallaVia.Studio.Camera.Shaders.CubeLutData? _lutData;
    private volatile CallaVia.Studio.Camera.Shaders.MaskOverlayData? _maskData;
    private string? _loadedLutPath;
    private string? _loadedMaskPath;
    private readonly Action _propsChangedHandler;
    private readonly Action<CallaVia.Studio.Domain.Elements.SceneElement, string> _elementChangedHandler;
    private volatile bool _disposed;
    public CallaVia.Studio.Engine.Interfaces.MediaCapabilities Capabilities { get { return CallaVia.Studio.Engine.Interfaces.MediaCapabilities.Video; } }
    public CallaVia.Studio.Engine.SceneGraph.IFrameSource? VideoProvider { get { return _videoProvider; } }
    public CallaVia.Studio.Audio.IAudioProvider? AudioProvider { get { return null; } }
    /// <summary>
    /// Subscriptions are discarded because the provider objects exposed here never change for this
    /// instance.
    /// </summary>
    public event Action ProvidersChanged { add { } remove { } }
    public CallaVia.Studio.Services.CameraSources.SharedCameraSource Shared { get { return _shared; } }
    public CameraMediaSource(CallaVia.Studio.Domain.Elements.SceneElement element, CallaVia.Studio.Services.CameraSources.SharedCameraSource shared, Action releaseDeviceRef, Action? onFrameReceived = null, CallaVia.Studio.Camera.Backgrounds.ICameraBackgroundSource? cameraBackgroundSource = null)
    {
        _element = element ?? throw new ArgumentNullException("element");
        _shared = shared ?? throw new ArgumentNullException("shared");
        _releaseDeviceRef = releaseDeviceRef ?? throw new ArgumentNullException("releaseDeviceRef");
        _onFrameReceived = onFrameReceived;
        // Only a background source that also raises change events is subscribed to, but the
        // provider still receives the full source.
        _cameraBackgroundChangeSource = cameraBackgroundSource as CallaVia.Studio.Camera.Backgrounds.ICameraBackgroundChangeSource;
        // Runs before the provider is created, so GetParams already returns built parameters on
        // the provider's first call.
        RebuildParams();
        _videoProvider = new CallaVia.Studio.Engine.Providers.CameraFrameProvider(_shared.DeviceId, () => _shared, () => _shared.FrameVersion, GetParams, () => _shared.CurrentIsFullRange, () => _shared.CurrentIsBt709, () => _lutData, () => _maskData, _shared, cameraBackgroundSource, GetFilterConfigurationVersion, () => _shared.IsFrameUnavailable);
        _videoProvider.BindCpuReadbackSource(_shared);
        _shared.FrameArrived += OnSharedFrameArrived;
        if (_cameraBackgroundChangeSource != null) _cameraBackgroundChangeSource.BackgroundChanged += OnCameraBackgroundChanged;
        _propsChangedHandler = OnElementPropertiesChanged;
        if (_element.Properties != null) _element.Properties.Changed += _propsChangedHandler;
        _elementChangedHandler = OnElementChanged;
        try
        {
            CallaVia.Studio.Domain.Elements.CameraProperties? initialProps = _element.GetProperties<CallaVia.Studio.Domain.Elements.CameraProperties>();
            UpdateAiDemand();
            // Missing camera properties count as enabled, so a null properties object still
            // acquires the active lease and, if the element is visible, the showing lease.
            if (initialProps?.IsEnabled ?? true)
            {
                _activeLease = _shared.AcquireActive();
                if (_element.IsVisible) _showingLease = _shared.AcquireShowing();
            }
            _element.ElementChanged += _elementChangedHandler;
            CallaVia.Studio.Camera.GlobalCameraEffectState.Changed += OnElementPropertiesChanged;
        }
        catch (Exception exception)
        {
            // Undoes the partial setup in turn, with each step in its own try, so one failing step
            // does not skip the rest; cleanup errors are thrown together with the original one,
            // and otherwise the original is rethrown.
            Exception? cleanupFailure = null;
            try { _shared.RemoveAiEffects(this); }
            catch (Exception cleanupException) { AccumulateCleanupFailure(cleanupException, ref cleanupFailure); }
            try { _showingLease?.Dispose(); }
            catch (Exception cleanupException) { AccumulateCleanupFailure(cleanupException, ref cleanupFailure); }
            _showingLease = null;
            try { _activeLease?.Dispose(); }
            catch (Exception cleanupException) { AccumulateCleanupFailure(cleanupException, ref cleanupFailure); }
            _activeLease = null;
            if (_element.Properties != null) _element.Properties.Changed -= _propsChangedHandler;
            if (_cameraBackgroundChangeSource != null) _cameraBackgroundChangeSource.BackgroundChanged -= OnCameraBackgroundChanged;
            _shared.FrameArrived -= OnSharedFrameArrived;
            try { _videoProvider.Dispose(); }
            catch (Exception cleanupException) { AccumulateCleanupFailure(cleanupException, ref cleanupFailure); }
            if (cleanupFailure != null) throw new AggregateException("Camera element initialization and cleanup failed.", exception, cleanupFailure);
            throw;
        }
    }

    /// <summary>
    /// Moves this element to another shared camera source and takes ownership of
    /// releaseNewDeviceRef, which is invoked on every path where the new source is not kept:
    /// rejection, or failure before the switch.
    /// </summary>
    public void RebindShared(CallaVia.Studio.Services.CameraSources.SharedCameraSource newShared, Action releaseNewDeviceRef)
    {
        ArgumentNullException.ThrowIfNull(newShared);
        ArgumentNullException.ThrowIfNull(releaseNewDeviceRef);
        CallaVia.Studio.Services.CameraSources.SharedCameraSource? previous = null;
        Action? previousReleaseDeviceRef = null;
        CallaVia.Studio.Services.CameraSources.CameraSourceActivityLease? previousActiveLease = null;
        CallaVia.Studio.Services.CameraSources.CameraSourceActivityLease? previousShowingLease = null;
        CallaVia.Studio.Services.CameraSources.CameraSourceActivityLease? nextActiveLease = null;
        CallaVia.Studio.Services.CameraSources.CameraSourceActivityLease? nextShowingLease = null;
        bool rejected;
        bool switched = false;
        try
        {
            lock (_lifecycleLock)
            {
                // Rebinding to the same source or after Dispose is rejected; only the new
                // reference is released afterwards.
                rejected = _disposed || ReferenceEquals(_shared, newShared);
                if (!rejected)
                {
                    // Keeps the filter version at -1 for the whole switch, until the finally block
                    // below decrements it.
                    Interlocked.Increment(ref _filterPublicationsPending);
                    _videoProvider.ResetFilterReadiness();
                    if (_element.GetProperties<CallaVia.Studio.Domain.Elements.CameraProperties>()?.IsEnabled ?? true)
                    {
                        // New leases are acquired before any field changes, so a failure here
                        // leaves the old binding fully in place.
                        nextActiveLease = newShared.AcquireActive();
                        if (_element.IsVisible) nextShowingLease = newShared.AcquireShowing();
                    }
                    previous = _shared;
                    previousReleaseDeviceRef = _releaseDeviceRef;
                    previousActiveLease = _activeLease;
                    previousShowingLease = _showingLease;
                    _videoProvider.BindCpuReadbackSource(newShared);
                    previous.FrameArrived -= OnSharedFrameArrived;
                    _shared = newShared;
                    _releaseDeviceRef = releaseNewDeviceRef;
                    _activeLease = nextActiveLease;
                    _showingLease = nextShowingLease;
                    // Cleared once the fields own the leases, so the catch block below does not
                    // dispose leases that are now in use.
                    nextActiveLease = null;
                    nextShowingLease = null;
                    switched = true;
                    _videoProvider.RebindD3D11Source(newShared.DeviceId, newShared);
                    newShared.FrameArrived += OnSharedFrameArrived;
                }
            }
        }
        catch
        {
            _filterAssetsReady = false;
            Interlocked.Decrement(ref _filterPublicationsPending);
            nextShowingLease?.Dispose();
            nextActiveLease?.Dispose();
            if (switched)
            {
                // The new binding now belongs to the fields and is released by Dispose, so the
                // previous binding is released here instead.
                try { previous!.RemoveAiEffects(this); }
                finally { ReleasePreviousBinding(previousShowingLease, previousActiveLease, previousReleaseDeviceRef); }
            }
            else releaseNewDeviceRef();
            throw;
        }
        // The rejection is handled outside the lock so the caller's release callback never runs
        // while the lifecycle lock is held.
        if (rejected)
        {
            releaseNewDeviceRef();
            return;
        }
        try
        {
            // The previous source's AI effects are removed before the parameters and AI demand are
            // rebuilt against the new source.
            previous!.RemoveAiEffects(this);
            lock (_lifecycleLock)
            {
                RebuildParams();
                UpdateAiDemand();
            }
        }
        catch
        {
            _filterAssetsReady = false;
            throw;
        }
        finally
        {
            Interlocked.Decrement(ref _filterPublicationsPending);
            // Runs on success and on failure of the rebuild, so the previous leases and device
            // reference are always released once the switch has happened.
            ReleasePreviousBinding(previousShowingLease, previousActiveLease, previousReleaseDeviceRef);
        }
    }

    /// <summary>
    /// Each nested finally makes the next release run even if an earlier one throws: showing lease,
    /// then active lease, then device reference. If more than one throws, the exception from the
    /// later step is the one that propagates.
    /// </summary>
    private static void ReleasePreviousBinding(CallaVia.Studio.Services.CameraSources.CameraSourceActivityLease? showingLease, CallaVia.Studio.Services.CameraSources.CameraSourceActivityLease? activeLease, Action? releaseDeviceRef)
    {
        try
        {
            showingLease?.Dispose();
        }
        finally
        {
            try { activeLease?.Dispose(); }
            finally { releaseDeviceRef?.Invoke(); }
        }
    }

    private CallaVia.Studio.Camera.Shaders.GpuFilterParams GetParams() { using (_paramsLock.EnterScope()) return _params; }
    /// <summary>
    /// Returns the version only when assets are ready, no publication is pending and no rebuild ran
    /// between the two reads. Example: first read 5, ready, pending 0, second read 5, so the result
    /// is 5; if RebuildParams runs in between, the second read is 6 and the result is -1.
    /// </summary>
    private long GetFilterConfigurationVersion()
    {
        long version = Volatile.Read(ref _filterConfigurationVersion);
        return _filterAssetsReady && Volatile.Read(ref _filterPublicationsPending) == 0 && version == Volatile.Read(ref _filterConfigurationVersion) ? version : -1;
    }

    private void OnElementChanged(CallaVia.Studio.Domain.Elements.SceneElement element, string propertyName)
    {
        // Only visibility and batch changes affect leases; other element changes are handled
        // through the properties event.
        if (propertyName != "IsVisible" && propertyName != "Batch")
        {
            return;
        }

        UpdateActivityLeases();
    }

    /// <summary>
    /// Decides lease changes under the lock but disposes released leases after it is left. Enabled
    /// or missing properties keep an active lease, and a showing lease only while the element is
    /// visible; disabled properties release both.
    /// </summary>
    private void UpdateActivityLeases()
    {
        CallaVia.Studio.Services.CameraSources.CameraSourceActivityLease? showingToDispose = null;
        CallaVia.Studio.Services.CameraSources.CameraSourceActivityLease? activeToDispose = null;
        lock (_lifecycleLock)
        {
            if (_disposed) return;
            if (_element.GetProperties<CallaVia.Studio.Domain.Elements.CameraProperties>()?.IsEnabled ?? true)
            {
                if (_activeLease == null)
                {
                    // A freshly acquired active lease means frames will come from a restarted
                    // source, so the provider's filter readiness is reset first.
                    _videoProvider.ResetFilterReadiness();
                    _activeLease = _shared.AcquireActive();
                }
                if (_element.IsVisible)
                {
                    if (_showingLease == null) _showingLease = _shared.AcquireShowing();
                }
                else
                {
                    showingToDispose = _showingLease;
                    _showingLease = null;
                }
            }
            else
            {
                showingToDispose = _showingLease;
                _showingLease = null;
                activeToDispose = _activeLease;
                _activeLease = null;
            }
        }

        showingToDispose?.Dispose();
        activeToDispose?.Dispose();
    }

    /// <summary>
    /// Rebuilds the filter parameters, AI demand and leases from the current properties. The
    /// pending counter keeps the filter version at -1 meanwhile, and any failure leaves the assets
    /// marked not ready. The nested UpdateAiDemand and UpdateActivityLeases re-enter the lifecycle
    /// lock on the same thread, which the Lock type allows.
    /// </summary>
    private void OnElementPropertiesChanged()
    {
        if (_disposed) return;
        Interlocked.Increment(ref _filterPublicationsPending);
        try
        {
            lock (_lifecycleLock)
            {
                // Readiness is reset only when this update is about to acquire a new active lease,
                // that is when none is held and the camera counts as enabled.
                if (_activeLease == null && (_element.GetProperties<CallaVia.Studio.Domain.Elements.CameraProperties>()?.IsEnabled ?? true))
                {
                    _videoProvider.ResetFilterReadiness();
                }
                RebuildParams();
                UpdateAiDemand();
                UpdateActivityLeases();
            }
        }
        catch
        {
            _filterAssetsReady = false;
            throw;
        }
        finally
        {
            Interlocked.Decrement(ref _filterPublicationsPending);
        }
    }

    private void UpdateAiDemand()
    {
        lock (_lifecycleLock)
        {
            if (_disposed) return;
            CallaVia.Studio.Domain.Elements.CameraProperties? props = _element.GetProperties<CallaVia.Studio.Domain.Elements.CameraProperties>();
            // Unlike the lease logic, missing properties count as disabled here, so a null
            // properties object removes this element's AI effects.
            if (props?.IsEnabled == true)
            {
                _shared.UpdateAiEffects(this, props.Effects, props.ResourceBasePath);
                return;
            }

            _shared.RemoveAiEffects(this);
        }
    }

    private void RebuildParams()
    {
        // Readiness is cleared and the version bumped before any work, so a concurrent reader gets
        // -1 until this rebuild ends; if properties are missing it returns with readiness still
        // false.
        _filterAssetsReady = false;
        Interlocked.Increment(ref _filterConfigurationVersion);
        CallaVia.Studio.Domain.Elements.CameraProperties? props = _element.GetProperties<CallaVia.Studio.Domain.Elements.CameraProperties>();
        if (props == null) return;
        CallaVia.Studio.Domain.Serialization.CameraEffectsDto effects = props.Effects;
        EnsureLutLoaded(props.AbsoluteLutFilePath);
        EnsureMaskLoaded(props.AbsoluteMaskFilePath);
        var (w, h) = _shared.GetCurrentFrameSize();
        var result = CallaVia.Studio.Services.CameraSources.CameraEffectsParamsBuilder.Build(effects, _lutData, _maskData, w, h);
        using (_paramsLock.EnterScope()) _params = result;
        // Ready when the LUT is disabled, has no path, or loaded, and the mask has no path or
        // loaded. Example: LUT enabled with a path to a missing file leaves _lutData null, so
        // readiness stays false.
        _filterAssetsReady = (effects.EnableLut == false || string.IsNullOrEmpty(props.AbsoluteLutFilePath) || _lutData != null)
                             && (string.IsNullOrEmpty(props.AbsoluteMaskFilePath) || _maskData != null);
    }

    private void EnsureLutLoaded(string? path)
    {
        // Paths compare case-insensitively, with null treated as empty, so switching between null
        // and empty causes no reload.
        if (string.Equals(path ?? "", _loadedLutPath ?? "", StringComparison.OrdinalIgnoreCase)) return;
        // The path is recorded before loading, so a missing file or a failed parse is not retried
        // until the path changes.
        _loadedLutPath = path;
        CallaVia.Studio.Camera.Shaders.CubeLutData? old = _lutData;
        // The field is cleared before the old LUT is disposed, so the provider's lambda reads null
        // instead of the instance being disposed.
        _lutData = null;
        old?.Dispose();
        if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
        {
            try { _lutData = CallaVia.Studio.Camera.Shaders.CubeLutParser.LoadCubeFile(path); }
            catch (Exception ex) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("CameraMediaSource", "LUT load failed (" + path + "): " + ex.Message); }
        }
    }

    private void EnsureMaskLoaded(string? path)
    {
        // Same rules as the LUT: case-insensitive comparison, path recorded before loading, field
        // cleared before the old overlay is disposed.
        if (string.Equals(path ?? "", _loadedMaskPath ?? "", StringComparison.OrdinalIgnoreCase)) return;
        _loadedMaskPath = path;
        CallaVia.Studio.Camera.Shaders.MaskOverlayData? old = _maskData;
        _maskData = null;
        old?.Dispose();
        if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
        {
            try { _maskData = CallaVia.Studio.Camera.Shaders.MaskOverlayData.Load(path); }
            catch (Exception ex) { CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn("CameraMediaSource", "Mask load failed (" + path + "): " + ex.Message); }
        }
    }

    /// <summary>
    /// New camera frames and background changes both trigger the same frame-received callback, and
    /// neither does so after Dispose.
    /// </summary>
    private void OnSharedFrameArrived()
    {
        if (_disposed) return;
        _onFrameReceived?.Invoke();
    }

    private void OnCameraBackgroundChanged(object? sender, EventArgs eventArgs)
    {
        if (_disposed) return;
        _onFrameReceived?.Invoke();
    }

    public void Dispose()
    {
        // Unsubscribed before the disposed check because the event is static and would otherwise
        // keep invoking this instance; removing a handler that is not subscribed has no effect.
        CallaVia.Studio.Camera.GlobalCameraEffectState.Changed -= OnElementPropertiesChanged;
        CallaVia.Studio.Services.CameraSources.CameraSourceActivityLease? showingToDispose;
        CallaVia.Studio.Services.CameraSources.CameraSourceActivityLease? activeToDispose;
        lock (_lifecycleLock)
        {
            // Only the first call takes the leases out of the fields; later calls return here.
            if (_disposed) return;
            _disposed = true;
            showingToDispose = _showingLease;
            _showingLease = null;
            activeToDispose = _activeLease;
            _activeLease = null;
        }
        _element.ElementChanged -= _elementChangedHandler;
        _shared.FrameArrived -= OnSharedFrameArrived;
        if (_cameraBackgroundChangeSource != null) _cameraBackgroundChangeSource.BackgroundChanged -= OnCameraBackgroundChanged;
        if (_element.Properties != null) _element.Properties.Changed -= _propsChangedHandler;
        // Each cleanup step runs in its own try, so later steps still run, and the device
        // reference is released last. The collected failures are rethrown with their original
        // stack trace.
        Exception? cleanupFailure = null;
        try { _shared.RemoveAiEffects(this); }
        catch (Exception error) { AccumulateCleanupFailure(error, ref cleanupFailure); }

        try { _lutData?.Dispose(); }
        catch (Exception error) { AccumulateCleanupFailure(error, ref cleanupFailure); }
        _lutData = null;
        try { _maskData?.Dispose(); }
        catch (Exception error) { AccumulateCleanupFailure(error, ref cleanupFailure); }
        _maskData = null;
        try { _videoProvider.Dispose(); }
        catch (Exception error) { AccumulateCleanupFailure(error, ref cleanupFailure); }

        try { showingToDispose?.Dispose(); }
        catch (Exception error) { AccumulateCleanupFailure(error, ref cleanupFailure); }
        try { activeToDispose?.Dispose(); }
        catch (Exception error) { AccumulateCleanupFailure(error, ref cleanupFailure); }
        try { _releaseDeviceRef(); }
        catch (Exception error) { AccumulateCleanupFailure(error, ref cleanupFailure); }
        if (cleanupFailure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cleanupFailure).Throw();
    }

    /// <summary>
    /// Keeps the first error as it is and wraps later ones. Example: errors A, B and C produce
    /// AggregateException(AggregateException(A, B), C).
    /// </summary>
    private static void AccumulateCleanupFailure(Exception error, ref Exception? failure)
    {
        failure = failure == null ? error : new AggregateException(failure, error);
    }
}
