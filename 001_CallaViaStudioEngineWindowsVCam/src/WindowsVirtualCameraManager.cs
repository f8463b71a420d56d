/*
 * Runs a dynamic set of virtual cameras, one WindowsMfVirtualCameraBackend per sanitized channel
 * id, and fans CPU and GPU frames out to them. Add, remove, stop-all, pipeline-failure cleanup and
 * dispose change the _cameras, _transitions and _faulted dictionaries under _lock, then publish a
 * fresh immutable channel array. Frame paths read only that array while counted in
 * _fanOutInFlight. Backends taken out of the array are stopped or disposed after that counter
 * reaches zero. Pending per-channel tasks and the stop-all task make later callers wait and retry.
 * Backends whose cleanup threw stay in _faulted until a later disposal succeeds.
 */
using System.IO;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.VirtualCamera;
using CallaVia.Studio.VCamSource.Protocol;

namespace CallaVia.Studio.Engine.Windows.VCam;

/// <summary>
/// Windows-реализация <see cref="IVirtualCameraManager"/>. Владеет
/// жизненным циклом N независимых виртуальных камер, каждая — свой
/// <see cref="WindowsMfVirtualCameraBackend"/>. Кадры раздаются по каналам
/// через <see cref="FeedCpuChannels"/> и <see cref="PublishAllGpuFrames(long)"/>. Набор каналов динамический:
/// канал запускается через <see cref="AddCameraAsync"/> и
/// останавливается через <see cref="RemoveCameraAsync"/>.
/// </summary>
public sealed partial class WindowsVirtualCameraManager : IVirtualCameraManager, IDisposable
{
    /// <summary>
    /// Creates a backend for a sanitized channel id. It is called only in AddCameraAsync, after any
    /// stale or faulted backend for that id has been released.
    /// </summary>
    private readonly Func<string, WindowsMfVirtualCameraBackend> _backendFactory;
    /// <summary>
    /// Non-null while StopAllAsync owns all channels. Add and Remove wait on it, and
    /// pipeline-failure claims back off, so none of them interleaves with its cleanup.
    /// </summary>
    private Task? _stopAllTransition;
    /// <summary>
    /// Incremented on every snapshot rebuild, so a consumer comparing two ConsumerEpoch readings
    /// can tell that the channel set changed in between.
    /// </summary>
    private long _consumerEpoch;
    /// <summary>
    /// Cumulative telemetry updated with Interlocked and read by ReadCpuFanOutTelemetry. Requests
    /// count readback attempts, ready counts the attempts that returned pixels, and bytes sums
    /// their data lengths.
    /// </summary>
    private long _canvasReadbackRequestCount;
    private long _canvasReadbackReadyCount;
    private long _canvasReadbackByteCount;
    /// <summary>
    /// Filtered counts successful CpuFill frames. Fallback counts fills that declined or threw.
    /// Canvas counts canvas frames actually written to a channel.
    /// </summary>
    private long _filteredFrameCount;
    private long _filteredFallbackCount;
    private long _canvasFrameCount;
    /// <summary>
    /// Number of fan-out readers currently holding a snapshot. Lifecycle code waits for it to reach
    /// zero before stopping or disposing a backend it has removed from the snapshot.
    /// </summary>
    private int _fanOutInFlight;
    private readonly Lock _lock = new();
    /// <summary>
    /// Registered channels keyed by sanitized id. An entry is added only after StartAsync succeeded
    /// and IsRunning was confirmed.
    /// </summary>
    private readonly Dictionary<string, CameraEntry> _cameras = [];
    /// <summary>
    /// Presence of a key means Add, Remove or a pipeline-failure claim owns that channel. Other
    /// callers await the stored task and then re-read state.
    /// </summary>
    private readonly Dictionary<string, Task> _transitions = [];
    /// <summary>
    /// Holds backends whose stop or dispose threw. Add retries disposal before starting a new
    /// backend and refuses to start if that retry throws. Remove retries disposal too, and StopAll
    /// and Dispose each make one more attempt.
    /// </summary>
    private readonly Dictionary<string, WindowsMfVirtualCameraBackend> _faulted = [];
    // Иммутабельный снапшот-массив активных каналов — полная перестройка под _lock после каждой мутации _cameras.
    // Потоки раздачи кадров читают его без захвата _lock.
    private volatile CameraChannel[] _activeSnapshot = [];
    /// <summary>
    /// Set once under _lock by Dispose. Add checks it both before claiming a channel and again
    /// after the backend started, rolling the backend back if disposal happened meanwhile.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Raised with the channel id and the exception in three cases: from each backend's
    /// ErrorOccurred handler while subscribed, when a GPU publish throws, and after
    /// pipeline-failure cleanup.
    /// </summary>
    public event Action<string, Exception>? CameraError;

    /// <summary>
    /// A missing factory fails at construction rather than at the first AddCameraAsync.
    /// </summary>
    public WindowsVirtualCameraManager(Func<string, WindowsMfVirtualCameraBackend> backendFactory) =>
        _backendFactory = backendFactory ?? throw new ArgumentNullException(nameof(backendFactory));

