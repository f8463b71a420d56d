/*
 * Batches saving of an AppSettings object. A background DispatcherTimer ticks every 750 ms,
 * serializes the settings to a string, and calls SaveDurably only when that string differs from
 * the last one known to be saved. Flush and StopAndFlush run the same check on demand, so a caller
 * can force a write when shutting down. Failures go into one last-failure slot: a failure that
 * repeats with the same diagnostic text is logged and announced once. The next successful or
 * unchanged check clears the slot and raises PersistenceStateChanged with a null failure. Nothing
 * is saved by the timer until Start is called, and after Dispose every public operation except
 * Dispose throws.
 */
using System.Text.Json;
using Avalonia.Threading;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.Notifications;

namespace CallaVia.Studio.Services;

/// <summary>
/// Батчит автосохранение: по таймеру объединяет накопленные изменения настроек в одну запись.
/// </summary>
public sealed class AppSettingsPersistenceCoordinator : IDisposable
{
    private readonly AppSettings _settings;
    private readonly DispatcherTimer _timer;
    private readonly Services.Notifications.INotificationService? _notifications;
    private readonly Func<AppSettings, string>? _snapshotFactory;
    /// <summary>
    /// Baseline for change detection, captured in the constructor so the state present at
    /// construction counts as saved. It only advances after a successful save.
    /// </summary>
    private string _persistedSnapshot;
    /// <summary>
    /// Null while no failure is pending. It is accessed through Volatile and Interlocked so
    /// LastFailure can be read from another thread.
    /// </summary>
    private AppSettingsSaveResult? _lastFailure;
    /// <summary>
    /// Backing delegate for the custom event accessors, which update it with compare-exchange loops
    /// instead of a lock.
    /// </summary>
    private EventHandler<AppSettingsPersistenceStateChangedEventArgs>? _persistenceStateChanged;
    private bool _disposed;

    public AppSettingsPersistenceCoordinator(AppSettings settings, Services.Notifications.INotificationService? notifications = null)
        : this(settings, notifications, snapshotFactory: null)
    {
    }

