/*
 * Backs the Stream Deck settings page: it reads and writes `AppSettings.StreamDeck` directly and
 * keeps a separate working profile that the page and key editors change. Each edit reaches
 * `CommitWorkingProfile`, which validates it, copies it into settings and restarts a 500 ms timer,
 * so a burst of edits ends in one save. Reset, import, export and the timer save share one
 * interlocked busy flag, so only one of them runs at a time. Status and persistence events can
 * come from other threads, so they are posted to the UI thread. `Dispose` unsubscribes, stops the
 * timer and cancels the lifetime token that pending async work checks.
 */
using System.Collections.ObjectModel;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.StreamDeck;
using Avalonia.Threading;

namespace CallaVia.Studio.ViewModels;

public sealed class StreamDeckSettingsViewModel : BaseViewModel, IDisposable
{
    private readonly AppSettings _appSettings;
    private readonly StreamDeckIntegrationService _integration;
    private readonly StreamDeckProfileStore _profileStore;
    private readonly IFileDialogService _fileDialog;
    private readonly AppSettingsPersistenceCoordinator _persistenceCoordinator;
    /// <summary>
    /// Cancelled and disposed in `Dispose`. Its token is copied into `_lifetimeToken` once, because
    /// reading `Token` from a disposed source throws `ObjectDisposedException`.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CancellationToken _lifetimeToken;
    /// <summary>
    /// Debounce timer for disk saves. `CommitWorkingProfile` restarts it on every valid edit, and
    /// `ReplaceProfileAsync` stops it before saving at once.
    /// </summary>
    private readonly DispatcherTimer _profileSaveTimer;
    /// <summary>
    /// The instance the editors change in place. Settings only ever receive clones of it, so an
    /// edit that fails validation stays here and never reaches `_appSettings`.
    /// </summary>
    private StreamDeckProfile _workingProfile;
    private StreamDeckPageEditorViewModel? _selectedPage;
    private StreamDeckStatus _deviceStatus = StreamDeckStatus.NotStarted;
    private string _deviceDetails = string.Empty;
    private string _statusMessage;
    private string? _profileMessage;
    private string? _persistenceErrorMessage;
    private bool _profileMessageIsError;
    /// <summary>
    /// Busy flag, 0 or 1, set with `CompareExchange` by reset, import, export and the save tick,
    /// and cleared in their `finally` blocks.
    /// </summary>
    private int _profileOperationInProgress;
    /// <summary>
    /// Set to 1 once by `Dispose`. Async continuations and posted callbacks read it before touching
    /// bound properties.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Static list shared by every instance and handed to each key editor as its choice of actions.
    /// </summary>
    private static readonly IReadOnlyList<StreamDeckActionOption> AvailableActions =
    [
        new("callavia.none", "Нет действия"),
        new("callavia.wol.send", "WOL: отправить всем устройствам"),
        new("callavia.color.transparency.change", "Прозрачность цвета: изменить", "drawing:5", true),
        new("callavia.page.open", "Открыть страницу", null, false, true),
        new("callavia.slide.previous", "Предыдущий слайд"),
        new("callavia.slide.next", "Следующий слайд"),
        new("callavia.slide.create", "Новый слайд"),
        new("callavia.slide.delete", "Удалить слайд"),
        new("callavia.edit.undo", "Отменить"),
        new("callavia.edit.redo", "Повторить"),
        new("callavia.output.record.toggle", "Запись: старт/стоп"),
        new("callavia.output.stream.toggle", "Трансляция: старт/стоп"),
        new("callavia.studio.toggle", "Режим Studio"),
        new("callavia.studio.exit", "Выйти из Studio"),
        new("callavia.tool.select", "Выбрать инструмент", "Selection", true),
        new("callavia.annotations.clear", "Очистить аннотации"),
        new("callavia.drawing.preset.apply", "Пресет рисования", "pen", true),
        new("callavia.drawing.color.set", "Цвет рисования", "#FFFF3B30", true),
        new("callavia.drawing.thickness.change", "Изменить толщину рисования", "1", true),
        new("callavia.drawing.thickness.set", "Задать толщину рисования", "8", true),
        new("callavia.drawing.shape.fill.toggle", "Фигура: заливка"),
        new("callavia.selection.layer.move", "Сдвинуть слой", "1", true),
        new("callavia.selection.duplicate", "Дублировать выделение"),
        new("callavia.selection.rotate.clockwise45", "Повернуть выделение на 45°"),
        new("callavia.selection.delete", "Удалить выделение"),
        new("callavia.selection.pin", "Закрепить выделение"),
        new("callavia.selection.front", "Выделение на передний план"),
        new("callavia.selection.back", "Выделение на задний план"),
        new("callavia.selection.group", "Сгруппировать выделение"),
        new("callavia.selection.ungroup", "Разгруппировать выделение"),
        new("callavia.teleprompter.playback.toggle", "Телесуфлёр: пуск/пауза"),
        new("callavia.teleprompter.projection.toggle", "Суфлёр на проекции: вкл/выкл"),
        new("callavia.teleprompter.position.reset", "Телесуфлёр: в начало"),
        new("callavia.teleprompter.speed.change", "Скорость телесуфлёра", "0.1", true),
        new("callavia.teleprompter.scroll", "Прокрутка телесуфлёра", "1", true),
        new("callavia.teleprompter.font-size.change", "Телесуфлёр: размер шрифта", "4", true),
        new("callavia.teleprompter.mirror.toggle", "Телесуфлёр: отражение"),
        new("callavia.teleprompter.bold.toggle", "Телесуфлёр: жирный шрифт"),
        new("callavia.teleprompter.italic.toggle", "Телесуфлёр: курсив"),
        new("callavia.teleprompter.underline.toggle", "Телесуфлёр: подчёркивание"),
        new("callavia.teleprompter.text-color.set", "Телесуфлёр: цвет текста", "#FFFFFFFF", true),
        new("callavia.teleprompter.background-color.set", "Телесуфлёр: цвет фона", "#FF000000", true),
        new("callavia.teleprompter.alignment.set", "Телесуфлёр: выравнивание", "Center", true),
        new("callavia.teleprompter.padding.change", "Телесуфлёр: изменить отступ", "10", true),
        new("callavia.teleprompter.background-opacity.change", "Телесуфлёр: прозрачность фона", "0.1", true)
    ];