    /// <summary>Есть хотя бы одна работающая камера.</summary>
    public bool HasAnyRunning
    {
        // Reads the volatile snapshot field once. A concurrent rebuild replaces the reference but
        // never alters the array being iterated. No fan-out registration is taken because only
        // IsRunning is inspected.
        get
        {
            // Читает иммутабельный снапшот без захвата _lock.
            CameraChannel[] snapshot = _activeSnapshot;
            for (int i = 0; i < snapshot.Length; i++)
            {
                if (snapshot[i].Backend.IsRunning)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>Информация об активных камерах.</summary>
    public IReadOnlyList<VCamCameraInfo> Cameras
    {
        // Copies under the lock into a fresh list, so callers get a consistent view rather than
        // the live dictionary.
        get
        {
            using Lock.Scope scope = _lock.EnterScope();
            List<VCamCameraInfo> result = new(_cameras.Count);
            foreach ((string id, CameraEntry entry) in _cameras)
            {
                result.Add(new VCamCameraInfo(id, entry.Config.DisplayName,
                    entry.Config.Width, entry.Config.Height, entry.Config.Fps));
            }

            return result;
        }
    }

    // Пока на канале висит транзакция, Add НЕ реанимирует камеру синхронно;
    // ждёт завершения транзакции и делает холодный старт на чистом слоте.
    public async Task<string> AddCameraAsync(VCamConfig config,
        VCamGpuCopyCallback? gpuCopyCallback = null, VCamCropPlan? crop = null,
        Func<VCamCpuFrameWriter, long, Nv12FrameMetadata, bool>? cpuFillCallback = null)
    {
        ArgumentNullException.ThrowIfNull(config);

        // The id derives from the display name, so two configs whose names sanitize to the same id
        // share one channel slot.
        string channelId = VCamProtocol.SanitizeChannelId(config.DisplayName);
        TaskCompletionSource transition;
        WindowsMfVirtualCameraBackend? faultedToRetry;
        CameraEntry? staleEntry;
        // Each pass does one of three things: returns the running channel, claims the slot under
        // the lock and breaks out, or awaits a pending StopAll or per-channel transaction. After
        // the await it loops again, because another caller may have taken the slot meanwhile.
        while (true)
        {
            Task waitFor;
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                Task? pending = _stopAllTransition;
                if (pending is not null)
                {
                    // A pending StopAll is checked before the per-channel state, so Add does not
                    // start a camera while StopAll is still tearing the old set down.
                    waitFor = pending;
                }
                else if (_cameras.TryGetValue(channelId, out CameraEntry? existing) && existing.Backend.IsRunning)
                {
                    // Идемпотентность: повтор с тем же именем возвращает тот же канал — иначе
                    // дубликат держался бы отдельным стейл-ресурсом. Stopped — fall through:
                    // старая запись снимается и освобождается перед новым стартом.
                    return channelId;
                }
                else if (_transitions.TryGetValue(channelId, out Task? pend) && pend is not null)
                {
                    waitFor = pend;
                }
                else
                {
                    // RunContinuationsAsynchronously keeps waiters' continuations off the thread
                    // that completes the transaction in the finally block.
                    transition = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    _transitions[channelId] = transition.Task;
                    // A faulted backend for this id moves into this transaction. It must be
                    // disposed successfully before a new backend may start.
                    _faulted.Remove(channelId, out faultedToRetry);
                    // A stopped entry for this id leaves _cameras and the snapshot here, and its
                    // backend is released before the new one starts.
                    if (_cameras.Remove(channelId, out staleEntry))
                    {
                        RebuildSnapshotUnderLock();
                    }

                    break;
                }
            }

            // Ожидание вне _lock: блокировку нельзя держать через await.
            await waitFor.ConfigureAwait(false);
        }

        WindowsMfVirtualCameraBackend? backend = null;
        Action<Exception>? handler = null;
        try
        {
            // The stale entry left the snapshot in the locked section above, so after quiescence
            // no frame writer can still use its backend. Its error handler is detached first so
            // shutdown errors are not reported through CameraError.
            if (staleEntry is not null)
            {
                staleEntry.Backend.ErrorOccurred -= staleEntry.ErrorHandler;
                try
                {
                    await WaitForFanOutQuiescenceAsync().ConfigureAwait(false);
                    if (staleEntry.Backend.IsRunning)
                    {
                        await staleEntry.Backend.StopAsync().ConfigureAwait(false);
                    }

                    staleEntry.Backend.Dispose();
                }
                catch (Exception ex)
                {
                    // A failed release puts the stale backend into _faulted and aborts the start.
                    // The next Add or Remove on this id retries its disposal.
                    lock (_lock)
                    {
                        _faulted[channelId] = staleEntry.Backend;
                    }

                    throw new InvalidOperationException($"Канал '{channelId}' удерживает ресурсы после сбоя cleanup; старт запрещён до успешного освобождения.", ex);
                }
            }

            // Retries disposal of a previously faulted backend. On failure the backend goes back
            // to _faulted and the start is refused.
            if (faultedToRetry is not null)
            {
                try
                {
                    faultedToRetry.Dispose();
                }
                catch (Exception ex)
                {
                    lock (_lock)
                    {
                        _faulted[channelId] = faultedToRetry;
                    }

                    throw new InvalidOperationException($"Канал '{channelId}' удерживает ресурсы после сбоя cleanup; старт запрещён до успешного освобождения.", ex);
                }
            }

            backend = _backendFactory(channelId);
            string capturedChannelId = channelId;
            // The handler captures the channel id so backend errors surface through CameraError
            // with that id. The same delegate instance is stored in the entry so later removal can
            // unsubscribe it.
            handler = ex => CameraError?.Invoke(capturedChannelId, ex);
            backend.ErrorOccurred += handler;
            await backend.StartAsync(config).ConfigureAwait(false);
            // StartAsync returning without IsRunning counts as failure. The throw routes into the
            // catch block, which stops and disposes the new backend.
            if (!backend.IsRunning)
            {
                throw new InvalidOperationException($"Виртуальная камера '{config.DisplayName}' не запустилась (см. журнал).");
            }

            bool disposedMeanwhile;
            // Dispose may have run while StartAsync was awaited, so the disposed check and the
            // registration share one locked section. A backend registered after Dispose had
            // already collected the entries would be left out of its cleanup.
            lock (_lock)
            {
                disposedMeanwhile = _disposed;
                if (!disposedMeanwhile)
                {
                    // Запись только ПОСЛЕ успешного Start: камера видна в Cameras ровно тогда, когда она реально работает.
                    _cameras[channelId] = new CameraEntry(backend, config, handler, gpuCopyCallback, crop, cpuFillCallback, new CpuFillRuntimeState());
                    RebuildSnapshotUnderLock();
                }
            }

            if (disposedMeanwhile)
            {
                throw new ObjectDisposedException(nameof(WindowsVirtualCameraManager),
                    $"Менеджер disposed во время старта камеры '{config.DisplayName}' — устройство откачено.");
            }

            backend = null; // владение передано менеджеру — rollback не откатывает его
            return channelId;
        }
        catch
        {
            // Rollback незарегистрированного backend'а (Start упал после создания — иначе устройство остаётся висеть).
            if (backend is not null)
            {
                // Отписка обработчика ошибок до освобождения backend'а.
                if (handler is not null)
                {
                    backend.ErrorOccurred -= handler;
                }

                try
                {
                    // Backend мог дойти до IsRunning — останов ДО Dispose.
                    if (backend.IsRunning)
                    {
                        await backend.StopAsync().ConfigureAwait(false);
                    }

                    backend.Dispose();
                }
                catch (Exception cleanupEx)
                {
                    // A failed rollback only logs and marks the channel Faulted. The original
                    // exception is still rethrown below.
                    lock (_lock) { _faulted[channelId] = backend; }
                    DiagnosticsLogger.Error(nameof(WindowsVirtualCameraManager), $"Add rollback канала '{channelId}' не смог освободить backend — канал Faulted: {cleanupEx.Message}");
                }
            }

            throw;
        }
        finally
        {
            lock (_lock)
            {
                // Runs on every exit from the claimed section, waking waiting Add, Remove and
                // StopAll callers. The key is removed before TrySetResult, so woken waiters never
                // see the finished transaction still registered. The idempotent early return
                // happens before the try and never reaches here.
                _transitions.Remove(channelId);
            }
            transition.TrySetResult();
        }
    }

    public async Task RemoveCameraAsync(string channelId)
    {
        ArgumentNullException.ThrowIfNull(channelId);

        CameraEntry? entry = null;
        WindowsMfVirtualCameraBackend? faultedToRetry = null;
        TaskCompletionSource transition;
        // Priority order: a pending StopAll, then a per-channel transaction, then a live entry,
        // then a faulted backend. An unknown id returns at once.
        while (true)
        {
            Task waitFor;
            lock (_lock)
            {
                Task? pending = _stopAllTransition;
                if (pending is not null)
                {
                    // StopAll идёт — его снимок уже взят, чужая транзакция не вклинивается в середину.
                    waitFor = pending;
                }
                else if (_transitions.TryGetValue(channelId, out Task? existing) && existing is not null)
                {
                    waitFor = existing;
                }
                else if (_cameras.TryGetValue(channelId, out CameraEntry? current))
                {
                    // Removing the entry and rebuilding the snapshot in one locked section hides
                    // the channel from new fan-out readers before its backend is touched.
                    transition = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    _transitions[channelId] = transition.Task;
                    _cameras.Remove(channelId);
                    entry = current;
                    RebuildSnapshotUnderLock();
                    break;
                }
                else if (_faulted.TryGetValue(channelId, out faultedToRetry))
                {
                    // The faulted backend leaves _faulted so this call owns it; if disposal throws
                    // again it is put back.
                    transition = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    _transitions[channelId] = transition.Task;
                    _faulted.Remove(channelId);
                    break;
                }
                else
                {
                    return;
                }
            }

            await waitFor.ConfigureAwait(false);
        }

        try
        {
                // The faulted branch has no live entry, so it ends here with a dispose-only retry
                // and no StopAsync.
                if (faultedToRetry is not null)
                {
                    try
                    {
                        faultedToRetry.Dispose();
                        return;
                    }
                    catch (Exception ex)
                    {
                        lock (_lock)
                        {
                            _faulted[channelId] = faultedToRetry;
                        }

                        throw new InvalidOperationException($"Канал '{channelId}' удерживает ресурсы после повторного сбоя cleanup.", ex);
                    }
                }

                try
                {
                    // Waits for readers of the old snapshot. If the wait throws, the backend is
                    // recorded as faulted so it stays reachable for a later retry.
                    await WaitForFanOutQuiescenceAsync().ConfigureAwait(false);
                }
                catch
                {
                    lock (_lock)
                    {
                        _faulted[channelId] = entry!.Backend;
                    }

                    throw;
                }

                // Unsubscribes before stopping so errors raised during shutdown do not reach
                // CameraError.
                entry!.Backend.ErrorOccurred -= entry.ErrorHandler;
                try
                {
                    await entry.Backend.StopAsync().ConfigureAwait(false);
                    entry.Backend.Dispose();
                }
                catch (Exception ex)
                {
                    // Unlike StopAll, a Stop or Dispose failure here marks the channel Faulted and
                    // also propagates to the caller.
                    lock (_lock)
                    {
                        _faulted[channelId] = entry.Backend;
                    }

                    DiagnosticsLogger.Error(nameof(WindowsVirtualCameraManager), $"Remove канала '{channelId}' не смог освободить backend — канал Faulted: {ex.Message}");
                    throw;
                }
        }
        finally
        {
            lock (_lock)
            {
                _transitions.Remove(channelId);
            }
            transition.TrySetResult();
        }
    }

    // StopAll — общая транзакция: дожидается всех поканальных транзакций, затем забирает все каналы;
    // Add и Remove ждут её снятия.
    public async Task StopAllAsync()
    {
        // Created before the loop but published only when the claim succeeds, so every waiter sees
        // one task for the whole StopAll.
        TaskCompletionSource stopAllTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        List<CameraEntry> entries;
        List<(string ChannelId, WindowsMfVirtualCameraBackend Backend)> faulted;
        while (true)
        {
            // A concurrent StopAll is awaited first, and then this one runs again on whatever
            // state remains. All per-channel transactions are awaited together before the claim is
            // retried.
            List<Task>? waitFor = null;
            lock (_lock)
            {
                Task? pending = _stopAllTransition;
                if (pending is not null)
                {
                    waitFor = [pending];
                }
                else if (_transitions.Count > 0)
                {
                    // Чужие транзакции доезжают до конца, затем снимок берётся заново.
                    waitFor = new List<Task>(_transitions.Values);
                }
                else
                {
                    // Sets _stopAllTransition and empties _cameras and _faulted in one locked
                    // section. Until the finally clears the task, Add and Remove wait and
                    // pipeline-failure claims are skipped.
                    _stopAllTransition = stopAllTcs.Task;
                    entries = new List<CameraEntry>(_cameras.Values);
                    _cameras.Clear();
                    faulted = new List<(string, WindowsMfVirtualCameraBackend)>(_faulted.Count);
                    foreach ((string channelId, WindowsMfVirtualCameraBackend backend) in _faulted)
                    {
                        faulted.Add((channelId, backend));
                    }

                    _faulted.Clear();
                    RebuildSnapshotUnderLock();
                    break;
                }
            }

            await Task.WhenAll(waitFor).ConfigureAwait(false);
        }

        try
        {
                try
                {
                    await WaitForFanOutQuiescenceAsync().ConfigureAwait(false);
                }
                catch
                {
                    // If the quiescence wait throws, every claimed backend goes back to _faulted
                    // under its id. That covers both the running ones and those already faulted,
                    // so a later Remove, StopAll or Dispose can retry them.
                    lock (_lock)
                    {
                        foreach (CameraEntry entry in entries)
                        {
                            _faulted[VCamProtocol.SanitizeChannelId(entry.Config.DisplayName)] = entry.Backend;
                        }

                        foreach ((string channelId, WindowsMfVirtualCameraBackend backend) in faulted)
                        {
                            _faulted[channelId] = backend;
                        }
                    }

                    throw;
                }

                // For each channel, a failed StopAsync is only logged and Dispose still runs. Only
                // a Dispose failure returns the backend to _faulted. Failures do not stop the
                // loop, so every claimed backend gets its attempt and StopAll does not throw for
                // them.
                foreach (CameraEntry entry in entries)
                {
                    entry.Backend.ErrorOccurred -= entry.ErrorHandler;
                    try
                    {
                        await entry.Backend.StopAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticsLogger.Warn(nameof(WindowsVirtualCameraManager),
                            $"StopAll: StopAsync канала '{VCamProtocol.SanitizeChannelId(entry.Config.DisplayName)}' сорвался (Dispose компенсирует): {ex.Message}");
                    }

                    try
                    {
                        entry.Backend.Dispose();
                    }
                    catch (Exception ex)
                    {
                        string chId = VCamProtocol.SanitizeChannelId(entry.Config.DisplayName);
                        lock (_lock) { _faulted[chId] = entry.Backend; }
                        DiagnosticsLogger.Error(nameof(WindowsVirtualCameraManager), $"StopAll: backend канала '{chId}' не освобождён — канал Faulted (retry на Dispose): {ex.Message}");
                    }
                }

                // Previously faulted backends get one more dispose attempt. A repeat failure puts
                // each back under its original id.
                foreach ((string channelId, WindowsMfVirtualCameraBackend backend) in faulted)
                {
                    try
                    {
                        backend.Dispose();
                    }
                    catch (Exception ex)
                    {
                        lock (_lock) { _faulted[channelId] = backend; }
                        DiagnosticsLogger.Error(nameof(WindowsVirtualCameraManager), $"StopAll: faulted-канал '{channelId}' повторно не освобождён: {ex.Message}");
                    }
                }
        }
        finally
        {
            lock (_lock)
            {
                // The field is cleared before the task completes, so woken Add and Remove callers
                // find no StopAll pending on their retry.
                _stopAllTransition = null;
            }
            stopAllTcs.TrySetResult();
        }
    }

    /// <inheritdoc />
    public void DeleteChannelBackingFiles(string channelId)
    {
        // Удаляет служебные файлы канала (управление, пиксели, метаданные, блокировка писателя).
        ArgumentException.ThrowIfNullOrEmpty(channelId);
        // Paths come from VCamProtocol for this id. Each file is tried independently, so one
        // locked or undeletable file does not stop removal of the rest.
        foreach (string path in new[]
                 {
                     VCamProtocol.ControlFilePathFor(channelId),
                     VCamProtocol.PixelsFilePathFor(channelId),
                     VCamProtocol.MetadataFilePathFor(channelId),
                     VCamProtocol.WriterLockFilePathFor(channelId),
                 })
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // Файл занят или не удаляется — пропускаем.
            }
        }
    }