    /// <summary>Конструктор с подменяемой фабрикой сериализуемого снимка настроек.</summary>
    internal AppSettingsPersistenceCoordinator(
        AppSettings settings,
        Services.Notifications.INotificationService? notifications,
        Func<AppSettings, string>? snapshotFactory)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _notifications = notifications;
        _snapshotFactory = snapshotFactory;
        _persistedSnapshot = CaptureSnapshot();
        // The timer is created stopped. With a 750 ms interval, several edits made within one
        // interval end up in a single write.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(750),
        };
        _timer.Tick += OnTimerTick;
    }

    internal AppSettingsSaveResult? LastFailure => Volatile.Read(ref _lastFailure);

    internal event EventHandler<AppSettingsPersistenceStateChangedEventArgs>? PersistenceStateChanged
    {
        add => AddPersistenceStateHandler(value);
        remove => RemovePersistenceStateHandler(value);
    }

    internal void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _timer.Start();
    }

    internal AppSettingsSaveResult Flush()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return SaveChangedSnapshot();
    }

    internal AppSettingsSaveResult StopAndFlush()
    {
        Stop();
        return SaveChangedSnapshot();
    }

    internal void Stop()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _timer.Stop();
    }

    private void OnTimerTick(object? sender, EventArgs eventArgs)
        => SaveChangedSnapshot();

    private AppSettingsSaveResult SaveChangedSnapshot()
    {
        string snapshot;
        try
        {
            // Serializing while a collection inside the settings is being modified throws
            // InvalidOperationException. That is reported as a concurrent change with
            // outcomeUncertain false, because no write was attempted.
            snapshot = CaptureSnapshot();
        }
        catch (InvalidOperationException ex)
        {
            var failure = AppSettingsSaveResult.Failed(
                "settings_snapshot_concurrent_change",
                ex,
                failureStage: null,
                outcomeUncertain: false);
            PublishPersistenceFailure(failure);
            return failure;
        }

        // An equal snapshot means there is nothing to write. Clearing the failure here also covers
        // edits that were reverted after a failed save.
        if (string.Equals(snapshot, _persistedSnapshot, StringComparison.Ordinal))
        {
            ClearPersistenceFailure();
            return AppSettingsSaveResult.Success();
        }

        var result = _settings.SaveDurably();
        if (result.Succeeded)
        {
            // The baseline is not advanced on failure, so the next tick or Flush retries the same
            // changes.
            _persistedSnapshot = snapshot;
            ClearPersistenceFailure();
        }
        else
        {
            PublishPersistenceFailure(result);
        }

        return result;
    }

    private void PublishPersistenceFailure(AppSettingsSaveResult failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // The new failure is stored and the old one returned in one atomic step. If both format to
        // the same diagnostic text, a save that fails on every tick is logged and announced only
        // once.
        var previousFailure = Interlocked.Exchange(ref _lastFailure, failure);
        var diagnostic = AppSettingsDiagnostics.FormatSave(failure);
        if (previousFailure is not null &&
            string.Equals(diagnostic, AppSettingsDiagnostics.FormatSave(previousFailure), StringComparison.Ordinal))
        {
            return;
        }

        var message =
            "Настройки CallaVia не сохранены (" +
            (failure.DiagnosticCode ?? "settings_save_failed") +
            "). " +
            (failure.Failure is AppSettingsWriteBlockedException blocked
                ? "Исходная ошибка загрузки: " + blocked.LoadDiagnosticCode + ". "
                : string.Empty) +
            "Подробности записаны в журнал диагностики.";
        DiagnosticsLogger.Error("AppSettingsPersistence", diagnostic);
        // Errors from the notification service are logged and swallowed, so they cannot escape
        // from the timer tick or from Flush.
        try
        {
            _notifications?.ShowError("Настройки не сохранены", message);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("AppSettingsPersistence", ex);
        }
        NotifyPersistenceStateChanged(new AppSettingsPersistenceStateChangedEventArgs(failure));
    }

    private void ClearPersistenceFailure()
    {
        // The event is raised only on a transition from failed to not failed, not on every
        // successful check.
        if (Interlocked.Exchange(ref _lastFailure, null) is null)
            return;

        NotifyPersistenceStateChanged(new AppSettingsPersistenceStateChangedEventArgs(null));
    }

    private void NotifyPersistenceStateChanged(
        AppSettingsPersistenceStateChangedEventArgs eventArgs)
    {
        // Reads one snapshot of the delegate and invokes each handler separately, so a throwing
        // handler is logged and the rest still run.
        var handlers = Volatile.Read(ref _persistenceStateChanged);
        if (handlers is null)
            return;

        foreach (EventHandler<AppSettingsPersistenceStateChangedEventArgs> handler
            in handlers.GetInvocationList())
        {
            try
            {
                handler(this, eventArgs);
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error("AppSettingsPersistence", ex);
            }
        }
    }

    private void AddPersistenceStateHandler(
        EventHandler<AppSettingsPersistenceStateChangedEventArgs>? handler)
    {
        EventHandler<AppSettingsPersistenceStateChangedEventArgs>? original;
        EventHandler<AppSettingsPersistenceStateChangedEventArgs>? updated;
        // Retries when another thread replaced the delegate between the read and the
        // CompareExchange, so concurrent subscriptions are not lost.
        do
        {
            original = Volatile.Read(ref _persistenceStateChanged);
            updated = (EventHandler<AppSettingsPersistenceStateChangedEventArgs>?)
                Delegate.Combine(original, handler);
        }
        while (!ReferenceEquals(Interlocked.CompareExchange(
            ref _persistenceStateChanged,
            updated,
            original),
            original));
    }

    private void RemovePersistenceStateHandler(
        EventHandler<AppSettingsPersistenceStateChangedEventArgs>? handler)
    {
        EventHandler<AppSettingsPersistenceStateChangedEventArgs>? original;
        EventHandler<AppSettingsPersistenceStateChangedEventArgs>? updated;
        do
        {
            original = Volatile.Read(ref _persistenceStateChanged);
            updated = (EventHandler<AppSettingsPersistenceStateChangedEventArgs>?)
                Delegate.Remove(original, handler);
        }
        while (!ReferenceEquals(Interlocked.CompareExchange(
            ref _persistenceStateChanged,
            updated,
            original),
            original));
    }

    /// <summary>
    /// The factory from the internal constructor is used first. If it is absent or returns null,
    /// the settings are serialized as JSON with AppSettings.JsonOptions.
    /// </summary>
    private string CaptureSnapshot() =>
        _snapshotFactory?.Invoke(_settings) ??
        JsonSerializer.Serialize(_settings, AppSettings.JsonOptions);

    /// <summary>
    /// Stops and unhooks the timer without saving. Changes not yet written are not persisted unless
    /// Flush or StopAndFlush ran first.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTimerTick;
    }
}

/// <summary>
/// A null Failure signals that persistence has recovered; a non-null one carries the failure that
/// was just published.
/// </summary>
internal sealed class AppSettingsPersistenceStateChangedEventArgs : EventArgs
{
    internal AppSettingsPersistenceStateChangedEventArgs(AppSettingsSaveResult? failure)
    {
        Failure = failure;
    }

    internal AppSettingsSaveResult? Failure { get; }
}
