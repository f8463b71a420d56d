/*
 * Drives the update settings panel: it checks for a newer version, shows its changelog, downloads
 * the installer with progress and cancellation, then launches it and asks the app to shut down.
 * The busy, availability and downloading flags gate the three commands, and their setters re-raise
 * command state, so the buttons follow the flow from check to install, or to cancel. Installing is
 * refused while the recording service reports recording or streaming. Changes to the recording
 * service's output sessions re-evaluate the commands on the UI thread. All status text comes from
 * the localization manager, with a built-in fallback string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.Update;

namespace CallaVia.Studio.ViewModels;

public sealed class UpdateSettingsViewModel : BaseViewModel
{
    private readonly IUpdateService _update;
    private readonly IRecordingService _recording;
    private readonly Action _requestAppShutdown;
    private bool _isBusy;
    private bool _isDownloading;
    private bool _isUpdateAvailable;
    private double _downloadProgress;
    /// <summary>
    /// Set by every check, including one that finds no update. InstallAsync does nothing while this
    /// is null.
    /// </summary>
    private UpdatePlatform? _pendingPlatform;
    /// <summary>
    /// Lets CancelDownload reach the running download's token source.
    /// </summary>
    private CancellationTokenSource? _downloadCancellation;
    private string _statusText = "";
    private string _changelogMarkdown = "";

    public UpdateSettingsViewModel(
        IUpdateService update,
        IRecordingService recording,
        Action requestAppShutdown)
    {
        _update = update ?? throw new ArgumentNullException(nameof(update));
        _recording = recording ?? throw new ArgumentNullException(nameof(recording));
        _requestAppShutdown = requestAppShutdown ?? throw new ArgumentNullException(nameof(requestAppShutdown));

        // These predicates read fields directly, so buttons only update when RaiseCommands or the
        // IsDownloading setter raises CanExecuteChanged.
        CheckCommand = new AsyncCommand(() => CheckAsync(userInitiated: true), () => !_isBusy);
        InstallCommand = new AsyncCommand(
            InstallAsync,
            () => _isUpdateAvailable && !_isBusy && CanInstallNow);
        CancelDownloadCommand = new Command(
            CancelDownload,
            () => _isDownloading);

        // Posted to the UI thread because it raises command and property notifications that bound
        // controls consume; it refreshes CanInstallNow when recording or streaming state changes.
        _recording.OutputSessionsChanged += () =>
            Avalonia.Threading.Dispatcher.UIThread.Post(RaiseCommands);
    }

    public string CurrentVersionText => _update.CurrentVersion.ToString(3);

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // SetProperty returns true only on an actual change, so commands are refreshed once
            // per transition.
            if (SetProperty(ref _isBusy, value)) RaiseCommands();
        }
    }

    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        private set
        {
            if (!SetProperty(ref _isUpdateAvailable, value)) return;
            OnPropertyChanged(nameof(ShowInstallButton));
            RaiseCommands();
        }
    }

    public bool IsDownloading
    {
        get => _isDownloading;
        private set
        {
            if (!SetProperty(ref _isDownloading, value)) return;
            (CancelDownloadCommand as Command)?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(ShowInstallButton));
        }
    }

    /// <summary>
    /// Hides the install button while downloading, when the cancel command applies instead.
    /// </summary>
    public bool ShowInstallButton => _isUpdateAvailable && !_isDownloading;

    public string ChangelogMarkdown
    {
        get => _changelogMarkdown;
        private set
        {
            if (SetProperty(ref _changelogMarkdown, value))
                OnPropertyChanged(nameof(HasChangelog));
        }
    }

    public bool HasChangelog => !string.IsNullOrWhiteSpace(_changelogMarkdown);

    public string UpdateNotificationText => Loc(
        "Update_NotificationText",
        "Доступна новая версия приложения!");

    public double DownloadProgress
    {
        get => _downloadProgress;
        private set => SetProperty(ref _downloadProgress, value);
    }

    /// <summary>
    /// Not backed by a field. RaiseCommands raises its change notification whenever commands are
    /// re-queried.
    /// </summary>
    public bool CanInstallNow => !_recording.IsRecording && !_recording.IsStreaming;

    public System.Windows.Input.ICommand CheckCommand { get; }
    public System.Windows.Input.ICommand InstallCommand { get; }
    public System.Windows.Input.ICommand CancelDownloadCommand { get; }

    /// <summary>
    /// Startup variant: it shows no "checking" status and no up-to-date or reason message.
    /// </summary>
    public Task CheckOnStartupAsync() => CheckAsync(userInitiated: false);

    private async Task CheckAsync(bool userInitiated)
    {
        IsBusy = true;
        if (userInitiated)
            StatusText = Loc("Update_Checking", "Проверка…");
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property setters below
            // run where bindings expect them.
            var decision = await _update.CheckAsync().ConfigureAwait(true);
            _pendingPlatform = decision.Platform;
            if (decision.IsUpdateAvailable)
            {
                IsUpdateAvailable = true;
                DownloadProgress = 0;
                StatusText = string.Format(
                    Loc("Update_Available", "Доступна версия {0}. Что нового:"),
                    decision.AvailableVersion?.ToString(3));
                // Fetched only when both a notes URL and a version exist. A null result becomes an
                // empty string, which makes HasChangelog false.
                ChangelogMarkdown = decision.NotesUrl is not null && decision.AvailableVersion is not null
                    ? await _update.DownloadChangelogAsync(decision.NotesUrl, decision.AvailableVersion).ConfigureAwait(true) ?? ""
                    : "";
            }
            else
            {
                IsUpdateAvailable = false;
                ChangelogMarkdown = "";
                // Startup checks stay silent; a user check reports up to date, or why no version was read.
                if (userInitiated)
                    StatusText = decision.AvailableVersion is null && decision.UnavailableReason is { } reason
                        ? reason
                        : Loc("Update_UpToDate", "Установлена актуальная версия");
            }
        }
        finally
        {
            // Cleared even if the check throws; the exception still reaches the caller.
            IsBusy = false;
        }
    }

    /// <summary>
    /// For example, a user check that finds no update but reads 1.4.2 calls Evaluate with "1.4.2"
    /// and allowSameVersion true. A startup check, or one with no version, returns the decision
    /// unchanged.
    /// </summary>
    internal static UpdateDecision ApplyManualDevelopmentCheck(
        UpdateDecision decision,
        bool userInitiated,
        string runtimeIdentifier)
    {
        // Only for a user check that found nothing newer but still got a version: that version is
        // re-evaluated with the installed version itself allowed.
        if (userInitiated && !decision.IsUpdateAvailable && decision.AvailableVersion is { } available)
            return UpdateDecision.Evaluate(
                decision.CurrentVersion,
                runtimeIdentifier,
                available.ToString(3),
                allowSameVersion: true);
        return decision;
    }

    private async Task InstallAsync()
    {
        if (_pendingPlatform is null) return;
        // Checked before downloading and again after it, since recording or streaming may start
        // during the download.
        if (!CanInstallNow)
        {
            StatusText = Loc(
                "Update_BlockedByRecording",
                "Недоступно во время записи или трансляции");
            return;
        }

        IsBusy = true;
        // Kept in a local so finally disposes this run's source even if the field has since
        // changed.
        var downloadCancellation = new CancellationTokenSource();
        _downloadCancellation = downloadCancellation;
        IsDownloading = true;
        StatusText = Loc("Update_Downloading", "Скачивание обновления…");
        try
        {
            // Progress<T> posts reports to the context it was created on, so DownloadProgress
            // updates happen there.
            var progress = new Progress<double>(p => DownloadProgress = p);
            var filePath = await _update
                .DownloadInstallerAsync(_pendingPlatform, progress, downloadCancellation.Token)
                .ConfigureAwait(true);
            // Cleared at once so cancel is disabled before the installer step; finally clears it
            // again on the other exit paths.
            IsDownloading = false;
            if (filePath is null)
            {
                StatusText = Loc("Update_DownloadFailed", "Не удалось скачать обновление");
                return;
            }
            if (!CanInstallNow)
            {
                StatusText = Loc(
                    "Update_BlockedByRecording",
                    "Недоступно во время записи или трансляции");
                return;
            }
            // If the launch fails, the app keeps running and only the status reports it.
            if (!_update.LaunchInstaller(filePath))
            {
                StatusText = Loc("Update_LaunchFailed", "Не удалось запустить установку");
                return;
            }
            StatusText = Loc("Update_Restarting", "Приложение закроется для установки…");
            // Shutdown is requested only after a successful launch.
            _requestAppShutdown();
        }
        catch (OperationCanceledException) when (downloadCancellation.IsCancellationRequested)
        {
            // The when filter limits this to cancellation through this download's token; any other
            // OperationCanceledException propagates.
            StatusText = Loc("Update_DownloadCancelled", "Скачивание отменено");
        }
        finally
        {
            IsDownloading = false;
            // The field is nulled only if it still points to this run's source.
            if (ReferenceEquals(_downloadCancellation, downloadCancellation))
                _downloadCancellation = null;
            downloadCancellation.Dispose();
            IsBusy = false;
        }
    }

    /// <summary>
    /// No effect when no download is running.
    /// </summary>
    private void CancelDownload() => _downloadCancellation?.Cancel();

    private void RaiseCommands()
    {
        (CheckCommand as AsyncCommand)?.RaiseCanExecuteChanged();
        (InstallCommand as AsyncCommand)?.RaiseCanExecuteChanged();
        (CancelDownloadCommand as Command)?.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanInstallNow));
    }

    private static string Loc(string key, string fallback)
    {
        var value = LocalizationManager.Instance.Get(key);
        // A lookup that returns empty or echoes the key counts as missing. For example,
        // Get("Update_Checking") returning "Update_Checking" yields the fallback.
        return string.IsNullOrEmpty(value) || string.Equals(value, key, StringComparison.Ordinal)
            ? fallback
            : value;
    }
}
