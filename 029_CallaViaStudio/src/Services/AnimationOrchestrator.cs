/*
 * Plays one animation entry or a whole scene's entries through a shared playback controller, and a
 * new play call cancels the run before it. Each play call links a fresh cancellation source to the
 * caller's token and records it as active under the lock; Cancel takes it out and stops playback.
 * When a run finishes, it clears the active source only if that source is still its own. IsPlaying
 * drops only when no newer run has started.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Animations.Presets;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Services;

public sealed class AnimationOrchestrator : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsPlaying
    {
        get => _isPlaying;
        private set
        {
            // Raises PropertyChanged only on an actual change.
            if (_isPlaying == value) return;
            _isPlaying = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPlaying)));
        }
    }

    public AnimationOrchestrator(AnimationPlaybackController playback)
    {
        _playback = playback ?? throw new ArgumentNullException(nameof(playback));
    }

    public async Task PlayAllAsync(Scene scene, CancellationToken outerCt = default)
    {
        Cancel();
        // Copies the entries first so the loop works on a fixed list; an empty scene returns after
        // the cancel without setting IsPlaying.
        var entries = scene.AnimationStore.Entries.ToList();
        if (entries.Count == 0) return;

        var cts = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
        lock (_lock) _activeCts = cts;
        IsPlaying = true;

        try
        {
            foreach (var entry in entries)
            {
                if (cts.IsCancellationRequested) break;
                // A WithPrevious entry is started without awaiting, so it runs alongside the entry
                // that follows; every other trigger waits for its entry to finish before the next
                // one starts.
                if (entry.Trigger == AnimationTrigger.WithPrevious)
                {
                    _ = PlaySingleEntryAsync(entry, cts.Token);
                }
                else
                {
                    await PlaySingleEntryAsync(entry, cts.Token).ConfigureAwait(true);
                }
            }
        }
        finally
        {
            bool noNewerRun;
            // A newer play call may already have replaced _activeCts; this run then leaves it in
            // place, and IsPlaying stays true while that run is recorded.
            lock (_lock) { if (ReferenceEquals(_activeCts, cts)) _activeCts = null; noNewerRun = _activeCts is null; }
            if (noNewerRun) IsPlaying = false;
            cts.Dispose();
        }
    }

    public async Task PlaySingleAsync(AnimationEntry entry, CancellationToken outerCt = default)
    {
        Cancel();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
        lock (_lock) _activeCts = cts;
        IsPlaying = true;

        try
        {
            await PlaySingleEntryAsync(entry, cts.Token).ConfigureAwait(true);
        }
        finally
        {
            bool noNewerRun;
            lock (_lock) { if (ReferenceEquals(_activeCts, cts)) _activeCts = null; noNewerRun = _activeCts is null; }
            if (noNewerRun) IsPlaying = false;
            cts.Dispose();
        }
    }

    public void Cancel()
    {
        CancellationTokenSource? cts;
        // Takes and clears the active source under the lock, then cancels it after releasing the
        // lock.
        lock (_lock) { cts = _activeCts; _activeCts = null; }
        cts?.Cancel();
        // Playback is stopped even when no run was active.
        _playback.Stop();
    }

    private async Task PlaySingleEntryAsync(AnimationEntry entry, CancellationToken ct)
    {
        // An entry whose preset id is not in the catalog is skipped without error.
        var preset = AnimationPresetCatalog.FindById(entry.PresetId);
        if (preset is null) return;

        _playback.RecomputeDurations();

        switch (preset.Kind)
        {
            case AnimationPresetKind.In:
                _playback.PlayEntry();
                // In and emphasis presets start playback and then wait the entry's duration plus
                // delay, so PlayAllAsync moves on only after that time. Cancellation is swallowed
                // in each branch, and the loop notices it through IsCancellationRequested before
                // the next entry.
                try { await Task.Delay(entry.Duration + entry.Delay, ct).ConfigureAwait(true); }
                catch (OperationCanceledException) { }
                break;
            case AnimationPresetKind.Out:
                // Exit presets wait on the controller itself rather than on a fixed delay.
                try { await _playback.PlayExitAsync(ct).ConfigureAwait(true); }
                catch (OperationCanceledException) { }
                break;
            case AnimationPresetKind.Emphasis:
                _playback.PlayEmphasis();
                try { await Task.Delay(entry.Duration + entry.Delay, ct).ConfigureAwait(true); }
                catch (OperationCanceledException) { }
                break;
            // Any other kind throws out of the play call once its finally block has run.
            default:
                throw new ArgumentOutOfRangeException(nameof(entry), preset.Kind, "Unknown animation preset kind.");
        }
    }

    private readonly AnimationPlaybackController _playback;
    private CancellationTokenSource? _activeCts;
    private bool _isPlaying;
    private readonly Lock _lock = new();
}