    internal IReadOnlyList<StreamDeckActionOption> ActionOptions => AvailableActions;

    /// <summary>
    /// Order matters here: the timer and commands are built before `ReloadWorkingProfile` creates
    /// editors that can call back into `CommitWorkingProfile`. Handlers are subscribed before the
    /// current status and failure are applied, so the page starts with the present state.
    /// </summary>
    public StreamDeckSettingsViewModel(
        AppSettings appSettings,
        StreamDeckIntegrationService integration,
        StreamDeckProfileStore profileStore,
        IFileDialogService fileDialog,
        AppSettingsPersistenceCoordinator persistenceCoordinator)
    {
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _integration = integration ?? throw new ArgumentNullException(nameof(integration));
        _profileStore = profileStore ?? throw new ArgumentNullException(nameof(profileStore));
        _fileDialog = fileDialog ?? throw new ArgumentNullException(nameof(fileDialog));
        _persistenceCoordinator = persistenceCoordinator ?? throw new ArgumentNullException(nameof(persistenceCoordinator));
        _lifetimeToken = _lifetime.Token;
        var configuredProfile = _appSettings.StreamDeck.Profile;
        // A stored profile with validation issues is not overwritten. The editors get the factory
        // default instead, and settings keep the broken profile until the user edits or resets.
        var hasInvalidConfiguredProfile = StreamDeckProfileValidator.Validate(configuredProfile).Count > 0;
        _workingProfile = hasInvalidConfiguredProfile
            ? StreamDeckProfileFactory.CreateCallaViaDefault()
            : configuredProfile.Clone();
        Pages = [];
        // Gives the non-nullable field a value. `ApplyStatus` at the end of the constructor sets
        // it again.
        _statusMessage = _integration.Status.Message;
        _profileSaveTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _profileSaveTimer.Tick += OnProfileSaveTimerTick;
        ResetProfileCommand = new AsyncCommand(ResetProfileAsync);
        ImportProfileCommand = new AsyncCommand(ImportProfileAsync);
        ExportProfileCommand = new AsyncCommand(ExportProfileAsync);
        ReloadWorkingProfile(_workingProfile);
        // Shown only when the default replaced an invalid stored profile. Nothing is saved at this
        // point.
        if (hasInvalidConfiguredProfile)
        {
            ProfileMessageIsError = true;
            ProfileMessage = "Профиль в настройках повреждён и сохранён без изменений. Отредактируйте его или нажмите «Сбросить», чтобы активировать заводской профиль CallaVia.";
        }
        _integration.StatusChanged += OnIntegrationStatusChanged;
        _persistenceCoordinator.PersistenceStateChanged += OnPersistenceStateChanged;
        ApplyStatus(_integration.Status);
        ApplyPersistenceFailure(_persistenceCoordinator.LastFailure);
    }

