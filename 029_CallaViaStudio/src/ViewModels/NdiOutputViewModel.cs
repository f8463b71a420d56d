/*
 * Mirrors the NDI output state of a bound capture service into the bindable IsRunning flag, and
 * lets the UI start or stop that output. Start and stop do nothing until SetCaptureService has
 * been called. Each binding gets a generation number, and any state update carrying an older
 * generation or a different service is dropped, so events from a replaced service cannot overwrite
 * the current state. Start and stop requests run one at a time through a single-slot semaphore.
 * After every transition, whether it succeeded or failed, IsRunning is re-read from the service
 * rather than assumed.
 */
using System;
using System.Windows.Input;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// 面板视图模型：绑定主合成 → NDI 实时输出。
/// <see cref="IsRunning"/> 与捕获环节绑定；重复设置相同状态为幂等。
/// </summary>
public sealed class NdiOutputViewModel : BaseViewModel
{
    /// <summary>
    /// Null when built by the parameterless constructor; SourceName changes are then kept only in
    /// memory.
    /// </summary>
    private readonly AppSettings? _appSettings;
    /// <summary>
    /// Read once into locals in SetRunningAsync, so one transition keeps using the same instances
    /// across its awaits even if a rebind happens meanwhile.
    /// </summary>
    private volatile MediaCaptureService? _captureService;
    private volatile RecordSettingsViewModel? _recordSettings;
    private Action? _captureStateHandler;
    /// <summary>
    /// Incremented by every SetCaptureService call; ApplyCaptureNdiState ignores any call whose
    /// generation no longer matches this value.
    /// </summary>
    private long _bindingGeneration;
    private bool _isRunning;
    private string? _audioBusId;
    private ICommand? _toggleCommand;
    private string _sourceName = "CallaVia";
    /// <summary>
    /// One permit, so only one SetRunningAsync body runs at a time; a request arriving during a
    /// start waits and then sees the service's updated state.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _transitionGate = new(1, 1);

    // 设计态（XAML 无 DataContext 时）使用；运行时由容器注入 AppSettings 并持久化
    public NdiOutputViewModel() { }

    public NdiOutputViewModel(AppSettings appSettings)
    {
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _sourceName = appSettings.NdiOutputSourceName;
    }

    /// <summary>NDI 源名（空白回退 CallaVia），持久化到设置。</summary>
    public string SourceName
    {
        get => _sourceName;
        set
        {
            // Blank or whitespace input falls back to "CallaVia"; other values are trimmed, so "
            // Cam " is stored as "Cam". Settings are saved only when the normalized value actually
            // changes.
            var normalized = string.IsNullOrWhiteSpace(value) ? "CallaVia" : value.Trim();
            // SetProperty returns false when the normalized value is unchanged, so settings are
            // not saved again.
            if (!SetProperty(ref _sourceName, normalized))
                return;
            if (_appSettings != null)
            {
                _appSettings.NdiOutputSourceName = normalized;
                _appSettings.Save();
            }
        }
    }

