/*
 * View model for a modal image picker that fills three image lists (generated variants, media
 * library, stock search results), can also apply a local file, and optionally lists chroma
 * background presets when the target supports them. Each load or apply runs as one exclusive
 * operation: BeginBusy sets IsBusy and a fresh idle signal, NewCts stores a cancellation source,
 * and the result is marshaled through _dispatch, where EndBusy or ShowError clears busy state and
 * completes the signal. Each list item carries a resolver delegate that produces its final URL
 * only when applied. ApplyAsync passes that URL to the target and raises RequestClose on success.
 * Previews load fire-and-forget under one shared cancellation source.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CallaVia.Studio.Commands;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.Services.AiImages;
using CallaVia.Studio.Services.EditorApi;
using CallaVia.Studio.Services.EditorApi.Contracts;

namespace CallaVia.Studio.ViewModels.AiImages;

/// <summary>
/// Modal AI image picker: generate, library, stock, upload — contextual Select/Insert/Replace.
/// </summary>
public sealed class AiImagePickerViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Fixed size string sent with every generation request.
    /// </summary>
    private const string ImageSize = "1024x1024";

    private readonly IImageGenerationClient _imageGen;
    private readonly IMediaLibraryClient _media;
    private readonly IStockSearchClient _stock;
    private readonly IImagePickerTarget _target;
    private readonly IChromaBackgroundPickerTarget? _chromaBackgroundTarget;
    /// <summary>
    /// Takes a preview URL and token and returns a bitmap or null; LoadPreviewAsync calls it once
    /// per item that has a non-empty PreviewUrl.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<Bitmap?>> _loadPreview;
    /// <summary>
    /// Every state change made after an await with ConfigureAwait(false) goes through this, so
    /// collection and property updates run on whatever context the caller supplied.
    /// </summary>
    private readonly Action<Action> _dispatch;

    /// <summary>
    /// Source of the most recent operation only; CancelInFlight cancels it, and CleanupCts clears
    /// it only when no newer operation has replaced it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Shared by every preview load; CancelInFlight swaps in a new instance instead of nulling it,
    /// so this is never null before disposal.
    /// </summary>
    private CancellationTokenSource _previewCts = new();
    private bool _disposed;
    /// <summary>
    /// Set after a successful library listing and reset once a generated variant is added to the
    /// library, so the next LoadLibraryIfNeededAsync fetches again.
    /// </summary>
    private bool _libraryLoaded;
    /// <summary>Completes when the in-flight operation ends — lets <see cref="LoadLibraryIfNeededAsync"/> wait it out.</summary>
    private TaskCompletionSource? _idleSignal;

    /// <summary>Raised when the picker should close.</summary>
    public event Action? RequestClose;

    public int SelectedTab { get => _selectedTab; set => SetProperty(ref _selectedTab, value); }

    private int _selectedTab;

    public ObservableCollection<PickerImageItemViewModel> Variants { get; } = new();
    public ObservableCollection<PickerImageItemViewModel> LibraryItems { get; } = new();
    public ObservableCollection<PickerImageItemViewModel> StockItems { get; } = new();
    public ObservableCollection<ChromaBackgroundPickerItemViewModel> ChromaBackgroundItems { get; } = new();

    private string _prompt = string.Empty;
    private string _librarySearch = string.Empty;
    private string _stockQuery = string.Empty;
    /// <summary>
    /// GenerateCommand's guard depends on a non-blank prompt, so each real change re-evaluates it.
    /// </summary>
    public string Prompt { get => _prompt; set { if (SetProperty(ref _prompt, value)) GenerateCommand.RaiseCanExecuteChanged(); } }
    public string LibrarySearch { get => _librarySearch; set => SetProperty(ref _librarySearch, value); }
    public string StockQuery { get => _stockQuery; set { if (SetProperty(ref _stockQuery, value)) StockSearchCommand.RaiseCanExecuteChanged(); } }

    private bool _isBusy;
    private bool _isApplying;
    private bool _hasError;
    private string? _errorMessage;
    private PickerImageItemViewModel? _selectedItem;
    private ChromaBackgroundPickerItemViewModel? _selectedChromaBackground;

    /// <summary>
    /// Every command except Select and Cancel checks !IsBusy, so each toggle refreshes all five
    /// guarded commands.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) RaiseCommandStates(); } }
    public bool IsApplying { get => _isApplying; private set => SetProperty(ref _isApplying, value); }
    /// <summary>
    /// The mode properties read the target on each access, so they track whatever mode it reports.
    /// </summary>
    public bool IsInsertMode => _target.Mode == ImagePickerMode.Insert;
    public bool IsReplaceMode => _target.Mode == ImagePickerMode.Replace;
    public bool IsSelectMode => _target.Mode == ImagePickerMode.Select;
    public bool SupportsChromaBackgrounds => _chromaBackgroundTarget is not null;
    public bool HasError { get => _hasError; private set => SetProperty(ref _hasError, value); }
    public string? ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }
    public PickerImageItemViewModel? SelectedItem { get => _selectedItem; private set { if (SetProperty(ref _selectedItem, value)) RaiseCommandStates(); } }
    public ChromaBackgroundPickerItemViewModel? SelectedChromaBackground
    {
        get => _selectedChromaBackground;
        private set { if (SetProperty(ref _selectedChromaBackground, value)) RaiseCommandStates(); }
    }

    public AsyncCommand GenerateCommand { get; }
    public AsyncCommand LoadLibraryCommand { get; }
    public AsyncCommand StockSearchCommand { get; }
    public Command<PickerImageItemViewModel> SelectCommand { get; }
    public AsyncCommand ApplyCommand { get; }
    public AsyncCommand DeleteCommand { get; }
    public Command CancelCommand { get; }

    public AiImagePickerViewModel(
        IImageGenerationClient imageGen,
        IMediaLibraryClient media,
        IStockSearchClient stock,
        IImagePickerTarget target,
        Func<string, CancellationToken, Task<Bitmap?>> loadPreview,
        Action<Action>? dispatch = null)
    {
        _imageGen = imageGen ?? throw new ArgumentNullException(nameof(imageGen));
        _media = media ?? throw new ArgumentNullException(nameof(media));
        _stock = stock ?? throw new ArgumentNullException(nameof(stock));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        // The same target object, cast; when it does not implement the chroma interface, no
        // presets are listed and the chroma branch of ApplySelectedAsync is skipped.
        _chromaBackgroundTarget = target as IChromaBackgroundPickerTarget;
        _loadPreview = loadPreview ?? throw new ArgumentNullException(nameof(loadPreview));
        // Without a dispatcher, callbacks run inline on whichever thread finished the await.
        _dispatch = dispatch ?? (a => a());

        // These guards repeat the early returns inside the methods, which stay public and can be
        // called without the commands.
        GenerateCommand = new AsyncCommand(GenerateAsync, canExecute: () => !IsBusy && !string.IsNullOrWhiteSpace(Prompt));
        LoadLibraryCommand = new AsyncCommand(LoadLibraryAsync, canExecute: () => !IsBusy);
        StockSearchCommand = new AsyncCommand(StockSearchAsync, canExecute: () => !IsBusy && !string.IsNullOrWhiteSpace(StockQuery));
        SelectCommand = new Command<PickerImageItemViewModel>(Select);
        ApplyCommand = new AsyncCommand(ApplySelectedAsync, canExecute: () => !IsBusy && (SelectedItem is not null || SelectedChromaBackground is not null));
        // DeleteSelectedAsync also requires a non-null DeleteAsync delegate; stock items are built
        // with null there.
        DeleteCommand = new AsyncCommand(DeleteSelectedAsync,
            canExecute: () => !IsBusy && SelectedItem is { CanDelete: true });
        CancelCommand = new Command(Cancel);

        if (_chromaBackgroundTarget is not null)
            foreach (var preset in CameraBackgroundCatalog.Items)
                ChromaBackgroundItems.Add(new ChromaBackgroundPickerItemViewModel(preset));
    }

    public async Task GenerateAsync()
    {
        // Guard repeated because the method is callable directly, bypassing the command's
        // canExecute.
        if (IsBusy || string.IsNullOrWhiteSpace(Prompt)) return;
        // Trimmed copy taken before the await, so editing Prompt during generation does not change
        // the request.
        var prompt = Prompt.Trim();
        BeginBusy();
        var cts = NewCts();
        try
        {
            // Asks for 3 variants; the continuation may run off the UI context, which is why all
            // updates below go through _dispatch.
            var result = await _imageGen.GenerateVariantsAsync(prompt, ImageSize, 3, cts.Token).ConfigureAwait(false);
            _dispatch(() =>
            {
                // ShowError also clears IsBusy and completes the idle signal, so this early return
                // still ends the operation.
                if (!result.Success || result.Value is null) { ShowError(result.ErrorMessage); return; }

                // Old variants are disposed before new ones are added, and the selection is
                // cleared if it pointed at one of them.
                DisposeAndClear(Variants);
                foreach (var v in result.Value.Variants ?? Array.Empty<AiImageVariantPreview>())
                {
                    // Per-iteration copy captured by the resolver closure below.
                    var preview = v;
                    // Caches the confirmation inside this item's resolver: if confirming succeeds
                    // but adding to the library fails, a second Apply skips ConfirmGenerationAsync
                    // and retries only AddToLibraryAsync with the cached key.
                    GeneratedImageResponse? confirmed = null;
                    Variants.Add(new PickerImageItemViewModel(
                        preview.PreviewUrl,
                        async ct =>
                        {
                            if (confirmed is null)
                            {
                                var confirm = await _imageGen.ConfirmGenerationAsync(preview.TempStorageKey, ct).ConfigureAwait(false);
                                if (!confirm.Success || confirm.Value is null) return Fail<GeneratedImageResponse>(confirm);
                                confirmed = confirm.Value;
                            }
                            var add = await _media.AddToLibraryAsync(confirmed.StorageKey, confirmed.ContentType, ct).ConfigureAwait(false);
                            if (!add.Success || add.Value is null) return Fail<MediaAssetResponse>(add);
                            // The library now holds a new asset, so the loaded flag is cleared; it
                            // is dispatched because this runs in a worker continuation.
                            _dispatch(() => _libraryLoaded = false);
                            return EditorApiResult<string>.Ok(add.Value.DownloadUrl);
                        }));
                }
                EndBusy();
                // The first variant is auto-selected so Apply works without another click.
                if (Variants.Count > 0) Select(Variants[0]);
                // Previews start after EndBusy, so they run in the background without blocking
                // other commands.
                LoadPreviews(Variants);
            });
        }
        catch (OperationCanceledException) { _dispatch(EndBusy); }
        catch (Exception ex) { LogAndShow(ex); }
        finally { CleanupCts(cts); }
    }

    public async Task LoadLibraryAsync()
    {
        if (IsBusy) return;
        BeginBusy();
        var cts = NewCts();
        try
        {
            // A blank search box is sent as null rather than as an empty or whitespace string.
            var search = string.IsNullOrWhiteSpace(LibrarySearch) ? null : LibrarySearch.Trim();
            // Requests only page 1 with 40 entries; assets beyond that are not listed.
            var res = await _media.ListAsync(1, 40, search, cts.Token).ConfigureAwait(false);
            _dispatch(() =>
            {
                if (!res.Success || res.Value is null) { ShowError(res.ErrorMessage); return; }

                // Set only on a successful response; a failed listing leaves the flag as it was.
                _libraryLoaded = true;
                DisposeAndClear(LibraryItems);
                foreach (var item in res.Value.Items ?? Array.Empty<MediaAssetResponse>())
                {
                    // Skips entries that IsImageAsset rejects by content type and extension.
                    if (!IsImageAsset(item)) continue;
                    var asset = item;
                    LibraryItems.Add(new PickerImageItemViewModel(
                        asset.DownloadUrl,
                        async ct =>
                        {
                            // The listing URL serves only as the preview; applying fetches a fresh
                            // download URL by asset id.
                            var dl = await _media.GetDownloadUrlAsync(asset.Id, ct).ConfigureAwait(false);
                            return dl.Success && dl.Value is not null
                                ? EditorApiResult<string>.Ok(dl.Value.DownloadUrl)
                                : Fail<DownloadUrlResponse>(dl);
                        },
                        asset.FileName,
                        null,
                        async ct =>
                        {
                            // Only the success flag is returned; DeleteSelectedAsync shows its own
                            // localized message on failure.
                            var del = await _media.DeleteAsync(asset.Id, ct).ConfigureAwait(false);
                            return del.Success;
                        }));
                }
                EndBusy();
                LoadPreviews(LibraryItems);
            });
        }
        catch (OperationCanceledException) { _dispatch(EndBusy); }
        catch (Exception ex) { LogAndShow(ex); }
        finally { CleanupCts(cts); }
    }

    /// <summary>
    /// Ensures the library is populated: when another operation is still running,
    /// waits for it to finish first, then loads the library if it has not been loaded yet.
    /// </summary>
    internal async Task LoadLibraryIfNeededAsync()
    {
        // Waits out each running operation in turn: if a generation is busy, this awaits its idle
        // signal, then re-checks, because another operation may have started in the meantime; it
        // exits once the picker is idle, disposed or the library is loaded.
        while (IsBusy && !_disposed && !_libraryLoaded)
        {
            // A null signal means the operation has already ended or the picker was disposed, so
            // there is nothing left to await.
            var signal = _idleSignal; if (signal is null) break;
            await signal.Task;
        }
        // Checked again after waiting, because the awaited operation may have loaded the library
        // itself.
        if (!_disposed && !_libraryLoaded)
            await LoadLibraryAsync();
    }

    public async Task StockSearchAsync()
    {
        if (IsBusy || string.IsNullOrWhiteSpace(StockQuery)) return;
        BeginBusy();
        var cts = NewCts();
        try
        {
            // Trimmed query, at most 12 results.
            var res = await _stock.SearchAsync(StockQuery.Trim(), 12, cts.Token).ConfigureAwait(false);
            _dispatch(() =>
            {
                if (!res.Success || res.Value is null) { ShowError(res.ErrorMessage); return; }

                DisposeAndClear(StockItems);
                foreach (var item in res.Value.Items ?? Array.Empty<StockImageResult>())
                {
                    var stock = item;
                    StockItems.Add(new PickerImageItemViewModel(
                        stock.ThumbnailUrl,
                        async ct =>
                        {
                            var import = await _stock.ImportAsync(stock, ct).ConfigureAwait(false);
                            return import.Success && import.Value is not null
                                ? EditorApiResult<string>.Ok(import.Value.DownloadUrl)
                                : Fail<GeneratedImageResponse>(import);
                        },
                        string.IsNullOrWhiteSpace(stock.Photographer) ? null : "© " + stock.Photographer,
                        string.IsNullOrWhiteSpace(stock.ExternalPageUrl) ? null : stock.ExternalPageUrl,
                        null));
                }
                EndBusy();
                LoadPreviews(StockItems);
            });
        }
        catch (OperationCanceledException) { _dispatch(EndBusy); }
        catch (Exception ex) { LogAndShow(ex); }
        finally { CleanupCts(cts); }
    }

    public void Select(PickerImageItemViewModel? item)
    {
        if (item is null) return;
        // Compares by reference across all three lists, so at most one image item is marked
        // selected at any time.
        foreach (var it in Variants) it.IsSelected = ReferenceEquals(it, item);
        foreach (var it in LibraryItems) it.IsSelected = ReferenceEquals(it, item);
        foreach (var it in StockItems) it.IsSelected = ReferenceEquals(it, item);
        foreach (var chroma in ChromaBackgroundItems) chroma.IsSelected = false;
        // Image and chroma selection are exclusive; each setter refreshes command states, so
        // ApplyCommand sees the final combination.
        SelectedChromaBackground = null;
        SelectedItem = item;
    }

    public void SelectChromaBackground(ChromaBackgroundPickerItemViewModel? item)
    {
        if (item is null) return;
        foreach (var chroma in ChromaBackgroundItems) chroma.IsSelected = ReferenceEquals(chroma, item);
        // Clears the image flags in all three lists, the mirror of Select.
        foreach (var image in Variants.Concat(LibraryItems).Concat(StockItems)) image.IsSelected = false;
        SelectedItem = null;
        SelectedChromaBackground = item;
    }

    public async Task ApplySelectedAsync()
    {
        // The chroma branch is checked first and runs only when a chroma target exists; otherwise
        // the selected image is applied.
        if (SelectedChromaBackground is { } chromaBackground && _chromaBackgroundTarget is not null && !IsBusy)
        {
            await ApplyAsync(async ct =>
            {
                var ok = await _chromaBackgroundTarget.ApplyPresetAsync(chromaBackground.Id, ct).ConfigureAwait(false);
                // Preset application returns no error text; null makes ApplyAsync fall back to the
                // mode-specific failure message.
                return (ok, null);
            }).ConfigureAwait(false);
            return;
        }

        if (SelectedItem is not { } item || IsBusy) return;
        await ApplyAsync(async ct =>
        {
            // The item's resolver does the source-specific work: confirm and add for variants, a
            // fresh URL for library items, or an import for stock items.
            var resolve = await item.ResolveInsertUrlAsync(ct).ConfigureAwait(false);
            // The resolver's own error message is passed through, so ShowError shows it instead of
            // the generic apply failure.
            if (!resolve.Success || resolve.Value is null) return (false, resolve.ErrorMessage);
            var ok = await _target.ApplyFromUrlAsync(resolve.Value, ct).ConfigureAwait(false);
            return (ok, null);
        }).ConfigureAwait(false);
    }

    public Task ApplyLocalFileAsync(string filePath)
    {
        // A blank path or a busy picker is ignored without showing an error.
        if (IsBusy || string.IsNullOrWhiteSpace(filePath)) return Task.CompletedTask;
        return ApplyAsync(async ct =>
        {
            var ok = await _target.ApplyFromFileAsync(filePath, ct).ConfigureAwait(false);
            return (ok, null);
        });
    }

    /// <summary>
    /// Goes through ShowError, which also clears IsBusy and completes any idle signal.
    /// </summary>
    public void ReportFilePickerError() =>
        ShowError(LocalizationManager.Instance.Get("AiImg_FilePickerFailed"));

    /// <summary>
    /// Shared apply path: marks busy and applying, runs the delegate with a new token, and on
    /// success raises RequestClose; on failure it shows the delegate's error or the mode-specific
    /// message.
    /// </summary>
    private async Task ApplyAsync(Func<CancellationToken, Task<(bool Success, string? Error)>> apply)
    {
        BeginBusy();
        IsApplying = true;
        var cts = NewCts();
        try
        {
            var (ok, error) = await apply(cts.Token).ConfigureAwait(false);
            _dispatch(() =>
            {
                if (ok) RequestClose?.Invoke();
                else ShowError(error ?? ApplyFailureMessage());
            });
        }
        catch (OperationCanceledException) { _dispatch(EndBusy); }
        catch (Exception ex) { LogAndShow(ex); }
        finally
        {
            // Always reset, including after cancellation or an exception, and dispatched like
            // every other property update.
            _dispatch(() => IsApplying = false);
            CleanupCts(cts);
        }
    }

    /// <summary>
    /// Replace is checked first, then Insert; any other mode uses the Select failure message.
    /// </summary>
    private string ApplyFailureMessage() =>
        LocalizationManager.Instance.Get(IsReplaceMode ? "AiImg_ReplaceFailed" : IsInsertMode ? "AiImg_InsertFailed" : "AiImg_SelectFailed");

    public async Task DeleteSelectedAsync()
    {
        var item = SelectedItem;
        // Snapshot of the selection, so a change during the await does not alter which item is
        // removed.
        if (item?.DeleteAsync is null || IsBusy) return;
        BeginBusy();
        var cts = NewCts();
        try
        {
            var ok = await item.DeleteAsync(cts.Token).ConfigureAwait(false);
            _dispatch(() =>
            {
                EndBusy();
                if (ok)
                {
                    // Removed only from LibraryItems, the only list whose items get a delete
                    // delegate.
                    LibraryItems.Remove(item);
                    item.Dispose();
                    // Clears the selection only if it still points at the deleted item.
                    if (ReferenceEquals(SelectedItem, item)) SelectedItem = null;
                }
                else ShowError(LocalizationManager.Instance.Get("AiImg_DeleteFailed"));
            });
        }
        catch (OperationCanceledException) { _dispatch(EndBusy); }
        catch (Exception ex) { LogAndShow(ex); }
        finally { CleanupCts(cts); }
    }

    /// <summary>Cancels background work without closing the picker.</summary>
    public void CancelInFlight()
    {
        if (_disposed) return;
        // Cancels only the most recent operation's source.
        _cts?.Cancel();
        // The preview source is shared by all preview loads, so it is replaced after this cancel
        // to let later preview loads run.
        var previews = _previewCts;
        // The new source is installed before the old one is cancelled; LoadPreviewAsync reads
        // _previewCts.Token at call time, so later loads get the fresh, uncancelled token.
        _previewCts = new CancellationTokenSource();
        previews.Cancel();
    }

    private void Cancel()
    {
        CancelInFlight();
        // Cancel means stop all work and close.
        RequestClose?.Invoke();
    }

    public void Dispose()
    {
        if (_disposed) return;
        CancelInFlight();
        // Set after CancelInFlight because that method returns early once disposed.
        _disposed = true;
        // Wakes any LoadLibraryIfNeededAsync waiter, which then sees _disposed and returns without
        // loading.
        var idle = _idleSignal; _idleSignal = null; idle?.TrySetResult();
        _cts?.Dispose(); _cts = null;
        _previewCts.Dispose();
        DisposeAndClear(Variants);
        DisposeAndClear(LibraryItems);
        DisposeAndClear(StockItems);
        foreach (var chroma in ChromaBackgroundItems)
            chroma.Dispose();
        ChromaBackgroundItems.Clear();
    }

    private void DisposeAndClear(ObservableCollection<PickerImageItemViewModel> items)
    {
        // The selection is cleared before items are disposed, so SelectedItem never refers to a
        // disposed item.
        if (SelectedItem is { } selected && items.Contains(selected)) SelectedItem = null;
        foreach (var item in items) item.Dispose();
        items.Clear();
    }

    private void LoadPreviews(IEnumerable<PickerImageItemViewModel> items)
    {
        foreach (var item in items)
        {
            var url = item.PreviewUrl;
            // Fire-and-forget; LoadPreviewAsync catches all its own exceptions.
            if (url is { Length: > 0 }) _ = LoadPreviewAsync(item);
        }
    }

    private async Task LoadPreviewAsync(PickerImageItemViewModel item)
    {
        try
        {
            // The token is read when the load starts, so CancelInFlight cancels loads in progress
            // but not ones started later.
            var bmp = await _loadPreview(item.PreviewUrl, _previewCts.Token).ConfigureAwait(false);
            _dispatch(() => item.SetPreview(bmp));
        }
        catch { _dispatch(() => item.SetPreview(null)); }
    }

    private CancellationTokenSource NewCts()
    {
        var cts = new CancellationTokenSource();
        // Overwrites the field, so CancelInFlight can no longer reach an earlier operation's
        // source.
        _cts = cts;
        return cts;
    }

    /// <summary>Clears <see cref="_cts"/> only if it is still this operation's CTS (a newer one may already own it), then disposes it.</summary>
    private void CleanupCts(CancellationTokenSource cts)
    {
        // Runs through _dispatch like NewCts's consumers, so the compare and clear happen
        // alongside other state changes.
        _dispatch(() =>
        {
            if (ReferenceEquals(_cts, cts)) _cts = null;
            cts.Dispose();
        });
    }

    private void BeginBusy()
    {
        // A fresh signal per operation, completed by EndBusy or ShowError.
        _idleSignal = new TaskCompletionSource();
        IsBusy = true;
        HasError = false;
        ErrorMessage = null;
    }

    private void EndBusy()
    {
        IsBusy = false;
        var signal = _idleSignal; _idleSignal = null;
        // The field is nulled before completing, so each signal fires once and later waiters see
        // null.
        signal?.TrySetResult();
    }

    private void ShowError(string? message)
    {
        // An error also ends the busy state, with the same idle signaling as EndBusy.
        IsBusy = false;
        HasError = true;
        // A null or empty message falls back to the generic localized text.
        ErrorMessage = string.IsNullOrEmpty(message) ? LocalizationManager.Instance.Get("AiImg_GenericError") : message;
        var signal = _idleSignal; _idleSignal = null;
        signal?.TrySetResult();
    }

    private void LogAndShow(Exception ex)
    {
        // The exception is logged under the AiImages category; the user sees only the generic
        // message.
        DiagnosticsLogger.Error("AiImages", ex);
        // Dispatched because this is called from catch blocks that may run off the UI context.
        _dispatch(() => ShowError(LocalizationManager.Instance.Get("AiImg_GenericError")));
    }

    /// <summary>
    /// The one place that re-evaluates every command with a busy or selection guard.
    /// </summary>
    private void RaiseCommandStates()
    {
        GenerateCommand.RaiseCanExecuteChanged();
        LoadLibraryCommand.RaiseCanExecuteChanged();
        StockSearchCommand.RaiseCanExecuteChanged();
        ApplyCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Converts a failed result of any type into a string result, keeping status and error code and
    /// using a fixed fallback text when no message is set.
    /// </summary>
    private static EditorApiResult<string> Fail<T>(EditorApiResult<T> r) =>
        EditorApiResult<string>.Fail(r.ErrorMessage ?? "Ошибка", r.StatusCode, r.ErrorCode);

    private static bool IsImageAsset(MediaAssetResponse asset)
    {
        // Content type decides first; otherwise the extension is checked, ignoring case:
        // "photo.JPG" with content type "application/octet-stream" gives ".JPG", which matches
        // ".jpg", so the result is true.
        if (asset.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return true;
        var ext = Path.GetExtension(asset.FileName);
        return ext.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".gif", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".apng", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".webp", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".svg", StringComparison.OrdinalIgnoreCase);
    }
}