    // ---------------------------------------------------------------
    // Вход и выход раздачи кадров: счётчик активных читателей
    // иммутабельного снапшота каналов.
    // ---------------------------------------------------------------

    /// <summary>Регистрирует читателя и возвращает текущий иммутабельный снапшот каналов.</summary>
    private CameraChannel[] EnterFanOut()
    {
        // The counter is incremented before the snapshot is read, so a reader is counted before it
        // can obtain the array. Every call is paired with ExitFanOut in a finally block.
        Interlocked.Increment(ref _fanOutInFlight);
        return _activeSnapshot;
    }

    /// <summary>Снимает регистрацию читателя снапшота.</summary>
    private void ExitFanOut()
    {
        Interlocked.Decrement(ref _fanOutInFlight);
    }

    /// <summary>Синхронно (спином) ждёт, пока все читатели снапшота выйдут из раздачи кадров.</summary>
    private void WaitForFanOutQuiescence()
    {
        // Synchronous variant for Dispose, which cannot await. SpinWait supplies the backoff until
        // the counter reaches zero.
        SpinWait spin = default;
        while (Volatile.Read(ref _fanOutInFlight) != 0)
        {
            spin.SpinOnce();
        }
    }

    /// <summary>Асинхронно ждёт выхода всех читателей снапшота, уступая поток (Yield) вместо долгого спина.</summary>
    private async Task WaitForFanOutQuiescenceAsync()
    {
        SpinWait spin = default;
        while (Volatile.Read(ref _fanOutInFlight) != 0)
        {
            // When SpinWait would start yielding or sleeping the thread, the loop resets it and
            // awaits Task.Yield instead. This hands the thread back to the scheduler between
            // checks.
            if (spin.NextSpinWillYield)
            {
                spin.Reset();
                await Task.Yield();
            }
            else
            {
                spin.SpinOnce();
            }
        }
    }