    public ObservableCollection<StreamDeckPageEditorViewModel> Pages { get; }

    public StreamDeckPageEditorViewModel? SelectedPage
    {
        get => _selectedPage;
        set => SetProperty(ref _selectedPage, value);
    }

    /// <summary>
    /// Changes the setting in memory only and asks the integration to refresh. The value reaches
    /// disk only through a later settings save. `CardTitle`, `IsConnected` and `ConnectionText` all
    /// depend on it, so each is re-announced.
    /// </summary>
    public bool IsEnabled
    {
        get => _appSettings.StreamDeck.Enabled;
        set
        {
            if (_appSettings.StreamDeck.Enabled == value) return;
            _appSettings.StreamDeck.Enabled = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CardTitle));
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(ConnectionText));
            _integration.RequestRefresh();
        }
    }

    /// <summary>
    /// True only while the feature is enabled and the last status reported `Connected`. A connected
    /// device shows as not connected while the feature is disabled.
    /// </summary>
    public bool IsConnected => IsEnabled &&
        _deviceStatus.State == StreamDeckConnectionState.Connected;

    /// <summary>
    /// When connected, non-blank model, firmware and serial are joined with " • ". For example,
    /// model "X", firmware null and serial "S1" give "X • S1". When enabled but not connected, the
    /// localized waiting title is used; when disabled, the fixed "Stream Deck".
    /// </summary>
    public string CardTitle => IsEnabled
        ? (IsConnected
            ? string.Join(" • ", new[] { _deviceStatus.Device?.ModelName, _deviceStatus.FirmwareVersion, _deviceStatus.SerialNumber }.Where(part => !string.IsNullOrWhiteSpace(part)))
            : LocalizationManager.Instance.Get("StreamDeck_WaitingTitle"))
        : "Stream Deck";

    public string ConnectionText => LocalizationManager.Instance.Get(IsConnected ? "StreamDeck_Connected" : "StreamDeck_NotConnected");

    /// <summary>
    /// Input is clamped to 0–100 before comparing. Setting 150 while the stored value is already
    /// 100 is therefore a no-op, with no notification and no refresh.
    /// </summary>
    public int Brightness
    {
        get => _appSettings.StreamDeck.Brightness;
        set
        {
            var clamped = Math.Clamp(value, 0, 100);
            if (_appSettings.StreamDeck.Brightness == clamped) return;
            _appSettings.StreamDeck.Brightness = clamped;
            OnPropertyChanged();
            _integration.RequestRefresh();
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Also re-announces `HasDeviceDetails`, which is computed from this value.
    /// </summary>
    public string DeviceDetails
    {
        get => _deviceDetails;
        private set
        {
            SetProperty(ref _deviceDetails, value);
            OnPropertyChanged(nameof(HasDeviceDetails));
        }
    }

    public bool HasDeviceDetails => !string.IsNullOrWhiteSpace(DeviceDetails);

    /// <summary>
    /// Every write re-announces the three `Has…` flags. Callers set `ProfileMessageIsError` first,
    /// so the flags read the matching pair.
    /// </summary>
    public string? ProfileMessage
    {
        get => _profileMessage;
        private set
        {
            SetProperty(ref _profileMessage, value);
            OnPropertyChanged(nameof(HasProfileMessage));
            OnPropertyChanged(nameof(HasProfileErrorMessage));
            OnPropertyChanged(nameof(HasProfileSuccessMessage));
        }
    }

    public bool HasProfileMessage => !string.IsNullOrWhiteSpace(ProfileMessage);
    public bool HasProfileErrorMessage => HasProfileMessage && ProfileMessageIsError;
    public bool HasProfileSuccessMessage => HasProfileMessage && !ProfileMessageIsError;

    public string? PersistenceErrorMessage
    {
        get => _persistenceErrorMessage;
        private set
        {
            SetProperty(ref _persistenceErrorMessage, value);
            OnPropertyChanged(nameof(HasPersistenceError));
        }
    }

    public bool HasPersistenceError => !string.IsNullOrWhiteSpace(PersistenceErrorMessage);

    /// <summary>
    /// Raises the error and success flags itself, because a message can keep its text while
    /// switching between error and success.
    /// </summary>
    public bool ProfileMessageIsError
    {
        get => _profileMessageIsError;
        private set
        {
            SetProperty(ref _profileMessageIsError, value);
            OnPropertyChanged(nameof(HasProfileErrorMessage));
            OnPropertyChanged(nameof(HasProfileSuccessMessage));
        }
    }

    public System.Windows.Input.ICommand ResetProfileCommand { get; }
    public System.Windows.Input.ICommand ImportProfileCommand { get; }
    public System.Windows.Input.ICommand ExportProfileCommand { get; }

    /// <summary>
    /// Passed to every key editor as its change callback. On a validation issue only the first
    /// message is shown, and settings keep their last valid copy. Otherwise a clone goes to
    /// settings and the timer is stopped and started again, which resets its 500 ms interval. For
    /// example, edits at 0, 200 and 400 ms produce one save at about 900 ms.
    /// </summary>
    internal void CommitWorkingProfile()
    {
        var issues = StreamDeckProfileValidator.Validate(_workingProfile);
        if (issues.Count > 0)
        {
            ProfileMessageIsError = true;
            ProfileMessage = issues[0].Message;
            return;
        }

        _appSettings.StreamDeck.Profile = _workingProfile.Clone();
        ProfileMessageIsError = false;
        ProfileMessage = "Профиль изменён. Сохранение…";
        _profileSaveTimer.Stop();
        _profileSaveTimer.Start();
        _integration.RequestRefresh();
    }

    /// <summary>
    /// `Exchange` makes a second call return at once. Handlers are removed before the source is
    /// cancelled, so no new callbacks are queued while pending operations unwind.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _integration.StatusChanged -= OnIntegrationStatusChanged;
        _persistenceCoordinator.PersistenceStateChanged -= OnPersistenceStateChanged;
        _profileSaveTimer.Stop();
        _profileSaveTimer.Tick -= OnProfileSaveTimerTick;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Writes the factory default into the editors and settings, then saves at once. If another
    /// profile operation holds the flag, the call only reports that it is busy.
    /// </summary>
    private async Task ResetProfileAsync()
    {
        if (Interlocked.CompareExchange(ref _profileOperationInProgress, 1, 0) != 0)
        {
            ProfileMessageIsError = true;
            ProfileMessage = "Дождитесь завершения текущей операции с профилем.";
            return;
        }

        try
        {
            // If the view model is already disposed, the resulting `OperationCanceledException` is
            // swallowed silently by the first catch.
            _lifetimeToken.ThrowIfCancellationRequested();
            await ReplaceProfileAsync(StreamDeckProfileFactory.CreateCallaViaDefault(), "Профиль CallaVia восстановлен.");
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is logged. It is shown only if the view model is still alive.
            DiagnosticsLogger.Error("StreamDeck", ex);
            if (Volatile.Read(ref _disposed) == 0)
            {
                ProfileMessageIsError = true;
                ProfileMessage = ex.Message;
            }
        }
        finally
        {
            // Runs on every path, including the early returns inside `try`, so the busy flag can
            // never stay stuck at 1.
            Volatile.Write(ref _profileOperationInProgress, 0);
        }
    }

    /// <summary>
    /// Asks the user for a JSON file, loads it through the profile store and replaces the working
    /// profile. A cancelled dialog returns null and ends the operation quietly.
    /// </summary>
    private async Task ImportProfileAsync()
    {
        if (Interlocked.CompareExchange(ref _profileOperationInProgress, 1, 0) != 0)
        {
            ProfileMessageIsError = true;
            ProfileMessage = "Дождитесь завершения текущей операции с профилем.";
            return;
        }

        try
        {
            // Captured once, so the source's `Token` property is not read after `Dispose` has run.
            var cancellationToken = _lifetimeToken;
            cancellationToken.ThrowIfCancellationRequested();
            var path = await _fileDialog.ShowOpenDialogAsync("Импорт профиля Stream Deck",
                [("Профиль CallaVia Stream Deck", "json")]);
            if (path is null) return;
            cancellationToken.ThrowIfCancellationRequested();
            // After this await the code may no longer be on the UI thread. The replacement below
            // is therefore marshalled back, and the disposed flag is checked again there.
            var profile = await _profileStore.LoadAsync(path, cancellationToken);
            await InvokeOnUiThreadAsync(async () =>
            {
                if (Volatile.Read(ref _disposed) == 0)
                    await ReplaceProfileAsync(profile, "Профиль Stream Deck импортирован.");
            });
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("StreamDeck", ex);
            // Errors from loading or replacing are reported through the dispatcher, because this
            // catch can run on a background thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (Volatile.Read(ref _disposed) == 0)
                {
                    ProfileMessageIsError = true;
                    ProfileMessage = ex.Message;
                }
            });
        }
        finally
        {
            Volatile.Write(ref _profileOperationInProgress, 0);
        }
    }

    /// <summary>
    /// Exports the working copy as the editors show it, not the copy held in settings. Settings are
    /// not saved by this path.
    /// </summary>
    private async Task ExportProfileAsync()
    {
        if (Interlocked.CompareExchange(ref _profileOperationInProgress, 1, 0) != 0)
        {
            ProfileMessageIsError = true;
            ProfileMessage = "Дождитесь завершения текущей операции с профилем.";
            return;
        }

        try
        {
            var cancellationToken = _lifetimeToken;
            cancellationToken.ThrowIfCancellationRequested();
            var path = await _fileDialog.ShowSaveDialogAsync("Экспорт профиля Stream Deck", "json",
                [("Профиль CallaVia Stream Deck", "json")], null);
            if (path is null) return;
            cancellationToken.ThrowIfCancellationRequested();
            // Snapshot taken before the await, so the store writes the profile as it was when
            // export began.
            var profile = _workingProfile.Clone();
            await _profileStore.SaveAsync(path, profile, cancellationToken);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (Volatile.Read(ref _disposed) == 0)
                {
                    ProfileMessageIsError = false;
                    ProfileMessage = "Профиль Stream Deck экспортирован.";
                }
            });
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("StreamDeck", ex);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (Volatile.Read(ref _disposed) == 0)
                {
                    ProfileMessageIsError = true;
                    ProfileMessage = ex.Message;
                }
            });
        }
        finally
        {
            Volatile.Write(ref _profileOperationInProgress, 0);
        }
    }

    /// <summary>
    /// The incoming profile is cloned and validated. If it fails, the current editors and settings
    /// stay as they were and only the first issue is shown. If it passes, the editors get one clone
    /// and settings get another, so they never share an instance. The pending debounced save is
    /// stopped because the immediate save below covers it.
    /// </summary>
    private async Task ReplaceProfileAsync(StreamDeckProfile profile, string message)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var safeProfile = profile.Clone();
        var issues = StreamDeckProfileValidator.Validate(safeProfile);
        if (issues.Count > 0)
        {
            ProfileMessageIsError = true;
            ProfileMessage = issues[0].Message;
            return;
        }
        ReloadWorkingProfile(safeProfile);
        _appSettings.StreamDeck.Profile = safeProfile.Clone();
        _profileSaveTimer.Stop();
        _integration.RequestRefresh();
        await PersistProfileAsync(message);
    }

    /// <summary>
    /// Async void event handler. The timer is stopped first so it does not tick again while the
    /// save is running. If another profile operation holds the flag, the timer is restarted to
    /// retry 500 ms later, unless the view model is disposed. Exceptions are caught here because
    /// one escaping an async void handler would be raised on the dispatcher.
    /// </summary>
    private async void OnProfileSaveTimerTick(object? sender, EventArgs eventArgs)
    {
        _profileSaveTimer.Stop();
        if (Interlocked.CompareExchange(ref _profileOperationInProgress, 1, 0) != 0)
        {
            if (Volatile.Read(ref _disposed) == 0) _profileSaveTimer.Start();
            return;
        }
        try
        {
            await PersistProfileAsync("Профиль Stream Deck сохранён.");
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("StreamDeck", ex);
            if (Volatile.Read(ref _disposed) == 0)
            {
                ProfileMessageIsError = true;
                ProfileMessage = ex.Message;
            }
        }
        finally { Volatile.Write(ref _profileOperationInProgress, 0); }
    }

    /// <summary>
    /// Saves all application settings, not just the profile. After the await, a disposed view model
    /// returns without touching properties. On failure, `result.DiagnosticCode` is shown, falling
    /// back to "settings_save_failed" when it is null, and the full result is logged.
    /// </summary>
    private async Task PersistProfileAsync(string successMessage)
    {
        var result = await _appSettings.SaveAsync();
        if (Volatile.Read(ref _disposed) != 0) return;
        if (result.Succeeded)
        {
            ProfileMessageIsError = false;
            ProfileMessage = successMessage;
            return;
        }
        ProfileMessageIsError = true;
        ProfileMessage = $"Профиль применяется только до перезапуска: настройки не сохранены ({result.DiagnosticCode ?? "settings_save_failed"}). {result.Failure?.Message}";
        DiagnosticsLogger.Error("StreamDeck", $"Profile persistence failed: {result}");
    }

    /// <summary>
    /// Runs the delegate inline when already on the UI thread; otherwise it queues the delegate on
    /// the dispatcher. Either way the caller waits for the delegate's task to finish.
    /// </summary>
    private static async Task InvokeOnUiThreadAsync(Func<Task> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (Dispatcher.UIThread.CheckAccess())
        {
            await action();
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(action);
    }

    /// <summary>
    /// Takes ownership of `profile` without cloning, so the editors change this exact instance. All
    /// page ids are collected first and given to every key editor. The first page is selected, or
    /// null when the profile has no pages.
    /// </summary>
    private void ReloadWorkingProfile(StreamDeckProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _workingProfile = profile;
        Pages.Clear();
        var pageIds = profile.Pages.Select(page => page.Id).ToArray();
        foreach (var page in profile.Pages)
            Pages.Add(new StreamDeckPageEditorViewModel(page, pageIds, ActionOptions, CommitWorkingProfile));
        SelectedPage = Pages.FirstOrDefault();
    }

    /// <summary>
    /// The integration may raise this event from any thread. The disposed flag is checked before
    /// posting and again inside the callback, because `Dispose` can run while the callback is
    /// queued.
    /// </summary>
    private void OnIntegrationStatusChanged(object? sender, StreamDeckStatus status)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        Dispatcher.UIThread.Post(() =>
        {
            if (Volatile.Read(ref _disposed) == 0) ApplyStatus(status);
        });
    }

    /// <summary>
    /// Same two-step disposed check as the status handler. The failure carried by the event is
    /// applied on the UI thread.
    /// </summary>
    private void OnPersistenceStateChanged(object? sender, AppSettingsPersistenceStateChangedEventArgs eventArgs)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        Dispatcher.UIThread.Post(() =>
        {
            if (Volatile.Read(ref _disposed) == 0) ApplyPersistenceFailure(eventArgs.Failure);
        });
    }

    /// <summary>
    /// A null failure clears the banner. A non-null one shows its diagnostic code, or
    /// "settings_save_failed", followed by the exception message, if there is one.
    /// </summary>
    private void ApplyPersistenceFailure(AppSettingsSaveResult? failure)
    {
        PersistenceErrorMessage = failure is null
            ? null
            : $"Настройки Stream Deck применяются только до перезапуска: CallaVia не смог сохранить settings.json ({failure.DiagnosticCode ?? "settings_save_failed"}). {failure.Failure?.Message}";
    }

    /// <summary>
    /// Stores the status before announcing `CardTitle`, `IsConnected` and `ConnectionText`, so
    /// their getters read the new value. With a device present, details read, for example,
    /// "ModelName · VID:PID 00FF:0010 · S/N A1". Here vendor id 255 is formatted as four uppercase
    /// hex digits, and blank serial or firmware parts are left out.
    /// </summary>
    private void ApplyStatus(StreamDeckStatus status)
    {
        StatusMessage = status.Message;
        _deviceStatus = status;
        OnPropertyChanged(nameof(CardTitle));
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(ConnectionText));
        if (status.Device is null)
        {
            DeviceDetails = string.Empty;
            return;
        }

        var details = new List<string>
        {
            status.Device.ModelName,
            $"VID:PID {status.Device.VendorId:X4}:{status.Device.ProductId:X4}"
        };
        if (!string.IsNullOrWhiteSpace(status.SerialNumber)) details.Add($"S/N {status.SerialNumber}");
        if (!string.IsNullOrWhiteSpace(status.FirmwareVersion)) details.Add($"FW {status.FirmwareVersion}");
        DeviceDetails = string.Join(" · ", details);
    }
}

/// <summary>
/// Read-only view of one page. Its key editors receive the shared page-id list, the action options
/// and the parent's change callback.
/// </summary>
public sealed class StreamDeckPageEditorViewModel : BaseViewModel
{
    public StreamDeckPageEditorViewModel(StreamDeckPageProfile page,
        IReadOnlyList<string> pageIds, IReadOnlyList<StreamDeckActionOption> actionOptions, Action changed)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(pageIds);
        ArgumentNullException.ThrowIfNull(actionOptions);
        ArgumentNullException.ThrowIfNull(changed);
        Id = page.Id;
        Name = page.Name;
        // Each key editor gets its position in `page.Keys` as its index, counting from 0.
        Keys = new(page.Keys.Select((binding, index) => new StreamDeckKeyEditorViewModel(index, binding, pageIds, actionOptions, changed)));
    }

    public string Id { get; }
    public string Name { get; }
    public ObservableCollection<StreamDeckKeyEditorViewModel> Keys { get; }
    /// <summary>
    /// Returns `Name`, so pickers that print items as text show the page name.
    /// </summary>
    public override string ToString() => Name;
}
