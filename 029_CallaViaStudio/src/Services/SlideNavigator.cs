using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.ViewModels.Project;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;
using SkiaSharp;
using Material.Icons;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Services;

/// <summary>
/// Serializes slide navigation requests. Each request takes a generation number under _ctsLock, and
/// only the holder of the current generation may commit a scene change or clear the in-flight
/// state.
/// </summary>
public sealed class SlideNavigator
    : ISlideNavigator,
      IDisposable
{
    private readonly ProjectViewModel _projectVm;
    private readonly AnimationPlaybackController _playback;
    private readonly Func<bool> _isRecording;
    private readonly SceneInteractionGate _interactionGate;
    private readonly Lock _ctsLock = new();

    // The active request's cancel action plus the target index — used for
    // command deduplication and project swap cancellation.
    private Action? _cancelActive;
    private volatile bool _disposed;
    /// <summary>
    /// Null when no request is in flight. Only the request whose generation is current resets it,
    /// so a finishing stale request cannot clear a newer one's target.
    /// </summary>
    private int? _inFlightTarget;

    // Identifies the current request. After the awaitable exit phase returns,
    // a mismatch means this request has been cancelled or ownership has passed
    // to a newer request.
    private long _requestGeneration;

    // Project swaps cancel in-flight navigation. Without this, switching docs
    // midway ends with a commit applied to the new project's VM.
    public SlideNavigator(
        ProjectViewModel projectVm,
        AnimationPlaybackController playback,
        Func<bool> isRecording,
        SceneInteractionGate interactionGate)
    {
        _projectVm = projectVm ?? throw new ArgumentNullException(nameof(projectVm));
        _playback = playback ?? throw new ArgumentNullException(nameof(playback));
        _isRecording = isRecording ?? throw new ArgumentNullException(nameof(isRecording));
        _interactionGate = interactionGate ?? throw new ArgumentNullException(nameof(interactionGate));
        _projectVm.PropertyChanged += OnProjectPropertyChanged;
    }

    /// <summary>
    /// Pending click steps count as advanceable even on the last slide, matching AdvanceAsync,
    /// which consumes a step before changing scenes.
    /// </summary>
    public bool CanAdvance
        => !_disposed
           && (_playback.HasPendingClickSteps || _projectVm.Project.HasNextSlide);

    public bool CanRetreat
        => !_disposed
           && (_playback.HasReleasedClickSteps || _projectVm.Project.HasPreviousSlide);

    public Task RetreatAsync(NavigationKind kind, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ct.ThrowIfCancellationRequested();

        if (kind != NavigationKind.Edit)
        {
            if (!_interactionGate.TryAuthorizeSceneChange())
                return Task.CompletedTask;

            // Click steps of the current scene are rewound before leaving it.
            if (_playback.TryRewindStep())
                return Task.CompletedTask;
        }

        // Index may fall below zero on the first slide; NavigateAsync clamps it, so the target
        // equals the source and nothing changes.
        return NavigateAsync(_projectVm.Project.CurrentSceneIndex - 1, kind, ct);
    }

    public Task AdvanceAsync(NavigationKind kind, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ct.ThrowIfCancellationRequested();

        if (kind != NavigationKind.Edit)
        {
            if (!_interactionGate.TryAuthorizeSceneChange())
                return Task.CompletedTask;

            // The active scene may own multiple click steps. Advance through
            // those steps before replacing the whole scene.
            if (_playback.TryAdvanceStep())
                return Task.CompletedTask;
        }

        // Index may pass the last slide; NavigateAsync clamps it to the last scene.
        return NavigateAsync(_projectVm.Project.CurrentSceneIndex + 1, kind, ct);
    }

    public async Task NavigateAsync(
        int targetIndex,
        NavigationKind kind,
        CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ct.ThrowIfCancellationRequested();

        // Snapshot of project, document, storage generation and content version, compared again
        // after the await so a swap or edit during the exit animation aborts the commit.
        var project = _projectVm.Project;
        var document = _projectVm.ActiveDocument;
        var storageGeneration = document?.StorageContext.Generation;
        var revision = project.ContentVersion;
        if (project.Scenes.Count == 0)
        {
            CancelPending();
            return;
        }
        // Clamps to a valid scene. The empty case returned above, so Count - 1 is never negative
        // here.
        targetIndex = Math.Clamp(targetIndex, 0, project.Scenes.Count - 1);
        var sourceIndex = project.CurrentSceneIndex;
        var sourceScene = project.CurrentScene;
        var targetScene = project.Scenes[targetIndex];
        if (kind != NavigationKind.Edit
            && !_interactionGate.TryAuthorizeSceneChange())
        {
            _projectVm.RefreshCurrentSceneIndexAfterRejectedNavigation();
            return;
        }

        // Dedup identical target during in-flight transition.
        CancellationTokenSource request;
        long generation;
        bool replacedInFlight;
        Action? staleCancellation;
        using (_ctsLock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A repeat request for the target already in flight is dropped, leaving the first one
            // running; Edit requests always replace it.
            if (_inFlightTarget == targetIndex
                && kind != NavigationKind.Edit)
                return;

            replacedInFlight = _inFlightTarget.HasValue;
            staleCancellation = _cancelActive;
            // Linked to the caller's token, so either the caller or a newer request cancels the
            // exit animation.
            request = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _cancelActive = request.Cancel;
            _inFlightTarget = targetIndex;
            generation = ++_requestGeneration;
            // The new request owns navigation before the predecessor is cancelled.
            staleCancellation?.Invoke();
        }

        try
        {
            // A request back to the current scene only cancels the predecessor. If that
            // predecessor was in flight, playback is stopped so its exit animation does not keep
            // running.
            if (targetIndex == sourceIndex)
            {
                if (replacedInFlight)
                    _playback.Stop();

                return;
            }

            // Preview navigation made while recording is committed as Recording.
            var effectiveKind = kind == NavigationKind.Preview && _isRecording()
                ? NavigationKind.Recording
                : kind;

            // Exit transitions sit on the caller's await path. Keep this before
            // the navigation; otherwise the old scene has already been replaced.
            if (effectiveKind != NavigationKind.Edit
                && targetIndex == sourceIndex + 1
                && !replacedInFlight)
            {
                try
                {
                    await _playback.PlayExitAsync(request.Token).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    // Another request (or project swap) owns navigation now.
                    return;
                }
            }

            // A stale request stops here.
            if (request.IsCancellationRequested)
                return;

            // Generation check under the lock. CancelPending bumps the generation before
            // cancelling, so a request that was cancelled synchronously also fails here.
            using (_ctsLock.EnterScope())
            {
                if (_disposed || generation != _requestGeneration)
                    return;
            }

            if (!ReferenceEquals(project, _projectVm.Project)
                || !ReferenceEquals(document, _projectVm.ActiveDocument)
                || storageGeneration != _projectVm.ActiveDocument?.StorageContext.Generation
                || project.ContentVersion != revision
                || !ReferenceEquals(sourceScene, project.CurrentScene)
                || targetIndex >= project.Scenes.Count
                || !ReferenceEquals(targetScene, project.Scenes[targetIndex]))
            {
                return;
            }

            // Authorization is checked again because the gate's state may have changed while the
            // exit animation played.
            if (effectiveKind != NavigationKind.Edit
                && !_interactionGate.TryAuthorizeSceneChange())
            {
                _projectVm.RefreshCurrentSceneIndexAfterRejectedNavigation();
                return;
            }

            if (!_projectVm.TryCommitTextEditing())
            {
                // Text that cannot be committed keeps the current scene.
                _projectVm.RefreshCurrentSceneIndexAfterRejectedNavigation();
                return;
            }

            if (kind != NavigationKind.Edit)
                _projectVm.SlideSelection?.PrepareUserNavigation(targetScene.Metadata.Id);

            project.Navigate(targetIndex, effectiveKind);
        }
        finally
        {
            using (_ctsLock.EnterScope())
            {
                // Only the current generation clears shared state. The token source is always
                // disposed, even by stale requests, because each request owns its own.
                if (generation == _requestGeneration)
                {
                    _inFlightTarget = null;
                    _cancelActive = null;
                }
                request.Dispose();
            }
        }
    }

    /// <summary>
    /// Safe to call with nothing in flight: the generation still advances and no cancel runs.
    /// </summary>
    public void CancelPending()
    {
        // Invalidate the generation before invoking Cancel: synchronously
        // completing work in the same invocation then no longer sees the
        // generation as current.
        using (_ctsLock.EnterScope())
        {
            _requestGeneration++;
            _inFlightTarget = null;
            var cancel = _cancelActive;
            _cancelActive = null;
            cancel?.Invoke();
        }
    }

    private void OnProjectPropertyChanged(
        object? sender,
        PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(ProjectViewModel.Project)
            or nameof(ProjectViewModel.ActiveDocument))
        {
            CancelPending();
        }
    }

    // Idempotent.
    public void Dispose()
    {
        // The flag is set under the lock so NavigateAsync's in-lock disposal check cannot register
        // a new request after disposal begins.
        using (_ctsLock.EnterScope())
        {
            if (_disposed)
                return;
            _disposed = true;
        }
        _projectVm.PropertyChanged -= OnProjectPropertyChanged;
        CancelPending();
    }
}
