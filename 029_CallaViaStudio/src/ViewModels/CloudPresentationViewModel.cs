/*
 * Drives the cloud presentation screen. It lists presentations and storage quota from
 * ICloudPresentationService and runs upload, download, download-and-open and delete through async
 * commands. After construction, the host must supply a window for the file and folder pickers, and
 * may supply a provider for the current presentation's path and a function that opens a downloaded
 * file. Each operation reports its outcome through StatusMessage and the progress properties
 * instead of throwing. Upload and both downloads share one cancellation source, which is created
 * when a transfer starts, disposed in its finally block, and cancelled by CancelCommand.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CallaVia.Storage.Client.Models;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Services.Cloud;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// ViewModel для работы с облачными презентациями.
/// </summary>
public class CloudPresentationViewModel : BaseViewModel
{
    private readonly ICloudPresentationService _cloudService;
    /// <summary>
    /// Source for the running transfer, or null when none runs. Each new upload or download
    /// replaces it, so it refers only to the latest transfer started.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Needed for the storage pickers. Without it, upload ends with a warning when it has to ask
    /// for a file, and plain download returns at once.
    /// </summary>
    private Avalonia.Controls.Window? _window;
    private Func<Task<string?>>? _getCurrentPresentationPathFunc;
    private Func<string, Task>? _openPresentationFunc;

    private bool _isLoading;
    private bool _isUploading;
    private bool _isDownloading;
    private double _uploadProgress;
    private double _downloadProgress;
    private string _statusMessage = string.Empty;
    private StorageInfoDto? _storageInfo;

    public CloudPresentationViewModel(ICloudPresentationService cloudService)
    {
        _cloudService = cloudService ?? throw new ArgumentNullException(nameof(cloudService));

        Presentations = new ObservableCollection<CloudPresentationInfo>();

        // The can-execute predicates read the busy flags. The IsUploading and IsDownloading
        // setters raise CanExecuteChanged on every command, so buttons re-evaluate.
        UploadPresentationCommand = new AsyncCommand(UploadPresentationAsync, () => !IsUploading);
        RefreshCommand = new AsyncCommand(RefreshPresentationsAsync, () => !IsLoading);
        DownloadCommand = new AsyncCommand<CloudPresentationInfo>(DownloadPresentationAsync, _ => !IsDownloading);
        DownloadAndOpenCommand = new AsyncCommand<CloudPresentationInfo>(DownloadAndOpenPresentationAsync, _ => !IsDownloading);
        DeleteCommand = new AsyncCommand<CloudPresentationInfo>(DeletePresentationAsync, _ => !IsLoading);
        CancelCommand = new Command(CancelOperation, () => IsUploading || IsDownloading);

        StatusMessage = "Инициализация...";
        // Initial storage info and list load run asynchronously on the UI thread; failures end up in
        // StatusMessage or are swallowed.
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await RefreshStorageInfoAsync();
            await RefreshPresentationsAsync();
        });
    }

    /// <summary>
    /// Устанавливает ссылку на окно для диалогов.
    /// </summary>
    public void SetWindow(Avalonia.Controls.Window window)
    {
        _window = window;
    }

    /// <summary>
    /// Устанавливает функцию для получения текущего пути к файлу презентации.
    /// </summary>
    public void SetCurrentPresentationPathProvider(Func<Task<string?>> pathProvider)
    {
        _getCurrentPresentationPathFunc = pathProvider;
    }

    /// <summary>
    /// Устанавливает функцию для открытия презентации по пути.
    /// </summary>
    public void SetOpenPresentationFunc(Func<string, Task> openFunc)
    {
        _openPresentationFunc = openFunc;
    }

    public ObservableCollection<CloudPresentationInfo> Presentations { get; }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool IsUploading
    {
        get => _isUploading;
        set
        {
            // Commands are re-evaluated only when the flag actually changes.
            if (SetProperty(ref _isUploading, value))
                RaiseCanExecuteChanged();
        }
    }

    public bool IsDownloading
    {
        get => _isDownloading;
        set
        {
            if (SetProperty(ref _isDownloading, value))
                RaiseCanExecuteChanged();
        }
    }

    public double UploadProgress
    {
        get => _uploadProgress;
        set => SetProperty(ref _uploadProgress, value);
    }

    public double DownloadProgress
    {
        get => _downloadProgress;
        set => SetProperty(ref _downloadProgress, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public StorageInfoDto? StorageInfo
    {
        get => _storageInfo;
        set => SetProperty(ref _storageInfo, value);
    }

    public ICommand UploadPresentationCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand DownloadCommand { get; }
    public ICommand DownloadAndOpenCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand CancelCommand { get; }

    #region Command Implementations

    /// <summary>
    /// Prefers the presentation currently open: the provider's file is treated as temporary and
    /// deleted afterwards. If there is no provider, or its file does not exist, the user picks a
    /// .vlsp file instead, and that file is never deleted.
    /// </summary>
    private async Task UploadPresentationAsync()
    {
        string? filePath = null;
        bool isTemporaryFile = false;

        try
        {
            if (_getCurrentPresentationPathFunc != null)
            {
                StatusMessage = "Подготовка презентации...";
                filePath = await _getCurrentPresentationPathFunc();
                isTemporaryFile = true;
            }

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                if (_window == null)
                {
                    StatusMessage = "⚠️ Окно не инициализировано";
                    return;
                }

                var storageProvider = _window.StorageProvider;
                var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Выберите презентацию для загрузки",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("Презентация CallaVia")
                        {
                            Patterns = new[] { "*.vlsp" }
                        }
                    }
                });

                if (files == null || !files.Any())
                {
                    StatusMessage = "Файл не выбран";
                    return;
                }

                filePath = files[0].Path.LocalPath;
                // A picked file belongs to the user, so clearing the flag keeps the finally block
                // from deleting it.
                isTemporaryFile = false;
            }

            // Repeats the existence check, now for the picked path.
            if (!File.Exists(filePath))
            {
                StatusMessage = "⚠️ Файл не найден";
                return;
            }

            IsUploading = true;
            UploadProgress = 0;
            StatusMessage = "Загрузка в облако...";
            // The source is stored in the field so CancelOperation can reach it.
            _cancellationTokenSource = new CancellationTokenSource();

            var fileName = Path.GetFileName(filePath);
            // Progress<T> posts reports to the synchronization context current when it is created.
            // When the command runs on the UI thread, UploadProgress is therefore updated there.
            var progress = new Progress<double>(p => UploadProgress = p);

            var result = await _cloudService.UploadPresentationAsync(
                filePath, fileName, progress, _cancellationTokenSource.Token);

            if (result.Success)
            {
                // The size is shown in mebibytes with two decimals: 5,242,880 bytes gives 5.00,
                // with a culture-dependent separator.
                StatusMessage = $"✓ Загружено ({result.FileSizeBytes / (1024.0 * 1024.0):F2} МБ)";
                // Both the list and the quota are reloaded, because an upload changes both.
                await RefreshPresentationsAsync();
                await RefreshStorageInfoAsync();
            }
            else
            {
                StatusMessage = $"✗ {result.ErrorMessage}";
            }
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Загрузка отменена";
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ {ex.Message}";
        }
        finally
        {
            // Temporary files are deleted whatever the outcome. A failing delete is ignored so it
            // cannot replace the upload's status.
            if (isTemporaryFile && !string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                try { File.Delete(filePath); } catch { }
            }

            // Resetting in finally unlocks the commands even after an error or cancellation.
            IsUploading = false;
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Lets the user choose a folder and downloads the presentation into it. The service returns
    /// the saved file's path, or null on failure.
    /// </summary>
    private async Task DownloadPresentationAsync(CloudPresentationInfo? presentation)
    {
        if (presentation == null || _window == null) return;

        try
        {
            var storageProvider = _window.StorageProvider;
            var folder = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Выберите папку для сохранения",
                AllowMultiple = false
            });

            if (folder == null || folder.Count == 0)
            {
                StatusMessage = "Папка не выбрана";
                return;
            }

            var outputPath = folder[0].Path.LocalPath;

            IsDownloading = true;
            DownloadProgress = 0;
            StatusMessage = $"Скачивание {presentation.Name}...";
            _cancellationTokenSource = new CancellationTokenSource();

            var progress = new Progress<double>(p => DownloadProgress = p);

            var result = await _cloudService.DownloadPresentationAsync(
                presentation.Id, outputPath, progress, _cancellationTokenSource.Token);

            if (result != null)
            {
                StatusMessage = $"✓ Скачано: {Path.GetFileName(result)}";
            }
            else
            {
                StatusMessage = "✗ Ошибка при скачивании";
            }
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Скачивание отменено";
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ {ex.Message}";
        }
        finally
        {
            IsDownloading = false;
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }

    private async Task DownloadAndOpenPresentationAsync(CloudPresentationInfo? presentation)
    {
        if (presentation == null) return;
        try
        {
            // Downloads into the system temp folder, then hands the saved path to the open
            // function. Without that function, the file simply stays in the temp folder.
            var tempPath = Path.GetTempPath();

            IsDownloading = true;
            DownloadProgress = 0;
            StatusMessage = $"Импорт {presentation.Name}...";
            _cancellationTokenSource = new CancellationTokenSource();

            var progress = new Progress<double>(p => DownloadProgress = p);

            var result = await _cloudService.DownloadPresentationAsync(
                presentation.Id, tempPath, progress, _cancellationTokenSource.Token);

            if (result != null)
            {
                StatusMessage = "✓ Открытие презентации...";
                if (_openPresentationFunc != null)
                {
                    await _openPresentationFunc(result);
                    StatusMessage = $"✓ Презентация импортирована";
                }
                else
                {
                    StatusMessage = $"✓ Скачано: {Path.GetFileName(result)}";
                }
            }
            else
            {
                StatusMessage = "✗ Ошибка при импорте";
            }
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Импорт отменён";
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ {ex.Message}";
        }
        finally
        {
            IsDownloading = false;
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Gated by IsLoading, not by the transfer flags. On success the list and quota are reloaded; a
    /// false result or an exception only sets a message.
    /// </summary>
    private async Task DeletePresentationAsync(CloudPresentationInfo? presentation)
    {
        if (presentation == null) return;
        try
        {
            IsLoading = true;
            StatusMessage = $"Удаление {presentation.Name}...";

            var success = await _cloudService.DeletePresentationAsync(presentation.Id);

            if (success)
            {
                StatusMessage = $"Презентация удалена";
                await RefreshPresentationsAsync();
                await RefreshStorageInfoAsync();
            }
            else
            {
                StatusMessage = "Не удалось удалить";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Ошибка: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task RefreshPresentationsAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Загрузка списка...";

            var presentations = await _cloudService.GetPresentationsAsync();

            // The collection is cleared and refilled in place, so bindings keep the same instance.
            // If the service call throws, the old items stay.
            Presentations.Clear();
            foreach (var presentation in presentations)
            {
                Presentations.Add(presentation);
            }

            StatusMessage = $"Найдено: {presentations.Count}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Ошибка: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task RefreshStorageInfoAsync()
    {
        try
        {
            // Errors are ignored here, so StorageInfo keeps its previous value, which is null if
            // it was never loaded.
            var info = await _cloudService.GetStorageInfoAsync();
            StorageInfo = info;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Cancels whichever transfer owns the current token source. If the service then throws
    /// OperationCanceledException, that transfer's catch replaces this message with its own.
    /// </summary>
    private void CancelOperation()
    {
        _cancellationTokenSource?.Cancel();
        StatusMessage = "Операция отменена";
    }

    /// <summary>
    /// Only commands of the expected concrete types are notified; for any other type the cast
    /// yields null and the call is skipped.
    /// </summary>
    private void RaiseCanExecuteChanged()
    {
        (UploadPresentationCommand as AsyncCommand)?.RaiseCanExecuteChanged();
        (RefreshCommand as AsyncCommand)?.RaiseCanExecuteChanged();
        (DownloadCommand as AsyncCommand<CloudPresentationInfo>)?.RaiseCanExecuteChanged();
        (DownloadAndOpenCommand as AsyncCommand<CloudPresentationInfo>)?.RaiseCanExecuteChanged();
        (DeleteCommand as AsyncCommand<CloudPresentationInfo>)?.RaiseCanExecuteChanged();
        (CancelCommand as Command)?.RaiseCanExecuteChanged();
    }

    #endregion Command Implementations
}