    /// <summary>
    /// Performs one CPU fan-out pass over a single snapshot. GPU-path channels are skipped, and
    /// every other channel first tries its CpuFill. Channels without a fill, or whose fill failed,
    /// get the shared canvas frame. The canvas is read at most once per pass: eagerly when some
    /// channel already needs it, otherwise at the first fill fallback.
    /// </summary>
    public VCamCpuFanOutResult FeedCpuChannels(
        VCamCurrentPresentationTimestampProvider currentPresentationTimestampProvider,
        VCamCpuCanvasFrameProvider canvasFrameProvider,
        Nv12FrameMetadata currentFrameMetadata = default)
    {
        ArgumentNullException.ThrowIfNull(currentPresentationTimestampProvider);
        ArgumentNullException.ThrowIfNull(canvasFrameProvider);
        CameraChannel[] snapshot = EnterFanOut();
        try
        {
            // Eager readback when some channel has no fill or its previous fill failed, since that
            // channel will probably need the canvas anyway.
            bool requiresCanvas = false;
            for (int i = 0; i < snapshot.Length; i++)
            {
                CameraChannel channel = snapshot[i];
                if (RequiresCanvasReadback(in channel))
                {
                    requiresCanvas = true;
                    break;
                }
            }

            bool canvasObserved = false;
            VCamCpuCanvasFrame observed = default;
            if (requiresCanvas)
            {
                canvasObserved = true;
                Interlocked.Increment(ref _canvasReadbackRequestCount);
                observed = canvasFrameProvider();
                if (observed.IsReady)
                {
                    Interlocked.Increment(ref _canvasReadbackReadyCount);
                    Interlocked.Add(ref _canvasReadbackByteCount, observed.Data.Length);
                }
            }

            // PTS берётся ПОСЛЕ чтения полотна.
            long canvasPts = currentPresentationTimestampProvider();
            int filteredFrameCount = 0;
            int canvasFrameCount = 0;
            VCamCpuFallbackReason fallbackReasons = VCamCpuFallbackReason.None;
            for (int i = 0; i < snapshot.Length; i++)
            {
                CameraChannel channel = snapshot[i];
                if (UsesGpu(in channel))
                {
                    continue;
                }

                if (TryPublishFilteredFrame(in channel, canvasPts, currentFrameMetadata,
                    out VCamCpuFallbackReason fillFallback))
                {
                    filteredFrameCount++;
                    continue;
                }

                // Example: three CPU channels, where the first fill succeeds, the second declines
                // and the third has no fill. The canvas was read eagerly because of the third, the
                // result reports Decline or NoFill, and one filtered frame plus up to two canvas
                // frames are produced.
                fallbackReasons |= fillFallback;
                if (!canvasObserved)
                {
                    canvasObserved = true;
                    Interlocked.Increment(ref _canvasReadbackRequestCount);
                    observed = canvasFrameProvider();
                    if (observed.IsReady)
                    {
                        Interlocked.Increment(ref _canvasReadbackReadyCount);
                        Interlocked.Add(ref _canvasReadbackByteCount, observed.Data.Length);
                    }
                }

                // A not-ready readback or incompatible geometry leaves the channel without a frame
                // this pass, and it is not counted.
                if (observed.IsReady && WriteCanvasFrame(in channel, in observed))
                {
                    canvasFrameCount++;
                    Interlocked.Increment(ref _canvasFrameCount);
                }
            }

            // When no readback was made, the status is SubmissionInterrupted rather than whatever
            // the default frame would report.
            return new VCamCpuFanOutResult(
                canvasPts,
                canvasObserved,
                canvasObserved ? observed.Status : Nv12ReadbackStatus.SubmissionInterrupted,
                filteredFrameCount,
                canvasFrameCount,
                fallbackReasons);
        }
        finally
        {
            ExitFanOut();
        }
    }

