/*
 * Loads subtitle segments for a selected video off the UI thread and tracks which cues are active
 * at a playback position. SelectAsync bumps a version counter, then cancels and clears the
 * previous load. The new load is chained after the previous task, so reads run one at a time, and
 * a finished load publishes only if its version is still current. Loaded cues are sorted by start
 * and carry a running maximum of end times. With these, UpdatePosition finds the active cues by
 * two binary searches and skips work until the next boundary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Takes;

public sealed class TakeSubtitlePreview : BaseViewModel, IAsyncDisposable
{
    /// <summary>
    /// Reads segments for a video path: the public constructor uses TakeSubtitleReader.ReadAsync,
    /// and the internal one lets another reader be supplied.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<Domain.Subtitles.SubtitleSegment>>> _read;
    private CancellationTokenSource? _cancellation;
    private Task _load = Task.CompletedTask;
    /// <summary>
    /// Incremented by every SelectAsync and by DisposeAsync; a load compares its captured value to
    /// decide whether its results and loading flag still apply.
    /// </summary>
    private int _version;
    private bool _disposed;
    private bool _isLoading;
    private bool _showCaptions;
    private string? _error;
    private string _currentText = string.Empty;
    private TakeSubtitleCue[] _cues = Array.Empty<TakeSubtitleCue>();
    /// <summary>
    /// _maximumEnds[i] is the largest EndSeconds among cues 0..i, so it never decreases and stays
    /// searchable even when cues overlap; ends 5, 3, 8 give 5, 5, 8.
    /// </summary>
    private double[] _maximumEnds = Array.Empty<double>();
    /// <summary>
    /// Inclusive range of cues examined by the last UpdatePosition, -1 for both when empty; used to
    /// switch off cues that leave the range.
    /// </summary>
    private int _firstActive = -1;
    private int _lastActive = -1;
    private double _position;
    /// <summary>
    /// Earliest time at which the active set can change: the next cue's start or the nearest end of
    /// an active cue. Zero forces a full search.
    /// </summary>
    private double _nextBoundary;

    public IReadOnlyList<TakeSubtitleCue> Cues => _cues;

    public bool IsLoading => _isLoading;
    public bool HasCues => _cues.Length > 0;
    public string? Error => _error;
    public string CurrentText => _currentText;
    public bool HasCurrentText => _showCaptions && _currentText.Length > 0;

    public bool ShowCaptions
    {
        get => _showCaptions;
        set
        {
            if (SetProperty(ref _showCaptions, value))
            {
                OnPropertyChanged(nameof(HasCurrentText));
            }
        }
    }

    public TakeSubtitlePreview()
        : this(TakeSubtitleReader.ReadAsync)
    {
    }

    internal TakeSubtitlePreview(
        Func<string, CancellationToken, Task<IReadOnlyList<Domain.Subtitles.SubtitleSegment>>> read)
    {
        _read = read ?? throw new ArgumentNullException(nameof(read));
    }

    public Task SelectAsync(string? videoPath, bool readEmbedded = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Pre-increment captures this call's version, so every load started earlier now sees a
        // mismatch.
        var version = ++_version;
        _cancellation?.Cancel();
        Clear();
        if (videoPath == null)
        {
            // A null path leaves the preview empty, and callers can still await any earlier load
            // that is winding down.
            return _load;
        }

        var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        SetProperty(ref _isLoading, true);
        // LoadAsync catches its own exceptions, so awaiting the previous task does not throw; it
        // only delays this read until the earlier one has finished.
        _load = LoadAsync(_load, videoPath, readEmbedded, cancellation, version);
        return _load;
    }

    private async Task LoadAsync(
        Task previous,
        string path,
        bool readEmbedded,
        CancellationTokenSource cancellation,
        int version)
    {
        var token = cancellation.Token;
        try
        {
            await previous;
            token.ThrowIfCancellationRequested();
            var segments = await Task.Run(async () =>
            {
                // Without embedded reading, a missing sidecar file means there is nothing to load:
                // for clip.mp4 it checks clip.srt. Null then ends the load quietly with no error.
                if (!readEmbedded && !File.Exists(Path.ChangeExtension(path, ".srt")))
                {
                    return null;
                }

                return await _read(path, token).ConfigureAwait(false);
            }, token);
            // Drops results if the preview was disposed or a newer SelectAsync ran in the
            // meantime.
            if (segments is null || _disposed || version != _version || token.IsCancellationRequested)
            {
                return;
            }

            // Segments with a negative start or a non-positive length are dropped; the sort by
            // start is what UpdatePosition's binary search relies on.
            _cues = segments
                .Where(s => s.StartNs >= 0 && s.EndNs > s.StartNs)
                .OrderBy(s => s.StartNs)
                .Select(s => new TakeSubtitleCue(s))
                .ToArray();
            _maximumEnds = new double[_cues.Length];
            for (int i = 0; i < _cues.Length; i++)
            {
                _maximumEnds[i] = Math.Max(i == 0 ? 0 : _maximumEnds[i - 1], _cues[i].EndSeconds);
            }

            OnPropertyChanged(nameof(Cues));
            OnPropertyChanged(nameof(HasCues));
            if (_cues.Length == 0)
            {
                SetProperty(ref _error, TakePreviewController.Text("TakesSubtitlesEmpty"));
            }

            // A zero boundary forces a recompute against the new cues at the position kept from
            // before the load.
            _nextBoundary = 0;
            UpdatePosition(_position);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            if (!_disposed && version == _version)
            {
                SetProperty(ref _error, e.Message);
            }
        }
        finally
        {
            // A newer SelectAsync may already have replaced _cancellation, so it is cleared only
            // if it still belongs to this load.
            if (ReferenceEquals(_cancellation, cancellation))
            {
                _cancellation = null;
            }

            cancellation.Dispose();
            // A stale load leaves IsLoading to the load that replaced it.
            if (version == _version)
            {
                SetProperty(ref _isLoading, false);
            }
        }
    }

    public void UpdatePosition(double seconds)
    {
        // NaN, infinities and negative values all map to 0.
        var position = double.IsFinite(seconds) ? Math.Max(0, seconds) : 0;
        // Moving forward without reaching the boundary cannot start or end any cue. Moving
        // backwards always falls through to the full search.
        if (position >= _position && position < _nextBoundary)
        {
            _position = position;
            return;
        }

        _position = position;
        int lower = 0;
        int upper = _cues.Length;
        // Upper-bound search: lower ends as the number of cues starting at or before the position.
        // With starts 0, 2, 4 at position 3, lower is 2, last is 1 and the boundary is 4.
        while (lower < upper)
        {
            int middle = lower + ((upper - lower) / 2);
            if (_cues[middle].StartSeconds <= _position)
            {
                lower = middle + 1;
            }
            else
            {
                upper = middle;
            }
        }
        int last = lower - 1;
        _nextBoundary = lower < _cues.Length ? _cues[lower].StartSeconds : double.PositiveInfinity;

        // Searches cues 0..last for the first whose running maximum end lies past the position;
        // every earlier cue has ended. With running ends 5, 5, 8 at position 6, first is 2.
        lower = 0;
        upper = last + 1;
        while (lower < upper)
        {
            int middle = lower + ((upper - lower) / 2);
            if (_maximumEnds[middle] <= _position)
            {
                lower = middle + 1;
            }
            else
            {
                upper = middle;
            }
        }
        int first = lower <= last ? lower : -1;
        if (first < 0)
        {
            last = -1;
        }

        bool changed = first != _firstActive || last != _lastActive;
        if (_firstActive >= 0)
        {
            for (int i = _firstActive; i <= _lastActive; i++)
            {
                if (i < first || i > last)
                {
                    _cues[i].IsCurrent = false;
                }
            }
        }

        for (int i = first; i >= 0 && i <= last; i++)
        {
            // Inside the range a cue may still have ended while an earlier, longer cue holds the
            // running maximum up. Such a cue is inactive and does not move the boundary.
            bool active = _cues[i].EndSeconds > _position;
            if (active)
            {
                _nextBoundary = Math.Min(_nextBoundary, _cues[i].EndSeconds);
            }

            changed |= _cues[i].IsCurrent != active;
            _cues[i].IsCurrent = active;
        }

        _firstActive = first;
        _lastActive = last;
        if (!changed)
        {
            return;
        }

        // Active cue texts are joined one per line, in start order.
        string text = first < 0
            ? string.Empty
            : string.Join(Environment.NewLine, _cues.Skip(first).Take(last - first + 1)
                .Where(c => c.IsCurrent).Select(c => c.Text));
        if (SetProperty(ref _currentText, text))
        {
            OnPropertyChanged(nameof(HasCurrentText));
        }
    }

    /// <summary>
    /// Resets the cue state but keeps _position, so the next load resumes at the last reported
    /// playback time.
    /// </summary>
    private void Clear()
    {
        _cues = Array.Empty<TakeSubtitleCue>();
        _maximumEnds = Array.Empty<double>();
        _firstActive = _lastActive = -1;
        _nextBoundary = 0;
        SetProperty(ref _isLoading, false);
        SetProperty(ref _error, null);
        SetProperty(ref _currentText, string.Empty);
        OnPropertyChanged(nameof(Cues));
        OnPropertyChanged(nameof(HasCues));
        OnPropertyChanged(nameof(HasCurrentText));
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Bumping the version makes a running load discard its results and leave IsLoading alone.
        _version++;
        _cancellation?.Cancel();
        Clear();
        await _load;
        _cancellation?.Dispose();
        _cancellation = null;
    }
}
