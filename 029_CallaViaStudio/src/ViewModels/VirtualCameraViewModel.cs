/*
 * Manages a tab of up to eight virtual cameras, each a VCamEntryViewModel row built from the
 * camera entries in AppSettings. Setting AppSettings rebuilds the rows, while adding and removing
 * edit both the settings list and the rows and then save. Shared state covers the COM registration
 * status, which gates starting on Windows 10 build 22621 or later, and an optional device
 * inspection whose newer runs cancel older ones. SetCaptureService must be called before auto
 * start does anything and before removal can delete camera files. Backend camera errors wired up
 * by AttachManager are logged, then posted to the UI thread to mark the matching row as failed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.VirtualCamera;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Вкладка «Виртуальная камера»: несколько независимых виртуальных камер.
/// Каждая — <see cref="VCamEntryViewModel"/>. Общая часть — установка/регистрация DLL
/// и проверка устройств виртуальной камеры.
/// </summary>
public class VirtualCameraViewModel : BaseViewModel
{
    /// <summary>
    /// Source of the camera list and of Save; null until assigned, in which case adding cameras
    /// does nothing.
    /// </summary>
    private AppSettings? _appSettings;

    private IVirtualCameraCapture? _captureService;
    private RecordSettingsViewModel? _recordSettings;

    // Тестовый шов: null — боевой путь.
    private readonly Func<bool>? _canStartCamerasOverride;
    private ICommand? _addCameraCommand;
    private ICommand? _toggleCommand;

    // DLL-установка (общая для всех камер).
    private bool _isCameraRegistered;
    private ICommand? _installCameraCommand;
    private ICommand? _uninstallCameraCommand;

    /// <summary>Потолок числа независимых виртуальных камер.</summary>
    public const int MaxCameras = 8;

    private readonly IVirtualCameraSetupService? _setupService;
    /// <summary>
    /// Token source of the inspection now in flight, compared by reference to tell the current run
    /// from superseded ones; null when no inspection runs.
    /// </summary>
    private CancellationTokenSource? _setupRefresh;
    private VirtualCameraSetupReport? _setupReport;
    private string? _setupError;
    private bool _isSetupBusy;
    private ICommand? _refreshSetupCommand;

    /// <summary>Коллекция камер на вкладке.</summary>
    public ObservableCollection<VCamEntryViewModel> Cameras { get; } = new();

    /// <summary>Устройства, найденные последней проверкой.</summary>
    public ObservableCollection<VirtualCameraDeviceOption> SetupDevices { get; } = new();

    /// <summary>
    /// Reads the registration once here; on unsupported platforms it is false without querying COM.
    /// </summary>
    public VirtualCameraViewModel() =>
        _isCameraRegistered = VCamSupported && VCamComRegistration.IsRegistered();

    /// <summary>
    /// This constructor never reads the registration, so IsCameraRegistered stays false and
    /// CanStartCameras relies on the override alone.
    /// </summary>
    internal VirtualCameraViewModel(Func<bool> canStartCamerasOverride, IVirtualCameraSetupService? setupService = null)
    {
        _canStartCamerasOverride = canStartCamerasOverride
            ?? throw new ArgumentNullException(nameof(canStartCamerasOverride));
        _setupService = setupService;
    }

    public event Action? VirtualCameraStarted;

    /// <summary>Провал операции любой из камер: имя камеры и текст ошибки.</summary>
    public event Action<string, string>? CameraOperationFailed;

    /// <summary>
    /// Настройки приложения. Смена перестраивает строки камер.
    /// </summary>
    public AppSettings? AppSettings
    {
        get => _appSettings;
        set
        {
            // SetProperty reports a change only for a different value, so assigning the same
            // settings keeps the existing rows.
            if (SetProperty(ref _appSettings, value))
            {
                RebuildCameras();
            }
        }
    }

    public VirtualCameraSettings? Settings => _appSettings?.VirtualCameraSettings;

    internal IVirtualCameraCapture? Capture => _captureService;
    internal IFilterEditorLauncher? FilterLauncher { get; set; }

    internal RecordSettingsViewModel? RecordSettings => _recordSettings;

    /// <summary>Сохранение настроек (null-safe).</summary>
    internal void SaveSettings() => _appSettings?.Save();

    internal void NotifyStarted() => VirtualCameraStarted?.Invoke();

    internal bool CanStartCameras
    {
        // Order of precedence: the override if present; otherwise true on unsupported platforms,
        // and on supported ones only when the DLL is registered.
        get => _canStartCamerasOverride?.Invoke() ?? (!VCamSupported || IsCameraRegistered);
    }

    internal void ReportCameraOperationFailed(VCamEntryViewModel camera, string error)
        => CameraOperationFailed?.Invoke(camera.Name, error);

    /// <summary>Запущена хотя бы одна камера.</summary>
    public bool IsRunning => Cameras.Any(c => c.IsRunning);

    public bool IsLinux => OperatingSystem.IsLinux();

    /// <summary>Дочерняя камера правит IsRunning → master-кнопка обновляется.</summary>
    internal void OnChildRunningChanged() => OnPropertyChanged(nameof(IsRunning));

    public ICommand AddCameraCommand => _addCameraCommand ??= new AsyncCommand(() => { AddCamera(); return Task.CompletedTask; });
    public ICommand ToggleCommand => _toggleCommand ??= new AsyncCommand(MasterToggleAsync);

    // ---------------- DLL ----------------

    /// <summary>
    /// DLL зарегистрирована. Меняется только через
    /// <see cref="RefreshCameraRegistration"/>/install/uninstall.</summary>
    public bool IsCameraRegistered
    {
        get => _isCameraRegistered;
        private set
        {
            // The early return skips notifications and the per-row fan-out when nothing changed.
            if (_isCameraRegistered == value) return;
            _isCameraRegistered = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowInstallCamera));
            OnPropertyChanged(nameof(ShowUninstallCamera));
            foreach (var camera in Cameras) camera.NotifyRegistrationChanged();
        }
    }

    /// <summary>Баннер «установить DLL»: платформа поддерживается и DLL не зарегистрирована.</summary>
    public bool ShowInstallCamera => VCamSupported && !_isCameraRegistered;

    /// <summary>
    /// Кнопка «удалить DLL»: платформа поддерживается и DLL зарегистрирована.
    /// </summary>
    public bool ShowUninstallCamera => VCamSupported && _isCameraRegistered;

    public void RefreshCameraRegistration()
        => IsCameraRegistered = VCamSupported && VCamComRegistration.IsRegistered();

    public ICommand InstallCameraCommand
        => _installCameraCommand ??= new AsyncCommand(() => ChangeRegistrationAsync(unregister: false));

    public ICommand UninstallCameraCommand
        => _uninstallCameraCommand ??= new AsyncCommand(() => ChangeRegistrationAsync(unregister: true));

    /// <summary>
    /// regsvr32 запускается отдельно: ждём появления / исчезновения регистрации с таймаутом.
    /// </summary>
    private async Task ChangeRegistrationAsync(bool unregister)
    {
        // Runs on the thread pool because regsvr32 and the polling block. It polls up to 25 times
        // at 200 ms, about 5 s, until the registration matches the target, and proceeds after the
        // timeout either way.
        await Task.Run(() =>
        {
            VCamComRegistration.RunRegsvr(unregister);
            var target = !unregister;
            for (var i = 0; i < 25 && VCamComRegistration.IsRegistered() != target; i++)
                System.Threading.Thread.Sleep(200);
        }).ConfigureAwait(false);
        // After ConfigureAwait(false) the code may be off the UI thread, so the property refresh
        // and its notifications are posted to the dispatcher.
        Dispatcher.UIThread.Post(RefreshCameraRegistration);
    }

    // ---------------- Host / LiveView ----------------

    public void SetCaptureService(IVirtualCameraCapture captureService, RecordSettingsViewModel recordSettings)
    {
        _captureService = captureService;
        _recordSettings = recordSettings;
    }

    // ---------------- Коллекция камер ----------------

    /// <summary>Перестройка строк коллекции из настроек; камеры не запускаются.</summary>
    private void RebuildCameras()
    {
        // Replaces every row with a new one built from the current settings; old rows are dropped
        // without being stopped.
        Cameras.Clear();
        if (Settings?.Cameras is { } configured)
            foreach (var entry in configured)
                Cameras.Add(new VCamEntryViewModel(entry, this));
        // IsRunning is computed from the rows, so it is raised by hand whenever the collection
        // changes.
        OnPropertyChanged(nameof(IsRunning));
    }

    /// <summary>
    /// Добавление с потолком <see cref="MaxCameras"/>.
    /// </summary>
    internal void AddCamera()
    {
        var settings = Settings;
        if (settings is null) return;
        // The cap counts the settings list rather than the rows; with eight entries the call only
        // logs a warning.
        if (settings.Cameras.Count >= MaxCameras)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                "VCam", $"{nameof(AddCamera)}: достигнут потолок {MaxCameras} камер (fan-out бюджет render-потока)");
            return;
        }
        // The entry goes into the settings list and the rows together, keeping both in the same
        // order, then gets saved.
        var entry = new VirtualCameraEntry { Name = NextUniqueName(settings) };
        settings.Cameras.Add(entry);
        Cameras.Add(new VCamEntryViewModel(entry, this));
        SaveSettings();
        OnPropertyChanged(nameof(IsRunning));
    }

    /// <summary>
    /// Удаление камеры: запущенная или с открытым каналом сначала останавливается,
    /// затем удаляются её запись и файлы.
    /// </summary>
    internal async Task RemoveCameraAsync(VCamEntryViewModel camera)
    {
        // A row that cannot change state right now is ignored with no error.
        if (!camera.CanChangeState)
        {
            return;
        }
        // Stops first so the channel is closed before the entry and its files go away.
        if (camera.IsRunning || camera.ChannelId is not null) await camera.StopAsync();
        Settings?.Cameras.Remove(camera.Entry);
        Cameras.Remove(camera);
        SaveSettings();
        // Files are deleted by camera name; with no capture service set, this step is skipped.
        Capture?.DeleteVirtualCameraFiles(camera.Name);
        OnPropertyChanged(nameof(IsRunning));
    }

    /// <summary>
    /// Есть запущенные камеры или камеры с открытым каналом → стоп именно их;
    /// иначе → старт всех.
    /// </summary>
    internal async Task MasterToggleAsync()
    {
        // Example: with three cameras and one running, only that one stops; the next toggle finds
        // none active and starts all three.
        if (Cameras.Any(c => c.IsRunning || c.ChannelId is not null))
        {
            // The list is copied before any await, so the loop walks a fixed snapshot.
            foreach (var camera in Cameras.Where(c => c.IsRunning || c.ChannelId is not null).ToList())
            {
                // A failure is logged and the loop continues with the next camera.
                try { await camera.StopAsync(); }
                catch (Exception ex) { LogCameraOpFailure("MasterToggle Stop", camera, ex); }
            }
        }
        else
        {
            foreach (var camera in Cameras.ToList())
            {
                try { await camera.StartAsync(); }
                catch (Exception ex) { LogCameraOpFailure("MasterToggle Start", camera, ex); }
            }
        }
        OnPropertyChanged(nameof(IsRunning));
    }

    /// <summary>
    /// Автозапуск включённых камер; только после того, как сервис захвата внедрён.
    /// </summary>
    public async Task AutoStartIfEnabledAsync()
    {
        // Both are set only by SetCaptureService; before that call this returns without starting
        // anything.
        if (_captureService is null || _recordSettings is null)
        {
            return;
        }
        // Only rows switched on are started, one after another.
        foreach (var camera in Cameras.Where(c => c.IsOn).ToList())
        {
            try { await camera.StartAsync(); }
            catch (Exception ex) { LogCameraOpFailure("AutoStart", camera, ex); }
        }
    }

    private static void LogCameraOpFailure(string op, VCamEntryViewModel camera, Exception ex)
        => CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Error("VCam", $"{op} '{camera.Name}': {ex.Message}");

    /// <summary>Следующее уникальное имя новой камеры.</summary>
    private static string NextUniqueName(VirtualCameraSettings settings)
    {
        const string Base = "CallaVia Virtual Camera";
        // Comparison ignores case. Example: with "CallaVia Virtual Camera" and "callavia virtual
        // camera 2" taken, the result is "CallaVia Virtual Camera 3". The loop ends because the
        // set is finite.
        var used = new System.Collections.Generic.HashSet<string>(
            settings.Cameras.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
        if (!used.Contains(Base)) return Base;
        for (var n = 2; ; n++)
        {
            var candidate = $"{Base} {n}";
            if (!used.Contains(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Дубль имени → авто-суффикс " N" (не запрет). Сама строка из проверки исключена.
    /// </summary>
    internal string EnsureUniqueName(VCamEntryViewModel self, string desired)
    {
        // The row being renamed is excluded by reference. Example: another row named "cam" turns a
        // desired "Cam" into "Cam 2".
        bool OccupiedByOther(string name) => Cameras.Any(c => c != self && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (!OccupiedByOther(desired))
        {
            return desired;
        }
        for (var n = 2; ; n++)
        {
            var candidate = $"{desired} {n}";
            if (!OccupiedByOther(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Фоновый отказ камеры: запись в лог, строка камеры помечается сбойной.
    /// </summary>
    public void AttachManager(IVirtualCameraManager manager)
    {
        // The event may arrive off the UI thread, so logging happens at once and the row lookup is
        // posted to the dispatcher.
        manager.CameraError += (channelId, ex) =>
        {
            DiagnosticsLogger.Error("VCam",
                "Камера '" + channelId + "' упала: " + ex.Message);
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // Rows are matched by exact ChannelId; with no match, only IsRunning is
                    // re-raised.
                    var camera = Cameras.FirstOrDefault(
                        c => string.Equals(c.ChannelId, channelId, StringComparison.Ordinal));
                    if (camera != null)
                    {
                        camera.MarkFailedFromBackend(ex);
                        ReportCameraOperationFailed(camera, ex.Message);
                    }
                    OnPropertyChanged(nameof(IsRunning));
                }
                catch (Exception re) { DiagnosticsLogger.Error("VCam", re); }
            });
        };
    }

    // ---------------- Проверка устройств ----------------

    public VirtualCameraViewModel(IVirtualCameraSetupService setupService) : this()
        => _setupService = setupService;

    public bool HasDeviceSetup => _setupService is not null;

    public bool IsSetupBusy => _isSetupBusy;

    public bool HasSetupError => !string.IsNullOrEmpty(_setupError);

    public string? SetupError => _setupError;

    /// <summary>
    /// True only once a finished report lists zero devices; never while busy or before the first
    /// check.
    /// </summary>
    public bool IsSetupEmpty => !_isSetupBusy && _setupReport is not null && SetupDevices.Count == 0;

    public string SetupSummary
    {
        get
        {
            // Priority order is busy, then error, then not yet checked, then the formatted report,
            // so an error hides an older report's text.
            if (_isSetupBusy) return SetupText("Checking");
            if (_setupError != null) return SetupText("PreviousEvidence");
            if (_setupReport is null) return SetupText("NotChecked");
            var kernel = string.IsNullOrEmpty(_setupReport.KernelRelease) ? SetupText("Unknown") : _setupReport.KernelRelease;
            var loaded = string.IsNullOrEmpty(_setupReport.LoadedVersion) ? SetupText("Unknown") : _setupReport.LoadedVersion;
            // The module line uses a localized key built from the state name,
            // "VirtualCameraSetupModule" plus ModuleState.
            return string.Format(SetupText("Summary"), kernel, SetupText("Module" + _setupReport.ModuleState), loaded);
        }
    }

    public string SetupDetail
    {
        get
        {
            // Empty until the first report arrives, even while a check is running.
            if (_setupReport is null) return string.Empty;
            var moduleFile = string.IsNullOrEmpty(_setupReport.ModuleFile) ? SetupText("Unknown") : _setupReport.ModuleFile;
            var builtFor = string.IsNullOrEmpty(_setupReport.BuiltForKernel) ? SetupText("Unknown") : _setupReport.BuiltForKernel;
            var installed = string.IsNullOrEmpty(_setupReport.InstalledVersion) ? SetupText("Unknown") : _setupReport.InstalledVersion;
            return string.Format(SetupText("ModuleDetail"), moduleFile, builtFor, installed)
                + (string.IsNullOrEmpty(_setupReport.Detail) ? string.Empty : Environment.NewLine + _setupReport.Detail);
        }
    }

    public ICommand RefreshSetupCommand => _refreshSetupCommand ??= new AsyncCommand(RefreshSetupAsync);

    /// <summary>Проверка устройств; новый запуск отменяет предыдущий, устаревший результат отбрасывается.</summary>
    public async Task RefreshSetupAsync()
    {
        // All setup fields are unsynchronized and may only be touched on the UI thread.
        Dispatcher.UIThread.VerifyAccess();
        if (_setupService is null) return;
        // Cancels the previous run; because that run no longer matches _setupRefresh, its finally
        // block leaves the busy state to this run.
        _setupRefresh?.Cancel();
        using var cancellation = new CancellationTokenSource();
        _setupRefresh = cancellation;
        _isSetupBusy = true;
        _setupError = null;
        NotifySetupChanged();
        try
        {
            var report = await _setupService.InspectAsync(cancellation.Token);
            // A result is stale if a newer run or CancelSetupRefresh replaced the token, or if it
            // was cancelled; it is dropped and the fields stay as the newer state left them.
            if (_setupRefresh != cancellation || cancellation.IsCancellationRequested) return;
            _setupReport = report;
            SetupDevices.Clear();
            foreach (var device in report.Devices) SetupDevices.Add(device);
            // Rows are told only after SetupDevices holds the new list.
            foreach (var camera in Cameras) camera.NotifySetupDevicesChanged();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("VCamSetup", ex);
            // An error is kept only for the current run, so a superseded run cannot overwrite a
            // newer status.
            if (_setupRefresh == cancellation) _setupError = SetupText("Failed") + " " + ex.Message;
        }
        finally
        {
            // Only the current run clears busy and its token.
            if (_setupRefresh == cancellation)
            {
                _setupRefresh = null;
                _isSetupBusy = false;
                NotifySetupChanged();
            }
        }
    }

    public void CancelSetupRefresh()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Clearing the field before Cancel makes the running inspection treat itself as stale, so
        // it leaves busy and error untouched.
        var refresh = _setupRefresh;
        _setupRefresh = null;
        refresh?.Cancel();
        _isSetupBusy = false;
        NotifySetupChanged();
    }

    /// <summary>Перед стартом проверяет устройство; при проблеме бросает исключение с её описанием.</summary>
    internal async Task VerifyDeviceBeforeStartAsync(string path)
    {
        // Without a setup service, no device check happens and starting proceeds.
        if (_setupService is null) return;
        var option = await _setupService.InspectDeviceAsync(path, CancellationToken.None);
        if (option.Issue != VirtualCameraDeviceIssue.None)
        {
            // The message is the localized text under "VirtualCameraSetupDevice" plus the issue
            // name, followed by the detail when present.
            throw new InvalidOperationException(SetupText("Device" + option.Issue)
                + (string.IsNullOrEmpty(option.Detail) ? string.Empty : " " + option.Detail));
        }
    }

    private void NotifySetupChanged()
    {
        OnPropertyChanged(nameof(IsSetupBusy));
        OnPropertyChanged(nameof(HasSetupError));
        OnPropertyChanged(nameof(SetupError));
        OnPropertyChanged(nameof(IsSetupEmpty));
        OnPropertyChanged(nameof(SetupSummary));
        OnPropertyChanged(nameof(SetupDetail));
    }

    private static string SetupText(string suffix)
        => LocalizationManager.Instance.Get("VirtualCameraSetup" + suffix);

    /// <summary>
    /// Computed once per process: Windows 10 build 22621 or later.
    /// </summary>
    private static readonly bool VCamSupported =
        OperatingSystem.IsWindows() && OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621, 0);
}
