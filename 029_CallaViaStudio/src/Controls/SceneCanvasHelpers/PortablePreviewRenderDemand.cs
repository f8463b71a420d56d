/*
 * Decides whether a portable preview needs another render by comparing the current preview state
 * and scene presentation against what was recorded before the last render. Callers record with
 * CaptureBeforeRender, render, then call CompleteRender. Until that last call, RequiresRender
 * keeps returning true, so a render that throws or is abandoned is retried. Each of the three
 * layers keeps per-item snapshots in a LayerState, and ItemState turns one scene item into a value
 * that can be compared. Reset drops the record so the next check forces a render.
 */
using System;
using System.Numerics;
using CallaVia.Studio.Engine.Rendering;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal sealed class PortablePreviewRenderDemand
{
    private PortablePreviewState _state;
    private ScenePresentationSnapshot _presentation;
    /// <summary>
    /// Animation store version at capture time, or 0 when there was no store, which is the same
    /// fallback RequiresRender compares against.
    /// </summary>
    private long _animationVersion;
    private bool _completed;
    private readonly LayerState _background = new LayerState();
    private readonly LayerState _content = new LayerState();
    private readonly LayerState _overlay = new LayerState();

    internal bool RequiresRender(in PortablePreviewState state)
    {
        // With no scene or a zero or negative size nothing can be drawn, so no render is requested
        // whatever else changed.
        if (state.Scene == null || state.Width <= 0 || state.Height <= 0)
            return false;
        // Cheap state checks run before the scene presentation is captured; any active animation
        // phase or pending render retirement forces a render on every check.
        if (!_completed ||
            _state.DocumentIdentity != state.DocumentIdentity ||
            _state != state ||
            _animationVersion != (state.Animation.AnimationStore?.Version ?? 0) ||
            state.Animation.Phase != CallaVia.Studio.Domain.Animations.AnimationPhase.None ||
            state.Scene.HasPendingRenderRetirements)
        {
            return true;
        }

        ScenePresentationSnapshot presentation =
            state.Scene.CapturePresentation();
        // An in-progress transition always forces a render, even when the snapshot compares equal
        // to the recorded one.
        if (presentation.Transition != null || presentation != _presentation) return true;
        // Each layer is compared item by item; items flagged Continuous make their layer report a
        // change on every check.
        if (_background.HasChanged(presentation.Background.Items) ||
            _content.HasChanged(presentation.Content.Items) ||
            _overlay.HasChanged(presentation.Overlay.Items))
            return true;
        return false;
    }

    internal void CaptureBeforeRender(in PortablePreviewState state)
    {
        // Cleared first so that, if rendering fails before CompleteRender, the next RequiresRender
        // returns true. state.Scene is dereferenced below without a null check.
        _completed = false;
        _state = state;
        _animationVersion = state.Animation.AnimationStore?.Version ?? 0;
        _presentation = state.Scene.CapturePresentation();
        _background.Capture(_presentation.Background.Items);
        _content.Capture(_presentation.Content.Items);
        _overlay.Capture(_presentation.Overlay.Items);
    }

    internal void CompleteRender() => _completed = true;

    internal void Reset()
    {
        _completed = false;
        _state = default;
        _presentation = default;
        _background.Clear();
        _content.Clear();
        _overlay.Clear();
    }

    /// <summary>
    /// Holds one layer's ItemState snapshots in a reused array whose first _count entries are
    /// valid.
    /// </summary>
    private sealed class LayerState
    {
        private ItemState[] _items = Array.Empty<ItemState>();
        private int _count;

        internal bool HasChanged(SceneItem[] items)
        {
            // A different item count is a change; when counts match, every index i is within the
            // captured entries.
            if (items.Length != _count)
                return true;
            for (int i = 0; i < items.Length; i++)
            {
                ItemState current = ItemState.Capture(items[i]);
                if (current.Continuous || current != _items[i])
                    return true;
            }
            return false;
        }

        internal void Capture(SceneItem[] items)
        {
            // The array only grows. When it is already large enough and the new count is smaller,
            // the stale tail is cleared so old item references are released: for example 5
            // captured then 3 clears entries 3 and 4.
            if (_items.Length < items.Length)
            {
                _items = new ItemState[items.Length];
            }
            else if (_count > items.Length)
            {
                Array.Clear(_items, items.Length, _count - items.Length);
            }

            _count = items.Length;
            for (int i = 0; i < items.Length; i++)
                _items[i] = ItemState.Capture(items[i]);
        }

        internal void Clear()
        {
            Array.Clear(_items, 0, _count);
            _count = 0;
        }
    }

    /// <summary>
    /// Value snapshot of one scene item. Record equality compares every field, including the item,
    /// source and renderer references, so replacing any of them counts as a change.
    /// </summary>
    private readonly record struct ItemState(
        SceneItem Item,
        IFrameSource Source,
        IDirectCanvasRenderer Renderer,
        long FrameVersion,
        long RenderVersion,
        RectF Bounds,
        Matrix3x2 Transform,
        float Opacity,
        float Rotation,
        bool Visible,
        bool RenderSuppressed,
        bool DomainVisible,
        bool IncludedInCapture,
        int Stretch,
        int NativeWidth,
        int NativeHeight,
        int ZIndex,
        BlendMode BlendMode,
        string ElementId,
        bool Continuous)
    {
        internal static ItemState Capture(SceneItem item)
        {
            IFrameSource source = item.Video;
            IDirectCanvasRenderer renderer = item.CanvasRenderer;
            // These flags are true for a missing source or renderer or for the listed types, whose
            // versions are recorded. Any other type records version 0 and marks the item
            // Continuous, as does any non-empty filter list.
            bool sourceContinuous = source == null ||
                source is Engine.Providers.VideoFrameProvider ||
                source is Engine.Providers.GifFrameProvider;
            bool rendererContinuous = renderer == null ||
                renderer is TextCanvasRenderer ||
                renderer is GeometricCanvasRenderer ||
                renderer is StrokeCanvasRenderer ||
                renderer is AudioCanvasRenderer;
            var visibility = item.GetDomainVisibilitySnapshot();
            return new ItemState(
                item,
                source,
                renderer,
                sourceContinuous ? source?.FrameVersion ?? 0 : 0,
                rendererContinuous ? renderer?.RenderVersion ?? 0 : 0,
                item.Bounds,
                item.Transform,
                item.Opacity,
                item.Rotation,
                item.Visible,
                visibility.RenderSuppressed,
                visibility.IsVisible,
                visibility.IsIncludedInCapture,
                item.Stretch,
                item.NativeWidth,
                item.NativeHeight,
                item.ZIndex,
                item.BlendMode,
                item.ElementId,
                !sourceContinuous || !rendererContinuous || item.Filters.Count != 0);
        }
    }
}
