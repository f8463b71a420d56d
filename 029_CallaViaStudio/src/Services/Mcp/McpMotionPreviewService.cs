using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Bridge;
using CallaVia.Studio.Engine.Bridge.Factories;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Mcp;
using SkiaSharp;

namespace CallaVia.Studio.Services.Mcp;

/// <summary>
/// Turns detached motion scenes into scene-graph items for the offscreen preview compositor:
/// render contexts at a phase-local time, canvas items from the same factories the live bridge
/// uses, and slide transitions held at a fixed progress.
/// </summary>
internal static class McpMotionPreviewService
{
    internal const int MaximumElements = 2000;
    internal const int MaximumSide = 4096;

    // Motion scenes hold text, shapes, lines and still images only: the canvas factories.
    private static readonly ISceneItemFactory[] Factories =
    [
        new StrokeSceneItemFactory(),
        new GeometricSceneItemFactory(),
        new TextSceneItemFactory(),
        new StaticImageSceneItemFactory(),
    ];

    /// <summary>
    /// Rejects a frame request before any resource is made; samples counts the elements of every
    /// scene checked so far, against the shared element budget.
    /// </summary>
    internal static void ValidateScene(Scene scene, double timeMs, AnimationPhase phase, int width, int height, int clicks,
                                       ref long samples, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scene);
        cancellationToken.ThrowIfCancellationRequested();
        if (width is < 1 or > MaximumSide || height is < 1 or > MaximumSide)
            throw new ArgumentException("Preview size must be 1..4096 per side.", nameof(width));
        if (!double.IsFinite(timeMs) || timeMs < 0)
            throw new ArgumentException("Preview time must be finite and non-negative.", nameof(timeMs));
        if (!Enum.IsDefined(phase)) throw new ArgumentException("Unknown animation phase.", nameof(phase));
        if (clicks < 0) throw new ArgumentException("Released clicks cannot be negative.", nameof(clicks));
        samples += scene.Elements.Count;
        if (samples > MaximumElements)
            throw new ArgumentException("A preview supports at most 2000 elements.", nameof(scene));
    }

    /// <summary>
    /// The scene's own schedule, paused at the requested time with the given clicks released.
    /// </summary>
    internal static SceneItemRenderContext CreateContext(Scene scene, double timeMs, AnimationPhase phase, int clicks)
    {
        var time = TimeSpan.FromMilliseconds(timeMs);
        var store = scene.AnimationStore;
        var state = new AnimationPlaybackState(phase, time, null, false, clicks, 0, null) { InteractionPosition = time };
        return new SceneItemRenderContext(time, store, phase, SceneRenderAudience.ProgramOutput,
            store.Schedule.WithPlaybackState(state), time);
    }

    /// <summary>
    /// Items in z order; every renderer and resource made is added to resources for the caller
    /// to release. Elements no canvas factory handles are left out of the frame.
    /// </summary>
    internal static SceneItem[] BuildItems(Scene scene, SceneItemRenderContext context, int width, List<IDisposable> resources,
                                           ref int nextId, CancellationToken cancellationToken)
    {
        var renderScale = Math.Max(1f, width / (float)Math.Max(1d, scene.Metadata.Size.Width));
        var items = new List<SceneItem>(scene.Elements.Count);
        foreach (var element in scene.Elements.OrderBy(static element => element.ZIndex))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!ElementTypeRegistry.Instance.IsCanvasRendered(element.Type)) continue;
            var factory = Factories.FirstOrDefault(candidate => candidate.CanHandle(element.Type));
            if (factory is null) continue;
            var bounds = element.Bounds;
            var result = factory.Create(new SceneItemCreationContext
            {
                Element = element,
                ItemId = ++nextId,
                Bounds = new RectF((float)bounds.X, (float)bounds.Y,
                    bounds.Width > 0 ? (float)bounds.Width : 1f, bounds.Height > 0 ? (float)bounds.Height : 1f),
                RenderScale = renderScale,
            });
            if (result is null) continue;
            if (result.Disposable is not null) resources.Add(result.Disposable);
            if (result.Item.CanvasRenderer is IDisposable renderer) resources.Add(renderer);
            foreach (var unsubscribe in result.Unsubscribers ?? []) unsubscribe();
            var item = result.Item;
            item.ElementId = element.Id;
            var rotation = element.Rotation % 360d;
            item.Rotation = (float)(rotation < 0 ? rotation + 360d : rotation);
            item.Pivot = element.Pivot;
            item.Clips = element.Clips;
            item.SetDomainVisibility(element.IsVisible, element.IsIncludedInCapture, element.IsRenderSuppressed);
            items.Add(item);
        }
        return [.. items];
    }

    /// <summary>The transition the live bridge would make for these settings.</summary>
    internal static ISceneTransition CreateTransition(McpMotionTransitionPreviewRequest request, SceneItem[] fromItems,
                                                      SceneItemRenderContext fromContext)
    {
        var settings = request.Transition;
        return SceneGraphBridge.CreateTransition(settings.Type, fromItems, settings.DurationMs, (EasingType)settings.Easing,
                   (TransitionDirection)settings.Direction, [], fromContext, default)
               ?? throw new InvalidOperationException("Transition could not be created.");
    }

    /// <summary>
    /// Holds a transition at a progress the caller sets, so a frame shows one exact moment and
    /// never completes on its own.
    /// </summary>
    internal sealed class FixedProgressTransition(ISceneTransition inner, float progress) : ISceneTransition
    {
        public float Progress { get; set; } = progress;
        public bool IsComplete => false;
        public SceneItem[] FromContentItems => inner.FromContentItems;
        public SceneItemRenderContext FromRenderContext => inner.FromRenderContext;
        public SceneSlideBackdrop FromBackdrop => inner.FromBackdrop;

        public void Render(SKCanvas canvas, int width, int height, Action<SKCanvas> renderFrom, Action<SKCanvas> renderTo, float? progress = null)
            => inner.Render(canvas, width, height, renderFrom, renderTo, progress ?? Progress);

        public void RenderBackdrop(SKCanvas canvas, int width, int height, Action<SKCanvas> renderFrom, Action<SKCanvas> renderTo, float? progress = null)
            => inner.RenderBackdrop(canvas, width, height, renderFrom, renderTo, progress ?? Progress);

        public void Dispose() => inner.Dispose();
    }
}
