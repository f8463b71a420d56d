using System.Runtime.CompilerServices;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.Engine.SceneGraph;

/// <summary>
/// Resolves animated render-time properties without mutating scene model state.
/// </summary>
public static class SceneItemAnimationResolver
{
    /// <summary>
    /// Gets whether an item is visible for rendering or audio mixing after scene visibility flags and animated visibility.
    /// Uses <see cref="Resolve"/> and additionally requires a non-zero effective opacity.
    /// </summary>
    internal static bool IsVisibleForRendering(
        SceneItem item,
        SceneItemRenderContext context,
        float layerOpacity)
    {
        ResolvedSceneItemProperties resolved = Resolve(item, context);
        // Written as a negated "<= 0" so that a NaN product still counts as visible; a plain "> 0"
        // would hide an item whose opacity is NaN.
        return resolved.Visible && !(resolved.Opacity * layerOpacity <= 0f);
    }

    /// <summary>
    /// Resolves an item for one render frame.
    /// Falls back to the item's canonical properties when no animation schedule applies.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ResolvedSceneItemProperties Resolve(
        SceneItem item,
        SceneItemRenderContext context,
        Size2D canvasSize = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The item's own bounds become the source, so an item without animation comes back with
        // its bounds unchanged.
        return Resolve(item, context, item.Bounds, canvasSize);
    }

    /// <summary>
    /// Resolves an item using an alternate source bounds instead of <see cref="SceneItem.Bounds"/>.
    /// Animation overrides still replace whichever axes are declared on the item; unanimated axes
    /// keep the provided bounds.
    /// </summary>
    internal static ResolvedSceneItemProperties Resolve(
        SceneItem item,
        SceneItemRenderContext context,
        RectF bounds,
        Size2D canvasSize = default)
    {
        // The item's stored rotation is used as the unanimated fallback, the same way its bounds
        // are in the other overload.
        return Resolve(item, context, bounds, item.Rotation, canvasSize);
    }

    /// <summary>
    /// Resolves an item using an alternate source bounds and an explicit rotation.
    /// Animation overrides replace whichever axes and rotation the item declares; unanimated
    /// values keep the provided source bounds and rotation.
    /// </summary>
    internal static ResolvedSceneItemProperties Resolve(
        SceneItem item,
        SceneItemRenderContext context,
        RectF bounds,
        float rotation,
        Size2D canvasSize = default)
    {
        ArgumentNullException.ThrowIfNull(item);

        float opacity = item.Opacity;
        (bool isVisible, bool isVisibleInEditor, bool isLocked) =
            item.GetDomainVisibilitySnapshot();
        // This starts out as the domain flag; the editor, lock and animated rules are applied on
        // top of it further down.
        bool visible = isVisible;
        // The fast path applies when there is no schedule, when nothing is playing and no
        // interactive run is active, or when the item has no element id to look up animations by.
        if (context.Schedule is null ||
            context.Phase == AnimationPhase.None && context.Schedule.PlaybackState?.InteractiveRuns is not { IsEmpty: false } ||
            item.ElementId is not { } elementId)
        {
            // Preview audiences ignore the editor-only visibility flag; a locked item is hidden
            // for every audience.
            return new ResolvedSceneItemProperties(bounds, opacity, visible && !isLocked && context.Audience switch
            {
                SceneRenderAudience.Preview or SceneRenderAudience.VideoPreview => true,
                _ => isVisibleInEditor
            })
            {
                Rotation = rotation,
                Pivot = item.Pivot
            };
        }

        // The animated value takes the place of the domain flag, while the editor and lock rules
        // below are still applied to it, so an animation alone can never make a locked item
        // appear.
        visible = AnimatedValueResolver.GetById(elementId, "IsVisible", isVisible, context);
        if (context.Audience is not (SceneRenderAudience.Preview or SceneRenderAudience.VideoPreview))
        {
            visible &= isVisibleInEditor;
        }

        visible &= !isLocked;
        opacity = AnimatedValueResolver.GetById(elementId, nameof(SceneItem.Opacity), opacity, context);
        // Rotation has to be resolved before bounds, because the bounds lookup takes the resolved
        // rotation.
        rotation = AnimatedValueResolver.GetRotation(
            elementId,
            rotation,
            context);
        Rect2D canonicalBounds = new(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        Rect2D resolvedBounds = AnimatedValueResolver.GetBounds(
            elementId,
            canonicalBounds,
            rotation,
            canvasSize,
            context);
        return new ResolvedSceneItemProperties(new RectF(
            (float)resolvedBounds.X,
            (float)resolvedBounds.Y,
            (float)resolvedBounds.Width,
            (float)resolvedBounds.Height), opacity, visible)
        {
            Rotation = rotation,
            Pivot = item.Pivot,
            AnimationClip = AnimatedValueResolver.GetClip(elementId, context)
        };
    }
}