    public VCamCpuFanOutResult DrainCpuCanvasFrame(in VCamCpuCanvasFrame canvasFrame)
    {
        // Writes an already-read canvas frame to each channel that currently needs canvas
        // readback, without invoking any fill. The frame's own timestamp becomes the result's PTS.
        if (!canvasFrame.IsReady)
        {
            throw new ArgumentException("A terminal canvas drain requires owned ready pixels.",
                nameof(canvasFrame));
        }

        CameraChannel[] snapshot = EnterFanOut();
        try
        {
            return DrainCpuCanvasFrameCore(snapshot, in canvasFrame);
        }
        finally
        {
            ExitFanOut();
        }
    }

    private VCamCpuFanOutResult DrainCpuCanvasFrameCore(
        ReadOnlySpan<CameraChannel> snapshot,
        in VCamCpuCanvasFrame canvasFrame)
    {
        int canvasFrameCount = 0;
        bool readbackObserved = false;
        VCamCpuFallbackReason fallbackReasons = VCamCpuFallbackReason.None;
        foreach (CameraChannel channel in snapshot)
        {
            if (!RequiresCanvasReadback(in channel))
            {
                continue;
            }

            // Telemetry records one request, one ready result and the frame's bytes once per
            // drain, and only when at least one channel wanted the canvas.
            if (!readbackObserved)
            {
                readbackObserved = true;
                Interlocked.Increment(ref _canvasReadbackRequestCount);
                Interlocked.Increment(ref _canvasReadbackReadyCount);
                Interlocked.Add(ref _canvasReadbackByteCount, canvasFrame.Data.Length);
            }

            if (WriteCanvasFrame(in channel, in canvasFrame))
            {
                canvasFrameCount++;
                Interlocked.Increment(ref _canvasFrameCount);
                // A fill-less channel written from the canvas reports NoFill. A channel that
                // needed the canvas only because its last fill failed adds no reason here.
                if (channel.CpuFill is null)
                {
                    fallbackReasons |= VCamCpuFallbackReason.NoFill;
                }
            }
        }

        return new VCamCpuFanOutResult(canvasFrame.PresentationTimestampNs, readbackObserved,
            readbackObserved ? Nv12ReadbackStatus.Complete : Nv12ReadbackStatus.SubmissionInterrupted,
            0, canvasFrameCount, fallbackReasons);
    }

    // Проверка совместимости геометрии NV12-полотна с размерами канала и его кадрированием.
    private static bool IsCanvasGeometryCompatible(in CameraChannel channel, in VCamCpuCanvasFrame frame)
    {
        // NV12 needs even dimensions because chroma is subsampled 2x2. The data must hold a
        // Width*Height Y plane plus a Width*(Height/2) interleaved UV plane, computed in long to
        // avoid overflow. Example: 1920x1080 needs at least 2073600 + 1036800 = 3110400 bytes.
        int canvasWidth = channel.Config.Width;
        int canvasHeight = channel.Config.Height;
        if (!frame.IsReady
            || frame.Width <= 0
            || frame.Height <= 0
            || ((frame.Width | frame.Height | canvasWidth | canvasHeight) & 1) != 0
            || canvasWidth <= 0
            || canvasHeight <= 0
            || frame.Data.Length < (long)frame.Width * frame.Height + (long)frame.Width * (frame.Height / 2))
        {
            return false;
        }

        // Without a crop the channel takes the top-left region of the frame, so it only has to fit
        // inside it.
        if (channel.Crop is not { } crop)
        {
            return canvasWidth <= frame.Width && canvasHeight <= frame.Height;
        }

        // The crop origin must be even to stay on a chroma block boundary, its size must equal the
        // channel size exactly, and it must lie within the frame.
        if (crop.SrcX < 0 || crop.SrcY < 0
            || ((crop.SrcX | crop.SrcY) & 1) != 0
            || crop.SrcWidth != canvasWidth
            || crop.SrcHeight != canvasHeight
            || (long)crop.SrcX + canvasWidth > frame.Width
            || (long)crop.SrcY + canvasHeight > frame.Height)
        {
            return false;
        }

        // A crop flagged as full-frame is accepted only when it really covers the whole frame from
        // the origin.
        return !crop.IsFullFrame
               || (crop.SrcX == 0 && crop.SrcY == 0 && canvasWidth == frame.Width && canvasHeight == frame.Height);
    }

    // Пишет NV12-полотно (или его кроп) в общий буфер канала.
    private static unsafe bool WriteCanvasFrame(in CameraChannel channel, in VCamCpuCanvasFrame frame)
    {
        if (!IsCanvasGeometryCompatible(in channel, in frame))
        {
            return false;
        }

        // Offsets use the frame width as stride. The UV plane starts after the Y plane and has one
        // row per two luma rows, while interleaved UV keeps the byte column equal to srcX.
        // Example: a 1920x1080 frame cropped at (64,32) gives a Y offset of 32*1920+64 = 61504 and
        // a UV offset of 2073600+16*1920+64 = 2104384.
        int srcX = channel.Crop?.SrcX ?? 0;
        int srcY = channel.Crop?.SrcY ?? 0;
        long yOffset = (long)srcY * frame.Width + srcX;
        long uvOffset = (long)frame.Width * frame.Height + (long)(srcY / 2) * frame.Width + srcX;
        using System.Buffers.MemoryHandle pin = frame.Data.Pin();
        byte* basePtr = (byte*)pin.Pointer;
        return channel.Backend.WritePixels((IntPtr)(basePtr + yOffset), frame.Width,
            (IntPtr)(basePtr + uvOffset), frame.Width, frame.PresentationTimestampNs, frame.SourceMetadata);
    }

    // Реактор разводит кадр всем GPU-каналам снапшота.
    public void PublishAllGpuFrames(long ptsNs) =>
        PublishAllGpuFrames(ptsNs, null);

    /// <summary>
    /// Handles GPU-path channels only; CPU channels are served by FeedCpuChannels. A failure on one
    /// channel is reported and does not stop the loop over the rest.
    /// </summary>
    public void PublishAllGpuFrames(long ptsNs, Action<string>? consumeFailed, Nv12FrameMetadata sourceMetadata = default)
    {
        CameraChannel[] snapshot = EnterFanOut();
        try
        {
            for (int i = 0; i < snapshot.Length; i++)
            {
                CameraChannel channel = snapshot[i];
                if (UsesGpu(in channel))
                {
                    TryPublishGpuFrame(in channel, ptsNs, consumeFailed, sourceMetadata);
                }
            }
        }
        finally
        {
            ExitFanOut();
        }
    }

    private static void PublishConsumeFailureSafely(string channelId, Action<string>? consumeFailed)
    {
        if (consumeFailed is null)
        {
            return;
        }

        try
        {
            consumeFailed(channelId);
        }
        catch (Exception ex)
        {
            // A failing observer must not break frame publishing.
            DiagnosticsLogger.Error(nameof(WindowsVirtualCameraManager),
                $"VCam consume-failure observer threw for channel '{channelId}': {ex}");
        }
    }

    /// <summary>
    /// Changes whenever the snapshot is rebuilt; see RebuildSnapshotUnderLock.
    /// </summary>
    public long ConsumerEpoch => Volatile.Read(ref _consumerEpoch);

