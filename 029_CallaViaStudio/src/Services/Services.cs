/*
 * Manages the camera background choice (presets, manual image or media files, and solid,
 * transparent or blur fills) and turns each into a snapshot that renderers read from a shared
 * store. Every request starts a numbered operation that cancels the previous decode, and a result
 * is published only if its operation is still the newest. File decodes run one at a time through a
 * task chain. Their results are then applied on the synchronization context captured at
 * construction, where selections are written back to settings and observers are notified. Opened
 * media stays in a pending set until it is accepted or rejected, and replaced media is disposed in
 * order once its lifetime is drained.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.Camera.Shaders;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Providers;

namespace CallaVia.Studio.Services;

public sealed class CameraBackgroundService : ICameraBackgroundChangeSource, ICameraBackgroundSource, IDisposable
{
    /// <summary>
    /// Probed once per process; an exception type not listed in the filter escapes through
    /// IsReplacementSupported instead of producing false.
    /// </summary>
    private static readonly Lazy<bool> ReplacementCapability = new(ProbeReplacementCapability);

    private readonly AppSettings _settings;
    private readonly ICameraBackgroundDecoder _decoder;
    /// <summary>
    /// Captured from the constructing thread; when it is null, results and events are handled on
    /// whatever thread produces them.
    /// </summary>
    private readonly SynchronizationContext? _eventContext;
    /// <summary>
    /// Guards only the swap of _decodeTail, which keeps queue order equal to call order.
    /// </summary>
    private readonly Lock _decodeQueueGate = new();
    /// <summary>
    /// Completion of the most recently queued decode; each new decode waits on it before starting.
    /// </summary>
    private Task _decodeTail = Task.CompletedTask;
    /// <summary>
    /// Holds the published snapshot that TryGetCameraBackground reads.
    /// </summary>
    private readonly CameraBackgroundSnapshotStore _store = new();
    private readonly ICameraBackgroundMediaFactory _mediaFactory;
    /// <summary>
    /// Guards operation start, publication and disposal; _retirementGate is taken inside it when
    /// the owned media is replaced.
    /// </summary>
    private readonly Lock _operationGate = new();
    private CancellationTokenSource? _decodeCancellation;
    private string? _lastError;
    private CameraBackgroundFailedSelection? _failedSelection;
    /// <summary>
    /// What is actually shown. It can differ from CurrentSettings while a decode runs or after a
    /// failed selection.
    /// </summary>
    private CameraBackgroundSettings _effectiveSettings = CameraBackgroundSettings.Default;
    /// <summary>
    /// Incremented by each BeginOperation; an async result applies only if the number it received
    /// is still the current one.
    /// </summary>
    private long _operationVersion;
    /// <summary>
    /// Incremented for each published snapshot, so readers of the store can tell successive
    /// backgrounds apart.
    /// </summary>
    private long _snapshotVersion;
    /// <summary>
    /// Set to 1 while this service writes AppSettings.CameraBackground itself, so the resulting
    /// PropertyChanged is not replayed as an outside change.
    /// </summary>
    private int _suppressSettingsChange;
    /// <summary>
    /// An int so it can be read with Volatile.Read from any thread; it becomes 1 once Dispose has
    /// begun.
    /// </summary>
    private int _disposed;
    private EventHandler? _effectiveChanged;
    private readonly Lock _retirementGate = new();
    /// <summary>
    /// Media already scheduled for disposal; it keeps the same instance from being scheduled twice.
    /// </summary>
    private readonly HashSet<CameraBackgroundMedia> _retiredMedia = [];
    /// <summary>
    /// Media opened by a decode whose outcome is not settled yet; CompletePendingMedia or shutdown
    /// cleanup takes each one out.
    /// </summary>
    private readonly HashSet<CameraBackgroundMedia> _pendingMedia = [];
    /// <summary>
    /// Chain of disposal tasks, so retired media is disposed one at a time in retirement order.
    /// </summary>
    private Task _retirementTail = Task.CompletedTask;
    /// <summary>
    /// Media owned by the currently published snapshot, with its Failed event subscribed.
    /// </summary>
    private CameraBackgroundMedia? _media;

    public bool IsReplacementSupported => ReplacementCapability.Value;

    /// <summary>
    /// Creates one camera filter and disposes it at once. Success means the filter can be loaded;
    /// the listed load and platform failures are logged and reported as unsupported.
    /// </summary>
    private static bool ProbeReplacementCapability()
    {
        try
        {
            using var filter = CameraFilterCanon.Create();
            return true;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or InvalidOperationException or IOException or PlatformNotSupportedException)
        {
            DiagnosticsLogger.Warn("CameraBackground", "Camera filter capability unavailable: " + exception.Message);
            return false;
        }
    }

    public CameraBackgroundService(AppSettings settings)
        : this(settings, new CameraBackgroundDecoder())
    {
    }

    /// <summary>
    /// The decoder and media factory are parameters so they can be substituted, and the default
    /// factory is handed RetireMedia as its callback. After subscribing to settings changes, the
    /// constructor restores the stored background, which for image kinds starts an asynchronous
    /// decode.
    /// </summary>
    internal CameraBackgroundService(AppSettings settings, ICameraBackgroundDecoder decoder, ICameraBackgroundMediaFactory? mediaFactory = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _decoder = decoder ?? throw new ArgumentNullException(nameof(decoder));
        _mediaFactory = mediaFactory ?? new CameraBackgroundMediaFactory(RetireMedia);
        _eventContext = SynchronizationContext.Current;
        _settings.PropertyChanged += OnSettingsPropertyChanged;
        ApplyPersisted(_settings.CameraBackground);
    }

    /// <summary>
    /// All three events share one delegate field, so a handler added through any of them receives
    /// every notification.
    /// </summary>
    public event EventHandler? EffectiveChanged { add => _effectiveChanged += value; remove => _effectiveChanged -= value; }
    public event EventHandler? Changed { add => _effectiveChanged += value; remove => _effectiveChanged -= value; }
    event EventHandler? ICameraBackgroundChangeSource.BackgroundChanged { add => _effectiveChanged += value; remove => _effectiveChanged -= value; }
    public CameraBackgroundSettings CurrentSettings => _settings.CameraBackground;
    public CameraBackgroundSettings EffectiveSettings => Volatile.Read(ref _effectiveSettings);
    public string? EffectivePresetId => EffectiveSettings.PresetId;
    public string? LastError => Volatile.Read(ref _lastError);
    /// <summary>
    /// True while a failed selection is remembered; any successful publication clears it.
    /// </summary>
    public bool CanRetry => Volatile.Read(ref _failedSelection) is not null;

    /// <summary>
    /// For an id that is not in the catalog, returns a completed false task without decoding, after
    /// superseding any in-flight decode so it cannot overwrite the error. A known preset decodes
    /// its asset path under the identity "preset:" plus its id.
    /// </summary>
    public Task<bool> SelectPresetAsync(string presetId)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (!CameraBackgroundCatalog.TryGet(presetId, out var preset))
        {
            SupersedeOperationAndPublishError("background-preset-unknown", CameraBackgroundFailedSelection.Preset(presetId));
            return Task.FromResult(false);
        }
        return SelectImageAsync(CameraBackgroundSettings.PresetImage(preset.Id), preset.AssetPath, "preset:" + preset.Id);
    }

    public Task<bool> SelectManualImageAsync(string absolutePath)
        => SelectManualFileAsync(absolutePath);

    /// <summary>
    /// Paths recognised as media become a manualMedia intent and all others a manualImage intent.
    /// An ArgumentException raised while building the intent is reported as an invalid path, with a
    /// manual retry entry.
    /// </summary>
    public Task<bool> SelectManualFileAsync(string absolutePath)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        try
        {
            var intent = CameraBackgroundFileTypes.IsMedia(absolutePath)
                ? CameraBackgroundSettings.ManualMedia(absolutePath)
                : CameraBackgroundSettings.ManualImage(absolutePath);
            var path = intent.ManualImagePath ?? intent.ManualMediaPath!;
            return SelectImageAsync(intent, path, "manual:" + path);
        }
        catch (ArgumentException)
        {
            SupersedeOperationAndPublishError("background-path-invalid", CameraBackgroundFailedSelection.Manual(absolutePath));
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Routes on PresetId: a null id replays the stored manual path as a file selection, and any
    /// other id selects that preset again. With nothing remembered, it completes false.
    /// </summary>
    public Task<bool> RetryLastFailedAsync()
    {
        var failed = Volatile.Read(ref _failedSelection);
        if (failed is null)
            return Task.FromResult(false);
        return failed.PresetId is null ? SelectManualFileAsync(failed.ManualPath!) : SelectPresetAsync(failed.PresetId);
    }

    /// <summary>
    /// These setters apply at once without decoding, but each still starts an operation, so a
    /// decode in flight is cancelled and its result discarded.
    /// </summary>
    public void SetSolid(byte r, byte g, byte b, byte a = 255) => CommitImmediate(CameraBackgroundSettings.Solid(r, g, b, a));
    public void SetTransparent() => CommitImmediate(CameraBackgroundSettings.Transparent());
    public void SetBlur(double strength) => CommitImmediate(CameraBackgroundSettings.Blur(strength));
    public bool TryGetCameraBackground(out CameraBackgroundSnapshot snapshot) => _store.TryGetCameraBackground(out snapshot);

    /// <summary>
    /// Only the first call changes state. It marks the service disposed before anything else so
    /// every later IsCurrentOperation check fails, then cancels the active decode, disposes the
    /// store and retires the current media. The decode queue tail is then handed to a background
    /// cleanup that settles media still being opened.
    /// </summary>
    public void Dispose()
    {
        Task decodeTail;
        lock (_operationGate)
        {
            if (_disposed == 0)
            {
                Volatile.Write(ref _disposed, 1);
                _settings.PropertyChanged -= OnSettingsPropertyChanged;
                _decodeCancellation?.Cancel();
                _decodeCancellation?.Dispose();
                _decodeCancellation = null;
                _store.Dispose();
                ReplaceMediaOwner(null);
            }
        }

        lock (_decodeQueueGate)
            decodeTail = _decodeTail;

        ScheduleShutdownCleanup(decodeTail);
    }

    /// <summary>
    /// Reacts only to CameraBackground changes made outside this service while it is alive,
    /// replaying them as if they were loaded from storage.
    /// </summary>
    private void OnSettingsPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName != nameof(AppSettings.CameraBackground)
            || Volatile.Read(ref _suppressSettingsChange) != 0
            || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        ApplyPersisted(_settings.CameraBackground);
    }

    /// <summary>
    /// Image kinds first show the default settings as a placeholder and then decode in the
    /// background without being awaited. Every other kind, including a presetImage whose id is not
    /// in the catalog, is published directly; PublishEffective turns such an image-less presetImage
    /// into opaque black.
    /// </summary>
    private void ApplyPersisted(CameraBackgroundSettings settings)
    {
        if (settings.Kind is "manualImage" or "manualMedia")
        {
            var (operation, token) = BeginOperation(out _);
            PublishRestoringBackground(operation);
            var path = settings.ManualImagePath ?? settings.ManualMediaPath!;
            _ = ApplyPersistedImageAsync(settings, path, "manual:" + path, operation, token);
            return;
        }

        if (settings.Kind == "presetImage"
            && CameraBackgroundCatalog.TryGet(settings.PresetId, out CameraBackgroundPreset? preset))
        {
            var (operation, token) = BeginOperation(out _);
            PublishRestoringBackground(operation);
            _ = ApplyPersistedImageAsync(settings, preset.AssetPath, "preset:" + preset.Id, operation, token);
            return;
        }

        // Starts an operation even with nothing to decode, so an older pending decode is cancelled
        // and its late result ignored.
        var operationTransparent = BeginOperation(out _).Operation;
        lock (_operationGate)
        {
            if (IsCurrentOperation(operationTransparent))
                PublishEffective(settings, null, null);
        }
    }

    /// <summary>
    /// Follows the same decode-and-apply path as SelectImageAsync. The settings already hold this
    /// value, so nothing is written back and no result is returned.
    /// </summary>
    private async Task ApplyPersistedImageAsync(
        CameraBackgroundSettings settings,
        string path,
        string identity,
        long operation,
        CancellationToken token)
    {
        CameraBackgroundDecodeResult result;
        try
        {
            result = await DecodeSerializedAsync(path, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled decode belongs to a superseded operation, so nothing is published.
            return;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("CameraBackground", exception);
            // Other decode exceptions become a failure result, so the error branch below reports
            // them.
            result = CameraBackgroundDecodeResult.Failure("background-decode-exception:" + exception.GetType().Name);
        }

        var accepted = false;
        try
        {
            // This cheap check keeps stale results from posting work to the event context. It is
            // repeated under the lock because a newer operation can start in between.
            if (!IsCurrentOperation(operation))
                return;

            accepted = await InvokeOnEventContextAsync(() =>
            {
                lock (_operationGate)
                {
                    if (!IsCurrentOperation(operation))
                        return false;
                    // A persisted image that no longer decodes must fail closed instead
                    // of publishing the alpha-preserving camera as a fake background.
                    if ((result.Image is null && result.Media is null) || result.Media?.Error is not null)
                    {
                        // Preset failures are remembered for retry by id and manual failures by
                        // path.
                        PublishError(result.Error ?? result.Media?.Error?.Message ?? "background-decode-failed",
                            settings.PresetId is null ? CameraBackgroundFailedSelection.Manual(path) : CameraBackgroundFailedSelection.Preset(settings.PresetId));
                        return false;
                    }
                    PublishEffective(settings, result.Image, identity, result.Media);
                    return true;
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            // The decode result does not imply that the engine installed the
            // media. Retire only a source that arrived after its operation died.
            CompletePendingMedia(result.Media, accepted);
        }
    }

    /// <summary>
    /// Decodes the file for the requested intent. If its operation is still current when the result
    /// reaches the event context, it writes the intent to settings and publishes it. Returns true
    /// only when the result was published; cancellation, a superseded operation or a failed decode
    /// all return false.
    /// </summary>
    private async Task<bool> SelectImageAsync(CameraBackgroundSettings intent, string path, string identity)
    {
        var (operation, token) = BeginOperation(out _);
        CameraBackgroundDecodeResult result;
        try
        {
            result = await DecodeSerializedAsync(path, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("CameraBackground", exception);
            result = CameraBackgroundDecodeResult.Failure("background-decode-exception:" + exception.GetType().Name);
        }

        var accepted = false;
        try
        {
            if (!IsCurrentOperation(operation))
                return false;

            accepted = await InvokeOnEventContextAsync(() =>
            {
                lock (_operationGate)
                {
                    if (!IsCurrentOperation(operation))
                        return false;
                    // Decoding may complete after another intent was requested on
                    // the serialized queue. A stale result must not become current.
                    if ((result.Image is null && result.Media is null) || result.Media?.Error is not null)
                    {
                        PublishError(result.Error ?? result.Media?.Error?.Message ?? "background-decode-failed",
                            intent.PresetId is null ? CameraBackgroundFailedSelection.Manual(path) : CameraBackgroundFailedSelection.Preset(intent.PresetId));
                        return false;
                    }
                    // Suppression keeps this settings write from re-entering ApplyPersisted and
                    // starting a second decode of the same file.
                    Interlocked.Exchange(ref _suppressSettingsChange, 1);
                    try { _settings.CameraBackground = intent; }
                    finally { Volatile.Write(ref _suppressSettingsChange, 0); }
                    PublishEffective(intent, result.Image, identity, result.Media);
                    return true;
                }
            }).ConfigureAwait(false);
            return accepted;
        }
        finally
        {
            // Hands media that was not published to retirement; published media is owned through
            // ReplaceMediaOwner instead.
            CompletePendingMedia(result.Media, accepted);
        }
    }

    /// <summary>
    /// Swaps in its own completion as the new queue tail and then waits for the previous one, so
    /// decodes run strictly one after another in call order. The cancellation check after the wait
    /// lets a superseded request skip its decode. For example, with quick selections A, B and C, B
    /// waits for A and C waits for B; C's BeginOperation cancelled B's token, so B throws before
    /// opening its file.
    /// </summary>
    private async Task<CameraBackgroundDecodeResult> DecodeSerializedAsync(string path, CancellationToken cancellationToken)
    {
        var operationCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task previous;
        lock (_decodeQueueGate)
        {
            previous = _decodeTail;
            _decodeTail = operationCompletion.Task;
        }

        try
        {
            await previous.ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (CameraBackgroundFileTypes.IsMedia(path))
            {
                var mediaBackground = await _mediaFactory.OpenAsync(path, cancellationToken).ConfigureAwait(false);
                // Opened media is tracked as pending until the caller settles it, so shutdown can
                // still retire it if the caller has not.
                lock (_retirementGate)
                    _pendingMedia.Add(mediaBackground);
                return new CameraBackgroundDecodeResult(null, null, mediaBackground);
            }
            return await _decoder.DecodeAsync(path, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Completed in finally, even on cancellation or failure, so the next queued decode is
            // never blocked and the queued tasks never fault.
            operationCompletion.TrySetResult();
        }
    }

    /// <summary>
    /// Applies settings that need no decode. The version check under the lock catches a newer
    /// operation, or disposal, that slipped in after BeginOperation released the gate.
    /// </summary>
    private void CommitImmediate(CameraBackgroundSettings settings)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var operation = BeginOperation(out _).Operation;

        lock (_operationGate)
        {
            if (!IsCurrentOperation(operation))
                return;
            Interlocked.Exchange(ref _suppressSettingsChange, 1);
            try { _settings.CameraBackground = settings; }
            finally { Volatile.Write(ref _suppressSettingsChange, 0); }
            PublishEffective(settings, null, null);
        }
    }

    /// <summary>
    /// Under the operation lock, cancels and disposes the previous token source, installs a new
    /// one, and returns the next version with its token. It throws once the service is disposed, so
    /// no operation can start after Dispose.
    /// </summary>
    private (long Operation, CancellationToken Token) BeginOperation(out CancellationTokenSource cancellation)
    {
        lock (_operationGate)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            _decodeCancellation?.Cancel();
            _decodeCancellation?.Dispose();
            cancellation = new CancellationTokenSource();
            _decodeCancellation = cancellation;
            return (Interlocked.Increment(ref _operationVersion), cancellation.Token);
        }
    }

    private bool IsCurrentOperation(long operation) => Volatile.Read(ref _disposed) == 0 && Volatile.Read(ref _operationVersion) == operation;

    /// <summary>
    /// The new operation exists only to invalidate in-flight decodes, so their results cannot
    /// replace this error.
    /// </summary>
    private void SupersedeOperationAndPublishError(string error, CameraBackgroundFailedSelection failedSelection)
    {
        BeginOperation(out _);
        PublishError(error, failedSelection);
    }

    /// <summary>
    /// Runs the callback inline when no context was captured or the caller is already on it.
    /// Otherwise it posts the callback and completes the returned task with its result or
    /// exception.
    /// </summary>
    private Task<T> InvokeOnEventContextAsync<T>(Func<T> action)
    {
        if (_eventContext is null || SynchronizationContext.Current == _eventContext)
            return Task.FromResult(action());
        // A headless decoder must fail closed only by completing its own operation,
        // never by blocking behind or starving a newer UI selection.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _eventContext.Post(static state =>
        {
            var (action, completion) = ((Func<T>, TaskCompletionSource<T>))state!;
            try { completion.TrySetResult(action()); }
            catch (Exception exception) { completion.TrySetException(exception); }
        }, (action, completion));
        return completion.Task;
    }

    /// <summary>
    /// Publishes a new snapshot for the settings, records them as effective, clears any error and
    /// retry entry, and makes media the owned source; passing null retires the current media.
    /// </summary>
    private void PublishEffective(
        CameraBackgroundSettings settings,
        CameraBackgroundDecodedImage? image,
        string? imageIdentity,
        CameraBackgroundMedia? media = null)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;
        var version = Interlocked.Increment(ref _snapshotVersion);
        // Image kinds need both pixels and an identity, and manualMedia needs both the media and
        // an identity. For example, presetImage with a null image falls through to Solid(version,
        // 0, 0, 0, 255).
        var snapshot = settings.Kind switch
        {
            "transparent" => CameraBackgroundSnapshot.Transparent(version),
            "blur" => CameraBackgroundSnapshot.Blur(version, (float)settings.BlurStrength),
            "solid" => CameraBackgroundSnapshot.Solid(version, settings.ColorR, settings.ColorG, settings.ColorB, settings.ColorA),
            "manualImage" or "presetImage" when image is not null && imageIdentity is not null =>
                CameraBackgroundSnapshot.Image(version, imageIdentity, image.Width, image.Height, image.RgbaPixels),
            "manualMedia" when media is not null && imageIdentity is not null =>
                new CameraBackgroundMediaSnapshot(version, imageIdentity, media.FrameSource, media.TryAcquireLifetimeLease),
            _ => CameraBackgroundSnapshot.Solid(version, 0, 0, 0, 255)
        };
        _store.Publish(snapshot);
        Volatile.Write(ref _effectiveSettings, settings);
        Volatile.Write(ref _lastError, null);
        Volatile.Write(ref _failedSelection, null);
        ReplaceMediaOwner(media);
        // Media that already reports an error stays effective, but its error is published right
        // after, so observers receive two notifications.
        if (media?.Error is { } mediaError)
            PublishError(mediaError.Message, CameraBackgroundFailedSelection.Manual(settings.ManualMediaPath));
        RaiseEffectiveChanged();
    }

    /// <summary>
    /// Records the error and the retry target without touching the effective settings or the
    /// snapshot, so the previous background keeps showing. A null failed selection clears retry.
    /// </summary>
    private void PublishError(string error, CameraBackgroundFailedSelection? failedSelection = null)
    {
        Volatile.Write(ref _failedSelection, failedSelection);
        Volatile.Write(ref _lastError, error);
        DiagnosticsLogger.Warn("CameraBackground", error);
        RaiseEffectiveChanged();
    }

    /// <summary>
    /// Reads the delegate once, so a concurrent unsubscribe cannot change it mid-call. Off the
    /// captured context the notification is posted there. On it, observers run synchronously, in
    /// most publish paths while the caller still holds _operationGate.
    /// </summary>
    private void RaiseEffectiveChanged()
    {
        var handler = _effectiveChanged;
        if (handler is null)
            return;
        if (_eventContext is not null && SynchronizationContext.Current != _eventContext)
        {
            _eventContext.Post(static state =>
            {
                var (service, handler) = ((CameraBackgroundService, EventHandler))state!;
                service.NotifyObservers(handler);
            }, (this, handler));
            return;
        }
        NotifyObservers(handler);
    }

    /// <summary>
    /// Calls each subscriber separately and logs any exception, so one failing observer neither
    /// skips the others nor breaks the publishing code.
    /// </summary>
    private void NotifyObservers(EventHandler handler)
    {
        foreach (var observer in handler.GetInvocationList().Cast<EventHandler>())
        {
            try { observer(this, EventArgs.Empty); }
            catch (Exception exception) { DiagnosticsLogger.Error("CameraBackground", exception); }
        }
    }

    /// <summary>
    /// Shows the default settings while a stored image decodes, which also retires any media
    /// currently owned.
    /// </summary>
    private void PublishRestoringBackground(long operation)
    {
        lock (_operationGate)
        {
            if (IsCurrentOperation(operation))
                PublishEffective(CameraBackgroundSettings.Default, null, null);
        }
    }

    /// <summary>
    /// Remove returns false when shutdown cleanup has already taken the media, so it is not retired
    /// a second time here.
    /// </summary>
    private void CompletePendingMedia(CameraBackgroundMedia? media, bool accepted)
    {
        if (media is null)
            return;
        lock (_retirementGate)
        {
            if (_pendingMedia.Remove(media) && !accepted)
                RetireMedia(media);
        }
    }

    /// <summary>
    /// Not locked itself; every caller holds _operationGate. Passing the same instance does
    /// nothing, which keeps the Failed handler subscribed only once.
    /// </summary>
    private void ReplaceMediaOwner(CameraBackgroundMedia? next)
    {
        var previous = _media;
        if (ReferenceEquals(previous, next))
            return;
        _media = next;
        if (next is not null)
            next.Failed += OnMediaFailed;
        if (previous is not null)
        {
            previous.Failed -= OnMediaFailed;
            RetireMedia(previous);
        }
    }

    /// <summary>
    /// Moves the failure onto the thread pool, so the media's own thread does not take
    /// _operationGate inside its event.
    /// </summary>
    private void OnMediaFailed(CameraBackgroundMedia media, Exception error)
    {
        ThreadPool.QueueUserWorkItem(static state =>
        {
            state.Service.PublishMediaFailure(state.Media, state.Error);
        }, (Service: this, Media: media, Error: error), preferLocal: false);
    }

    /// <summary>
    /// Ignores failures from media that has since been replaced and failures that arrive after
    /// disposal.
    /// </summary>
    private void PublishMediaFailure(CameraBackgroundMedia media, Exception error)
    {
        lock (_operationGate)
        {
            if (Volatile.Read(ref _disposed) != 0 || !ReferenceEquals(media, _media))
                return;
            PublishError(error.Message, CameraBackgroundFailedSelection.Manual(EffectiveSettings.ManualMediaPath));
        }
    }

    /// <summary>
    /// Disposal waits for the task BeginRetirement returns. Only the first retirement of an
    /// instance appends it to the tail chain, so disposals run one after another on the thread
    /// pool; a repeat call only begins retirement again.
    /// </summary>
    private void RetireMedia(CameraBackgroundMedia media)
    {
        var lifetimeDrained = media.BeginRetirement();
        lock (_retirementGate)
        {
            if (!_retiredMedia.Add(media))
                return;
            // ContinueWith with no options runs after the previous entry whatever its outcome.
            // Unwrap makes the tail track the async body, not just its start.
            _retirementTail = _retirementTail.ContinueWith(async _ =>
            {
                await lifetimeDrained.ConfigureAwait(false);
                DisposeRetiredMedia(media);
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// The instance leaves _retiredMedia only after Dispose succeeds; if Dispose throws, it stays
    /// there and is never scheduled again.
    /// </summary>
    private void DisposeRetiredMedia(CameraBackgroundMedia media)
    {
        try
        {
            media.Dispose();
            lock (_retirementGate)
                _retiredMedia.Remove(media);
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error("CameraBackground", exception);
        }
    }

    /// <summary>
    /// Returns the chain as of this call; retirements queued later are not covered.
    /// </summary>
    internal Task WaitForMediaRetirementAsync()
    {
        lock (_retirementGate)
            return _retirementTail;
    }

    /// <summary>
    /// Waits at most two seconds before warning that a media open is still running, then still
    /// waits for the whole decode queue. Afterwards every media left pending is retired and
    /// cleared, so a late CompletePendingMedia finds nothing to retire, and the cleanup waits for
    /// all disposals.
    /// </summary>
    private void ScheduleShutdownCleanup(Task decodeTail) => _ = Task.Run(async () =>
    {
        if (!ReferenceEquals(await Task.WhenAny(decodeTail, Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(false), decodeTail))
            DiagnosticsLogger.Warn("CameraBackground", "Background media open is still draining after shutdown timeout.");
        try { await decodeTail.ConfigureAwait(false); }
        catch (Exception exception) { DiagnosticsLogger.Error("CameraBackground", exception); }
        lock (_retirementGate)
        {
            var discarded = _pendingMedia.ToArray();
            _pendingMedia.Clear();
            foreach (var item in discarded)
                RetireMedia(item);
        }
        try { await WaitForMediaRetirementAsync().ConfigureAwait(false); }
        catch (Exception exception) { DiagnosticsLogger.Error("CameraBackground", exception); }
    });
}

/// <summary>
/// Remembers a failed selection for retry. Preset fills only PresetId and Manual fills only
/// ManualPath, which may be null when the media path is unknown.
/// </summary>
internal sealed record CameraBackgroundFailedSelection(string? PresetId, string? ManualPath)
{
    internal static CameraBackgroundFailedSelection Preset(string id) => new(id, null);
    internal static CameraBackgroundFailedSelection Manual(string? path) => new(null, path);
}
