/*
 * Draws a scrollbar track and thumb over text elements whose text can overflow, following each
 * element's animated bounds, rotation and opacity. One TextCanvasRenderer per element is cached to
 * compute the scroll geometry. Each Render pass records the elements it reached and disposes the
 * renderers of all others, and Dispose releases whatever remains.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using System.Collections.Generic;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Engine.Rendering;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal sealed class TextScrollbarOverlay : IDisposable
{
    /// <summary>
    /// Cached layout renderer per element, owned by this overlay and disposed on eviction or
    /// Dispose.
    /// </summary>
    private readonly Dictionary<SceneElement, TextCanvasRenderer> _layouts = [];
    /// <summary>
    /// Reused between passes. It also keeps an element that appears in both elements and pinned
    /// from being drawn twice.
    /// </summary>
    private readonly HashSet<SceneElement> _alive = [];
    private readonly List<SceneElement> _stale = [];
    private static readonly IBrush TrackBrush = new ImmutableSolidColorBrush(
        Avalonia.Media.Color.FromArgb(140, 0, 0, 0));
    private static readonly IBrush ThumbBrush = new ImmutableSolidColorBrush(
        Avalonia.Media.Color.FromArgb(210, 255, 255, 255));

    internal void Render(
        DrawingContext drawing,
        Size size,
        IReadOnlyList<SceneElement> elements,
        IReadOnlyList<SceneElement> pinned,
        SceneElement editing,
        SceneItemRenderContext context,
        bool isTransitioning = false)
    {
        // During a transition nothing is drawn and nothing is evicted, so the cache survives until
        // the next normal pass.
        if (isTransitioning)
            return;

        _alive.Clear();
        // Clips to the canvas, so a rotated or scaled scrollbar never draws outside it.
        using var clip = drawing.PushClip(new Rect(size));
        RenderElements(drawing, size, elements, editing, context);
        RenderElements(drawing, size, pinned, editing, context);

        // Stale keys are collected first, because removing entries from the dictionary while
        // enumerating it would throw.
        _stale.Clear();
        foreach (var entry in _layouts)
            if (!_alive.Contains(entry.Key))
                _stale.Add(entry.Key);
        foreach (var element in _stale)
        {
            _layouts[element].Dispose();
            _layouts.Remove(element);
        }
    }

    private void RenderElements(
        DrawingContext drawing,
        Size size,
        IReadOnlyList<SceneElement> elements,
        SceneElement editing,
        SceneItemRenderContext context)
    {
        for (int index = 0; index < elements.Count; index++)
        {
            var element = elements[index];
            // The element being edited is skipped, so no scrollbar is drawn over text being
            // edited.
            if (element.Type != ElementType.Text ||
                element.IsRenderSuppressed ||
                ReferenceEquals(element, editing))
                continue;

            var properties = element.GetProperties<TextProperties>();
            // A scrollbar applies only to text that clips or shrinks on overflow, is not a PDF
            // appearance, and whose mode is not Hidden.
            if ((TextScrollbarMode)properties.ScrollbarMode == TextScrollbarMode.Hidden ||
                properties.PdfAppearance is not null ||
                (!properties.ClipOverflow &&
                properties.AutoFit != TextAutoFit.ShrinkOnOverflow))
                continue;

            // An element enters _alive only once it is visible. Elements failing this or an
            // earlier check lose their cached renderer at the end of the pass, while those skipped
            // below for zero size or zero opacity keep it.
            if (!AnimatedValueResolver.GetById(
                element.Id,
                nameof(SceneElement.IsVisible),
                element.IsVisible,
                context) ||
                !_alive.Add(element))
                continue;

            var rect = element.Bounds;
            if (rect.Width <= 0 || rect.Height <= 0)
                continue;
            double opacity = AnimatedValueResolver.GetById(
                element.Id,
                nameof(SceneElement.Opacity),
                (float)element.Opacity,
                context);
            if (!double.IsFinite(opacity) || opacity <= 0)
                continue;

            if (!_layouts.TryGetValue(element, out var layout))
            {
                layout = new TextCanvasRenderer(element);
                _layouts.Add(element, layout);
            }
            // Layout is recomputed every pass before ScrollGeometry is read. An empty track means
            // no scrollbar is needed.
            layout.UpdateLayout(context);
            var geometry = layout.ScrollGeometry;
            if (geometry.Track.IsEmpty)
                continue;

            float rotation = AnimatedValueResolver.GetRotation(
                element.Id,
                element.Rotation,
                context);
            var bounds = AnimatedValueResolver.GetBounds(
                element.Id,
                rect,
                rotation,
                new Size2D(size.Width, size.Height),
                context);
            bounds = CallaVia.Studio.Domain.ElementTransformGeometry
                .CenteredRotationBounds(
                    bounds,
                    element.Pivot,
                    rotation);
            double pivotX = bounds.X + bounds.Width / 2;
            double pivotY = bounds.Y + bounds.Height / 2;
            // Track and thumb are in element-local units of the layout rect. The matrix scales
            // them to the animated size, centres them on the origin, rotates by degrees turned
            // into radians, then moves them to the animated centre. Example at rotation 0 with
            // rect 200 by 100 and bounds 400 by 100 at (50, 20): local (200, 0) goes to (400, 0),
            // then (200, -50), then (450, 20), the top-right of bounds.
            var transform =
                Matrix.CreateScale(
                    bounds.Width / rect.Width,
                    bounds.Height / rect.Height) *
                Matrix.CreateTranslation(
                    bounds.X - pivotX,
                    bounds.Y - pivotY) *
                Matrix.CreateRotation(rotation * Math.PI / 180) *
                Matrix.CreateTranslation(pivotX, pivotY);

            using var _ = drawing.PushTransform(transform);
            // Animated opacity above 1 is capped at 1.
            using var __ = drawing.PushOpacity(Math.Min(1, opacity));
            drawing.DrawRectangle(
                TrackBrush,
                null,
                new Rect(
                    geometry.Track.Left,
                    geometry.Track.Top,
                    geometry.Track.Width,
                    geometry.Track.Height));
            drawing.DrawRectangle(
                ThumbBrush,
                null,
                new Rect(
                    geometry.Thumb.Left,
                    geometry.Thumb.Top,
                    geometry.Thumb.Width,
                    geometry.Thumb.Height),
                4,
                4);
        }
    }

    public void Dispose()
    {
        // Disposes every cached renderer and empties all collections.
        foreach (var renderer in _layouts.Values)
            renderer.Dispose();
        _layouts.Clear();
        _alive.Clear();
        _stale.Clear();
    }
}