    public void ReportPipelineFailure(Exception exception, bool cpuOnly)
    {
        // Selects every channel, or only non-GPU channels when cpuOnly is set, from one snapshot.
        // The fan-out registration is released before teardown is scheduled.
        ArgumentNullException.ThrowIfNull(exception);
        List<CameraChannel> affected = [];
        CameraChannel[] snapshot = EnterFanOut();
        try
        {
            foreach (CameraChannel channel in snapshot)
            {
                if (!cpuOnly || !UsesGpu(in channel))
                {
                    affected.Add(channel);
                }
            }
        }
        finally
        {
            ExitFanOut();
        }

        SchedulePipelineFailure(affected, exception);
    }

    // Every affected channel leaves the live snapshot first; its backend is then
    // stopped and disposed in the background.
    private void SchedulePipelineFailure(List<CameraChannel> affected, Exception exception)
    {
        // Claiming runs synchronously on the caller's thread, so the affected channels leave the
        // snapshot before this method returns. Only stop, dispose and CameraError notification run
        // in the background.
        PipelineFailureClaim[] claims = ClaimPipelineFailureChannels(affected);
        if (claims.Length == 0)
        {
            return;
        }

        _ = Task.Run(() => CompletePipelineFailureAsync(claims, exception));
    }

    private PipelineFailureClaim[] ClaimPipelineFailureChannels(List<CameraChannel> affected)
    {
        if (affected.Count == 0)
        {
            return [];
        }

        List<PipelineFailureClaim> claims = new(affected.Count);
        using (_lock.EnterScope())
        {
            // Dispose or StopAll already own every channel, so no claim is made.
            if (_disposed || _stopAllTransition is not null)
            {
                return [];
            }

            for (int i = 0; i < affected.Count; i++)
            {
                CameraChannel snapshotChannel = affected[i];
                // A snapshot channel is skipped if another transaction owns it, if it is no longer
                // registered, or if its id now maps to a different backend. The last case arises
                // when the snapshot is older than the dictionary, such as after a Remove and
                // re-Add under the same id.
                if (_transitions.ContainsKey(snapshotChannel.ChannelId)
                    || !_cameras.TryGetValue(snapshotChannel.ChannelId, out CameraEntry? current)
                    || !ReferenceEquals(current.Backend, snapshotChannel.Backend))
                {
                    continue;
                }

                TaskCompletionSource transition = new(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                // Each claim registers a transaction just as Remove does, so Add and Remove on
                // this id wait until the cleanup finishes.
                _transitions[snapshotChannel.ChannelId] = transition.Task;
                _cameras.Remove(snapshotChannel.ChannelId);
                claims.Add(new PipelineFailureClaim(
                    snapshotChannel.ChannelId,
                    current,
                    transition));
            }

            if (claims.Count > 0)
            {
                RebuildSnapshotUnderLock();
            }
        }

        return claims.ToArray();
    }

    private async Task CompletePipelineFailureAsync(
        PipelineFailureClaim[] claims,
        Exception pipelineException)
    {
        // Tracks progress, so that if the loop is cut short, the claims not yet handled are
        // recorded as faulted instead of being dropped.
        int nextCleanupIndex = 0;
        try
        {
            try
            {
                // Waits for readers of the pre-claim snapshot before touching any backend.
                await WaitForFanOutQuiescenceAsync().ConfigureAwait(false);
                while (nextCleanupIndex < claims.Length)
                {
                    PipelineFailureClaim claim = claims[nextCleanupIndex];
                    claim.Entry.Backend.ErrorOccurred -= claim.Entry.ErrorHandler;
                    try
                    {
                        await claim.Entry.Backend.StopAsync().ConfigureAwait(false);
                        claim.Entry.Backend.Dispose();
                    }
                    catch (Exception cleanupEx)
                    {
                        // A per-channel failure is logged and recorded, then the loop moves on.
                        // The disposed check keeps a disposed manager's cleared _faulted from
                        // gaining new entries.
                        lock (_lock)
                        {
                            if (!_disposed)
                            {
                                _faulted[claim.ChannelId] = claim.Entry.Backend;
                            }
                        }

                        DiagnosticsLogger.Error(nameof(WindowsVirtualCameraManager),
                            $"Pipeline failure cleanup канала '{claim.ChannelId}' не освободил backend — канал Faulted: {cleanupEx.Message}");
                    }

                    nextCleanupIndex++;
                }
            }
            catch (Exception cleanupEx)
            {
                DiagnosticsLogger.Error(nameof(WindowsVirtualCameraManager),
                    $"Pipeline failure cleanup прерван до завершения всех каналов: {cleanupEx.Message}");

                while (nextCleanupIndex < claims.Length)
                {
                    PipelineFailureClaim claim = claims[nextCleanupIndex];
                    // An interrupted cleanup never permits Add to bypass an unresolved owner.
                    lock (_lock)
                    {
                        if (!_disposed)
                        {
                            // TryAdd keeps any entry already recorded for the id.
                            _faulted.TryAdd(claim.ChannelId, claim.Entry.Backend);
                        }
                    }

                    nextCleanupIndex++;
                }
            }
        }
        finally
        {
            // Transactions are cleared and completed only after every claimed backend has been
            // disposed or recorded as faulted, so a waiting Add sees the final state.
            lock (_lock)
            {
                for (int i = 0; i < claims.Length; i++)
                {
                    _transitions.Remove(claims[i].ChannelId);
                }
            }

            for (int i = 0; i < claims.Length; i++)
            {
                claims[i].Transition.TrySetResult();
            }
        }

        // Raised after the transactions complete, so a subscriber that reacts with AddCameraAsync
        // finds no pending transaction for the id.
        for (int i = 0; i < claims.Length; i++)
        {
            PublishCameraErrorSafely(claims[i].ChannelId, pipelineException);
        }
    }

    private void PublishCameraErrorSafely(string channelId, Exception exception)
    {
        // Each subscriber is invoked separately, so one throwing handler neither stops the others
        // nor escapes into frame publishing or cleanup.
        Action<string, Exception>? subscribers = CameraError;
        if (subscribers is null)
        {
            return;
        }

        foreach (Delegate subscriber in subscribers.GetInvocationList())
        {
            try
            {
                ((Action<string, Exception>)subscriber)(channelId, exception);
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Warn(nameof(WindowsVirtualCameraManager),
                    $"CameraError subscriber канала '{channelId}' бросил исключение: {ex.Message}");
            }
        }
    }

    /// <summary>True, если хоть один CPU-канал снапшота требует чтения полного полотна.</summary>
    public bool HasCanvasDependentCpuChannel
    { get
        {
            // Registers as a fan-out reader like the publishing paths. The answer reflects fill
            // state left by the most recent fills.
            CameraChannel[] snapshot = EnterFanOut();
            try
            {
                for (int i = 0; i < snapshot.Length; i++)
                {
                    CameraChannel channel = snapshot[i];
                    if (RequiresCanvasReadback(in channel))
                    {
                        return true;
                    }
                }

                return false;
            }
            finally
            {
                ExitFanOut();
            }
        } }

    /// <summary>
    /// Each counter is read atomically but not all six at one instant, so frames published during
    /// the read can make them slightly inconsistent.
    /// </summary>
    public VCamCpuFanOutTelemetrySnapshot ReadCpuFanOutTelemetry() =>
        new(
            Interlocked.Read(ref _canvasReadbackRequestCount),
            Interlocked.Read(ref _canvasReadbackReadyCount),
            Interlocked.Read(ref _canvasReadbackByteCount),
            Interlocked.Read(ref _filteredFrameCount),
            Interlocked.Read(ref _filteredFallbackCount),
            Interlocked.Read(ref _canvasFrameCount));

    /// <summary>
    /// A channel is on the GPU path only with a copy callback and a backend reporting Engaged.
    /// Capability is read on every call, so a channel can move between the GPU and CPU paths from
    /// one frame to the next.
    /// </summary>
    private static bool UsesGpu(in CameraChannel ch) =>
        ch.GpuCopy is not null && ch.Backend.ReadGpuCapability() == VCamGpuCapability.Engaged;

    // Диагностическая сводка маршрутов каналов (GPU/CPU).
    public string DescribeChannelPaths()
    {
        CameraChannel[] snapshot = EnterFanOut();
        try
        {
            if (snapshot.Length == 0)
            {
                return "0 channels";
            }

            int gpuCount = 0;
            List<string>? cpuList = null;
            for (int i = 0; i < snapshot.Length; i++)
            {
                CameraChannel ch = snapshot[i];
                if (UsesGpu(in ch))
                {
                    gpuCount++;
                }
                else
                {
                    // The CPU reason is either no copy callback, capability only Declared, or any
                    // other non-Engaged capability value.
                    string why = ch.GpuCopy is null
                        ? "no-publish"
                        : ch.Backend.ReadGpuCapability() == VCamGpuCapability.Declared ? "fs:NeedCpu" : "awaiting-consumer";
                    (cpuList ??= new List<string>(snapshot.Length)).Add($"{ch.ChannelId}:{why}");
                }
            }

            // Example: one GPU channel plus a channel "cam2" without a callback yields "gpu=1,
            // cpu=1 [cam2:no-publish]".
            return cpuList is null
                ? $"gpu={gpuCount}"
                : $"gpu={gpuCount}, cpu={cpuList.Count} [{string.Join("; ", cpuList)}]";
        }
        finally
        {
            ExitFanOut();
        }
    }

    /// <summary>Полная перестройка иммутабельного снапшота каналов под _lock — после КАЖДОЙ мутации _cameras.</summary>
    private void RebuildSnapshotUnderLock()
    {
        // Called under _lock after each mutation of _cameras. It builds a new array and publishes
        // it with one volatile write, never editing the published one, so readers holding the old
        // array keep a consistent view. Each descriptor gets a fresh VCamCpuFrameWriter over its
        // backend's WritePixels.
        CameraChannel[] next = new CameraChannel[_cameras.Count];
        int i = 0;
        foreach ((string channelId, CameraEntry entry) in _cameras)
        {
            next[i++] = new CameraChannel(channelId, entry.Backend, entry.Config, entry.GpuCopy, entry.Crop, entry.CpuFill, entry.CpuFillState, new VCamCpuFrameWriter(entry.Backend.WritePixels));
        }

        _activeSnapshot = next;
        // Смена состава каналов — новая эпоха потребителя.
        Interlocked.Increment(ref _consumerEpoch);
    }

    /// <summary>
    /// Synchronous shutdown. It marks the manager disposed, takes every entry and faulted backend
    /// under the lock, spins until fan-out readers leave, then disposes backends without calling
    /// StopAsync. Failures are only logged, and the backends are not kept anywhere afterwards. An
    /// Add still starting rolls itself back when it sees _disposed.
    /// </summary>
    public void Dispose()
    {
        List<CameraEntry> entries;
        List<WindowsMfVirtualCameraBackend> faulted;
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            entries = new List<CameraEntry>(_cameras.Values);
            _cameras.Clear();
            faulted = new List<WindowsMfVirtualCameraBackend>(_faulted.Values);
            _faulted.Clear();
            RebuildSnapshotUnderLock();
        }

        WaitForFanOutQuiescence();
        foreach (CameraEntry entry in entries)
        {
            entry.Backend.ErrorOccurred -= entry.ErrorHandler;
            try
            {
                entry.Backend.Dispose();
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Warn(nameof(WindowsVirtualCameraManager),
                    $"Dispose: backend не освобождён (утечка до конца процесса): {ex.Message}");
            }
        }

        foreach (WindowsMfVirtualCameraBackend backend in faulted)
        {
            try
            {
                backend.Dispose();
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(nameof(WindowsVirtualCameraManager),
                    $"Dispose: faulted-backend не освобождён (утечка до конца процесса): {ex.Message}");
            }
        }
    }