    /// <summary>消费的音频母线 ID（空白视为未指定）。</summary>
    public string? AudioBusId
    {
        get => _audioBusId;
        // Whitespace-only input is stored as null, and that null is what StartNdiOutputAsync
        // receives as the bus.
        set => SetProperty(ref _audioBusId, string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    /// <summary>当前是否正在输出（与捕获环节运行态单向同步）。</summary>
    public bool IsRunning
    {
        get => _isRunning;
        // Written only by ApplyCaptureNdiState, so it reflects what the service reports, not what
        // was requested.
        private set => SetProperty(ref _isRunning, value);
    }

    /// <summary>
    /// Created lazily on first access and reused afterwards.
    /// </summary>
    public ICommand ToggleCommand => _toggleCommand ??= new AsyncCommand(ToggleNdiOutputAsync);

    /// <summary>绑定捕获环节。</summary>
    public void SetCaptureService(MediaCaptureService captureService, RecordSettingsViewModel recordSettings)
    {
        ArgumentNullException.ThrowIfNull(captureService);
        ArgumentNullException.ThrowIfNull(recordSettings);

        // Bumped before the handler swap, so closures from the previous binding, which hold an
        // older generation, become no-ops at once.
        var generation = System.Threading.Interlocked.Increment(ref _bindingGeneration);
        var oldService = _captureService;
        var oldHandler = _captureStateHandler;
        // On the first binding there is no old service or handler to detach.
        if (oldService != null && oldHandler != null)
            oldService.NdiOutputStateChanged -= oldHandler;

        _captureService = captureService;
        _recordSettings = recordSettings;
        // The closure captures this binding's service and generation, so later bindings can tell
        // its callbacks apart.
        _captureStateHandler = () => OnCaptureNdiOutputStateChanged(captureService, generation);
        captureService.NdiOutputStateChanged += _captureStateHandler;
        // Initial sync, so IsRunning is correct even if output is already running on the newly
        // bound service.
        ApplyCaptureNdiState(captureService, generation);
    }

    /// <summary>开关输出；幂等，与 <see cref="SetRunningAsync"/> 共用过渡闸门。</summary>
    private System.Threading.Tasks.Task ToggleNdiOutputAsync() => SetRunningAsync(!IsRunning);

    /// <summary>输出开关（幂等）：已处于目标状态时不派发命令。</summary>
    public async System.Threading.Tasks.Task SetRunningAsync(bool shouldRun)
    {
        await _transitionGate.WaitAsync();
        try
        {
            var captureService = _captureService;
            var rec = _recordSettings;
            // Read inside the gate; if a rebind happens during the awaited start or stop, the
            // closing ApplyCaptureNdiState is ignored.
            var generation = System.Threading.Volatile.Read(ref _bindingGeneration);
            if (captureService == null || rec == null)
                return;
            // Already in the requested state: nothing is dispatched and IsRunning is only
            // resynced.
            if (shouldRun == captureService.IsNdiOutputRunning)
            {
                ApplyCaptureNdiState(captureService, generation);
                return;
            }

            if (!shouldRun)
            {
                await captureService.StopNdiOutputAsync();
                ApplyCaptureNdiState(captureService, generation);
                return;
            }

            // Repeats the setter's blank-to-"CallaVia" fallback before the name is passed to the
            // service.
            var sourceName = string.IsNullOrWhiteSpace(SourceName) ? "CallaVia" : SourceName.Trim();
            // Resolution and frame rate are taken from the bound record settings as they are at
            // the moment of starting.
            await captureService.StartNdiOutputAsync(
                sourceName, rec.SelectedWidth, rec.SelectedHeight, rec.FrameRate, AudioBusId);
            ApplyCaptureNdiState(captureService, generation);
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the returned task completes normally
            // and IsRunning is resynced below.
            DiagnosticsLogger.Error(nameof(NdiOutputViewModel), $"NDI transition failed: {ex}");
            var captureService = _captureService;
            if (captureService != null)
                ApplyCaptureNdiState(captureService, System.Threading.Volatile.Read(ref _bindingGeneration));
        }
        finally
        {
            // Released in finally, so a failed start or stop does not block later transitions.
            _transitionGate.Release();
        }
    }

    private void OnCaptureNdiOutputStateChanged(MediaCaptureService captureService, long generation)
    {
        // The event may be raised on any thread. On the UI thread the state is applied directly;
        // otherwise it is posted, and the generation check runs only when the posted work
        // executes.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            ApplyCaptureNdiState(captureService, generation);
            return;
        }

        Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyCaptureNdiState(captureService, generation));
    }

    private void ApplyCaptureNdiState(MediaCaptureService captureService, long generation)
    {
        // Both checks are needed: the generation catches a rebind, and the reference check catches
        // a callback for a service that is not the one currently bound.
        if (generation != System.Threading.Volatile.Read(ref _bindingGeneration) || !ReferenceEquals(captureService, _captureService))
            return;
        IsRunning = captureService.IsNdiOutputRunning;
    }
}
