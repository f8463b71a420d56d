/*
 * Renders many frames from a fixed set of scenes through one recording scene graph and one GPU
 * compositor, both created in the constructor after every scene passes validation. Each Render
 * call builds or reuses the scene's items, checks their animated geometry, and sets up or clears a
 * transition whose progress follows the request time. It then swaps the items into layer 1,
 * composites the frame and returns the image, optionally with an inspection. Dispose releases the
 * compositor and then every native resource the items created, and gathers any failures into one
 * exception.
 */
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Mcp;
using SkiaSharp;

namespace CallaVia.Studio.Services.Mcp;

internal sealed class McpMotionBatchRenderSession : IDisposable
{
    private readonly int _width, _height;
    private readonly RecordingScene _graph = new();
    /// <summary>
    /// Filled by BuildItems as items are built, and released in reverse order by Dispose.
    /// </summary>
    private readonly List<IDisposable> _resources = [];
    /// <summary>
    /// Keyed by scene id, so each scene's items are built once and reused at every later timestamp.
    /// </summary>
    private readonly Dictionary<Guid, SceneItem[]> _items = [];
    private CallaVia.Studio.Engine.Compositor.SkiaGpuCompositor? _compositor;
    /// <summary>
    /// Holds the last transition request with TimeMs set to zero, so a request that differs only in
    /// time reuses the transition and only moves its progress.
    /// </summary>
    private McpMotionTransitionPreviewRequest? _transitionKey;
    /// <summary>
    /// Passed by ref to BuildItems so item ids keep counting across scenes instead of restarting.
    /// </summary>
    private int _nextId;
    private bool _disposed;

    public McpMotionBatchRenderSession(IReadOnlyList<Scene> scenes, int width, int height, CancellationToken cancellationToken)
    {
        // Rejects an empty batch and any batch whose scenes hold more than 2000 elements in total.
        if (scenes.Count == 0 || scenes.Sum(static scene => scene.Elements.Count) > 2000)
        {
            throw new ArgumentException("A batch requires scenes with at most 2000 elements in total.", nameof(scenes));
        }
        _width = width;
        _height = height;
        // One sample count is shared by ref across the validation of every scene.
        long samples = 0;
        foreach (var scene in scenes)
        {
            McpMotionPreviewService.ValidateScene(
                scene, 0, AnimationPhase.Entrance, width, height, 0, ref samples, cancellationToken);
        }
        // The first scene's size seeds the graph, and Render resets it for each scene it draws.
        _graph.SetPresentationSize(scenes[0].Metadata.Size);
        _compositor = new SkiaGpuCompositor(_graph, width, height, presentationSize: scenes[0].Metadata.Size);
    }

