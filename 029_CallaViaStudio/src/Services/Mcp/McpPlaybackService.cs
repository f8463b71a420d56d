/*
 * Handles remote playback and navigation requests for the live slide show. It refuses any request
 * whose document token, revision, displayed slide or playback generation no longer matches what
 * the caller last read. Each public method checks that it runs on the UI thread, honours
 * cancellation and runs Validate against a fresh GetState snapshot. Only then does it act through
 * the playback controller and navigator. Every result, accepted or rejected, carries a new state
 * snapshot, so a caller can retry with current identity.
 */
using Avalonia.Threading;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Slides.Motion;
using CallaVia.Studio.Mcp;
using CallaVia.Studio.ViewModels;
using CallaVia.Studio.ViewModels.Project;

namespace CallaVia.Studio.Services.Mcp;

/// <summary>
/// Exposes fenced slide playback and navigation operations.
/// </summary>
internal sealed class McpPlaybackService(
    ProjectViewModel project,
    AnimationPlaybackController playback,
    ISlideNavigator navigator,
    Func<McpMotionContext> getContext)
{
    /// <summary>Returns active playback state with its source-document identity.</summary>
    public McpPlaybackState GetState()
    {
        // VerifyAccess throws off the UI thread, so the project view model and controller are only
        // read from that thread here.
        Dispatcher.UIThread.VerifyAccess();
        var context = getContext();
        // Phase, position, limit, released click ordinal and generation come from one captured
        // snapshot, while duration, IsPlaying, CanPause and pending steps are read live from the
        // controller.
        var state = playback.CapturePlaybackState();
        return new(
            context.DocumentToken,
            context.Revision,
            context.ActiveSlideId,
            project.Project.CurrentSceneIndex,
            state.Phase.ToString().ToLowerInvariant(),
            state.Position.TotalMilliseconds,
            playback.PhaseDuration.TotalMilliseconds,
            state.Limit?.TotalMilliseconds,
            playback.IsPlaying,
            playback.CanPause,
            playback.HasPendingClickSteps,
            state.ReleasedClickOrdinal,
            state.Generation,
            playback.AnimationsEnabled);
    }

    /// <summary>Executes a play, restart, pause, stop, explicit time seek, or user-step request.</summary>
    public McpPlaybackResult Execute(McpPlaybackRequest request, CancellationToken cancellationToken)
    {
        Dispatcher.UIThread.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        // Identity is checked before the action name, so a stale token or revision is reported
        // even when the action is also invalid.
        if (Validate(request.DocumentToken, request.ExpectedRevision, request.SlideId, request.ExpectedPlaybackGeneration) is { } failure)
        {
            return failure;
        }

        if (request.Action is not ("play" or "stop" or "seek" or "restart" or "pause" or "next_step" or "previous_step"))
        {
            return Reject("PLAYBACK_ACTION", "$.action", "play, restart, pause, stop, seek, next_step or previous_step");
        }

        if (request.Action == "seek")
        {
            // Unknown or missing phase names fall back to Idle, and TrySeek then decides whether
            // that phase can be sought.
            var phase = request.Phase switch
            {
                "entry" => AnimationPhase.Entry,
                "emphasis" => AnimationPhase.Emphasis,
                "exit" => AnimationPhase.Exit,
                _ => AnimationPhase.Idle
            };
            // The time bounds are checked before TrySeek, so NaN, infinity, negative values or
            // values above MaxTiming never reach the controller; for example, TimeMs -5 is
            // rejected without a call.
            if (!double.IsFinite(request.TimeMs)
                || request.TimeMs < 0
                || request.TimeMs > AnimationEntry.MaxTiming.TotalMilliseconds
                || !playback.TrySeek(
                    phase,
                    TimeSpan.FromMilliseconds(request.TimeMs),
                    request.ReleasedClickOrdinal))
            {
                return Reject("PLAYBACK_SEEK", "$", "enabled animation phase, time within duration and released click boundary");
            }

            // Pending navigation is dropped only after a seek succeeds, so a rejected seek leaves
            // queued navigation in place.
            navigator.CancelPending();
            return Success();
        }
        if (request.Action is "play" or "restart" && !playback.AnimationsEnabled)
        {
            return Reject("PLAYBACK_DISABLED", "$", "animations enabled in Studio");
        }

        // The step checks run before CancelPending, so a step that cannot apply does not discard
        // queued navigation.
        if (request.Action == "next_step" && !playback.HasPendingClickSteps)
        {
            return Reject("PLAYBACK_STEP", "$", "pending animation click step");
        }
        if (request.Action == "previous_step" && (!playback.AnimationsEnabled
            || playback.Phase is not (AnimationPhase.Entry or AnimationPhase.Hold)))
        {
            return Reject("PLAYBACK_STEP", "$", "entry or hold phase with animations enabled");
        }

        navigator.CancelPending();
        switch (request.Action)
        {
            case "play":
                // Play starts the entry phase from Idle and otherwise resumes from the current
                // phase; restart always starts entry again.
                if (playback.Phase == AnimationPhase.Idle)
                {
                    playback.PlayEntry();
                }
                else
                {
                    playback.Resume();
                }
                break;
            case "restart":
                playback.PlayEntry();
                break;
            case "pause":
                // Pause while nothing is playing succeeds as a no-op; only a refused Pause during
                // playback is reported as busy.
                if (playback.IsPlaying && !playback.Pause())
                {
                    return Reject("PLAYBACK_BUSY", "$", "playback that can be paused");
                }
                break;
            case "stop":
                playback.Stop();
                break;
            case "next_step":
                // The controller can still refuse after the earlier pre-check, so its result is
                // checked as well.
                if (!playback.TryAdvanceStep())
                {
                    return Reject("PLAYBACK_STEP", "$", "pending animation click step");
                }
                break;
            case "previous_step":
                if (!playback.TryStepBack())
                {
                    return Reject("PLAYBACK_STEP", "$", "entry or hold phase with animations enabled");
                }
                break;
        }

        return Success();
    }

    /// <summary>Navigates to a slide.</summary>
    public async Task<McpPlaybackResult> NavigateAsync(McpPlaybackNavigationRequest request, CancellationToken cancellationToken)
    {
        Dispatcher.UIThread.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        if (Validate(request.DocumentToken, request.ExpectedRevision, request.ExpectedActiveSlideId, request.ExpectedPlaybackGeneration) is { } failure)
        {
            return failure;
        }

        if (request.Mode is not ("silent" or "transition"))
        {
            return Reject("NAVIGATION_MODE", "$.mode", "silent or transition");
        }

        // Linear search by slide id keeps the first match; index stays -1 when no scene has that
        // id.
        var index = -1;
        for (var i = 0; i < project.Project.Scenes.Count; i++)
        {
            if (project.Project.Scenes[i].Metadata.Id == request.SlideId)
            {
                index = i;
                break;
            }
        }
        if (index < 0)
        {
            return Reject("SCENE_NOT_FOUND", "$.slideId", "slide in the active document");
        }

        navigator.CancelPending();
        // When the target is the current slide during its exit phase, the exit is stopped before
        // navigating.
        if (index == project.Project.CurrentSceneIndex && playback.Phase == AnimationPhase.Exit)
        {
            playback.Stop();
        }

        // ConfigureAwait(true) resumes on the UI thread, which the following GetState call
        // requires because of VerifyAccess.
        await navigator.NavigateAsync(index, request.Mode == "silent" ? NavigationKind.Silent : NavigationKind.Transition, cancellationToken).ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        var state = GetState();
        // Landing on the requested slide in the same document counts as success without rechecking
        // revision or busy state.
        if (state.DocumentToken == request.DocumentToken && state.SlideId == request.SlideId)
        {
            return new McpPlaybackResult(true, state, Array.Empty<MotionFinding>());
        }

        // Otherwise identity is revalidated against the target slide, ignoring generation, so a
        // different displayed slide yields SCENE_CONFLICT.
        return Validate(request.DocumentToken, request.ExpectedRevision, request.SlideId, null) is { } conflict
            ? conflict : Success();
    }

    /// <summary>
    /// Returns null when every supplied identity matches and the document is not busy; a null
    /// slideId or generation skips that check.
    /// </summary>
    private McpPlaybackResult? Validate(string token, long revision, Guid? slideId, long? generation)
    {
        var state = GetState();
        if (state.DocumentToken != token)
        {
            return Reject("DOCUMENT_CONFLICT", "$.documentToken", "current document token");
        }

        if (state.Revision != revision)
        {
            return Reject("REVISION_CONFLICT", "$.expectedRevision", "current document revision");
        }

        if (slideId.HasValue && state.SlideId != slideId)
        {
            return Reject("SCENE_CONFLICT", "$.slideId", "currently displayed slide");
        }

        if (generation.HasValue && generation != state.PlaybackGeneration)
        {
            return Reject("PLAYBACK_CONFLICT", "$.expectedPlaybackGeneration", "current playback generation");
        }

        // No active document counts as ready; otherwise the document must not be closing, must be
        // Ready, and must have either no text edit or only a closed one.
        return project.ActiveDocument is not { } document
            || document is { IsClosing: false, State: PresentationDocumentState.Ready }
            && document.TextEditing.Active is not { IsClosed: false }
            ? null : Reject("DOCUMENT_BUSY", "$", "ready document with no active text edit");
    }

    private McpPlaybackResult Success() => new(true, GetState(), Array.Empty<MotionFinding>());

    /// <summary>
    /// The message is the same for every rejection; code, JSON path and expected value tell the
    /// cases apart.
    /// </summary>
    private McpPlaybackResult Reject(string code, string path, string expected)
        => new(false, GetState(), [new MotionFinding(code, "error", path, "Playback request rejected", expected, "request conflicts with current state", "Read playback_get_state and retry with current identity and valid arguments.")]);
}