    /// <summary>
    /// ErrorHandler is the exact delegate subscribed to the backend so it can be removed later.
    /// CpuFillState is shared by reference with every snapshot descriptor built from this entry.
    /// </summary>
    private sealed record CameraEntry(WindowsMfVirtualCameraBackend Backend, VCamConfig Config,
        Action<Exception> ErrorHandler, VCamGpuCopyCallback? GpuCopy, VCamCropPlan? Crop,
        Func<VCamCpuFrameWriter, long, Nv12FrameMetadata, bool>? CpuFill,
        CpuFillRuntimeState CpuFillState);

    /// <summary>
    /// Records ownership of one channel taken out of _cameras by a pipeline failure. It holds the
    /// transaction that others await until cleanup completes.
    /// </summary>
    private sealed record PipelineFailureClaim(
        string ChannelId,
        CameraEntry Entry,
        TaskCompletionSource Transition);

    /// <summary>
    /// Immutable descriptor of one channel in the fan-out snapshot.
    /// </summary>
    private readonly record struct CameraChannel(
        string ChannelId,
        WindowsMfVirtualCameraBackend Backend,
        VCamConfig Config,
        VCamGpuCopyCallback? GpuCopy,
        VCamCropPlan? Crop,
        Func<VCamCpuFrameWriter, long, Nv12FrameMetadata, bool>? CpuFill,
        CpuFillRuntimeState CpuFillState,
        VCamCpuFrameWriter Writer);

    /// <summary>
    /// CanvasFallbackRequired is 1 after a fill declined or threw and 0 after a fill succeeded.
    /// Being a class, the state survives snapshot rebuilds, because each new descriptor references
    /// the same instance.
    /// </summary>
    private sealed class CpuFillRuntimeState
    {
        public int CanvasFallbackRequired;
    }

