/*
 * Shows the scene through an Avalonia composition custom visual whose handler renders the frames
 * itself, as an alternative to the Windows GPU presenter in the other part of this class. The two
 * publish methods store the requested state in _portableDesired, retiring the current handler
 * first when an identity input changes. InitializePortableVisual creates the handler and visual
 * once the control has a composition root and a top level and any earlier retirement has
 * succeeded. PublishPortableGeometry then sizes the texture and passes the state to the handler.
 * The handler's frame status is posted to the UI thread, where it completes a readiness task and
 * raises a readiness event; detaching waits up to five seconds for the handler to acknowledge
 * release.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Rendering.Composition;
using Avalonia.VisualTree;
using Avalonia.Threading;
using CallaVia.Studio.Controls.SceneCanvasHelpers;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Projection;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Projection;
using CallaVia.Studio.Engine.SceneGraph;
namespace CallaVia.Studio.Controls;

public sealed partial class ScenePreviewControl
{
    /// <summary>
    /// Last state asked for by a publish call; null means there is no portable source, and both
    /// InitializePortableVisual and PublishPortableGeometry return early on null.
    /// </summary>
    private PortablePreviewState? _portableDesired;
    private PortableScenePreviewVisual? _portableHandler;
    private CompositionCustomVisual? _portableVisual;
    private TopLevel? _portableTopLevel;
    /// <summary>
    /// Last ready flag reported by the current handler; it changes only through SetPortableReady,
    /// so the readiness event fires once per transition.
    /// </summary>
    private bool _portableReady;
    /// <summary>
    /// Set by either publish method and never cleared in this class; once set, attaching to and
    /// detaching from the visual tree take the portable path instead of the Windows presenter path.
    /// </summary>
    private bool _portableConfigured;
    /// <summary>
    /// Last texture size sent to the handler, fed back into StabilizePlan; zeroing both makes the
    /// next plan ignore the previous allocation.
    /// </summary>
    private int _portableTargetWidth;
    private int _portableTargetHeight;
    /// <summary>
    /// Completes when the last detached handler has acknowledged its release;
    /// InitializePortableVisual requires it to have completed successfully, so a faulted or
    /// timed-out release keeps new visuals from being created.
    /// </summary>
    private Task _portableRetirement = Task.CompletedTask;
    /// <summary>
    /// Completed by the first ready frame, faulted by a frame failure, cancelled on detach;
    /// asynchronous continuations keep awaiters from running inline inside the posted status
    /// callback.
    /// </summary>
    private TaskCompletionSource _portableReadiness = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    internal Exception? PortablePreviewFailure { get; private set; }
    internal event EventHandler? PortablePreviewReadinessChanged;

    internal bool IsPortablePreviewConfigured => _portableConfigured;
    internal bool HasPortableSource => _portableDesired.HasValue;
    internal bool IsPortablePreviewReady => _portableReady;

    internal void PublishPortable(
        RecordingScene scene,
        object documentIdentity,
        SceneItemRenderContext context,
        string? editingElementId,
        PortableProgramPreviewRegistration? registerOperatorDisplay = null,
        GeometricCalloutAnchor editingCalloutAnchor =
            GeometricCalloutAnchor.None,
        OutputColorPlan? colorPlan = null)
    {
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(documentIdentity);

        // The two presenters are exclusive: if the Windows presenter already holds a visual,
        // device or compositor before portable mode is chosen, publishing throws.
        if (!_portableConfigured
            && (_visual is not null || _device is not null || _compositor is not null))
        {
            throw new InvalidOperationException(
                "Portable preview must be selected before attaching the Windows GPU presenter.");
        }

        _portableConfigured = true;

        // A different scene, document identity or registration delegate (by reference), a
        // different color plan, or a switch from a projection state to this editor state retires
        // the handler so the new content starts on a fresh visual; a canvas size change alone does
        // not.
        if (_portableDesired is { } previousIdentity
            && (!ReferenceEquals(previousIdentity.Scene, scene)
            || !ReferenceEquals(previousIdentity.DocumentIdentity, documentIdentity)
            || !ReferenceEquals(
                previousIdentity.RegisterOperatorDisplay,
                registerOperatorDisplay)
            || previousIdentity.ProjectionOverlay is not null
            || previousIdentity.ColorPlan != colorPlan))
        {
            RetirePortableVisual();
        }

        // A new readiness source is made only when there is no desired state (first publish or
        // after a retirement) and the old task has finished, so callers awaiting a pending task
        // keep the same task across republishes.
        if (_portableDesired is null && _portableReadiness.Task.IsCompleted)
        {
            _portableReadiness = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            PortablePreviewFailure = null;
        }

        // Rounds the control size up to whole pixels, e.g. 640.2 becomes 641; checked makes an
        // oversized value throw OverflowException.
        var width = checked((int)Math.Ceiling(Bounds.Width));
        var height = checked((int)Math.Ceiling(Bounds.Height));

        // A new canvas size clears the stabilized target so StabilizePlan does not hold on to the
        // old allocation.
        if (_portableDesired is not { } previous
            || previous.CanvasWidth != width || previous.CanvasHeight != height)
        {
            _portableTargetWidth = 0;
            _portableTargetHeight = 0;
        }

        // Width and Height start at zero and are filled in from the size plan by
        // PublishPortableGeometry.
        _portableDesired = new PortablePreviewState(
            scene,
            documentIdentity,
            width,
            height,
            0,
            0,
            context.WithAudience(SceneRenderAudience.Editor),
            editingElementId,
            null,
            null,
            null,
            1.0,
            editingCalloutAnchor,
            registerOperatorDisplay,
            colorPlan);

        // Creates the visual if none exists yet, then pushes the new state to it.
        InitializePortableVisual();
        PublishPortableGeometry();
    }

    internal void PublishPortableProjection(
        RecordingScene scene,
        object documentIdentity,
        int canvasWidth,
        int canvasHeight,
        SceneItemRenderContext animation,
        Func<string, PortableProgramDriver.DisplayRegistration>
            registerProgramDisplay,
        ProjectionOverlayConfig overlayConfig,
        Func<SceneItemRenderContext>? getAnimationContext = null,
        OutputColorPlan? colorPlan = null)
    {
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(documentIdentity);
        ArgumentNullException.ThrowIfNull(registerProgramDisplay);
        ArgumentNullException.ThrowIfNull(overlayConfig);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(canvasWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(canvasHeight);
        if (!_portableConfigured
            && (_visual is not null || _device is not null
                || _compositor is not null))
        {
            throw new InvalidOperationException(
                "Portable projection must be selected before attaching the Windows GPU presenter.");
        }

        _portableConfigured = true;
        // Unlike the editor path, a change of canvas size also retires the handler here, and a
        // previous editor state (no overlay) always does.
        if (_portableDesired is { } identity
            && (!ReferenceEquals(identity.Scene, scene)
            || !ReferenceEquals(identity.DocumentIdentity, documentIdentity)
            || !ReferenceEquals(identity.RegisterProgramDisplay, registerProgramDisplay)
            || identity.ProjectionOverlay is null
            || identity.CanvasWidth != canvasWidth
            || identity.CanvasHeight != canvasHeight
            || identity.ColorPlan != colorPlan))
        {
            RetirePortableVisual();
        }

        if (_portableDesired is null && _portableReadiness.Task.IsCompleted)
        {
            _portableReadiness = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            PortablePreviewFailure = null;
        }

        // Stores a clone of the overlay rather than the caller's instance, and takes the
        // calibration overlay as it is now; later changes to it reach the handler only on the next
        // publish.
        _portableDesired = new PortablePreviewState(
            scene, documentIdentity, canvasWidth, canvasHeight, 0, 0,
            animation.WithAudience(SceneRenderAudience.Projection),
            null, registerProgramDisplay, overlayConfig.Clone(),
            getAnimationContext,
            ColorPlan: colorPlan,
            CalibrationOverlay: _projectionCalibrationOverlay);
        InitializePortableVisual();
        PublishPortableGeometry();
    }

    internal void SetPortableProjectionOverlay(
        ProjectionOverlayConfig overlayConfig)
    {
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(overlayConfig);
        // Only a projection state can take a new overlay; the handler is kept and just receives
        // the updated state.
        if (_portableDesired is not { ProjectionOverlay: not null } state)
        {
            throw new InvalidOperationException("No portable projection is attached.");
        }

        _portableDesired = state with
        {
            ProjectionOverlay = overlayConfig.Clone(),
        };
        PublishPortableGeometry();
    }

    /// <summary>
    /// Publishing may replace the readiness source, so callers should fetch this task after the
    /// publish they want to wait for.
    /// </summary>
    internal Task WaitForPortableReadyAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        return _portableReadiness.Task;
    }

    internal void InitializePortableVisual()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Returns early when nothing is desired, a handler already exists, or the previous
        // retirement is still running or failed; FinishPortableRetirementAsync posts this method
        // again once retirement succeeds.
        if (_portableDesired is null || _portableHandler is not null
            || !_portableRetirement.IsCompletedSuccessfully)
        {
            return;
        }

        var root = ElementComposition.GetElementVisual(this);
        var topLevel = TopLevel.GetTopLevel(this);
        // Both are null until the control is in the visual tree, in which case
        // OnAttachedToVisualTree calls this method again.
        if (root is null || topLevel is null)
        {
            return;
        }

        _portableTopLevel = topLevel;
        // Scaling and layout changes both lead to a republish of the geometry.
        _portableTopLevel.ScalingChanged += OnPortableGeometryChanged;
        LayoutUpdated += OnPortableGeometryChanged;
        _portableHandler = new PortableScenePreviewVisual(
            OnPortableFrameStatus);
        _portableVisual = root.Compositor.CreateCustomVisual(
            _portableHandler);
        ElementComposition.SetElementChildVisual(this, _portableVisual);
        PublishPortableGeometry();
    }

    private void OnPortableGeometryChanged(object? sender, EventArgs args)
        => PublishPortableGeometry();

    private void PublishPortableGeometry()
    {
        if (_portableDesired is not { } state
            || _portableHandler is null || _portableVisual is null)
        {
            return;
        }

        // The visual follows the control bounds even when the size turns out too small to render.
        _portableVisual.Size = new Vector2(
            (float)Bounds.Width,
            (float)Bounds.Height);

        var widthCeiling = (double)Bounds.Width;
        var heightCeiling = (double)Bounds.Height;
        var canvasWidth = checked((int)Math.Ceiling(widthCeiling));
        var canvasHeight = checked((int)Math.Ceiling(heightCeiling));
        if (canvasWidth <= 0 || canvasHeight <= 0)
        {
            return;
        }

        // An editor state follows the control's bounds; a projection state keeps the canvas size
        // its caller gave.
        if (state.ProjectionOverlay is null
            && (state.CanvasWidth != canvasWidth || state.CanvasHeight != canvasHeight))
        {
            _portableTargetWidth = 0;
            _portableTargetHeight = 0;
            state = state with
            {
                CanvasWidth = canvasWidth,
                CanvasHeight = canvasHeight,
            };
            _portableDesired = state;
        }

        var scaling = _portableTopLevel?.RenderScaling ?? 1.0;
        var geometryPlan = state.ProjectionOverlay is null
            ? PreviewTextureSizePolicy.CreatePlan(
                state.CanvasWidth,
                state.CanvasHeight,
                this.GetTransformedBounds(),
                scaling)
            : PreviewTextureSizePolicy.CreatePlan(
                state.CanvasWidth,
                state.CanvasHeight,
                Bounds.Width,
                Bounds.Height,
                scaling);
        var plan = geometryPlan;
        plan = PreviewTextureSizePolicy.StabilizePlan(
            state.CanvasWidth,
            state.CanvasHeight,
            _portableTargetWidth,
            _portableTargetHeight,
            plan);
        // Stabilization can decide no new allocation is needed, and then nothing is sent to the
        // handler.
        if (!plan.ShouldAllocate)
        {
            return;
        }

        _portableTargetWidth = plan.Width;
        _portableTargetHeight = plan.Height;
        var handler = _portableHandler;
        state = state with
        {
            Width = plan.Width,
            Height = plan.Height,
            RenderScaling = scaling,
        };
        // A true result from Publish means the handler took a new state, so it is woken to process
        // it.
        if (handler.Publish(state))
        {
            _portableVisual.SendHandlerMessage(
                PortableScenePreviewVisual.WakeMessage);
        }
    }

    private void OnPortableFrameStatus(
        PortableScenePreviewVisual source,
        bool ready,
        Exception? failure)
    {
        // Logged at once on the calling thread; the state change itself is posted to the UI
        // thread.
        if (failure is not null)
        {
            DiagnosticsLogger.Error(
                "PortablePreview",
                failure);
        }

        Dispatcher.UIThread.Post(() =>
        {
            // Status from a handler that has since been detached or replaced is dropped.
            if (!ReferenceEquals(_portableHandler, source))
            {
                return;
            }

            if (failure is not null)
            {
                PortablePreviewFailure = failure;
                // TrySet calls leave the first outcome in place, so a later failure does not
                // override an earlier ready result.
                _portableReadiness.TrySetException(failure);
            }
            else if (ready)
            {
                _portableReadiness.TrySetResult();
            }

            SetPortableReady(ready);
        });
    }

    private void SetPortableReady(bool ready)
    {
        if (_portableReady == ready)
        {
            return;
        }

        _portableReady = ready;
        PortablePreviewReadinessChanged?.Invoke(
            this,
            EventArgs.Empty);
    }

    internal Task DetachPortableAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Cancels waiters first so nobody stays blocked on a preview that is going away.
        _portableReadiness.TrySetCanceled();
        _portableDesired = null;
        SetPortableReady(false);

        LayoutUpdated -= OnPortableGeometryChanged;
        if (_portableTopLevel is not null)
        {
            _portableTopLevel.ScalingChanged -= OnPortableGeometryChanged;
        }
        _portableTopLevel = null;

        var handler = _portableHandler;
        var visual = _portableVisual;
        _portableHandler = null;
        _portableVisual = null;
        _portableTargetWidth = 0;
        _portableTargetHeight = 0;
        // With no live handler, the earlier retirement task is returned so callers can still await
        // it.
        if (handler is null || visual is null)
        {
            return _portableRetirement;
        }

        // The acknowledgement task is obtained before the release message is sent, so it already
        // exists when the handler processes the release.
        var acknowledgement = handler.BeginRelease();
        visual.SendHandlerMessage(handler.ReleaseMessage);
        _portableRetirement = FinishPortableRetirementAsync(
            handler,
            acknowledgement);
        return _portableRetirement;
    }

    private async Task FinishPortableRetirementAsync(
        PortableScenePreviewVisual handler,
        Task acknowledgement)
    {
        try
        {
            // On timeout or fault the handler is quarantined and the retirement task faults; if a
            // publish came in meanwhile, its fresh readiness task is faulted too.
            await acknowledgement.WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception exception)
        {
            handler.Quarantine(exception);
            _portableReadiness.TrySetException(exception);
            throw;
        }

        // The child visual is removed only after acknowledgement; reinitializing then gives any
        // state published during retirement a new visual.
        ElementComposition.SetElementChildVisual(this, null);
        Dispatcher.UIThread.Post(InitializePortableVisual);
    }

    /// <summary>
    /// Retirement is not awaited here, but its faults are observed and logged.
    /// </summary>
    internal void RetirePortableVisual() => _ = ObservePortableRetirementAsync(
        DetachPortableAsync());

    private static async Task ObservePortableRetirementAsync(Task retirement)
    {
        try
        {
            await retirement;
        }
        catch (Exception exception)
        {
            DiagnosticsLogger.Error(
                "PortablePreview",
                exception);
        }
    }
}
