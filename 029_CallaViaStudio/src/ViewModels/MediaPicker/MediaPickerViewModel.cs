/*
 * Runs a media picker dialog that lists library assets, tracks one selected asset, and applies it
 * or a local file to a target, or deletes it from the library. Each async operation returns early
 * while IsBusy is set, marks the dialog busy, and stores a new cancellation source as the current
 * one. It then awaits the client or target with ConfigureAwait(false) and routes every state
 * change through the dispatch delegate. That dispatched step ends busy, shows an error, or raises
 * RequestClose. Command enablement is refreshed whenever IsBusy or SelectedItem changes, and
 * Cancel and Dispose reach only the most recent cancellation source.
 */
using System.Collections.ObjectModel;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Services.EditorApi.Contracts;
using CallaVia.Studio.Services.MediaPicker;

namespace CallaVia.Studio.ViewModels.MediaPicker;

/// <summary>
/// One asset cell in the library grid template — small and display-only.
/// </summary>
public sealed class MediaPickerItemViewModel : BaseViewModel
{
    private bool _isSelected;

    public MediaPickerItemViewModel(MediaAssetResponse asset)
    {
        Asset = asset ?? throw new ArgumentNullException(nameof(asset));
        // The size label is computed once here and is not refreshed if the asset's size changes
        // later.
        SizeText = FormatSize(Asset.SizeBytes);
    }

    public MediaAssetResponse Asset { get; }
    public string FileName => Asset.FileName;
    public string ContentType => Asset.ContentType;
    public string SizeText { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Uses 1024-based units with one decimal in the current culture, so 1,572,864 bytes is at
    /// least one MB (1,048,576) and shows as "1.5 MB". A value of 512 shows as "512 B", and
    /// negative values also fall through to the byte form.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        const long oneGb = 1L << 30;
        const long oneMb = 1L << 20;
        const long oneKb = 1L << 10;
        if (bytes >= oneGb)
        {
            return $"{bytes / (double)oneGb:F1} GB";
        }
        if (bytes >= oneMb)
        {
            return $"{bytes / (double)oneMb:F1} MB";
        }
        return bytes >= oneKb ? $"{bytes / (double)oneKb:F1} KB" : $"{bytes} B";
    }
}

public sealed class MediaPickerViewModel : BaseViewModel, System.IDisposable
{
    private readonly IMediaLibraryClient _media;
    private readonly IMediaPickerTarget _target;
    /// <summary>
    /// Marshals result handling back to the UI. The default runs the action inline, so without a
    /// dispatcher the state changes happen on whatever thread the await resumed on.
    /// </summary>
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Holds only the source of the most recent operation, because each NewCts call overwrites it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _disposed;
    private int _selectedTab;
    private bool _isBusy;
    private bool _hasError;
    private string? _errorMessage;
    private string _librarySearch = string.Empty;
    private MediaPickerItemViewModel? _selectedItem;

    public MediaPickerViewModel(IMediaLibraryClient media, IMediaPickerTarget target, Action<Action>? dispatch = null)
    {
        _media = media ?? throw new ArgumentNullException(nameof(media));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _dispatch = dispatch ?? (action => action());

        // The CanExecute predicates read IsBusy and SelectedItem, and RaiseCommandStates
        // re-queries them when either changes.
        LoadLibraryCommand = new AsyncCommand(LoadLibraryAsync, () => !IsBusy);
        ApplyCommand = new AsyncCommand(ApplySelectedAsync, () => !IsBusy && SelectedItem is not null);
        DeleteCommand = new AsyncCommand(DeleteSelectedAsync, () => !IsBusy && SelectedItem is not null);
        CancelCommand = new Command(Cancel);
    }

    /// <summary>Raised when the dialog should close (apply/cancel finished).</summary>
    public event Action? RequestClose;

    public ObservableCollection<MediaPickerItemViewModel> LibraryItems { get; } = new();

    /// <summary>File type filter matching the target property, null = all.</summary>
    public MediaPickerKind? KindFilter => _target.KindFilter;

