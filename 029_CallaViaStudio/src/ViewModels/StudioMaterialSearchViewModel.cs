/*
 * Debounced search over the saved material locations. Each change of Query calls SearchAsync with
 * a 300 ms pause. Each call swaps a new CancellationTokenSource into _search and cancels the
 * previous one, so only the newest search can replace Results. The constructor starts an unpaused
 * search with an empty query. Results are replaced on the UI thread, and IO or access failures are
 * shown through ErrorMessage.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Searches the saved material locations as the query changes: a short pause after typing starts
/// a search, and a newer query cancels the one still running. The results start with an empty
/// query, which lists everything found.
/// </summary>
public sealed class StudioMaterialSearchViewModel : BaseViewModel
{
    private static readonly TimeSpan QueryPause = TimeSpan.FromMilliseconds(300);
    private readonly StudioMaterialSearchService _service;
    private readonly IReadOnlyList<string> _entryPoints;
    /// <summary>
    /// Source of the newest search; each SearchAsync call replaces it atomically.
    /// </summary>
    private CancellationTokenSource? _search;
    private string _query = string.Empty;
    private string? _errorMessage;
    private bool _isSearching;

    public StudioMaterialSearchViewModel(StudioMaterialSearchService service, IReadOnlyList<string> entryPoints)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _entryPoints = entryPoints ?? throw new ArgumentNullException(nameof(entryPoints));
        // Zero pause, so the initial listing starts at once.
        _ = SearchAsync(string.Empty, TimeSpan.Zero);
    }

    public ObservableCollection<StudioMaterialSearchResult> Results { get; } = [];

    public string Query
    {
        get => _query;
        set
        {
            // SetProperty returns true only on a real change, so assigning the same text starts no
            // new search.
            if (SetProperty(ref _query, value ?? string.Empty))
                _ = SearchAsync(_query, QueryPause);
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorMessage);

    public bool IsSearching
    {
        get => _isSearching;
        private set => SetProperty(ref _isSearching, value);
    }

    private async Task SearchAsync(string query, TimeSpan pause)
    {
        var search = new CancellationTokenSource();
        // Exchange first, then cancel: a search still waiting on its pause or on the service sees
        // its token cancelled.
        var previous = Interlocked.Exchange(ref _search, search);
        // Cancelled, not disposed: the superseded search may still read its token.
        previous?.Cancel();
        try
        {
            if (pause > TimeSpan.Zero)
                await Task.Delay(pause, search.Token);
            IsSearching = true;
            var results = await _service.SearchAsync(_entryPoints, query, search.Token);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A newer query can cancel this search after the service has returned; checking
                // here, on the UI thread, keeps stale results out of Results.
                if (search.IsCancellationRequested) return;
                Results.Clear();
                foreach (var result in results)
                    Results.Add(result);
                ErrorMessage = null;
            });
        }
        catch (OperationCanceledException) when (search.IsCancellationRequested)
        {
            // Returning skips the IsSearching reset below and leaves it to the newer search.
            return;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            DiagnosticsLogger.Warn("MaterialSearch", "Search failed with " + exception.GetType().Name + ".");
            ErrorMessage = exception.Message;
        }
        // Only the newest search clears IsSearching, so an older search that finishes late does
        // not hide the spinner of the one still running.
        if (ReferenceEquals(Volatile.Read(ref _search), search))
            IsSearching = false;
    }
}