    public SKImage Render(
        Scene scene,
        double timeMs,
        AnimationPhase phase,
        int clicks,
        McpMotionTransitionPreviewRequest? transition,
        bool inspect,
        CancellationToken cancellationToken,
        out McpMotionInspection? inspection)
    {
        System.ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        var context = McpMotionPreviewService.CreateContext(scene, timeMs, phase, clicks);
        var items = GetItems(scene, context, cancellationToken);
        ValidatePose(scene, items, context);

        var inspections = new List<McpMotionInspection>(2);
        // A transition with zero or negative duration is treated as none and clears any active
        // one.
        if (transition is { Transition.DurationMs: > 0 })
        {
            var fromContext = McpMotionPreviewService.CreateContext(
                transition.FromScene, transition.FromTimeMs, transition.FromPhase,
                transition.FromReleasedClickOrdinal);
            var fromItems = GetItems(transition.FromScene, fromContext, cancellationToken);
            ValidatePose(transition.FromScene, fromItems, fromContext);
            var timeless = transition with { TimeMs = 0 };
            // Example: the same transition at 100 ms and then at 200 ms compares equal here, so
            // only Progress changes between the two calls.
            if (timeless != _transitionKey)
            {
                var session = new McpMotionPreviewService.FixedProgressTransition(
                    McpMotionPreviewService.CreateTransition(transition, fromItems, fromContext), 0);
                _transitionKey = timeless;
                _graph.ActiveTransition = session;
            }
            ((McpMotionPreviewService.FixedProgressTransition)_graph.ActiveTransition!).Progress =
                (float)(transition.TimeMs / transition.Transition.DurationMs);
            // The outgoing pose is added first, so the combined inspection lists it before the
            // incoming one.
            if (inspect)
            {
                inspections.Add(Inspect(
                    transition.FromScene, fromContext, fromItems, "outgoingPose", cancellationToken));
            }
        }
        else
        {
            // Clearing the key forces the next transition request to build a new session.
            _graph.ActiveTransition = null;
            _transitionKey = null;
        }

        var background = scene.Metadata.BackgroundColor;
        _graph.BackgroundColor = background is null
            ? null
            : new SceneBackgroundColor(background.Value.R, background.Value.G, background.Value.B, background.Value.A);
        _graph.SetPresentationSize(scene.Metadata.Size);
        // Layer 1 is fully replaced each frame, so items from the previously drawn scene do not
        // remain.
        _graph.ReplaceLayer(1, items);
        _compositor!.SetAnimationContext(context);
        _compositor.CompositeFrame();
        cancellationToken.ThrowIfCancellationRequested();
        if (inspect)
        {
            inspections.Add(Inspect(scene, context, items,
                transition is null ? "scene" : "incomingPose", cancellationToken));
        }
        inspection = inspect ? McpMotionPreviewInspection.Combine([.. inspections]) : null;
        return _compositor.GetCurrentFrameImage()
            ?? throw new InvalidOperationException("Native compositor produced no batch frame.");
    }

    private SceneItem[] GetItems(Scene scene, SceneItemRenderContext context, CancellationToken cancellationToken)
    {
        // The items are built with the context of the first render. Later renders pass their own
        // time through the compositor's animation context.
        if (_items.TryGetValue(scene.Metadata.Id, out var items)) return items;
        items = McpMotionPreviewService.BuildItems(scene, context, _width, _resources, ref _nextId, cancellationToken);
        _items.Add(scene.Metadata.Id, items);
        return items;
    }

    private McpMotionInspection Inspect(
        Scene scene,
        SceneItemRenderContext context,
        SceneItem[] items,
        string role,
        CancellationToken cancellationToken) =>
        McpMotionPreviewInspection.Inspect(
            scene,
            context,
            [.. items.Select(item => (item, item.CanvasRenderer))],
            role,
            _width,
            _height,
            cancellationToken);

    /// <summary>
    /// Resolves each item at the current context and throws on the first one with a non-finite
    /// position or size, a width or height of zero or less, or a non-finite opacity or rotation.
    /// </summary>
    private static void ValidatePose(
        Scene scene,
        SceneItem[] items,
        SceneItemRenderContext context)
    {
        foreach (var item in items)
        {
            var resolved = SceneItemAnimationResolver.Resolve(item, context, scene.Metadata.Size);
            if (!float.IsFinite(resolved.Bounds.X)
                || !float.IsFinite(resolved.Bounds.Y)
                || !float.IsFinite(resolved.Bounds.Width)
                || !float.IsFinite(resolved.Bounds.Height)
                || resolved.Bounds.Width <= 0
                || resolved.Bounds.Height <= 0
                || !float.IsFinite(resolved.Opacity)
                || !float.IsFinite(resolved.Rotation))
            {
                throw new InvalidOperationException(
                    $"Element '{item.ElementId}' has invalid animated geometry at the batch timestamp.");
            }
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        List<Exception>? errors = null;
        // Each release step catches its own failure, so later resources are still released, and
        // all failures are thrown together at the end.
        try { _compositor?.Dispose(); }
        catch (Exception exception) { (errors ??= []).Add(exception); }
        _compositor = null;
        _graph.Clear();
        // Resources are released in reverse order of creation, after the graph has dropped its
        // references to the items.
        for (var index = _resources.Count - 1; index >= 0; index--)
        {
            try { _resources[index].Dispose(); }
            catch (Exception exception) { (errors ??= []).Add(exception); }
        }
        _graph.FlushRetiredRenderResources();
        _resources.Clear();
        _items.Clear();
        if (errors is not null) throw new AggregateException(
            "Batch native resource cleanup failed.", errors);
    }
}