    /// <summary>0 = Library, 1 = File.</summary>
    public int SelectedTab
    {
        get => _selectedTab;
        set => SetProperty(ref _selectedTab, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Commands are refreshed only when the value actually changes.
            if (SetProperty(ref _isBusy, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public string LibrarySearch
    {
        get => _librarySearch;
        set => SetProperty(ref _librarySearch, value ?? string.Empty);
    }

    public MediaPickerItemViewModel? SelectedItem
    {
        get => _selectedItem;
        private set
        {
            if (SetProperty(ref _selectedItem, value))
            {
                RaiseCommandStates();
            }
        }
    }

    public AsyncCommand LoadLibraryCommand { get; }
    public AsyncCommand ApplyCommand { get; }
    public AsyncCommand DeleteCommand { get; }
    public Command CancelCommand { get; }

    /// <summary>
    /// Requests page 1 with up to 40 assets and keeps only those the target's kind filter accepts.
    /// On failure the error is shown and the current list is left as it was.
    /// </summary>
    public async Task LoadLibraryAsync()
    {
        if (IsBusy)
        {
            return;
        }

        BeginBusy();
        var cts = NewCts();
        try
        {
            // A blank or whitespace-only search becomes null, and any other search is trimmed.
            string? search = string.IsNullOrWhiteSpace(LibrarySearch) ? null : LibrarySearch.Trim();
            EditorApiResult<EditorPagedList<MediaAssetResponse>> result = await _media.ListAsync(1, 40, search, cts.Token)
                .ConfigureAwait(false);
            _dispatch(() =>
            {
                if (!result.Success || result.Value is null)
                {
                    ShowError(result.ErrorMessage);
                    return;
                }

                LibraryItems.Clear();
                // The old selection is cleared because its item has just been removed from the
                // list.
                SelectedItem = null;
                foreach (MediaAssetResponse asset in result.Value.Items ?? Array.Empty<MediaAssetResponse>())
                {
                    if (MediaPickerFileTypes.Accepts(_target.KindFilter, asset.ContentType, asset.FileName))
                    {
                        LibraryItems.Add(new MediaPickerItemViewModel(asset));
                    }
                }

                // Busy ends here only on success, since ShowError already clears busy on the
                // failure path.
                EndBusy();
            });
        }
        catch (OperationCanceledException)
        {
            // A cancelled load ends busy without showing an error.
            _dispatch(EndBusy);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("MediaPicker", ex);
            _dispatch(() => ShowError(null));
        }
        finally
        {
            // Cleanup is dispatched after the result handling, so with an inline dispatcher it
            // runs once that handling has finished.
            CleanupCts(cts);
        }
    }

    /// <summary>
    /// Marks only the given item as selected and clears the flag on every other list item. An item
    /// that is not in the list still becomes SelectedItem, with all list items cleared.
    /// </summary>
    public void Select(MediaPickerItemViewModel item)
    {
        if (item is null)
        {
            return;
        }

        foreach (MediaPickerItemViewModel other in LibraryItems)
        {
            other.IsSelected = ReferenceEquals(other, item);
        }

        SelectedItem = item;
    }

    public async Task ApplySelectedAsync()
    {
        // The selection is captured up front so that a change during the awaits does not alter
        // which asset is applied.
        MediaPickerItemViewModel? item = SelectedItem;
        if (item is null || IsBusy)
        {
            return;
        }

        BeginBusy();
        var cts = NewCts();
        try
        {
            // Resolves a download URL for the asset first, and the target then applies from that
            // URL together with the asset's name and content type.
            EditorApiResult<DownloadUrlResponse> url = await _media.GetDownloadUrlAsync(item.Asset.Id, cts.Token)
                .ConfigureAwait(false);
            if (!url.Success || url.Value is null)
            {
                _dispatch(() => ShowError(url.ErrorMessage));
                return;
            }

            bool applied = await _target.ApplyFromUrlAsync(
                url.Value.DownloadUrl, item.Asset.FileName, item.Asset.ContentType, cts.Token).ConfigureAwait(false);
            // On success FinishApply closes the dialog, and otherwise it shows the localized
            // apply-failed message.
            _dispatch(() => FinishApply(applied));
        }
        catch (OperationCanceledException)
        {
            _dispatch(EndBusy);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("MediaPicker", ex);
            _dispatch(() => ShowError(null));
        }
        finally
        {
            CleanupCts(cts);
        }
    }

    /// <summary>System file picker / drag-drop: apply a local file to the target.</summary>
    public async Task ApplyLocalFileAsync(string filePath)
    {
        if (IsBusy || string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        BeginBusy();
        var cts = NewCts();
        try
        {
            bool applied = await _target.ApplyFromFileAsync(filePath, cts.Token).ConfigureAwait(false);
            _dispatch(() => FinishApply(applied));
        }
        catch (OperationCanceledException)
        {
            _dispatch(EndBusy);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("MediaPicker", ex);
            _dispatch(() => ShowError(null));
        }
        finally
        {
            CleanupCts(cts);
        }
    }

    public async Task DeleteSelectedAsync()
    {
        // The captured item is the one deleted and removed, even if the selection changes while
        // the delete call is running.
        MediaPickerItemViewModel? item = SelectedItem;
        if (item is null || IsBusy)
        {
            return;
        }

        BeginBusy();
        var cts = NewCts();
        try
        {
            EditorApiResult<bool> deleted = await _media.DeleteAsync(item.Asset.Id, cts.Token).ConfigureAwait(false);
            _dispatch(() =>
            {
                if (!deleted.Success)
                {
                    ShowError(deleted.ErrorMessage);
                    return;
                }

                LibraryItems.Remove(item);
                // The selection is cleared after removal whatever is selected at that moment.
                SelectedItem = null;
                EndBusy();
            });
        }
        catch (OperationCanceledException)
        {
            _dispatch(EndBusy);
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.Error("MediaPicker", ex);
            _dispatch(() => ShowError(null));
        }
        finally
        {
            CleanupCts(cts);
        }
    }

    /// <summary>System file picker / drag-drop failed before any apply step. Stays in the dialog with a message.</summary>
    public void ReportFilePickerError() => ShowError(LocalizationManager.Instance.Get("MediaPicker_FilePickerFailed"));

    /// <summary>
    /// Repeated calls do nothing. Because _cts becomes null, a later CleanupCts call skips the
    /// field reset and only disposes its own source.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        LibraryItems.Clear();
    }

    /// <summary>
    /// Cancels any running operation and closes at once, without waiting for that operation to
    /// finish.
    /// </summary>
    private void Cancel()
    {
        _cts?.Cancel();
        RequestClose?.Invoke();
    }

    private void FinishApply(bool applied)
    {
        if (applied)
        {
            RequestClose?.Invoke();
            return;
        }

        ShowError(LocalizationManager.Instance.Get("MediaPicker_ApplyFailed"));
    }

    /// <summary>
    /// Only one operation normally runs at a time because of the IsBusy guards, so overwriting _cts
    /// replaces only a finished source.
    /// </summary>
    private CancellationTokenSource NewCts()
    {
        var cts = new CancellationTokenSource();
        _cts = cts;
        return cts;
    }

    /// <summary>
    /// The field is cleared only if it still refers to this source, so a newer operation's source
    /// is not lost. The dispatch keeps this step in order with the UI-side result handling.
    /// </summary>
    private void CleanupCts(CancellationTokenSource cts)
    {
        _dispatch(() =>
        {
            if (ReferenceEquals(_cts, cts))
            {
                _cts = null;
            }

            cts.Dispose();
        });
    }

    /// <summary>
    /// Starting an operation clears any error left from the previous one.
    /// </summary>
    private void BeginBusy()
    {
        IsBusy = true;
        HasError = false;
        ErrorMessage = null;
    }

    private void EndBusy() => IsBusy = false;

    /// <summary>
    /// Also ends busy, so error paths need no separate EndBusy call. A null or blank message falls
    /// back to the localized generic error.
    /// </summary>
    private void ShowError(string? message)
    {
        IsBusy = false;
        HasError = true;
        ErrorMessage = string.IsNullOrWhiteSpace(message) ? LocalizationManager.Instance.Get("MediaPicker_GenericError") : message;
    }

    private void RaiseCommandStates()
    {
        LoadLibraryCommand.RaiseCanExecuteChanged();
        ApplyCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged();
    }
}