    internal VCamChannelFramePublisher? CreateFramePublisher(string channelId)
    {
        ArgumentException.ThrowIfNullOrEmpty(channelId);
        using Lock.Scope _ = _lock.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Returns null unless the id has a running entry. Every later publisher call resolves its
        // channel through FindPublisherChannel, which needs the same id, the ExpectedBackend
        // instance and a running backend.
        return _cameras.TryGetValue(channelId, out CameraEntry? entry) && entry.Backend.IsRunning
            ? new VCamChannelFramePublisher(this, channelId, entry.Backend, entry.Config)
            : null;
    }

    internal bool IsFramePublisherActive(VCamChannelFramePublisher publisher)
    {
        CameraChannel[] snapshot = EnterFanOut();
        // False once the channel was removed, re-added with another backend, or its backend
        // stopped.
        try { return FindPublisherChannel(snapshot, publisher) >= 0; } finally { ExitFanOut(); }
    }

    internal bool FramePublisherRequiresCanvasReadback(VCamChannelFramePublisher publisher)
    {
        CameraChannel[] snapshot = EnterFanOut();
        try
        {
            int index = FindPublisherChannel(snapshot, publisher);
            return index >= 0 && RequiresCanvasReadback(in snapshot[index]);
        }
        finally { ExitFanOut(); }
    }

    internal bool PublishCurrentFrame(VCamChannelFramePublisher publisher, long ptsNs,
        Nv12FrameMetadata sourceMetadata, Action<string>? consumeFailed)
    {
        CameraChannel[] snapshot = EnterFanOut();
        try
        {
            int index = FindPublisherChannel(snapshot, publisher);
            if (index < 0)
            {
                return false;
            }

            CameraChannel channel = snapshot[index];
            // Chooses the route with the same GPU test as the global fan-out. A CPU channel only
            // gets its fill here, with no canvas fallback. Returns false when the publisher no
            // longer matches the snapshot.
            return UsesGpu(in channel)
                ? TryPublishGpuFrame(in channel, ptsNs, consumeFailed, sourceMetadata)
                : TryPublishFilteredFrame(in channel, ptsNs, sourceMetadata, out _);
        }
        finally { ExitFanOut(); }
    }

    internal bool PublishCanvasFrame(VCamChannelFramePublisher publisher, in VCamCpuCanvasFrame frame)
    {
        if (!frame.IsReady)
        {
            throw new ArgumentException("A canvas publication requires owned ready pixels.", nameof(frame));
        }

        CameraChannel[] snapshot = EnterFanOut();
        try
        {
            int index = FindPublisherChannel(snapshot, publisher);
            if (index < 0)
            {
                return false;
            }

            // Reuses the drain logic on a one-element span of the snapshot. The frame is written
            // only if the channel currently needs canvas readback, and success means exactly one
            // frame was written.
            VCamCpuFanOutResult result = DrainCpuCanvasFrameCore(snapshot.AsSpan(index, 1), frame);
            return result.CanvasFramesWritten == 1;
        }
        finally { ExitFanOut(); }
    }

    internal void ReportFramePublisherFailure(VCamChannelFramePublisher publisher, Exception error,
        bool cpuOnly)
    {
        ArgumentNullException.ThrowIfNull(error);
        List<CameraChannel> affected = new(1);
        CameraChannel[] snapshot = EnterFanOut();
        try
        {
            int index = FindPublisherChannel(snapshot, publisher);
            // Same selection rule as ReportPipelineFailure, narrowed to this publisher's channel.
            if (index >= 0 && (!cpuOnly || !UsesGpu(in snapshot[index])))
            {
                affected.Add(snapshot[index]);
            }
        }
        finally { ExitFanOut(); }

        SchedulePipelineFailure(affected, error);
    }

    private static int FindPublisherChannel(ReadOnlySpan<CameraChannel> snapshot,
        VCamChannelFramePublisher publisher)
    {
        // A linear search. A matching id with a different backend instance or a stopped backend
        // yields -1.
        for (int index = 0; index < snapshot.Length; index++)
        {
            CameraChannel channel = snapshot[index];
            if (channel.ChannelId == publisher.ChannelId
                && ReferenceEquals(channel.Backend, publisher.ExpectedBackend)
                && channel.Backend.IsRunning)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// A CPU-path channel needs the canvas if it has no fill, or if its last fill did not succeed.
    /// The flag only makes readback eager; the fill is still tried each pass, and a success clears
    /// the flag again.
    /// </summary>
    private static bool RequiresCanvasReadback(in CameraChannel channel) =>
        !UsesGpu(in channel)
        && (channel.CpuFill is null
            || Volatile.Read(ref channel.CpuFillState.CanvasFallbackRequired) != 0);

    private bool TryPublishFilteredFrame(
        in CameraChannel channel,
        long ptsNs,
        Nv12FrameMetadata sourceMetadata,
        out VCamCpuFallbackReason fallbackReason)
    {
        if (channel.CpuFill is null)
        {
            fallbackReason = VCamCpuFallbackReason.NoFill;
            return false;
        }

        bool filled;
        Exception? fillException = null;
        // An exception from the fill is treated as a decline, apart from logging and the reported
        // reason.
        try
        { filled = channel.CpuFill(channel.Writer, ptsNs, sourceMetadata); }
        catch (Exception ex)
        {
            filled = false;
            fillException = ex;
        }

        if (filled)
        {
            Volatile.Write(ref channel.CpuFillState.CanvasFallbackRequired, 0);
            Interlocked.Increment(ref _filteredFrameCount);
            fallbackReason = VCamCpuFallbackReason.None;
            return true;
        }

        Volatile.Write(ref channel.CpuFillState.CanvasFallbackRequired, 1);
        long fallbackCount = Interlocked.Increment(ref _filteredFallbackCount);
        // Logs only the first three fallbacks and every 120th after that, counted across all
        // channels, and only when the fill threw. Example: exception fallbacks numbered 1, 2, 3,
        // 120 and 240 produce warnings.
        if (fillException is not null && (fallbackCount <= 3 || fallbackCount % 120 == 0))
        {
            DiagnosticsLogger.Warn(nameof(WindowsVirtualCameraManager),
                $"CPU filtered fill '{channel.ChannelId}' failed (fallback #{fallbackCount}): {fillException.Message}");
        }

        fallbackReason = fillException is null
            ? VCamCpuFallbackReason.Decline
            : VCamCpuFallbackReason.Exception;
        return false;
    }

    private bool TryPublishGpuFrame(
        in CameraChannel channel,
        long ptsNs,
        Action<string>? consumeFailed,
        Nv12FrameMetadata sourceMetadata)
    {
        try
        {
            // A false return is reported only to consumeFailed, while an exception goes to both
            // consumeFailed and CameraError. Neither case escapes to the caller.
            if (channel.Backend.PublishGpuFrame(ptsNs, channel.GpuCopy!, sourceMetadata))
            {
                return true;
            }

            PublishConsumeFailureSafely(channel.ChannelId, consumeFailed);
        }
        catch (Exception ex)
        {
            PublishConsumeFailureSafely(channel.ChannelId, consumeFailed);
            PublishCameraErrorSafely(channel.ChannelId, ex);
        }

        return false;
    }
}
